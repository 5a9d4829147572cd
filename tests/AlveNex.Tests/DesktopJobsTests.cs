using System.Diagnostics;
using System.Text;
using Xunit;

namespace AlveNex.Tests;

/// <summary>La sessió d'ajuda (jobs.md 8, 9 i 10) pel tunnel d'escriptori, amb els dos substituts.</summary>
public class DesktopJobsTests
{
    /// <summary>
    /// Header is a 2-byte command and a 2-byte length counting the header itself. For example,
    /// Command(0x71, 4-byte id, six zero bytes) has a 10-byte body, so len = 14 and it starts
    /// 0071000E, as the end line in job 9 expects.
    /// </summary>
    internal static byte[] Command(int cmd, params byte[][] parts)
    {
        var body = parts.SelectMany(p => p).ToArray();
        int len = 4 + body.Length;
        return [(byte)(cmd >> 8), (byte)cmd, (byte)(len >> 8), (byte)len, .. body];
    }

    /// <summary>
    /// Big-endian with a fixed width: BE(0x1234, 4) gives 00 00 12 34; bits above the width are
    /// dropped by the byte cast.
    /// </summary>
    internal static byte[] BE(ulong v, int bytes) => Enumerable.Range(0, bytes).Select(i => (byte)(v >> (8 * (bytes - 1 - i)))).ToArray();

    /// <summary>
    /// The tunnel is requested only after the sessions line appears, so the agent is already asking
    /// for help; job 7 shows that a tunnel without help gets a reject frame. Callers own both
    /// returned objects.
    /// </summary>
    private static async Task<(MeshServerStandIn, MeshAgent)> StartHelpSessionAsync()
    {
        var server = new MeshServerStandIn();
        var agent = await MeshServerStandIn.ConnectAgentAsync();
        agent.RequestHelp();
        server.WaitFor(l => l.Contains("\"sessions\""));
        server.Send("{\"action\":\"msg\",\"type\":\"tunnel\",\"value\":\"*/meshrelay.ashx?id=1\"}");
        return (server, agent);
    }

    [Fact]
    public async Task Job8_HelpSessionStreamsScreenOfAnnouncedSize()
    {
        var (server, agent) = await StartHelpSessionAsync();
        using (server)
        using (agent)
        {
            // The text after ": " is the hex of up to the first 32 bytes of command 7; bytes 4–5
            // are the width and 6–7 the height, big-endian.
            var size = Convert.FromHexString(server.WaitFor(l => l.StartsWith("relay cmd 7 ")).Split(": ")[1]);
            var frame = server.WaitFor(l => l.Contains(" frame "));
            using var bitmap = SkiaSharp.SKBitmap.Decode(frame[(frame.IndexOf(" frame ") + 7)..]);
            Assert.Equal(((size[4] << 8) | size[5], (size[6] << 8) | size[7]), (bitmap.Width, bitmap.Height));
        }
    }

    [Fact]
    public async Task Job9_FilesArriveAndClipboardFilesGoBack()
    {
        var (server, agent) = await StartHelpSessionAsync();
        // The incoming file lands in a folder named after inId under Downloads/SIT_Transfer; outId
        // is used for the request going the other way.
        uint inId = (uint)Random.Shared.Next(1000, 1_000_000), outId = inId + 1;
        var inDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "SIT_Transfer", inId.ToString());
        var clipFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "nota.txt");
        using (server)
        using (agent)
        {
            server.WaitFor(l => l.StartsWith("relay cmd 7 "));
            var content = Encoding.UTF8.GetBytes("hola món");
            var name = Encoding.UTF8.GetBytes("hola.txt");
            // Init 0x6E: id, then [1, 1] as in IncomingInit (RequestInit puts 2 and the name count
            // there), a 2-byte name length, the name, and an 8-byte size.
            server.Send("relay " + Convert.ToHexString(Command(0x6E, BE(inId, 4), [1, 1], BE((ulong)name.Length, 2), name, BE((ulong)content.Length, 8))));
            // Chunk 0x6F: id, a zero byte, 8-byte offset 0, 4-byte length, then the data; it is
            // sent wrapped by FileTransferManagerMac.WrapCmd27.
            var chunk = Command(0x6F, BE(inId, 4), [0], BE(0, 8), BE((ulong)content.Length, 4), content);
            server.Send("relay " + Convert.ToHexString(FileTransferManagerMac.WrapCmd27(chunk)));
            server.Send("relay " + Convert.ToHexString(Command(0x71, BE(inId, 4), [0, 0, 0, 0, 0, 0])));
            var landed = Path.Combine(inDir, "hola.txt");
            var sw = Stopwatch.StartNew();
            // Polls for up to 10 s until the file exists at its full length, since it is written
            // on the agent's side.
            while (!File.Exists(landed) || new FileInfo(landed).Length < content.Length) { Assert.True(sw.ElapsedMilliseconds < 10000); await Task.Delay(100); }
            Assert.Equal(content, File.ReadAllBytes(landed));

            File.WriteAllText(clipFile, "dades");
            Process.Start("osascript", clipFile).WaitForExit();
            // The agent must announce the clipboard file with relay command 115 carrying its name.
            server.WaitFor(l => l.StartsWith("relay cmd 115 ") && l.Contains(Convert.ToHexString(Encoding.UTF8.GetBytes("nota.txt"))));
            var requested = Encoding.UTF8.GetBytes("nota.txt");
            server.Send("relay " + Convert.ToHexString(Command(0x6E, BE(outId, 4), [2, 1], BE((ulong)requested.Length, 2), requested)));
            var back = server.WaitFor(l => l.Contains("(cmd 111)") && l.Contains("006F0015" + Convert.ToHexString(BE(outId, 4))));
            Assert.EndsWith("00000005" + Convert.ToHexString(Encoding.UTF8.GetBytes("dades")), back);
            // The end frame is 14 bytes: header, outId, a zero file index, and zeros.
            server.WaitFor(l => l == "relay cmd 113 len 14: 0071000E" + Convert.ToHexString(BE(outId, 4)) + "0000" + "00000000");
        }
        // These deletions run only when every assertion above has passed.
        Directory.Delete(inDir, true);
        Directory.Delete(Path.GetDirectoryName(clipFile)!, true);
    }

    [Fact]
    public async Task Job10_ClosingTheWindowWithdrawsHelpStopsStreamerAndClosesConnection()
    {
        var (server, agent) = await StartHelpSessionAsync();
        using (server)
        using (agent)
        {
            server.WaitFor(l => l.StartsWith("relay cmd 7 "));
            // El que fa MainWindow.OnClosing
            agent.RequestCancelHelp();
            // Help is withdrawn before disconnecting, so the empty sessions message must reach the
            // server first.
            agent.Disconnect();
            // El streamer tanca el tunnel en segon pla: el relay pot tancar abans o després de l'agent
            server.WaitFor(l => l == "relay: tancat");
            server.WaitFor(l => l == "agent desconnectat");
            var output = server.Output.ToList();
            int withdrawn = output.FindLastIndex(l => l.Contains("\"sessions\"") && l.Contains("\"value\":{}"));
            // InRange starting at 0 also fails when no withdrawal line is found (index -1), and
            // the upper bound requires it to come before the disconnect line.
            Assert.InRange(withdrawn, 0, output.IndexOf("agent desconnectat"));
        }
    }
}
