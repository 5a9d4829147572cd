using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace AlveNex;

/// <summary>
/// Canal d'escriptori de la sessió d'ajuda: envia la pantalla principal al tècnic, injecta el seu
/// ratolí i teclat amb CoreGraphics i porta les transferències de fitxers pel mateix tunnel.
/// </summary>
public class DesktopStreamerMac : IDisposable
{
    private const string CG = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CF = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    [StructLayout(LayoutKind.Sequential)]
    private struct CGPoint { public double X, Y; }

    [DllImport(CG)] private static extern uint CGMainDisplayID();
    [DllImport(CG)] private static extern nuint CGDisplayPixelsWide(uint display);
    [DllImport(CG)] private static extern nuint CGDisplayPixelsHigh(uint display);
    [DllImport(CG)] private static extern nint CGEventCreateMouseEvent(nint source, uint type, CGPoint pos, uint button);
    [DllImport(CG)] private static extern nint CGEventCreateKeyboardEvent(nint source, ushort keyCode, bool keyDown);
    [DllImport(CG)] private static extern nint CGEventCreateScrollWheelEvent2(nint source, uint units, uint wheelCount, int wheel1, int wheel2, int wheel3);
    [DllImport(CG, CharSet = CharSet.Unicode)] private static extern void CGEventKeyboardSetUnicodeString(nint evt, nuint length, char[] text);
    [DllImport(CG)] private static extern void CGEventSetIntegerValueField(nint evt, uint field, long value);
    [DllImport(CG)] private static extern void CGEventPost(uint tap, nint evt);
    [DllImport(CF)] private static extern void CFRelease(nint obj);

    // Tipus d'esdeveniment de CoreGraphics (CGEventType)
    private const uint kCGEventLeftMouseDown = 1, kCGEventLeftMouseUp = 2, kCGEventRightMouseDown = 3,
        kCGEventRightMouseUp = 4, kCGEventMouseMoved = 5, kCGEventLeftMouseDragged = 6,
        kCGEventOtherMouseDown = 25, kCGEventOtherMouseUp = 26;
    private const uint kCGHIDEventTap = 0;
    private const uint kCGMouseEventClickState = 1;

    // Codi de tecla virtual de Windows (el que envia el tècnic) → codi de tecla de macOS
    private static readonly Dictionary<byte, ushort> VkToMac = new()
    {
        [8] = 0x33, [9] = 0x30, [13] = 0x24, [16] = 0x38, [17] = 0x3B, [18] = 0x3A, [27] = 0x35, [32] = 0x31,
        [33] = 0x74, [34] = 0x79, [35] = 0x77, [36] = 0x73, [37] = 0x7B, [38] = 0x7E, [39] = 0x7C, [40] = 0x7D,
        [46] = 0x75, [91] = 0x37, [92] = 0x36,
        // 0-9
        [48] = 0x1D, [49] = 0x12, [50] = 0x13, [51] = 0x14, [52] = 0x15,
        [53] = 0x17, [54] = 0x16, [55] = 0x1A, [56] = 0x1C, [57] = 0x19,
        // A-Z
        [65] = 0x00, [66] = 0x0B, [67] = 0x08, [68] = 0x02, [69] = 0x0E, [70] = 0x03, [71] = 0x05,
        [72] = 0x04, [73] = 0x22, [74] = 0x26, [75] = 0x28, [76] = 0x25, [77] = 0x2E, [78] = 0x2D,
        [79] = 0x1F, [80] = 0x23, [81] = 0x0C, [82] = 0x0F, [83] = 0x01, [84] = 0x11, [85] = 0x20,
        [86] = 0x09, [87] = 0x0D, [88] = 0x07, [89] = 0x10, [90] = 0x06,
        // F1-F12
        [112] = 0x7A, [113] = 0x78, [114] = 0x63, [115] = 0x76, [116] = 0x60, [117] = 0x61,
        [118] = 0x62, [119] = 0x64, [120] = 0x65, [121] = 0x6D, [122] = 0x67, [123] = 0x6F,
    };

    // Llegeix els fitxers del porta-retalls (cap argument) o els hi posa (camins com a arguments)
    private const string ClipboardScript = """
        function run(argv) {
            ObjC.import('AppKit');
            var pb = $.NSPasteboard.generalPasteboard;
            if (argv.length > 0) {
                pb.clearContents;
                pb.writeObjects($(argv.map(function (p) { return $.NSURL.fileURLWithPath(p); })));
                return '';
            }
            var urls = pb.readObjectsForClassesOptions($([$.NSURL]), $({ NSPasteboardURLReadingFileURLsOnlyKey: true }));
            var out = [];
            for (var i = 0; i < urls.count; i++) out.push(urls.objectAtIndex(i).path.js);
            return out.join('\n');
        }
        """;

    private readonly string _wsUrl;
    private readonly ClientWebSocket _ws = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly FileTransferManagerMac _fileTransfer;
    private volatile int _frameW, _frameH;
    private bool _leftDown;

    public event Action<string>? LogMessage;

    public DesktopStreamerMac(string tunnelUrl, string baseUrl)
    {
        _wsUrl = tunnelUrl.StartsWith("*/") ? baseUrl.TrimEnd('/') + "/" + tunnelUrl[2..] : tunnelUrl;
        // El handshake de l'agent ja ha verificat el servidor
        _ws.Options.RemoteCertificateValidationCallback = (_, _, _, _) => true;
        _fileTransfer = new FileTransferManagerMac(SendAsync, SetClipboardPaths, GetClipboardPaths, Log);
    }

    public void Start() => _ = Task.Run(() => RunAsync(_cts.Token));

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            await _ws.ConnectAsync(new Uri(_wsUrl), token);
            // Espera el primer missatge de text del relay ('c': el tècnic hi és)
            var (type, _) = await ReceiveMessageAsync(token);
            while (type != WebSocketMessageType.Text) (type, _) = await ReceiveMessageAsync(token);
            Log("Desktop tunnel connectat");

            _ = Task.Run(() => StreamLoopAsync(token));
            _ = Task.Run(() => ClipboardLoopAsync(token));
            await ReceiveLoopAsync(token);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Log("Error desktop tunnel: " + ex.Message); }
        finally
        {
            _cts.Cancel();
            Log("Desktop tunnel tancat");
        }
    }

    // ---- Pantalla ----
    private async Task StreamLoopAsync(CancellationToken token)
    {
        bool first = true;
        while (!token.IsCancellationRequested && _ws.State == WebSocketState.Open)
        {
            try
            {
                var jpeg = CaptureScreen();
                if (jpeg != null)
                {
                    var info = SkiaSharp.SKBitmap.DecodeBounds(jpeg);
                    if (info.Width != _frameW || info.Height != _frameH)
                    {
                        _frameW = info.Width;
                        _frameH = info.Height;
                        await SendAsync([0x00, 0x07, 0x00, 0x08, (byte)(info.Width >> 8), (byte)info.Width,
                            (byte)(info.Height >> 8), (byte)info.Height], token);
                    }
                    var frame = new byte[8 + jpeg.Length];
                    frame[1] = 0x03;
                    // Inside a jumbo the inner length field holds only the 8-byte header
                    int len = frame.Length > 65535 ? 8 : frame.Length;
                    frame[2] = (byte)(len >> 8); frame[3] = (byte)len;
                    Buffer.BlockCopy(jpeg, 0, frame, 8, jpeg.Length);
                    await SendAsync(frame.Length > 65535 ? FileTransferManagerMac.WrapCmd27(frame) : frame, token);
                    if (first) Log($"Primer frame enviat ({info.Width}x{info.Height}, {jpeg.Length} bytes)");
                    first = false;
                }
                await Task.Delay(250, token);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Log("Error captura: " + ex.Message);
                break;
            }
        }
    }

    private static byte[]? CaptureScreen()
    {
        var path = Path.Combine(Path.GetTempPath(), $"alvenex-{Guid.NewGuid():N}.jpg");
        try
        {
            var psi = new ProcessStartInfo("screencapture") { UseShellExecute = false };
            foreach (var a in new[] { "-x", "-t", "jpg", path }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            p.WaitForExit();
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        finally
        {
            try { File.Delete(path); } catch { }
        }
    }

    // ---- Ordres del tècnic ----
    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested && _ws.State == WebSocketState.Open)
        {
            var (type, d) = await ReceiveMessageAsync(token);
            if (type == WebSocketMessageType.Close) break;
            if (type != WebSocketMessageType.Binary || d.Length < 4) continue;
            // Jumbo: [0x1B][8][u32 longitud][ordre interna]
            if (d[1] == 0x1B && d[0] == 0 && d.Length >= 8) d = d[8..];
            if (d.Length < 4) continue;
            try { HandleCommand(d); }
            catch (Exception ex) { Log("Error ordre desktop: " + ex.Message); }
        }
    }

    private void HandleCommand(byte[] d)
    {
        int cmd = (d[0] << 8) | d[1];
        switch (cmd)
        {
            case 1 when d.Length >= 6: InjectKey(d[4], d[5]); break;
            case 2 when d.Length >= 10: InjectMouse(d); break;
            case 85 when d.Length >= 7: InjectUnicode(d[4], (char)((d[5] << 8) | d[6])); break;
            case 0x6E: _fileTransfer.HandleInit(d); break;
            case 0x6F: _fileTransfer.HandleChunk(d); break;
            case 0x70: _fileTransfer.HandleAck(d); break;
            case 0x71: _fileTransfer.HandleEnd(d); break;
            case 0x72: _fileTransfer.HandleCancel(d); break;
        }
    }

    private void InjectMouse(byte[] d)
    {
        byte flags = d[5];
        var disp = CGMainDisplayID();
        int fw = _frameW, fh = _frameH;
        double x = (d[6] << 8) | d[7], y = (d[8] << 8) | d[9];
        // Píxels del frame → punts de la pantalla principal
        if (fw > 0 && fh > 0)
        {
            x = x * CGDisplayPixelsWide(disp) / fw;
            y = y * CGDisplayPixelsHigh(disp) / fh;
        }
        var pos = new CGPoint { X = x, Y = y };

        if (d.Length >= 12)
        {
            short delta = (short)((d[10] << 8) | d[11]);
            if (delta != 0) Post(CGEventCreateScrollWheelEvent2(0, 0, 1, delta, 0, 0));
            return;
        }

        switch (flags)
        {
            case 0x00: Post(CGEventCreateMouseEvent(0, _leftDown ? kCGEventLeftMouseDragged : kCGEventMouseMoved, pos, 0)); break;
            case 0x02: _leftDown = true; Post(CGEventCreateMouseEvent(0, kCGEventLeftMouseDown, pos, 0)); break;
            case 0x04: _leftDown = false; Post(CGEventCreateMouseEvent(0, kCGEventLeftMouseUp, pos, 0)); break;
            case 0x08: Post(CGEventCreateMouseEvent(0, kCGEventRightMouseDown, pos, 1)); break;
            case 0x10: Post(CGEventCreateMouseEvent(0, kCGEventRightMouseUp, pos, 1)); break;
            case 0x20: Post(CGEventCreateMouseEvent(0, kCGEventOtherMouseDown, pos, 2)); break;
            case 0x40: Post(CGEventCreateMouseEvent(0, kCGEventOtherMouseUp, pos, 2)); break;
            case 0x88:
                foreach (var type in new[] { kCGEventLeftMouseDown, kCGEventLeftMouseUp })
                {
                    var evt = CGEventCreateMouseEvent(0, type, pos, 0);
                    CGEventSetIntegerValueField(evt, kCGMouseEventClickState, 2);
                    Post(evt);
                }
                break;
        }
    }

    // Acció 0 i 4 (tecla estesa) premen, 1 i 3 deixen anar
    private static void InjectKey(byte action, byte vk)
    {
        if (VkToMac.TryGetValue(vk, out var keyCode))
            Post(CGEventCreateKeyboardEvent(0, keyCode, action == 0 || action == 4));
    }

    private static void InjectUnicode(byte action, char c)
    {
        var evt = CGEventCreateKeyboardEvent(0, 0, action == 0 || action == 4);
        CGEventKeyboardSetUnicodeString(evt, 1, [c]);
        Post(evt);
    }

    private static void Post(nint evt)
    {
        if (evt == 0) return;
        CGEventPost(kCGHIDEventTap, evt);
        CFRelease(evt);
    }

    // ---- Porta-retalls ----
    private async Task ClipboardLoopAsync(CancellationToken token)
    {
        IReadOnlyList<string> last = [];
        while (!token.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(1000, token);
                var paths = GetClipboardPaths();
                if (paths.Count > 0 && !paths.SequenceEqual(last))
                    await _fileTransfer.NotifyClipboardChangedAsync(paths, token);
                last = paths;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Log("Error porta-retalls: " + ex.Message); }
        }
    }

    private IReadOnlyList<string> GetClipboardPaths() =>
        RunClipboardScript([]).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private void SetClipboardPaths(IReadOnlyList<string> paths)
    {
        RunClipboardScript(paths);
        Log($"Porta-retalls: {paths.Count} fitxers");
    }

    private static string RunClipboardScript(IReadOnlyList<string> paths)
    {
        var psi = new ProcessStartInfo("osascript") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in new[] { "-l", "JavaScript", "-e", ClipboardScript }.Concat(paths)) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    // ---- WebSocket ----
    private async Task SendAsync(byte[] data, CancellationToken token)
    {
        await _sendLock.WaitAsync(token);
        try { await _ws.SendAsync(data, WebSocketMessageType.Binary, true, token); }
        finally { _sendLock.Release(); }
    }

    private async Task<(WebSocketMessageType Type, byte[] Data)> ReceiveMessageAsync(CancellationToken token)
    {
        using var ms = new MemoryStream();
        var buf = new byte[65536];
        WebSocketReceiveResult result;
        do
        {
            result = await _ws.ReceiveAsync(buf, token);
            ms.Write(buf, 0, result.Count);
        } while (!result.EndOfMessage);
        return (result.MessageType, ms.ToArray());
    }

    private void Log(string msg) => LogMessage?.Invoke($"[{DateTime.Now:HH:mm:ss}] {msg}");

    public void Dispose()
    {
        _fileTransfer.Dispose();
        _ = Task.Run(async () =>
        {
            // Tanca el tunnel entre dos enviaments; el relay respon i el bucle de recepció acaba
            try
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _sendLock.WaitAsync(timeout.Token);
                if (_ws.State == WebSocketState.Open)
                    await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token);
            }
            catch { }
            _cts.Cancel();
            _ws.Dispose();
        });
    }
}
