// Substitut del servidor MeshCentral (no es pot tenir aquí): fa el handshake de l'agent de veritat,
// mostra el que l'agent envia i fa de tècnic al relay. No té comptes, ni base de dades, ni respostes
// fetes: tot el que rep l'agent s'escriu a l'entrada estàndard.
//   dotnet run --project stubs/meshserver -- [port] [carpeta de frames]
//   línia "{...}"      → missatge de text a l'agent connectat
//   línia "relay <hex>" → missatge binari a l'última connexió del relay
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

// Stands in for the server on localhost over HTTPS, using the PEM certificate and key copied
// beside the binary. /agent.ashx runs the agent's binary handshake: nonces are exchanged, and
// RSA-SHA384 signatures over the certificate hash and both nonces go each way. The agent's info
// block is then read, and every text message after it is printed. /meshrelay.ashx greets with "c",
// prints text and decodes binary commands, saving command-3 payloads as numbered JPEG files. The
// input loop forwards lines to the most recently accepted agent or relay socket.
int port = args.Length > 0 ? int.Parse(args[0]) : 4443;
string framesDir = Path.GetFullPath(args.Length > 1 ? args[1] : "frames");
using var cert = X509Certificate2.CreateFromPemFile(
    Path.Combine(AppContext.BaseDirectory, "server-cert.pem"), Path.Combine(AppContext.BaseDirectory, "server-key.pem"));
byte[] certHash = SHA384.HashData(cert.RawData);
WebSocket? agent = null, relay = null;
int frameCount = 0;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, l => l.UseHttps(cert)));
var app = builder.Build();
app.UseWebSockets();

app.Map("/agent.ashx", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    using var ws = await context.WebSockets.AcceptWebSocketAsync();
    var cmd1 = (await ReceiveAsync(ws)).Data;            // [1][tlsHash 48][agentNonce 48]
    var agentNonce = cmd1[50..98];
    var serverNonce = RandomNumberGenerator.GetBytes(48);
    await SendAsync(ws, [0x00, 0x01, .. certHash, .. serverNonce]);
    using (var rsa = cert.GetRSAPrivateKey()!)
    {
        var sig = rsa.SignData([.. certHash, .. agentNonce, .. serverNonce], HashAlgorithmName.SHA384, RSASignaturePadding.Pkcs1);
        var der = cert.RawData;
        await SendAsync(ws, [0x00, 0x02, (byte)(der.Length >> 8), (byte)der.Length, .. der, .. sig]);
    }
    var cmd2 = (await ReceiveAsync(ws)).Data;            // [2][u16 len][cert][signatura]
    int certLen = (cmd2[2] << 8) | cmd2[3];
    using var agentCert = X509CertificateLoader.LoadCertificate(cmd2[4..(4 + certLen)]);
    using var agentRsa = agentCert.GetRSAPublicKey()!;
    byte[] signedByAgent = [.. certHash, .. serverNonce, .. agentNonce];
    bool verified = agentRsa.VerifyData(signedByAgent, cmd2[(4 + certLen)..],
        HashAlgorithmName.SHA384, RSASignaturePadding.Pkcs1);
    var cmd3 = (await ReceiveAsync(ws)).Data;            // [3][u32 x4][MeshID 48][u32][u16 len][host]
    string meshId = Convert.ToHexString(cmd3[18..66]);
    int hostLen = (cmd3[70] << 8) | cmd3[71];
    string host = Encoding.UTF8.GetString(cmd3, 72, hostLen);
    Console.WriteLine($"handshake: signatura {(verified ? "verificada" : "NO verificada")}, MeshID {meshId}, host {host}, clau {Convert.ToHexString(SHA384.HashData(agentCert.GetPublicKey()))[..16]}");
    if (!verified) return;
    await SendAsync(ws, [0x00, 0x04]);

    agent = ws;
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var (type, data) = await ReceiveAsync(ws);
            if (type == WebSocketMessageType.Close) break;
            Console.WriteLine("agent: " + Encoding.UTF8.GetString(data));
        }
    }
    catch (WebSocketException) { }
    Console.WriteLine("agent desconnectat");
});

app.Map("/meshrelay.ashx", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    using var ws = await context.WebSockets.AcceptWebSocketAsync();
    relay = ws;
    Console.WriteLine("relay: connectat " + context.Request.QueryString);
    await ws.SendAsync(Encoding.UTF8.GetBytes("c"), WebSocketMessageType.Text, true, CancellationToken.None);
    try
    {
        while (ws.State == WebSocketState.Open)
        {
            var (type, data) = await ReceiveAsync(ws);
            if (type == WebSocketMessageType.Close) break;
            if (type == WebSocketMessageType.Text) { Console.WriteLine("relay text: " + Encoding.UTF8.GetString(data)); continue; }
            PrintCommand(data);
        }
    }
    catch (WebSocketException) { }
    Console.WriteLine("relay: tancat");
});

void PrintCommand(byte[] data)
{
    if (data.Length < 4) { Console.WriteLine("relay binari: " + Convert.ToHexString(data)); return; }
    int cmd = (data[0] << 8) | data[1];
    var inner = cmd == 27 && data.Length >= 12 ? data[8..] : data;
    int innerCmd = (inner[0] << 8) | inner[1];
    string line = $"relay cmd {cmd} len {data.Length}" + (cmd == 27 ? $" (cmd {innerCmd})" : "")
        + ": " + Convert.ToHexString(inner, 0, Math.Min(inner.Length, 32));
    if (innerCmd == 3 && inner.Length > 8)
    {
        Directory.CreateDirectory(framesDir);
        var path = Path.Combine(framesDir, $"{Interlocked.Increment(ref frameCount):D5}.jpg");
        File.WriteAllBytes(path, inner[8..]);
        line += " frame " + path;
    }
    Console.WriteLine(line);
}

await app.StartAsync();
Console.WriteLine($"meshserver: escoltant a https://localhost:{port}, ServerID {Convert.ToHexString(certHash)}");
// Ctrl+C atura el servidor (ApplicationStopping); el final de l'entrada també
var stopping = new TaskCompletionSource();
app.Lifetime.ApplicationStopping.Register(() => stopping.TrySetResult());
while (true)
{
    var read = Task.Run(Console.ReadLine);
    if (await Task.WhenAny(read, stopping.Task) != read || read.Result is not { } input) break;
    try
    {
        if (input.StartsWith('{') && agent is { State: WebSocketState.Open } a)
            await a.SendAsync(Encoding.UTF8.GetBytes(input), WebSocketMessageType.Text, true, CancellationToken.None);
        else if (input.StartsWith("relay ") && relay is { State: WebSocketState.Open } r)
            await r.SendAsync(Convert.FromHexString(input[6..].Replace(" ", "")), WebSocketMessageType.Binary, true, CancellationToken.None);
        else if (input.Trim().Length > 0)
            Console.WriteLine("meshserver: cap connexió oberta per a aquesta línia");
    }
    catch (Exception ex) { Console.WriteLine("meshserver: " + ex.Message); }
}
await app.StopAsync();

static async Task<(WebSocketMessageType Type, byte[] Data)> ReceiveAsync(WebSocket ws)
{
    using var ms = new MemoryStream();
    var buf = new byte[65536];
    WebSocketReceiveResult result;
    do
    {
        result = await ws.ReceiveAsync(buf, CancellationToken.None);
        ms.Write(buf, 0, result.Count);
    } while (!result.EndOfMessage);
    return (result.MessageType, ms.ToArray());
}

static Task SendAsync(WebSocket ws, byte[] data) =>
    ws.SendAsync(data, WebSocketMessageType.Binary, true, CancellationToken.None);
