/*
 * Runs a remote-assistance agent that keeps a WebSocket open to a mesh server, proves both ends'
 * identity with a binary RSA handshake, and then reacts to JSON control messages. ConnectAsync
 * starts a background loop that calls DoConnectAsync. That method builds the socket, runs
 * PerformHandshakeAsync, sends core and network info, and stays in ReceiveLoopAsync until the
 * socket closes. HandleJsonMessage routes incoming tunnel URLs. Monitor tunnels stream hardware
 * snapshots, and other tunnels start the desktop streamer only while the user has asked for help
 * through RequestHelp. Any other tunnel gets a rejection frame. The TLS certificate captured
 * during connect is shared state: it becomes the handshake server ID and the certificate that
 * tunnel sockets are compared against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace AlveNex;

public class MeshAgent : IDisposable
{
    private readonly MeshConfig _config;
    /// <summary>
    /// Replaced on every reconnect. The send and receive helpers dereference it with !, so they
    /// must only run after DoConnectAsync has created it.
    /// </summary>
    private ClientWebSocket? _ws;
    private RSA? _rsa;
    private X509Certificate2? _agentCert;
    /// <summary>
    /// Set by the TLS callback of the main socket and read later by the handshake and by
    /// ValidateTunnelCertificate, so tunnels can only match it after a connect has captured it.
    /// </summary>
    private X509Certificate2? _serverTlsCert;
    /// <summary>
    /// Each ConnectAsync call replaces this source, so Disconnect and Dispose cancel only the most
    /// recent connect loop.
    /// </summary>
    private CancellationTokenSource _cts = new();
    /// <summary>
    /// Gates RequestHelp and RequestCancelHelp, so help messages are never sent before the server
    /// has accepted the agent.
    /// </summary>
    private bool _handshakeDone;
    /// <summary>
    /// While false, ordinary tunnel requests are rejected instead of starting the desktop streamer.
    /// </summary>
    private bool _helpActive;
    /// <summary>
    /// At most one streamer is kept; starting a new one or cancelling help disposes the old one.
    /// </summary>
    private DesktopStreamerMac? _streamer;

    public event Action<AgentState>? StateChanged;
    public event Action<string>? TunnelRequested;
    public event Action<string>? LogMessage;

    public MeshAgent(MeshConfig config)
    {
        _config = config;
    }

    public async Task ConnectAsync()
    {
        // Returns at once; the loop runs on the thread pool and reports progress only through
        // StateChanged and LogMessage.
        _cts = new CancellationTokenSource();
        _ = Task.Run(() => ConnectLoopAsync(_cts.Token));
        await Task.CompletedTask;
    }

    private async Task ConnectLoopAsync(CancellationToken token)
    {
        int retries = 0;
        const int maxRetries = 3;
        // The upper bound of maxRetries + 1 is never reached, because the catch below breaks as
        // soon as retries reaches maxRetries.
        while (!token.IsCancellationRequested && retries < maxRetries + 1)
        {
            try
            {
                RaiseState(AgentState.Connecting);
                Log($"Connectant a {_config.MeshServer}");
                await DoConnectAsync(token);
                // A normal return means the receive loop ended with the socket closed, so the
                // counter resets and the loop reconnects immediately with no delay.
                retries = 0;
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                retries++;
                Log($"Error connexió (intent {retries}/{maxRetries}): {ex.Message}");
                // Trace: the first failure sets retries to 1, and the second to 2, each followed
                // by a 5 s wait. The third failure reaches 3, raises Error, and stops, so three
                // attempts are made in a row.
                if (retries >= maxRetries)
                {
                    RaiseState(AgentState.Error);
                    break;
                }
                await Task.Delay(5000, token).ConfigureAwait(false);
            }
        }
    }

    private async Task DoConnectAsync(CancellationToken token)
    {
        // The key and certificate are made once, so every reconnect presents the same device.
        if (_agentCert == null)
        {
            _rsa = RSA.Create(3072);
            var req = new CertificateRequest("CN=MeshAgent", _rsa, HashAlgorithmName.SHA384, RSASignaturePadding.Pkcs1);
            _agentCert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        }

        // The previous socket and its captured certificate are dropped first, so a failed TLS
        // capture on this attempt cannot reuse a stale certificate.
        _ws?.Dispose();
        _serverTlsCert?.Dispose();
        _serverTlsCert = null;
        _ws = new ClientWebSocket();
        // The callback accepts every certificate and keeps a copy. The check on the server comes
        // later, in the handshake, through the configured server ID and the server's signature.
        _ws.Options.RemoteCertificateValidationCallback = (_, cert, _, _) =>
        {
            if (cert is not null) _serverTlsCert = new X509Certificate2(cert);
            return true;
        };
        var uri = new Uri(_config.MeshServer);
        await _ws.ConnectAsync(uri, token);
        Log("WebSocket connectat");

        if (_serverTlsCert != null)
            Log("TLS cert capturada: " + Convert.ToHexString(SHA384.HashData(_serverTlsCert.RawData)).ToLower());
        else
            Log("AVÍS: TLS cert no capturada");

        // Cleared before the handshake so that help requests made during a reconnect are ignored
        // until authentication succeeds again.
        _handshakeDone = false;
        await PerformHandshakeAsync(token);
        _handshakeDone = true;
        Log("Handshake OK");
        await SendCoreInfoAsync(token);
        // The network info payload goes out as its own text message straight after CoreInfo.
        await _ws.SendAsync(Encoding.UTF8.GetBytes(SysInfoCollectorMac.BuildNetInfoPayload()), WebSocketMessageType.Text, true, token);
        Log("CoreInfo enviat — dispositiu registrat");
        RaiseState(AgentState.Connected);

        // Blocks for the lifetime of the connection; when it returns, ConnectLoopAsync starts a
        // new connection.
        await ReceiveLoopAsync(token);
    }

    // ---- Handshake ----
    private async Task PerformHandshakeAsync(CancellationToken token)
    {
        // Cmd1: [cmd 2B][serverID 48B][nonce 48B]
        byte[] serverID;
        // The SHA-384 of the TLS certificate is 48 bytes, which exactly fills the server ID slot
        // in Cmd1 and the signed data below.
        if (_serverTlsCert != null)
        {
            serverID = SHA384.HashData(_serverTlsCert.RawData);
        }
        else
        {
            // ServerIdBytes must yield at least 48 bytes, or the BlockCopy into cmd1 throws and
            // the attempt counts as a failure.
            serverID = _config.ServerIdBytes();
            Log("AVÍS: usant ServerID com a fallback per agentSeenCertHash");
        }
        var agentNonce = new byte[48];
        RandomNumberGenerator.Fill(agentNonce);

        // 98 bytes in total: command 0x0001 big-endian, server ID at bytes 2 to 49, and the agent
        // nonce at bytes 50 to 97.
        var cmd1 = new byte[2 + 48 + 48];
        cmd1[0] = 0x00; cmd1[1] = 0x01;
        Buffer.BlockCopy(serverID, 0, cmd1, 2, 48);
        Buffer.BlockCopy(agentNonce, 0, cmd1, 2 + 48, 48);
        Log($"Enviant Cmd1 ({cmd1.Length} bytes)...");
        await SendBinaryAsync(cmd1, token);

        var raw1 = await ReceiveMessageAsync(token);
        var serverCmd1 = raw1.Data;
        Log($"Server Cmd1 rebut: {raw1.Data.Length} bytes, hex: {Convert.ToHexString(raw1.Data[..Math.Min(raw1.Data.Length, 4)])}");
        if (serverCmd1.Length < 2 + 48 + 48)
            throw new InvalidDataException($"Server Cmd1 massa curt: {serverCmd1.Length}");
        var cmd1rx = (serverCmd1[0] << 8) | serverCmd1[1];
        if (cmd1rx != 0x0001)
            throw new InvalidDataException($"Cmd esperat 0x0001, rebut 0x{cmd1rx:X4}");
        // The server's Cmd1 uses the same layout, so its nonce occupies bytes 50 to 97; extra
        // trailing bytes are ignored.
        var serverNonce = serverCmd1[50..98];

        // Server Cmd2: payload = [cmd 2B][len 2B][cert DER][signature 384B]
        var raw2 = await ReceiveMessageAsync(token);
        var payload = raw2.Data;
        Log($"Server Cmd2 rebut: {payload.Length} bytes");
        if (payload.Length < 4)
            throw new InvalidDataException("Server Cmd2 massa curt");
        var cmd2rx = (payload[0] << 8) | payload[1];
        if (cmd2rx != 0x0002)
            throw new InvalidDataException($"Cmd esperat 0x0002, rebut 0x{cmd2rx:X4}");
        // The certificate length is a big-endian 16-bit value. For example, 0x04 0xB0 gives 1200,
        // so the payload needs at least 4 + 1200 + 384 = 1588 bytes.
        int certLenRaw = (payload[2] << 8) | payload[3];
        if (payload.Length < 4 + certLenRaw + 384)
            throw new InvalidDataException($"Server Cmd2 massa curt per cert+sig: {payload.Length}");

        var serverCertDer = payload[4..(4 + certLenRaw)];
        var serverSig = payload[(4 + certLenRaw)..(4 + certLenRaw + 384)];
        Log($"Server cert DER: {certLenRaw} bytes");

        // Verifica serverTlsCert: SHA384(serverCertDer) == _config.ServerIdBytes()
        var computedServerID = SHA384.HashData(serverCertDer);
        var expectedServerID = _config.ServerIdBytes();
        if (!computedServerID.SequenceEqual(expectedServerID))
        {
            Log("AVÍS: ServerID no coincideix");
            Log("  Esperat:  " + Convert.ToHexString(expectedServerID).ToLower());
            Log("  Rebut:    " + Convert.ToHexString(computedServerID).ToLower());
            throw new InvalidDataException("ServerID no coincideix");
        }
        else
        {
            Log("ServerID verificat OK");
        }

        // Verifica signatura RSA del servidor (SHA384 + Pkcs1)
        // MeshCentral signa: tlsCertificate(48B) + clientNonce(48B) + serverNonce(48B)
        byte[] fullMsg = [.. serverID, .. agentNonce, .. serverNonce];
        using var serverCert = new X509Certificate2(serverCertDer);
        using var serverRsa = serverCert.GetRSAPublicKey()!;
        if (!serverRsa.VerifyData(fullMsg, serverSig, HashAlgorithmName.SHA384, RSASignaturePadding.Pkcs1))
        {
            Log("AVÍS: Signatura servidor no verificada");
            throw new InvalidDataException("Signatura servidor no verificada");
        }
        else
            Log("Signatura servidor OK");

        // Calcula X = SHA384(serverID + serverNonce + agentNonce) — el que signa l'agent
        byte[] dataToSign = [.. serverID, .. serverNonce, .. agentNonce];
        // _rsa and _agentCert are non-null here because DoConnectAsync creates them before the
        // handshake runs.
        var agentSig = _rsa!.SignData(dataToSign, HashAlgorithmName.SHA384, RSASignaturePadding.Pkcs1);

        var cmd2 = BuildCmd2(_agentCert!.RawData, agentSig);
        Log($"Enviant agent Cmd2 ({cmd2.Length} bytes)...");
        await SendBinaryAsync(cmd2, token);

        // Cmd3: informació de l'agent
        var cmd3 = BuildCmd3();
        Log($"Enviant Cmd3 ({cmd3.Length} bytes)...");
        await SendBinaryAsync(cmd3, token);

        var resp4 = await ReceiveMessageAsync(token);
        Log($"Cmd4 rebut: {resp4.Data.Length} bytes");
        // A wrong or missing Cmd4 is only logged; the connection still proceeds to CoreInfo.
        var cmd4Type = resp4.Data.Length >= 2 ? ((resp4.Data[0] << 8) | resp4.Data[1]) : -1;
        if (cmd4Type != 4)
            Log($"AVÍS: Cmd4 esperat 0x0004, rebut 0x{cmd4Type:X4}");
        else
            Log("Auth completada (Cmd4 OK)");
    }

    /// <summary>
    /// Produces command 0x0002, a 16-bit big-endian certificate length, the DER certificate and the
    /// signature. The certificate must be under 65536 bytes, since only the low two length bytes
    /// are written.
    /// </summary>
    private static byte[] BuildCmd2(byte[] certDer, byte[] sig)
    {
        using var ms = new MemoryStream();
        ms.Write([0x00, 0x02]);
        ms.WriteByte((byte)(certDer.Length >> 8));
        ms.WriteByte((byte)(certDer.Length & 0xFF));
        ms.Write(certDer);
        ms.Write(sig);
        return ms.ToArray();
    }

    /// <summary>
    /// Layout: command 0x0003, four big-endian 32-bit values, the raw mesh ID bytes, one more
    /// 32-bit value, a 16-bit name length, then the UTF-8 machine name.
    /// </summary>
    private byte[] BuildCmd3()
    {
        var machineName = Environment.MachineName;
        var machineNameBytes = Encoding.UTF8.GetBytes(machineName);
        var meshId = _config.MeshIdBytes();
        // The value is 6 on Arm64 and 16 on every other process architecture.
        uint platformId = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture
            == System.Runtime.InteropServices.Architecture.Arm64 ? 6u : 16u;
        using var ms = new MemoryStream();
        ms.Write([0x00, 0x03]);
        WriteUInt32BE(ms, 0x00000001);
        WriteUInt32BE(ms, platformId);
        WriteUInt32BE(ms, 0x00000000);
        WriteUInt32BE(ms, 0x00000005);
        ms.Write(meshId);
        WriteUInt32BE(ms, 0x0000000D);
        ms.WriteByte((byte)(machineNameBytes.Length >> 8));
        ms.WriteByte((byte)(machineNameBytes.Length & 0xFF));
        ms.Write(machineNameBytes);
        return ms.ToArray();
    }

    /// <summary>
    /// Writes the most significant byte first; for example, 0x0000000D becomes 00 00 00 0D.
    /// </summary>
    private static void WriteUInt32BE(Stream s, uint v)
    {
        s.WriteByte((byte)(v >> 24));
        s.WriteByte((byte)(v >> 16));
        s.WriteByte((byte)(v >> 8));
        s.WriteByte((byte)(v & 0xFF));
    }

    // ---- CoreInfo i connexió ----
    private async Task SendCoreInfoAsync(CancellationToken token)
    {
        // The single reported user is formed as machine name, backslash, then user name.
        var userName = Environment.MachineName + "\\" + Environment.UserName;
        var osDesc = GetOsDescription();
        var msg = new
        {
            action   = "coreinfo",
            value    = "v1.0",
            caps     = 13,
            domain   = false,
            meshid   = _config.MeshId,
            users    = new[] { userName },
            osdesc   = osDesc
        };
        await SendJsonAsync(msg, token);
    }

    // ---- Help session (cridada des de la UI) ----
    public void RequestHelp()
    {
        // Fire-and-forget: send errors surface only as an unobserved task, and _helpActive is
        // already true even if the send fails.
        if (!_handshakeDone) return;
        _helpActive = true;
        _ = SendHelpSessionAsync(true);
    }

    public void RequestCancelHelp()
    {
        // Cancelling when help is inactive does nothing, so the cancel message is sent at most
        // once per request.
        if (!_handshakeDone || !_helpActive) return;
        _helpActive = false;
        _ = SendHelpSessionAsync(false);
        _streamer?.Dispose();
        _streamer = null;
    }

    private async Task SendHelpSessionAsync(bool active)
    {
        var userName = Environment.MachineName + "\\" + Environment.UserName;
        // An active session maps the user to a label; an inactive one serialises as an empty
        // object, which clears the help session list.
        object sessions = active
            ? new Dictionary<string, string> { [userName] = "Assistència ràpida Velmora" }
            : new { };

        var msg = new {
            action = "sessions",
            type   = "help",
            value  = sessions
        };
        await SendJsonAsync(msg, CancellationToken.None);
        Log(active ? "Help session activada" : "Help session cancel·lada");
    }

    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        // The loop stops on cancellation, a non-open socket, or a Close frame. A receive that
        // throws ends it too, and DoConnectAsync passes the error back to the retry logic.
        while (!token.IsCancellationRequested && _ws?.State == WebSocketState.Open)
        {
            var (msgType, data) = await ReceiveMessageAsync(token);

            if (msgType == WebSocketMessageType.Close)
                break;

            WebSocketMessageType payloadType = msgType;

            // Binari que realment és JSON (MeshCentral a vegades envia control messages
            // com a binari amb contingut JSON)
            if (msgType == WebSocketMessageType.Binary && data.Length > 0 && data[0] == (byte)'{')
                payloadType = WebSocketMessageType.Text;

            // Binary frames that do not start with '{' are dropped without any handling.
            if (payloadType == WebSocketMessageType.Text)
                HandleJsonMessage(Encoding.UTF8.GetString(data));
        }
    }

    private void HandleJsonMessage(string json)
    {
        try
        {
            var node = JsonNode.Parse(json);
            // GetValue throws if action is not a string; the catch below logs that, and the
            // message is ignored.
            var action = node?["action"]?.GetValue<string>();
            switch (action)
            {
                case "ping":
                    _ = SendJsonAsync(new { action = "pong" }, CancellationToken.None);
                    break;
                case "sysinfo":
                    // Server demana info del sistema
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            string sysInfoPayload = SysInfoCollectorMac.BuildSysInfoPayload();
                            if (!string.IsNullOrEmpty(sysInfoPayload))
                            {
                                var sysInfoBytes = Encoding.UTF8.GetBytes(sysInfoPayload);
                                await _ws!.SendAsync(sysInfoBytes, WebSocketMessageType.Text, true, CancellationToken.None);
                            }
                        }
                        catch (Exception ex) { Log("Error sysinfo: " + ex.Message); }
                    });
                    break;
                // The when guard applies to both patterns, so "tunnel" always matches, but "msg"
                // matches only when its type is "tunnel".
                case "tunnel" or "msg" when (action == "tunnel" || node?["type"]?.GetValue<string>() == "tunnel"):
                {
                    var tunnelUrl = node?["value"]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(tunnelUrl))
                    {
                        // Monitor tunnels are served whatever the help flag is; only other tunnels
                        // depend on _helpActive.
                        if (tunnelUrl.Contains("sitmon=1"))
                        {
                            Log("Monitor tunnel rebut");
                            _ = Task.Run(() => HandleMonitorTunnelAsync(tunnelUrl, CancellationToken.None));
                        }
                        else if (_helpActive)
                        {
                            Log("Tunnel rebut: " + tunnelUrl);
                            RaiseState(AgentState.TechConnected);
                            TunnelRequested?.Invoke(tunnelUrl);
                            StartDesktopStreamer(tunnelUrl);
                        }
                        else
                        {
                            // El tècnic ha obert la pàgina de connexió sense sol·licitar assistència.
                            // Rebutgem el tunnel i mostrem un missatge clar al tècnic.
                            Log("Tunnel rebutjat (no autoritzat): " + tunnelUrl);
                            // Not awaited; RejectTunnelAsync catches its own exceptions, so the
                            // message handler never waits for it.
                            RejectTunnelAsync(tunnelUrl);
                        }
                    }
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Log("Error parsejant JSON: " + ex.Message);
        }
    }

    private async Task<(WebSocketMessageType Type, byte[] Data)> ReceiveMessageAsync(CancellationToken token)
    {
        using var ms = new MemoryStream();
        var buf = new byte[8192];
        WebSocketReceiveResult result;
        do
        {
            // Fragments are collected until EndOfMessage; the returned type is that of the last
            // frame, and a Close frame yields empty data.
            result = await _ws!.ReceiveAsync(buf, token);
            ms.Write(buf, 0, result.Count);
        } while (!result.EndOfMessage);
        return (result.MessageType, ms.ToArray());
    }

    private async Task SendBinaryAsync(byte[] data, CancellationToken token)
    {
        await _ws!.SendAsync(data, WebSocketMessageType.Binary, true, token);
    }

    private async Task SendJsonAsync(object obj, CancellationToken token)
    {
        // Anonymous objects serialise with their property names as written, which gives the
        // lowercase keys the server expects.
        var json  = JsonSerializer.Serialize(obj);
        var bytes = Encoding.UTF8.GetBytes(json);
        await _ws!.SendAsync(bytes, WebSocketMessageType.Text, true, token);
    }

    private static string GetOsDescription()
    {
        try
        {
            // A macOS description comes from sw_vers plus the model-based device type; a blank
            // version line becomes "Unknown".
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.OSX))
            {
                var psi = new System.Diagnostics.ProcessStartInfo("sw_vers", "-productVersion")
                    { RedirectStandardOutput = true, UseShellExecute = false };
                using var p = System.Diagnostics.Process.Start(psi);
                var ver = p?.StandardOutput.ReadLine()?.Trim() ?? "Unknown";
                var tipo = DetectDeviceType();
                return $"macOS {ver} ({tipo})";
            }
            else
            {
                var v = Environment.OSVersion.Version;
                // Example: version 10.0.22631 has build 22631 ≥ 22000, giving "Windows 11"; build
                // 19045 gives "Windows 10".
                return (v.Major == 10 && v.Build >= 22000) ? "Windows 11" : "Windows 10";
            }
        }
        catch { return "macOS"; }
    }

    private static string DetectDeviceType()
    {
        try
        {
            // Detecta tipus: exemple "MacBookPro18,1" -> Laptop, "Macmini9,1" -> Mini, etc.
            var psi = new System.Diagnostics.ProcessStartInfo("sysctl", "-n hw.model")
                { RedirectStandardOutput = true, UseShellExecute = false };
            using var p = System.Diagnostics.Process.Start(psi);
            var model = p?.StandardOutput.ReadLine()?.Trim() ?? "";

            // Checks run in order; a model containing none of the words, or an empty model from a
            // failed read, falls through to "Desktop".
            if (model.Contains("Book", StringComparison.OrdinalIgnoreCase)) return "Laptop";
            if (model.Contains("Mini", StringComparison.OrdinalIgnoreCase)) return "Mini";
            if (model.Contains("Server", StringComparison.OrdinalIgnoreCase)) return "Server";

            // Per defecte Desktop
            return "Desktop";
        }
        catch { return "Desktop"; }
    }

    private bool ValidateTunnelCertificate(X509Certificate? cert, SslPolicyErrors errors)
    {
        // A certificate that passes normal validation is accepted; otherwise it must be
        // byte-identical to the one captured on the main connection, and none is accepted before
        // that capture.
        if (errors == SslPolicyErrors.None) return true;
        var serverCert = _serverTlsCert;
        return cert is not null && serverCert is not null
            && cert.GetRawCertData().AsSpan().SequenceEqual(serverCert.RawData);
    }

    private void RaiseState(AgentState state) => StateChanged?.Invoke(state);
    /// <summary>
    /// Adds a local time prefix such as [14:05:09] before raising LogMessage.
    /// </summary>
    private void Log(string msg) => LogMessage?.Invoke($"[{DateTime.Now:HH:mm:ss}] {msg}");

    // Fer que el tècnic vegi missatge clar des del browser:
    //   1. ACK desktop (ack=1) → MeshCentral ho reconeix, no espera resposta del agent
    //   2. Frame JPEG amb missatge en català
    //   3. Després de 8s → close WS
    private async Task RejectTunnelAsync(string tunnelUrl)
    {
        try
        {
            var baseUrl = _config.MeshServer.Replace("/agent.ashx", "/");
            var wsUrl = tunnelUrl.StartsWith("*/") ? baseUrl.TrimEnd('/') + "/" + tunnelUrl[2..] : tunnelUrl;
            using var ws = new ClientWebSocket();
            ws.Options.RemoteCertificateValidationCallback = (_, cert, _, errors) => ValidateTunnelCertificate(cert, errors);
            // This 10 s limit covers the connect, the first read, the sends and the 8 s delay. If
            // setup takes over 2 s, the delay is cancelled and the socket is disposed without a
            // close frame.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await ws.ConnectAsync(new Uri(wsUrl), cts.Token);

            // Llegeix el primer missatge (cookie del web)
            byte[] buf = new byte[64];
            WebSocketReceiveResult recv;
            // Only the message type matters here, so the 64-byte buffer may take partial reads of
            // a longer text message.
            do { recv = await ws.ReceiveAsync(buf, cts.Token); }
            while (recv.MessageType != WebSocketMessageType.Text);

            // ACK controller→agent: aturar només keepalive, mantenir canal
            var ack = new byte[] { 0x00, 0x07, 0x00, 0x08, 0x05, 0x00, 0x02, 0xD0 };
            await ws.SendAsync(ack, WebSocketMessageType.Binary, true, cts.Token);

            // Frame JPEG 1280x720 amb missatge "Accés no autoritzat"
            var jpeg = RenderRejectFrame(1280, 720);
            // The 16-bit length field counts the 8-byte header plus the JPEG, so it only describes
            // frames under 65536 bytes.
            int dataLen = jpeg.Length + 8;
            var frame = new byte[dataLen];
            frame[0] = 0x00; frame[1] = 0x03;
            frame[2] = (byte)(dataLen >> 8);
            frame[3] = (byte)(dataLen & 0xFF);
            frame[4] = 0; frame[5] = 0; frame[6] = 0; frame[7] = 0;  // offset X/Y
            Buffer.BlockCopy(jpeg, 0, frame, 8, jpeg.Length);
            await ws.SendAsync(frame, WebSocketMessageType.Binary, true, cts.Token);

            // Mantenir tunnel viu 8 segons perquè el tècnic vegi el missatge
            await Task.Delay(8000, cts.Token).ConfigureAwait(false);
            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
        }
        catch { }
    }

    // Renderitza un frame 1280x720 amb missatge "Accés no autoritzat" i l'instrucció
    private static byte[] RenderRejectFrame(int w, int h)
    {
        using var surface = SkiaSharp.SKSurface.Create(new SkiaSharp.SKImageInfo(w, h, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque));
        var canvas = surface.Canvas;
        canvas.Clear(new SkiaSharp.SKColor(20, 20, 20));

        // Requadre central amb vora vermella
        int boxW = 500, boxH = 120;
        // For 1280×720, the box starts at x = (1280 − 500) / 2 = 390 and y = (720 − 120) / 2 =
        // 300, which centres it.
        int boxX = (w - boxW) / 2, boxY = (h - boxH) / 2;
        using var boxPaint = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(45, 45, 48), IsAntialias = true };
        canvas.DrawRect(new SkiaSharp.SKRect(boxX, boxY, boxX + boxW, boxY + boxH), boxPaint);
        using var borderPaint = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(239, 68, 68), IsStroke = true, StrokeWidth = 2, IsAntialias = true };
        canvas.DrawRect(new SkiaSharp.SKRect(boxX, boxY, boxX + boxW, boxY + boxH), borderPaint);

        using var titlePaint = new SkiaSharp.SKPaint { Color = new SkiaSharp.SKColor(239, 68, 68), TextSize = 18, IsAntialias = true, TextAlign = SkiaSharp.SKTextAlign.Center, FakeBoldText = true };
        canvas.DrawText("Accés no autoritzat", boxX + boxW / 2f, boxY + 38, titlePaint);

        using var textPaint = new SkiaSharp.SKPaint { Color = SkiaSharp.SKColors.White, TextSize = 14, IsAntialias = true, TextAlign = SkiaSharp.SKTextAlign.Center };
        canvas.DrawText("El client no ha sol·licitat assistència remota.", boxX + boxW / 2f, boxY + 68, textPaint);
        canvas.DrawText("Demana-li que cliqui el botó 'Sol·licitar assistència'.", boxX + boxW / 2f, boxY + 90, textPaint);

        using var image = surface.Snapshot();
        // Encoded as JPEG at quality 85; the opaque BGRA surface means no alpha channel needs
        // dropping.
        using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 85);
        return data.ToArray();
    }

    // ---- Monitor tunnel (hardware monitor) ----
    private async Task HandleMonitorTunnelAsync(string tunnelUrl, CancellationToken token)
    {
        var baseUrl = _config.MeshServer.Replace("/agent.ashx", "/");
        var wsUrl = tunnelUrl.StartsWith("*/") ? baseUrl.TrimEnd('/') + "/" + tunnelUrl[2..] : tunnelUrl;
        using var ws = new ClientWebSocket();
        ws.Options.RemoteCertificateValidationCallback = (_, cert, _, errors) => ValidateTunnelCertificate(cert, errors);
        try
        {
            // A failed connect only logs. Any other exception from this method escapes into the
            // Task.Run task that started it.
            await ws.ConnectAsync(new Uri(wsUrl), token);
        }
        catch (Exception ex)
        {
            Log("Monitor tunnel connect error: " + ex.Message);
            return;
        }

        // Rep 'c' del controller (server→agent)
        var buf = new byte[256];
        var result = await ws.ReceiveAsync(buf, token);
        var msg = Encoding.UTF8.GetString(buf, 0, result.Count);
        // Any first message other than the text "c" ends the tunnel silently, and the socket is
        // disposed without a close frame.
        if (msg != "c") return;

        // Respon amb 'c' a server (agent→server)
        await ws.SendAsync(Encoding.UTF8.GetBytes("c"), WebSocketMessageType.Text, true, token);
        Log("Monitor tunnel actiu");

        // One update before the timer starts, so the first snapshot, sent a second later, is based
        // on two readings.
        HardwareMonitorMac.Update();

        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        // The caller passes CancellationToken.None, so the loop ends only when the socket leaves
        // the Open state or a wait or send throws.
        while (!token.IsCancellationRequested && ws.State == WebSocketState.Open)
        {
            try
            {
                await timer.WaitForNextTickAsync(token);
                HardwareMonitorMac.Update();
                var snap = HardwareMonitorMac.GetSnapshot();
                var json = snap.ToJsonString();
                var bytes = Encoding.UTF8.GetBytes(json);
                await ws.SendAsync(bytes, WebSocketMessageType.Text, true, token);
            }
            catch { break; }
        }

        try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None); }
        catch { }
    }

    private void StartDesktopStreamer(string tunnelUrl)
    {
        // No iniciem el streamer si l'usuari no ha activat l'assistència
        if (!_helpActive) return;
        // The previous streamer is disposed so two streams never share the session.
        _streamer?.Dispose();
        var baseUrl = _config.MeshServer.Replace("/agent.ashx", "/");
        _streamer = new DesktopStreamerMac(tunnelUrl, baseUrl);
        // Streamer messages are passed on as they are, without the timestamp prefix that Log adds.
        _streamer.LogMessage += msg => LogMessage?.Invoke(msg);
        _streamer.Start();
    }

    public void Disconnect()
    {
        // The close frame goes out after any send already queued (such as the withdrawn help)
        // and before the cancel, which aborts the socket under the pending receive.
        Task.Run(async () =>
        {
            try
            {
                // The close attempt is given at most 2 seconds and any error is ignored, so
                // Disconnect always goes on to cancel.
                if (_ws?.State == WebSocketState.Open)
                    await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            }
            catch { }
        }).Wait(TimeSpan.FromSeconds(2));
        _cts.Cancel();
    }

    public void Dispose()
    {
        // Cancellation signals the loop but is not awaited, so the receive may still be running
        // while the socket and keys are disposed.
        _cts.Cancel();
        _ws?.Dispose();
        _rsa?.Dispose();
        _agentCert?.Dispose();
        _serverTlsCert?.Dispose();
        _streamer?.Dispose();
    }
}
