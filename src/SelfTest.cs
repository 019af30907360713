/*
 * Runs one end-to-end self-check of the program's pieces: mask merging, relay candidate ordering,
 * reconnect backoff, the newest-frame queue, packet framing over real loopback sockets, cloud
 * sign-in through a fake HTTP handler, and parsing of face, OSC and ArtDmx input. Each assertion
 * goes through Check, which throws at the first failure, so later steps never run after one fails.
 * Run returns 0 and prints a total when everything passes, or prints the exception and returns 1.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace MelviLia;

internal static class SelfTest
{
    /// <summary>
    /// Passed assertions. Check adds to it, and so do the catch blocks that expect an exception.
    /// </summary>
    private static int checks;
    private static void Check(bool ok, string name)
    { if (!ok) throw new Exception(name); checks++; }

    public static async Task<int> Run()
    {
        try
        {
            var source = new byte[] { 10, 20, 30, 0, 50, 60, 70, 85, 80, 90, 100, 170, 110, 120, 130, 255 };
            Alpha.Split(source, out var color, out var mask);
            var alpha = new Alpha(true);
            // Before any mask has arrived, every fourth byte after the 16-byte prefix must be 0.
            // These are the alpha bytes of the 2x2 frame.
            Check(alpha.Push(false, color, 2, 2, 1000).Data.Where((_, i) => i >= 16 && (i - 16) % 4 == 3).All(v => v == 0), "Missing mask is transparent");
            alpha.Push(true, mask, 2, 2, 1000);
            Check(alpha.Push(false, color, 2, 2, 1000).Data[16..].SequenceEqual(source), "Fill/mask round trip");
            // Data[23] is 16 + 7, the second pixel's alpha. With a timestamp of 200000 instead of
            // 1000, the stored mask must not be applied.
            Check(alpha.Push(false, color, 2, 2, 200_000).Data[23] == 0, "Stale mask rejected");
            Check(new Alpha(true).Push(false, color, 2, 2, 1000).Data[23] == 0, "New generation has no previous mask");

            var candidateJson = JsonNode.Parse("{\"rtcUrl\":\"wss://cloud/livekit/key\",\"directRtcUrls\":[\"ws://venue:7880\",\"ws://venue:7880\",\"file:///bad\"]}")!;
            // The duplicate venue URL appears once and the file: URL is dropped. With the flag
            // true, the cloud URL leads.
            Check(ShowServerApi.Candidates(candidateJson, true).SequenceEqual(["wss://cloud/livekit/key", "ws://venue:7880"]), "Cloud relay first, deduplicated and filtered");
            Check(ShowServerApi.Candidates(candidateJson, false)[0] == "ws://venue:7880", "LAN direct first");

            for (var i = 0; i < 10000; i++)
            {
                // Covers 10000 attempt counts, so a large count must still stay inside the 500 to
                // 30000 ms window rather than growing or overflowing.
                var delay = Recovery.Delay(i, 0.5).TotalMilliseconds;
                Check(delay is >= 500 and <= 30000, "Capped reconnect backoff");
            }

            var queue = Wire.Queue(1);
            // The queue holds one item, so of the 1000 writes only the last (999) may survive for
            // the single read below.
            for (var i = 0; i < 1000; i++) queue.Writer.TryWrite(new Packet(2, BitConverter.GetBytes(i)));
            Check(queue.Reader.TryRead(out var newest) && BitConverter.ToInt32(newest.Data) == 999 && !queue.Reader.TryRead(out _), "Video queue keeps newest frame");

            foreach (var length in new[] { -1, 0, Wire.MaxPacket + 1, int.MaxValue })
            {
                // Four little-endian length bytes are followed by a type byte and no body. Each
                // bad length must give InvalidDataException before any body is read.
                var header = new byte[5];
                BinaryPrimitives.WriteInt32LittleEndian(header, length);
                header[4] = 2;
                try { _ = await Wire.Read(new MemoryStream(header)); throw new Exception("Malformed length accepted"); }
                catch (InvalidDataException) { checks++; }
            }
            for (var i = 0; i < 50; i++)
            {
                // Port 0 takes a free port. Stopping the listener after one accept means each pass
                // uses exactly one connection.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                using var client = new TcpClient();
                await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using var server = await listener.AcceptTcpClientAsync();
                listener.Stop();
                using var lifetime = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var packet = Wire.Video(source, 2, 2, i);
                // The packet is written to memory first so the exact bytes Wire.Write produces can
                // be sent one at a time.
                using var staged = new MemoryStream(); await Wire.Write(staged, packet, lifetime.Token);
                var bytes = staged.ToArray();
                var split = i % 2 == 0;
                // The read starts before any byte is sent, so it must reassemble the frame from
                // one-byte writes. Even passes drop its last byte; odd passes send the whole
                // frame.
                var read = Wire.Read(server.GetStream(), lifetime.Token);
                var sendLength = split ? bytes.Length - 1 : bytes.Length;
                for (var offset = 0; offset < sendLength; offset++)
                    await client.GetStream().WriteAsync(bytes.AsMemory(offset, 1), lifetime.Token);
                client.Close();
                // A split pass that still returns a packet fails here, because the Check requires
                // !split.
                try { var received = await read; Check(!split && received.Data.SequenceEqual(packet.Data), "Fragmented frame"); }
                catch (EndOfStreamException) { Check(split, "Truncated frame rejected on disconnect"); }
            }

            var fakeApi = new FakeApi();
            var settings = new Settings { Cloud = true, BaseUrl = "https://cloud.example/prefix", Code = "one-use" };
            using var api = new ShowServerApi(settings, _ => { }, fakeApi);
            // The second call must not redeem again. Only one redeem path may be recorded below.
            await api.Authenticate();
            await api.Authenticate();
            await api.Send("GET", "/api/v1/webrtc/sources");
            // Both paths keep the "/prefix" from BaseUrl. The sources request goes through the
            // mobile proxy path.
            Check(fakeApi.Paths.SequenceEqual(["/prefix/api/v1/mobile/redeem", "/prefix/api/v1/mobile/proxy/api/v1/webrtc/sources"]), "Cloud redemption once; proxy prefix retained");
            Check(settings.Code == "" && settings.Token == "session", "One-time code replaced with session token");
            Check(ControlGateway.ParseFace("{\"weights\":{\"jawOpen\":0.7}}"u8.ToArray()) is not null, "Face weights accepted");
            Check(ControlGateway.ParseFace("{\"weights\":{\"jawOpen\":3}}"u8.ToArray()) is null, "Invalid face weights rejected");
            byte[] osc = [47, 116, 0, 0, 44, 102, 0, 0, 63, 128, 0, 0];
            Check(ControlGateway.ParseOsc(osc) is { } message && message["arguments"]?[0]?.GetValue<float>() == 1, "OSC big-endian float");
            Check(ControlGateway.ParseOsc(osc[..^1]) is null, "Truncated OSC rejected");
            var dmx = new byte[20]; "Art-Net\0"u8.CopyTo(dmx); dmx[9] = 0x50; dmx[11] = 14; dmx[17] = 0x02; dmx[18] = 255;
            Check(ControlGateway.ParseArtNet(dmx) is { } dmxMessage && dmxMessage["values"]?[0]?.GetValue<int>() == 255, "ArtDmx payload");
            Check(ControlGateway.ParseArtNet(dmx[..^1]) is null, "Truncated ArtDmx rejected");
            fakeApi.Unauthorized = true;
            // With every response now 401, Send must throw CredentialException. Returning normally
            // reaches the throw below and fails the run.
            try { await api.Send("GET", "api/v1/webrtc/sources"); throw new Exception("401 retried"); }
            catch (CredentialException) { checks++; }
            Console.WriteLine($"PASS: {checks} assertions, 50 socket chaos cycles");
            return 0;
        }
        catch (Exception error) { Console.Error.WriteLine(error); return 1; }
    }

    /// <summary>
    /// Records each request path instead of using the network. Paths ending in "redeem" get a
    /// session token body and all others get "[]". Unauthorized switches every reply to 401.
    /// </summary>
    private sealed class FakeApi : HttpMessageHandler
    {
        public readonly List<string> Paths = [];
        public bool Unauthorized;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Paths.Add(request.RequestUri!.AbsolutePath);
            var payload = request.RequestUri.AbsolutePath.EndsWith("redeem") ? "{\"sessionToken\":\"session\"}" : "[]";
            return Task.FromResult(new HttpResponseMessage(Unauthorized ? HttpStatusCode.Unauthorized : HttpStatusCode.OK)
            { Content = new StringContent(payload, Encoding.UTF8, "application/json") });
        }
    }
}
