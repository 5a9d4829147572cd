/*
 * Tests for FileTransferManagerMac's transfer rules, driven by hand-built frames. Each test builds
 * a manager whose send callback drops outgoing frames into a blocking queue and whose ready
 * callback records finished file paths. Incoming init, chunk and end frames are fed in, and the
 * test asserts on the queued frames and on the folder under BaseDir named after the transfer id.
 */
using System.Collections.Concurrent;
using System.Text;
using Xunit;
using static AlveNex.Tests.DesktopJobsTests;

namespace AlveNex.Tests;

/// <summary>Les regles de FileTransferManagerMac en què descansa la feina 9.</summary>
public class FileTransferRulesTests
{
    private static readonly string BaseDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "SIT_Transfer");

    private readonly BlockingCollection<byte[]> _sent = new();
    private readonly List<string> _ready = new();
    /// <summary>
    /// A random id per test instance keeps each test's id-named folder under BaseDir apart from
    /// those of other tests and of earlier runs.
    /// </summary>
    private readonly uint _id = (uint)Random.Shared.Next(1_000_000, 2_000_000);

    /// <summary>
    /// The callbacks queue every sent frame in _sent, record ready paths in _ready, hand out the
    /// given clipboard paths, and ignore the last argument.
    /// </summary>
    private FileTransferManagerMac Manager(params string[] clipboard) =>
        new((frame, _) => { _sent.Add(frame); return Task.CompletedTask; }, paths => _ready.AddRange(paths), () => clipboard, _ => { });

    /// <summary>
    /// The frame carries the id in 4 bytes, the bytes 1 and 1, the UTF-8 name length in 2 bytes,
    /// the name and the size in 8 bytes; "a.txt" gives a 5-byte name.
    /// </summary>
    private byte[] IncomingInit(string name, ulong size)
    {
        var n = Encoding.UTF8.GetBytes(name);
        return Command(0x6E, BE(_id, 4), [1, 1], BE((ulong)n.Length, 2), n, BE(size, 8));
    }

    /// <summary>
    /// Each name goes in with a 2-byte length prefix after the marker 2 and a one-byte count, so a
    /// count above 255 would wrap.
    /// </summary>
    private byte[] RequestInit(params string[] names) =>
        Command(0x6E, [.. BE(_id, 4), 2, (byte)names.Length,
            .. names.Select(Encoding.UTF8.GetBytes).SelectMany(n => BE((ulong)n.Length, 2).Concat(n))]);

    private byte[] Chunk(ulong offset, byte[] bytes) => Command(0x6F, BE(_id, 4), [0], BE(offset, 8), BE((ulong)bytes.Length, 4), bytes);

    /// <summary>
    /// Waits up to 5 s for the next sent frame and requires it to be exactly the cancel frame for
    /// this id with the given reason.
    /// </summary>
    private void AssertCancelled(byte reason)
    {
        Assert.True(_sent.TryTake(out var frame, 5000));
        Assert.Equal(Command(0x72, BE(_id, 4), [reason]), frame);
    }

    [Fact]
    public void OutOfOrderChunkCancelsWithProtocolErrorAndRemovesFolder()
    {
        using var manager = Manager();
        manager.HandleInit(IncomingInit("a.txt", 4));
        Assert.True(Directory.Exists(Path.Combine(BaseDir, _id.ToString())));

        // Nothing has been received yet, so a chunk at offset 2 skips the expected offset 0.
        manager.HandleChunk(Chunk(2, [1, 2]));

        AssertCancelled(3);
        Assert.False(Directory.Exists(Path.Combine(BaseDir, _id.ToString())));
    }

    [Fact]
    public void NameWithPathPartsStaysInsideTransferFolder()
    {
        using var manager = Manager();
        // Only the last path part is expected to survive, as "fora.txt" directly inside the id
        // folder.
        manager.HandleInit(IncomingInit("../../fora.txt", 2));
        manager.HandleChunk(Chunk(0, [7, 8]));
        manager.HandleEnd(Command(0x71, BE(_id, 4), [0, 0, 0, 0, 0, 0]));

        var dir = Path.Combine(BaseDir, _id.ToString());
        Assert.Equal([Path.Combine(dir, "fora.txt")], _ready);
        Assert.Equal([7, 8], File.ReadAllBytes(_ready[0]));
        // The success path leaves the folder behind, so the test removes it.
        Directory.Delete(dir, true);
    }

    [Fact]
    public void SeveralRequestedFilesAllEndWhenTheirTailsAreNeverAcked()
    {
        // 3 × 1,5 MB: cada fitxer acaba amb menys de 8 chunks, així que el receptor no n'envia cap ack
        var dir = Directory.CreateTempSubdirectory().FullName;
        var names = new[] { "a.bin", "b.bin", "c.bin" };
        var paths = names.Select(n => Path.Combine(dir, n)).ToArray();
        foreach (var p in paths) File.WriteAllBytes(p, new byte[1536 * 1024]);
        // The clipboard holds full paths, while the request names only the bare file names.
        using var manager = Manager(paths);
        manager.HandleInit(RequestInit(names));

        for (byte file = 0; file < 3; file++)
        {
            byte[]? frame;
            // Other frames, such as chunks, are discarded until one whose second byte is 0x71;
            // each wait allows 10 s.
            do Assert.True(_sent.TryTake(out frame, 10000), $"sense final del fitxer {file}");
            while (frame[1] != 0x71);
            Assert.Equal(Command(0x71, BE(_id, 4), [file, 0, 0, 0, 0, 0]), frame);
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void RequestedNameNotOnClipboardCancelsWithProtocolError()
    {
        // The clipboard offers only present.txt, so the requested name cannot be matched.
        using var manager = Manager("/tmp/present.txt");
        manager.HandleInit(RequestInit("absent.txt"));

        AssertCancelled(3);
    }
}
