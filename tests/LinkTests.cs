using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelviLia.Tests;

/// <summary>
/// Each test is the plugin: it listens on loopback, runs the helper's Main against that port and talks
/// to it through Wire. ShowServer is the stand-in in stubs/, started with the README's arguments.
/// </summary>
public class LinkTests
{
    [Fact]
    public async Task PublisherAndPreviewerMeetThroughShowServer()
    {
        using var server = new ShowServerStandIn();
        var login = new Settings { BaseUrl = await server.Url, Username = "admin", Password = "secret" };
        await using (var publisher = await PluginEnd.Start(login with { Identity = "stage-camera" }))
        {
            await publisher.Until(p => Is(p, "state", "Connected"));
            // The four pixels have alphas 0, 85, 170 and 255, so the exact payload match at 504
            // holds only if each alpha reaches the previewer; Alpha.Push writes 0 into every
            // unpaired fill when alpha is received.
            byte[] frame = [10, 20, 30, 0, 40, 50, 60, 85, 70, 80, 90, 170, 100, 110, 120, 255];
            using var stop = new CancellationTokenSource();
            var feed = Task.Run(async () =>
            {
                while (!stop.IsCancellationRequested)
                {
                    // TickCount64 is in milliseconds, so multiplying by 1000 gives the microsecond
                    // timestamp that Alpha compares against its 100 ms window.
                    await publisher.Send(Wire.Video(frame, 2, 2, Environment.TickCount64 * 1000));
                    await publisher.Send(new(3, new byte[1920]));
                    await publisher.Send(new(4, JsonSerializer.SerializeToUtf8Bytes(new DataMessage("chat", "hi"u8.ToArray(), true, ""), Wire.Json)));
                    // The feed repeats because the relay forwards a message only to the members
                    // present when it arrives, so anything sent before the previewer joins is
                    // lost.
                    await Task.Delay(30);
                }
            });
            await using (var previewer = await PluginEnd.Start(login with { Publish = false, SourceId = "1", ReceiveAlpha = true }))
            {
                var sources = JsonNode.Parse((await previewer.Until(p => Is(p, "type", "sources"))).Data)!;
                Assert.Equal("stage-camera", sources["sources"]![0]!["identity"]!.GetValue<string>());
                await previewer.Until(p => Is(p, "state", "Connected"));
                await previewer.Until(p => p.Kind == 2 && p.Data[16..].SequenceEqual(frame));
                await previewer.Until(p => p.Kind == 3 && p.Data.Length == 1920);
                var message = JsonSerializer.Deserialize<DataMessage>((await previewer.Until(p => p.Kind == 4)).Data, Wire.Json)!;
                Assert.Equal(("chat", "hi", true, "stage-camera"), (message.Topic, Encoding.UTF8.GetString(message.Payload), message.Reliable, message.Identity));
            }
            stop.Cancel();
            await feed;
        }
        // Closing the publisher's link deleted its session.
        using var api = new ShowServerApi(login, _ => { });
        Assert.Empty((await api.Send("GET", "api/v1/webrtc/sources")).AsArray());
    }

    [Fact]
    public async Task WrongPasswordEndsInAuthenticationRequired()
    {
        using var server = new ShowServerStandIn();
        await using var plugin = await PluginEnd.Start(new Settings { BaseUrl = await server.Url, Username = "admin", Password = "wrong" });
        await plugin.Until(p => Is(p, "state", "AuthenticationRequired"));
    }

    [Fact]
    public async Task ControlDatagramsReachThePluginAndMalformedOnesAreDropped()
    {
        int port;
        // Binding port 0 and releasing it at once yields a free UDP port for the helper's control
        // gateway.
        using (var probe = new UdpClient(0)) port = ((IPEndPoint)probe.Client.LocalEndPoint!).Port;
        // No credentials: the session stops at AuthenticationRequired, and the gateway listens beside it.
        await using var plugin = await PluginEnd.Start(new Settings { BaseUrl = "http://localhost/", Publish = false }, port.ToString());
        await plugin.Until(p => Is(p, "state", "AuthenticationRequired"));
        // Bytes 8 and 9 read little-endian as 0x5000, byte 11 makes the big-endian version 14, and
        // byte 17 makes the count 2. The values are bytes 18 and 19 (255 and 0), and universe
        // bytes 14 and 15 are 0, giving the expected dmx JSON.
        var dmx = new byte[20]; "Art-Net\0"u8.CopyTo(dmx); dmx[9] = 0x50; dmx[11] = 14; dmx[17] = 2; dmx[18] = 255;
        // "/broken" has no NUL byte, so OscString returns null and ParseOsc drops it, which is why
        // only three results are expected.
        byte[][] datagrams = [[47, 116, 0, 0, 44, 102, 0, 0, 63, 128, 0, 0], "/broken"u8.ToArray(), dmx, """{"weights":{"jawOpen":0.5}}"""u8.ToArray()];
        using var udp = new UdpClient();
        foreach (var datagram in datagrams) await udp.SendAsync(datagram, new IPEndPoint(IPAddress.Loopback, port));
        // The expected JSON strings follow the send order, and Until skips any other Kind 1
        // packets, such as state reports, in between.
        foreach (var expected in new[] { """{"type":"osc","address":"/t","arguments":[1]}""", """{"type":"dmx","universe":0,"values":[255,0]}""", """{"type":"face","weights":{"jawOpen":0.5}}""" })
            Assert.Equal(expected, Encoding.UTF8.GetString((await plugin.Until(p => p.Kind == 1 && JsonNode.Parse(p.Data)?["type"]?.GetValue<string>() is "osc" or "dmx" or "face")).Data));
    }

    /// <summary>
    /// Only Kind 1 packets are JSON; other kinds are never parsed here.
    /// </summary>
    static bool Is(Packet packet, string key, string value) => packet.Kind == 1 && JsonNode.Parse(packet.Data)?[key]?.GetValue<string>() == value;

    sealed class PluginEnd(TcpClient link, Task<int> helper) : IAsyncDisposable
    {
        readonly SemaphoreSlim gate = new(1);

        public static async Task<PluginEnd> Start(Settings settings, params string[] more)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Main runs in this process and its Task<int> is awaited only at disposal.
            var helper = Program.Main([((IPEndPoint)listener.LocalEndpoint).Port.ToString(), .. more]);
            var link = await listener.AcceptTcpClientAsync();
            listener.Stop();
            await Wire.Write(link.GetStream(), Packet.Json(settings), default);
            return new(link, helper);
        }

        public async Task Send(Packet packet)
        {
            await gate.WaitAsync();
            try { await Wire.Write(link.GetStream(), packet, default); } finally { gate.Release(); }
        }

        /// <summary>Reads the helper's packets until one matches, for 20 s at most.</summary>
        public async Task<Packet> Until(Func<Packet, bool> match)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // The one timeout token covers every read, so a match that never comes cancels the
            // read after 20 s in total.
            while (true) { var packet = await Wire.Read(link.GetStream(), timeout.Token); if (match(packet)) return packet; }
        }

        /// <summary>Closing the link ends the helper, which exits with 0.</summary>
        public async ValueTask DisposeAsync()
        {
            // Shutting down only the send side ends the helper's input while its last packets can
            // still be read.
            link.Client.Shutdown(SocketShutdown.Send);
            Assert.Equal(0, await helper.WaitAsync(TimeSpan.FromSeconds(15)));
            link.Dispose();
        }
    }

    /// <summary>stubs/ShowServer on a free loopback port, as built beside these tests.</summary>
    sealed class ShowServerStandIn : IDisposable
    {
        readonly Process process;
        readonly TaskCompletionSource<string> listening = new();

        public ShowServerStandIn()
        {
            string tests = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(tests, "..", "stubs"))) tests = Path.GetDirectoryName(tests.TrimEnd('/'))!;
            // The server's build output is taken to sit at the same relative path under its
            // project as the tests' output does under theirs.
            string dll = Path.Combine(tests, "..", "stubs", "ShowServer", Path.GetRelativePath(tests, AppContext.BaseDirectory), "ShowServer.dll");
            process = Process.Start(new ProcessStartInfo("dotnet", [dll, "--urls", "http://127.0.0.1:0", "--user", "admin", "--password", "secret", "--code", "123456"]) { RedirectStandardOutput = true })!;
            // "Now listening on: " is 18 characters long, and with port 0 that line carries the
            // port actually bound.
            process.OutputDataReceived += (_, e) => { if (e.Data?.IndexOf("Now listening on: ") is >= 0 and int at) listening.TrySetResult(e.Data[(at + 18)..].Trim()); };
            process.BeginOutputReadLine();
        }

        public Task<string> Url => listening.Task.WaitAsync(TimeSpan.FromSeconds(30));
        /// <summary>
        /// Kill(true) also ends any child processes of the server.
        /// </summary>
        public void Dispose() => process.Kill(true);
    }
}
