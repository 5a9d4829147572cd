using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace AlveNex.Tests;

/// <summary>Les feines de l'agent (jobs.md 1-7) contra el substitut del servidor.</summary>
public class AgentJobsTests
{
    [Fact]
    public async Task Job1_ConnectsWithVerifiedHandshakeAndRegisters()
    {
        using var server = new MeshServerStandIn();
        using var agent = await MeshServerStandIn.ConnectAgentAsync();

        // The summary says "verificada" only when the agent's signature over the certificate hash
        // and both nonces checks out; coreinfo and netinfo then show the agent registered after
        // the handshake.
        Assert.Contains("signatura verificada", server.WaitFor(l => l.StartsWith("handshake:")));
        server.WaitFor(l => l.StartsWith("agent: {\"action\":\"coreinfo\""));
        server.WaitFor(l => l.StartsWith("agent: {\"action\":\"netinfo\""));
    }

    [Fact]
    public async Task Job2_RetriesEndInErrorThenRetryConnects()
    {
        using (var agent = await MeshServerStandIn.ConnectAgentAsync(AgentState.Error)) { }

        MeshAgent retried;
        string key;
        using (var server = new MeshServerStandIn())
        {
            retried = await MeshServerStandIn.ConnectAgentAsync();
            // The summary ends with ", clau " and the first 16 hex digits of the SHA-384 of the
            // agent's public key, so index 1 of the split is that fingerprint.
            key = server.WaitFor(l => l.StartsWith("handshake:")).Split(", clau ")[1];
        }

        // Una connexió caiguda es refà amb la mateixa clau: el servidor hi veu el mateix dispositiu
        using (retried)
        using (var restarted = new MeshServerStandIn())
            Assert.EndsWith(", clau " + key, restarted.WaitFor(l => l.StartsWith("handshake:"), 30000));
    }

    [Fact]
    public async Task Job3_HelpRequestAndCancelReachServer()
    {
        using var server = new MeshServerStandIn();
        using var agent = await MeshServerStandIn.ConnectAgentAsync();

        agent.RequestHelp();
        // The help message carries a sessions object keyed by machine name and user name joined by
        // a backslash.
        var help = JsonNode.Parse(server.WaitFor(l => l.Contains("\"sessions\""))[7..])!;
        Assert.Equal("help", (string?)help["type"]);
        Assert.NotNull(help["value"]![Environment.MachineName + "\\" + Environment.UserName]);

        agent.RequestCancelHelp();
        // Cancelling is seen as a further sessions message whose value is an empty object.
        server.WaitFor(l => l.Contains("\"sessions\"") && l.Contains("\"value\":{}"));
    }

    [Fact]
    public async Task Job4_PingIsAnsweredWithPong()
    {
        using var server = new MeshServerStandIn();
        using var agent = await MeshServerStandIn.ConnectAgentAsync();

        server.Send("{\"action\":\"ping\"}");
        server.WaitFor(l => l == "agent: {\"action\":\"pong\"}");
    }

    [Fact]
    public async Task Job5_SysinfoHashIsSha384OfDataWithoutHash()
    {
        using var server = new MeshServerStandIn();
        using var agent = await MeshServerStandIn.ConnectAgentAsync();

        server.Send("{\"action\":\"sysinfo\"}");
        // Gathering sysinfo can be slow, hence the 40 s wait instead of the default 20 s.
        var data = JsonNode.Parse(server.WaitFor(l => l.StartsWith("agent: {\"action\":\"sysinfo\""), 40000)[7..])!["data"]!.AsObject();
        var hash = (string)data["hash"]!;
        data.Remove("hash");

        // The hash passes only if re-serialising the data without "hash" gives exactly the agent's
        // bytes, so key order and compact form must match; it is compared as lower-case hex.
        Assert.Equal(Convert.ToHexString(SHA384.HashData(Encoding.UTF8.GetBytes(data.ToJsonString()))).ToLower(), hash);
        Assert.NotNull(data["hardware"]!["windows"]!["osinfo"]);
        Assert.Equal(Environment.ProcessorCount.ToString(), (string?)data["hardware"]!["windows"]!["cpu"]![0]!["NumberOfLogicalProcessors"]);
        Assert.NotNull(data["hardware"]!["windows"]!["volumes"]);
        Assert.NotNull(data["sit"]);
        Assert.NotNull(data["firewall"]);
    }

    [Fact]
    public async Task Job6_MonitorTunnelStreamsSnapshots()
    {
        using var server = new MeshServerStandIn();
        using var agent = await MeshServerStandIn.ConnectAgentAsync();
        using var load = new CancellationTokenSource(TimeSpan.FromSeconds(4));
        // Spins a core for 4 s so the snapshot's cpu figure is above zero.
        _ = Task.Run(() => { while (!load.IsCancellationRequested) { } });

        server.Send("{\"action\":\"msg\",\"type\":\"tunnel\",\"value\":\"*/meshrelay.ashx?id=2&sitmon=1\"}");
        server.WaitFor(l => l == "relay text: c");
        // skip: 1 takes the second JSON snapshot on the relay, not the first.
        var second = server.WaitFor(l => l.StartsWith("relay text: {"), skip: 1);
        var snap = JsonNode.Parse(second["relay text: ".Length..])!;

        Assert.True((double)snap["cpu"]! > 0, second);
        Assert.True((double)snap["ramPct"]! > 0, second);
        Assert.True((double)snap["ramTotalGb"]! > 0);
        Assert.NotEmpty(snap["net"]!.AsObject());
        Assert.NotNull(snap["discs"]);
    }

    [Fact]
    public async Task Job7_DesktopTunnelWithoutHelpGetsRejectFrame()
    {
        using var server = new MeshServerStandIn();
        using var agent = await MeshServerStandIn.ConnectAgentAsync();

        server.Send("{\"action\":\"msg\",\"type\":\"tunnel\",\"value\":\"*/meshrelay.ashx?id=1\"}");
        // Command 7 with length 8 ends in the screen size: 0x0500 = 1280 by 0x02D0 = 720, the same
        // size the frame is decoded to below.
        Assert.EndsWith("0007000805000" + "2D0", server.WaitFor(l => l.StartsWith("relay cmd 7 ")));
        var frame = server.WaitFor(l => l.Contains(" frame "));
        // The saved frame's path follows " frame ", which is 7 characters long.
        using var bitmap = SkiaSharp.SKBitmap.Decode(frame[(frame.IndexOf(" frame ") + 7)..]);
        Assert.Equal((1280, 720), (bitmap.Width, bitmap.Height));
        // Without a help request, the tunnel must close by itself within 15 s.
        server.WaitFor(l => l == "relay: tancat", 15000);
    }
}
