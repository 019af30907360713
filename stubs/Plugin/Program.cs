// Stand-in for the Unreal camera plugin, the host that starts MelviLia: listens on a free loopback
// port, starts the helper from its own output folder, sends the settings file as the Settings packet
// and, when they publish, a 64x36 test frame (alpha 0 at the left to 255 at the right) and 10 ms of PCM
// at their fps; each line typed on stdin goes as a data message (topic chat, reliable). It prints a
// line for each packet from the helper. When stdin ends it closes the link and waits for the helper.
//   dotnet run --project stubs/Plugin -- <settings.json> [<control-port>]
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelviLia;

byte[] settings = File.ReadAllBytes(args[0]);
var config = JsonNode.Parse(settings)!;
var listener = new TcpListener(IPAddress.Loopback, 0);
listener.Start();
using var helper = Process.Start("dotnet", [Path.Combine(AppContext.BaseDirectory, "MelviLia.dll"), ((IPEndPoint)listener.LocalEndpoint).Port.ToString(), .. args[1..]]);
using var link = await listener.AcceptTcpClientAsync();
listener.Stop();
var stream = link.GetStream();
var gate = new SemaphoreSlim(1);
async Task Send(Packet packet) { await gate.WaitAsync(); try { await Wire.Write(stream, packet, default); } finally { gate.Release(); } }
await Send(new(1, settings));

var reader = Task.Run(async () =>
{
    try { while (true) Console.WriteLine(Describe(await Wire.Read(stream))); }
    catch (IOException) { }
});
using var stop = new CancellationTokenSource();
var frames = (bool?)config["publish"] ?? true ? Task.Run(async () =>
{
    var image = new byte[64 * 36 * 4];
    for (int i = 0; i < image.Length; i += 4) { image[i] = 200; image[i + 1] = 100; image[i + 2] = 50; image[i + 3] = (byte)(i / 4 % 64 * 255 / 63); }
    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1.0 / ((int?)config["fps"] ?? 30)));
    while (await timer.WaitForNextTickAsync(stop.Token)) { await Send(Wire.Video(image, 64, 36, Stopwatch.GetTimestamp() * 1_000_000 / Stopwatch.Frequency)); await Send(new(3, new byte[48_000 / 100 * 4])); }
}) : Task.CompletedTask;
while (Console.ReadLine() is { } line) await Send(new(4, JsonSerializer.SerializeToUtf8Bytes(new DataMessage("chat", Encoding.UTF8.GetBytes(line), true, ""), Wire.Json)));

stop.Cancel();
try { await frames; } catch (OperationCanceledException) { }
link.Client.Shutdown(SocketShutdown.Send);
await helper!.WaitForExitAsync();
await reader;
Console.WriteLine($"helper exited with {helper.ExitCode}");
return helper.ExitCode;

static string Describe(Packet packet)
{
    if (packet.Kind == 3) return $"audio {packet.Data.Length} bytes";
    if (packet.Kind != 2) return Encoding.UTF8.GetString(packet.Data);
    var (w, h, ts) = Wire.VideoHeader(packet.Data);
    var alpha = packet.Data[16..].Where((_, i) => i % 4 == 3).ToArray();
    return $"video {w}x{h} ts={ts} alpha={alpha.Min()}..{alpha.Max()}";
}
