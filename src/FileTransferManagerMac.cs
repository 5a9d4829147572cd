using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AlveNex;

/// <summary>
/// Gestor de transferència de fitxers entre este endpoint macOS i el peer.
///
///   • direction=0x01: el peer envia fitxers → es desen a ~/Downloads/SIT_Transfer/{transferId}.
///   • direction=0x02: el peer demana per nom fitxers del clipboard local → s'envien.
///
/// Frames (payload després de la capçalera de 4 bytes):
///   init:        [transferId:u32][direction:u8][count:u8][entries…]
///     direction=0x01 entry: [nameLen:u16][name][size:u64]
///     direction=0x02 entry: [nameLen:u16][name]
///   chunk (cmd=0x6F, dins de wrapper cmd=0x1B):
///                [transferId:u32][fileIndex:u8][offset:u64][bytesLen:u32][bytes]
///   ack (cmd=0x70):         [transferId:u32][fileIndex:u8][bytesReceived:u64]
///   file end (cmd=0x71):    [transferId:u32][fileIndex:u8][status:u8]
///   cancel (cmd=0x72):      [transferId:u32][reason:u8]
///   clipChanged (cmd=0x73): [fileCount:u8][reserved:u8][nameLen:u16][name][size:u64]…
///
/// Status/reason: 0=OK 1=Cancelat 2=Error 3=ProtocolError
/// </summary>
internal sealed class FileTransferManagerMac : IDisposable
{
    private readonly Func<byte[], CancellationToken, Task> _send;
    private readonly Action<IReadOnlyList<string>>        _onFilesReady;
    private readonly Func<IReadOnlyList<string>>          _getClipboardPaths;
    private readonly Action<string>                       _log;

    // ── Constants ─────────────────────────────────────────────────────
    private const int CHUNK_HEADER  = 21;  // capçalera(4)+transferId(4)+idx(1)+off(8)+len(4)
    private const int ACK_INTERVAL  = 8;   // ACK cada N chunks ≈ 2 MB
    private const int OUTGOING_CHUNK_SIZE = 256 * 1024;
    private const long MAX_INFLIGHT       = 4L * 1024 * 1024; // finestra ≤ 4 MB

    private static string SafeBaseDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        "Downloads", "SIT_Transfer");

    // ── Estat intern ──────────────────────────────────────────────────
    private readonly ConcurrentDictionary<uint, IncomingTransfer> _incoming = new();
    private readonly ConcurrentDictionary<uint, OutgoingTransfer> _outgoing = new();

    // ── Constructor ───────────────────────────────────────────────────

    public FileTransferManagerMac(
        Func<byte[], CancellationToken, Task>          send,
        Action<IReadOnlyList<string>>                  onFilesReady,
        Func<IReadOnlyList<string>>                    getClipboardPaths,
        Action<string>                                 log)
    {
        _send              = send;
        _onFilesReady      = onFilesReady;
        _getClipboardPaths = getClipboardPaths;
        _log               = log;
    }

    // ─────────────────────────────────────────────────────────────────
    // RECEPCIÓ — mètodes cridats des de MainWindow amb bytes ja
    // desempaquetats
    // ─────────────────────────────────────────────────────────────────

    // init (parsejat) — amb direction byte.
    //  • direction=0x01 — el peer envia fitxers
    //  • direction=0x02 — el peer demana fitxers del clipboard local
    public void HandleInit(byte[] d)
    {
        // init [transferId:4][direction:1][count:1][entries]
        if (d.Length < 10) return;
        uint transferId = U32(d, 4);
        byte direction  = d[8];
        byte count      = d[9];

        if (direction == 0x02) { HandleOutgoingInit(d, transferId, count); return; }
        if (direction != 0x01 || count == 0) return;

        var entries = new List<(string name, long size)>(count);
        int off = 10;
        for (int i = 0; i < count; i++)
        {
            // Ten bytes is the smallest entry: a 2-byte length, an empty name and an 8-byte size.
            // Parsing stops at the first entry that does not fit, keeping only the complete ones
            // before it.
            if (off + 10 > d.Length) break;
            ushort nameLen = (ushort)((d[off] << 8) | d[off + 1]); off += 2;
            if (off + nameLen + 8 > d.Length) break;
            string name = System.Text.Encoding.UTF8.GetString(d, off, nameLen); off += nameLen;
            long   size = (long)U64(d, off); off += 8;
            entries.Add((name, size));
        }
        // No complete entries means the frame was malformed, so the peer gets reason 3
        // (ProtocolError).
        if (entries.Count == 0)
        {
            _ = Task.Run(() => SendCancelAsync(transferId, 0x03, CancellationToken.None));
            return;
        }

        // Each transfer gets its own folder named by its id, so CleanupTransfer can delete exactly
        // that folder.
        string destDir = Path.Combine(SafeBaseDir, transferId.ToString());
        try { Directory.CreateDirectory(destDir); }
        catch { _ = Task.Run(() => SendCancelAsync(transferId, 0x02, CancellationToken.None)); return; }

        var transfer = new IncomingTransfer { TransferId = transferId };
        for (byte i = 0; i < entries.Count; i++)
        {
            // The peer's name is reduced to a bare file name inside destDir, so path parts in it
            // cannot leave the transfer folder. The index is a byte, so at most 255 entries fit,
            // matching the u8 count.
            string safe = SanitizeName(entries[i].name, i);
            string dest = Path.Combine(destDir, safe);
            try
            {
                var fs = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.Read, 256 * 1024);
                transfer.Files.Add(new IncomingFile
                    { Index = i, DestPath = dest, ExpectedSize = entries[i].size, Stream = fs });
            }
            catch
            {
                // If any file cannot be created, the streams already opened are closed and the
                // whole transfer folder is removed before the peer is told of an error.
                CleanupTransfer(transfer);
                _ = Task.Run(() => SendCancelAsync(transferId, 0x02, CancellationToken.None));
                return;
            }
        }
        // A reused id replaces the earlier entry in the map without closing its streams.
        _incoming[transferId] = transfer;
        _log($"FT {transferId}: init {entries.Count} fitxers");
    }

    // chunk (parsejat, payload='raw')
    public void HandleChunk(byte[] d)
    {
        // chunk [transferId:4][fileIndex:1][offset:8][bytesLen:4][bytes…]
        if (d.Length < CHUNK_HEADER) return;
        uint   tid     = U32(d, 4);
        byte   idx     = d[8];
        ulong  offset  = U64(d, 9);
        // The declared length is clamped to the bytes actually present after the 21-byte header,
        // so a short frame writes only what it holds, and a length over int range cannot go
        // negative.
        int    dataLen = (int)Math.Min(U32(d, 17), (uint)(d.Length - CHUNK_HEADER));
        if (dataLen <= 0) return;

        if (!_incoming.TryGetValue(tid, out var transfer)) return;
        var fi = idx < transfer.Files.Count ? transfer.Files[idx] : null;
        if (fi?.Stream == null) return;

        // Chunk fora d'ordre → cancel
        if ((long)offset != fi.BytesReceived)
        {
            _ = Task.Run(() => SendCancelAsync(tid, 0x03, CancellationToken.None));
            _incoming.TryRemove(tid, out _);
            CleanupTransfer(transfer);
            return;
        }
        try
        {
            fi.Stream.Write(d, CHUNK_HEADER, dataLen);
            fi.BytesReceived += dataLen;
            fi.ChunkCount++;
            // With 256 KB chunks an ack every 8 chunks reports about 2 MB, well inside the
            // sender's 4 MB window. The count is captured before Task.Run so the ack carries the
            // value at this point, not a later one.
            if (fi.ChunkCount % ACK_INTERVAL == 0)
            {
                ulong acked = (ulong)fi.BytesReceived;
                _ = Task.Run(() => SendAckAsync(tid, idx, acked, CancellationToken.None));
            }
        }
        catch
        {
            _ = Task.Run(() => SendCancelAsync(tid, 0x02, CancellationToken.None));
            _incoming.TryRemove(tid, out _);
            CleanupTransfer(transfer);
        }
    }

    // ack (parsejat)
    public void HandleAck(byte[] d)
    {
        // ack [transferId:4][fileIndex:1][bytesReceived:8]
        if (d.Length < 17) return;
        uint  tid   = U32(d, 4);
        byte  idx   = d[8];
        ulong acked = U64(d, 9);

        if (!_outgoing.TryGetValue(tid, out var transfer)) return;
        lock (transfer.Lock)
        {
            // Acks only move forward: a late or repeated ack with a smaller count is ignored. The
            // waiter is released on every ack for this transfer, even one for an out-of-range
            // index, so the sender re-reads the window.
            if (idx < transfer.AckedPerFile.Length && (long)acked > transfer.AckedPerFile[idx])
                transfer.AckedPerFile[idx] = (long)acked;
            transfer.AckWaiter?.TrySetResult(true);
            transfer.AckWaiter = null;
        }
    }

    // file end (parsejat)
    public void HandleEnd(byte[] d)
    {
        // file end [transferId:4][fileIndex:1][status:1]
        if (d.Length < 14) return;
        uint tid    = U32(d, 4);
        byte idx    = d[8];
        byte status = d[9];

        if (!_incoming.TryGetValue(tid, out var transfer)) return;
        var fi = idx < transfer.Files.Count ? transfer.Files[idx] : null;
        if (fi == null) return;

        try { fi.Stream?.Close(); } catch { }
        fi.Stream = null;
        fi.Done   = true;
        fi.Status = status;

        // A file that ended with a non-zero status is deleted, but the folder stays until every
        // file has ended.
        if (status != 0)
        {
            // Esborra el fitxer parcial si no s'ha completat bé
            try { if (File.Exists(fi.DestPath)) File.Delete(fi.DestPath); } catch { }
        }

        // Comprova si tots els fitxers han acabat
        if (!transfer.Files.All(f => f.Done)) return;
        _incoming.TryRemove(tid, out _);

        var okPaths = transfer.Files.Where(f => f.Status == 0).Select(f => f.DestPath).ToList();
        if (okPaths.Count > 0)
        {
            _onFilesReady(okPaths);
            _log($"FT {tid}: complet — {okPaths.Count} fitxers a {Path.GetDirectoryName(okPaths[0])}");
        }
    }

    // cancel (parsejat)
    public void HandleCancel(byte[] d)
    {
        // cancel [transferId:4][reason:1]
        if (d.Length < 9) return;
        uint tid = U32(d, 4);
        // A cancel id is checked against incoming transfers first; only if none matches is an
        // outgoing one with that id cancelled.
        if (_incoming.TryRemove(tid, out var t))
        {
            CleanupTransfer(t);
            return;
        }
        if (_outgoing.TryGetValue(tid, out var ot))
        {
            try { ot.Cts.Cancel(); } catch { }
        }
    }

    // ─────────────────────────────────────────────────────────────────
    // ENVIAMENT — fitxers del clipboard macOS → peer
    // ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Informa el peer que el clipboard local ha canviat (ítems tipus fitxer).
    /// Frame: cmd=0x73 [fileCount:u8][reserved:u8][per-entry: nameLen:u16 + nameBytes + size:u64]
    /// </summary>
    public async Task NotifyClipboardChangedAsync(IReadOnlyList<string> paths, CancellationToken ct)
    {
        var entries = new List<(string name, long size)>();
        foreach (var p in paths)
        {
            try
            {
                var fi = new FileInfo(p);
                // Paths that are missing or cannot be read are skipped; if none remain, nothing is
                // sent.
                if (fi.Exists) entries.Add((fi.Name, fi.Length));
            }
            catch { }
        }
        if (entries.Count == 0) return;
        if (entries.Count > 255) entries.RemoveRange(255, entries.Count - 255);

        var nameBytes = entries.Select(e => System.Text.Encoding.UTF8.GetBytes(e.name)).ToList();
        int bodySize = 2; // count + reserved
        for (int i = 0; i < entries.Count; i++) bodySize += 2 + nameBytes[i].Length + 8;
        int totalSize = 4 + bodySize; // outer header + body
        var frame = new byte[totalSize];
        frame[0] = 0x00; frame[1] = 0x73;
        // The count byte holds at most 255 entries, so only the first 255 files are announced. The
        // length field is 16 bits, so a frame over 65535 bytes goes inside a cmd 27 wrapper.
        frame[2] = (byte)((totalSize >> 8) & 0xFF);
        frame[3] = (byte)(totalSize & 0xFF);
        frame[4] = (byte)entries.Count;
        frame[5] = 0x00; // reserved
        int off = 6;
        for (int i = 0; i < entries.Count; i++)
        {
            int nl = nameBytes[i].Length;
            frame[off]   = (byte)((nl >> 8) & 0xFF);
            frame[off+1] = (byte)(nl & 0xFF);
            off += 2;
            Buffer.BlockCopy(nameBytes[i], 0, frame, off, nl);
            off += nl;
            W64(frame, off, (ulong)entries[i].size); off += 8;
        }
        try { await _send(totalSize > 0xFFFF ? WrapCmd27(frame) : frame, ct); } catch { }
    }

    // ─────────────────────────────────────────────────────────────────
    // Transferències sortintes (fitxers demanats pel peer)
    // ─────────────────────────────────────────────────────────────────

    private void HandleOutgoingInit(byte[] d, uint transferId, byte fileCount)
    {
        var requestedNames = new List<string>(fileCount);
        int off = 10;
        for (int i = 0; i < fileCount; i++)
        {
            if (off + 2 > d.Length) break;
            ushort nameLen = (ushort)((d[off] << 8) | d[off + 1]); off += 2;
            if (off + nameLen > d.Length) break;
            requestedNames.Add(System.Text.Encoding.UTF8.GetString(d, off, nameLen));
            off += nameLen;
        }

        if (requestedNames.Count == 0)
        {
            _ = Task.Run(() => SendCancelAsync(transferId, 0x03, CancellationToken.None));
            return;
        }

        var paths = _getClipboardPaths();
        var resolved = new List<string>();
        foreach (var requestedName in requestedNames)
        {
            string? match = null;
            foreach (var p in paths)
            {
                try
                {
                    // Names are matched case-insensitively against the current clipboard paths,
                    // and the first match wins. One requested name with no match cancels the whole
                    // request with reason 3.
                    if (Path.GetFileName(p).Equals(requestedName, StringComparison.OrdinalIgnoreCase))
                    {
                        match = p;
                        break;
                    }
                }
                catch { }
            }

            if (match == null)
            {
                _ = Task.Run(() => SendCancelAsync(transferId, 0x03, CancellationToken.None));
                return;
            }

            resolved.Add(match);
        }

        var transfer = new OutgoingTransfer
        {
            TransferId   = transferId,
            Paths        = resolved,
            AckedPerFile = new long[resolved.Count],
        };
        _outgoing[transferId] = transfer;
        _ = Task.Run(() => RunOutgoingAsync(transfer));
    }

    private async Task RunOutgoingAsync(OutgoingTransfer t)
    {
        try
        {
            // Files are sent one after another, each followed by its end frame; the first file
            // that fails stops the rest.
            for (byte fileIndex = 0; fileIndex < t.Paths.Count; fileIndex++)
            {
                t.Cts.Token.ThrowIfCancellationRequested();

                byte status = await SendOneFileAsync(t, fileIndex, t.Cts.Token);
                await SendEndAsync(t.TransferId, fileIndex, status, t.Cts.Token);

                if (status != 0) break;
            }
        }
        catch (OperationCanceledException)
        {
            // On cancel or error outside a file send, the end frame reports file index 0 whatever
            // file was in progress.
            try { await SendEndAsync(t.TransferId, 0, 1, CancellationToken.None); } catch { }
        }
        catch
        {
            try { await SendEndAsync(t.TransferId, 0, 2, CancellationToken.None); } catch { }
        }
        finally
        {
            // The entry is removed in every case, so later acks or cancels for this id are
            // ignored.
            _outgoing.TryRemove(t.TransferId, out _);
        }
    }

    private async Task<byte> SendOneFileAsync(OutgoingTransfer t, byte fileIndex, CancellationToken ct)
    {
        string path = t.Paths[fileIndex];
        try
        {
            await using var fs = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite,
                OUTGOING_CHUNK_SIZE, /* useAsync */ true);

            var buffer = new byte[OUTGOING_CHUNK_SIZE];
            long offset = 0;

            while (true)
            {
                ct.ThrowIfCancellationRequested();

                // S'espera si la finestra d'inflight supera MAX_INFLIGHT
                while (true)
                {
                    // The window counts bytes across all files of the transfer: SentBytes
                    // accumulates every file, and AckedPerFile sums the highest ack seen per file
                    // (the whole length for a file already sent).
                    // With 256 KB chunks and a 4 MB limit, at most 16 chunks are unacknowledged
                    // before the sender waits.
                    long allAcked, sent;
                    lock (t.Lock)
                    {
                        allAcked = t.AckedPerFile.Sum();
                        sent     = t.SentBytes;
                    }
                    if (sent - allAcked < MAX_INFLIGHT) break;

                    // Continuations run asynchronously so TrySetResult inside HandleAck's lock
                    // does not resume the sender on the receiving thread while that lock is held.
                    var waiter = new TaskCompletionSource<bool>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    lock (t.Lock) { t.AckWaiter = waiter; }
                    // The 5 second delay re-checks the window even if no ack arrives, so a lost
                    // ack only stalls the sender briefly. Cancellation of ct makes the delay
                    // fault, and the next line turns that into OperationCanceledException.
                    await Task.WhenAny(waiter.Task, Task.Delay(5000, ct));
                    ct.ThrowIfCancellationRequested();
                }

                int read = await fs.ReadAsync(buffer.AsMemory(0, OUTGOING_CHUNK_SIZE), ct);
                if (read == 0) break;

                // Chunk frame: [transferId:u32][fileIndex:u8][offset:u64 BE][bytesLen:u32 BE][bytes]
                var chunk = new byte[CHUNK_HEADER + read];
                chunk[0] = 0x00; chunk[1] = 0x6F; // cmd=0x6F
                // The inner length field holds only the header size (21), not the chunk length;
                // the data length travels in bytesLen at offset 17.
                chunk[2] = 0x00; chunk[3] = CHUNK_HEADER;
                W32(chunk, 4,  t.TransferId);
                chunk[8] = fileIndex;
                W64(chunk, 9,  (ulong)offset);
                W32(chunk, 17, (uint)read);
                Buffer.BlockCopy(buffer, 0, chunk, CHUNK_HEADER, read);

                await _send(WrapCmd27(chunk), ct);

                // SentBytes grows only after _send completes, so a chunk whose send throws is not
                // counted in the window.
                lock (t.Lock) { t.SentBytes += read; }
                offset += read;
            }

            // The receiver acks only every 8 chunks, so the tail of a file is never acked; once the
            // whole file is sent it counts as acked, or the tails of earlier files fill the window.
            lock (t.Lock) { t.AckedPerFile[fileIndex] = offset; }
            return 0; // OK
        }
        catch (OperationCanceledException)
        {
            return 1; // Cancelat
        }
        catch
        {
            return 2; // Error I/O
        }
    }

    private async Task SendEndAsync(uint transferId, byte fileIndex, byte status, CancellationToken ct)
    {
        // cmd=0x71: [transferId:4][fileIndex:1][status:1]
        var frame = new byte[14];
        frame[0] = 0x00; frame[1] = 0x71;
        frame[2] = 0x00; frame[3] = 0x0E;
        W32(frame, 4, transferId);
        frame[8]  = fileIndex;
        frame[9]  = status;
        try { await _send(frame, ct); } catch { }
    }

    // Embolcalla un frame intern en un wrapper cmd=0x1B.
    internal static byte[] WrapCmd27(byte[] inner)
    {
        // The wrapper has its own 8-byte header: cmd 0x1B, header length 8, then the inner frame
        // length as u32. The receiving side expects chunks inside this wrapper.
        var outer = new byte[8 + inner.Length];
        outer[0] = 0x00; outer[1] = 0x1B;
        outer[2] = 0x00; outer[3] = 0x08;
        W32(outer, 4, (uint)inner.Length);
        Buffer.BlockCopy(inner, 0, outer, 8, inner.Length);
        return outer;
    }

    // ─────────────────────────────────────────────────────────────────
    // Utilitats d'enviament
    // ─────────────────────────────────────────────────────────────────

    private async Task SendAckAsync(uint transferId, byte fileIndex, ulong bytesReceived, CancellationToken ct)
    {
        // cmd=0x70: [transferId:4][fileIndex:1][bytesReceived:8]
        var frame = new byte[17];
        frame[0] = 0x00; frame[1] = 0x70;
        frame[2] = 0x00; frame[3] = 0x11;
        W32(frame, 4,  transferId);
        frame[8] = fileIndex;
        W64(frame, 9,  bytesReceived);
        try { await _send(frame, ct); } catch { }
    }

    private async Task SendCancelAsync(uint transferId, byte reason, CancellationToken ct)
    {
        // cmd=0x72: [transferId:4][reason:1]
        var frame = new byte[9];
        frame[0] = 0x00; frame[1] = 0x72;
        frame[2] = 0x00; frame[3] = 0x09;
        W32(frame, 4, transferId);
        frame[8]  = reason;
        try { await _send(frame, ct); } catch { }
    }

    // ─────────────────────────────────────────────────────────────────
    // Neteja
    // ─────────────────────────────────────────────────────────────────

    private static void CleanupTransfer(IncomingTransfer transfer)
    {
        // Streams are closed before the folder is deleted, since open handles to files in it could
        // make the delete fail.
        foreach (var fi in transfer.Files)
        {
            try { fi.Stream?.Close(); fi.Stream = null; } catch { }
        }
        try
        {
            string dir = Path.Combine(SafeBaseDir, transfer.TransferId.ToString());
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch { }
    }

    public void CancelAllAndCleanup()
    {
        // Iterating a snapshot lets entries be removed during the loop; outgoing tasks also remove
        // themselves in their finally, which is harmless.
        foreach (var kv in _incoming.ToArray())
        {
            _incoming.TryRemove(kv.Key, out _);
            CleanupTransfer(kv.Value);
        }
        foreach (var kv in _outgoing.ToArray())
        {
            _outgoing.TryRemove(kv.Key, out _);
            try { kv.Value.Cts.Cancel(); } catch { }
        }
    }

    public void Dispose() => CancelAllAndCleanup();

    // ─────────────────────────────────────────────────────────────────
    // Helpers processament bytes
    // ─────────────────────────────────────────────────────────────────

    private static string SanitizeName(string name, byte idx)
    {
        string s = Path.GetFileName(name);
        // Empty names and "." or ".." are replaced with file_{idx}.bin, for example file_3.bin for
        // the fourth entry.
        if (string.IsNullOrEmpty(s) || s == "." || s == "..") s = $"file_{idx}.bin";
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        // Names are cut to 200 UTF-16 characters, so two long names that share a prefix end up on
        // the same path, and the later one overwrites the earlier.
        if (s.Length > 200) s = s[..200];
        return s;
    }

    /// <summary>
    /// All multi-byte fields are big-endian: bytes 00 00 01 00 read as 256.
    /// </summary>
    private static uint U32(byte[] d, int i)
        => ((uint)d[i] << 24) | ((uint)d[i+1] << 16) | ((uint)d[i+2] << 8) | d[i+3];

    private static ulong U64(byte[] d, int i)
        => ((ulong)d[i] << 56) | ((ulong)d[i+1] << 48) | ((ulong)d[i+2] << 40) | ((ulong)d[i+3] << 32)
         | ((ulong)d[i+4] << 24) | ((ulong)d[i+5] << 16) | ((ulong)d[i+6] << 8)  | d[i+7];

    private static void W32(byte[] d, int i, uint v)
    {
        d[i]=(byte)(v>>24); d[i+1]=(byte)(v>>16); d[i+2]=(byte)(v>>8); d[i+3]=(byte)v;
    }

    private static void W64(byte[] d, int i, ulong v)
    {
        d[i]=(byte)(v>>56); d[i+1]=(byte)(v>>48); d[i+2]=(byte)(v>>40); d[i+3]=(byte)(v>>32);
        d[i+4]=(byte)(v>>24); d[i+5]=(byte)(v>>16); d[i+6]=(byte)(v>>8); d[i+7]=(byte)v;
    }

    // ─────────────────────────────────────────────────────────────────
    // Tipus interns
    // ─────────────────────────────────────────────────────────────────

    private sealed class IncomingTransfer
    {
        public uint TransferId;
        public List<IncomingFile> Files = new();
    }

    private sealed class IncomingFile
    {
        public byte        Index;
        public long        ExpectedSize;
        public long        BytesReceived;
        public int         ChunkCount;
        public FileStream? Stream;
        public bool        Done;
        public string      DestPath = "";
        /// <summary>
        /// 0xFF means no end frame has arrived yet; it is never 0, so an unfinished file is never
        /// reported as OK.
        /// </summary>
        public byte        Status   = 0xFF;
    }

    private sealed class OutgoingTransfer
    {
        public uint                         TransferId;
        public List<string>                 Paths        = new();
        public long                         SentBytes;
        public long[]                       AckedPerFile = Array.Empty<long>();
        public TaskCompletionSource<bool>?  AckWaiter;
        public readonly CancellationTokenSource Cts = new();
        public readonly object              Lock    = new();
    }
}
