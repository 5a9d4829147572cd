/*
 * Runs the stub mesh server as a child process for integration tests and exposes its standard
 * output as a growing list of lines. The constructor finds the solution root from the test output
 * directory, starts MeshServer.dll under dotnet on port 4443 with a fresh frames folder, and
 * blocks until the listening line appears. WaitFor polls the collected lines under the same lock
 * that the output handler takes. Test parallelization is turned off for the assembly, since
 * concurrent tests would contend for the single fixed port.
 */
using System.Diagnostics;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AlveNex.Tests;

/// <summary>
/// El substitut del servidor (stubs/meshserver) com a procés, al port de meshagent.msh:
/// s'hi escriu per l'entrada i se'n llegeix la sortida.
/// </summary>
internal sealed class MeshServerStandIn : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = new();
    public string FramesDir { get; } = Directory.CreateTempSubdirectory("alvenex-frames").FullName;

    public MeshServerStandIn()
    {
        // Dropping the trailing slash lets GetDirectoryName return the real parent, so
        // .../bin/Debug/net10.0/ yields the configuration name Debug.
        var testDir = AppContext.BaseDirectory.TrimEnd('/');
        var configuration = Path.GetFileName(Path.GetDirectoryName(testDir))!;
        var root = testDir;
        while (!File.Exists(Path.Combine(root, "AlveNex.slnx"))) root = Path.GetDirectoryName(root)!;
        var dll = Path.Combine(root, "stubs", "meshserver", "bin", configuration, "net10.0", "MeshServer.dll");
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in new[] { dll, "4443", FramesDir }) psi.ArgumentList.Add(a);
        _process = Process.Start(psi)!;
        // Subscribing before BeginOutputReadLine makes sure no line is lost, and the null Data
        // that marks end of stream is skipped.
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
        _process.BeginOutputReadLine();
        WaitFor(l => l.StartsWith("meshserver: escoltant"));
    }

    public void Send(string line) => _process.StandardInput.WriteLine(line);

    /// <summary>La sortida fins ara, en ordre.</summary>
    public string[] Output { get { lock (_lines) return _lines.ToArray(); } }

    /// <summary>La línia número skip + 1 de la sortida (des de l'inici) que compleix la condició.</summary>
    public string WaitFor(Func<string, bool> match, int timeoutMs = 20000, int skip = 0)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            lock (_lines)
            {
                // The search starts again from the first line on every poll, so with skip 1 the
                // second matching line since process start is returned.
                var line = _lines.Where(match).Skip(skip).FirstOrDefault();
                if (line != null) return line;
            }
            Thread.Sleep(50);
        }
        lock (_lines) throw new TimeoutException("Sortida del servidor:\n" + string.Join("\n", _lines));
    }

    public void Dispose()
    {
        // Kill can throw if the process has already exited, and swallowing that lets the folder
        // cleanup still run.
        try { _process.Kill(); _process.WaitForExit(); } catch { }
        _process.Dispose();
        Directory.Delete(FramesDir, true);
    }

    /// <summary>Un agent del programa, de MeshConfig.LoadEmbedded(), que espera l'estat demanat.</summary>
    public static async Task<MeshAgent> ConnectAgentAsync(AgentState until = AgentState.Connected)
    {
        var agent = new MeshAgent(MeshConfig.LoadEmbedded());
        // Asynchronous continuations keep the awaiting code from running inline inside the
        // StateChanged handler.
        var reached = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is attached before ConnectAsync, so a state reached during connection is not
        // missed.
        agent.StateChanged += s => { if (s == until) reached.TrySetResult(); };
        await agent.ConnectAsync();
        // If the state is not reached within 40 s, WaitAsync throws TimeoutException.
        await reached.Task.WaitAsync(TimeSpan.FromSeconds(40));
        return agent;
    }
}
