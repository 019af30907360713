using System.Net.Sockets;
using System.Threading.Channels;
using System.Text.Json;

namespace MelviLia;

sealed record Packet(byte Kind, byte[] Data)
{
    /// <summary>
    /// Kind 1 marks the payload as UTF-8 JSON serialized with the shared Wire.Json options.
    /// </summary>
    public static Packet Json(object value) => new(1, JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json));
}

/// <summary>
/// A data message between the plugin and the room. Payload is base64 in JSON; Identity is the sender's.
/// </summary>
sealed record DataMessage(string Topic, byte[] Payload, bool Reliable, string Identity);

static class Program
{
    /// <summary>
    /// MelviLia --self-test, or MelviLia &lt;plugin-port&gt; [&lt;control-port&gt;]: connects to the plugin on
    /// loopback, reads its Settings packet and runs the session (and the control gateway) until the
    /// plugin closes the link. One writer task sends everything emitted to the plugin in order.
    /// </summary>
    internal static async Task<int> Main(string[] args)
    {
        if (args is ["--self-test"]) return await SelfTest.Run();
        using var plugin = new TcpClient();
        await plugin.ConnectAsync(System.Net.IPAddress.Loopback, int.Parse(args[0]));
        var stream = plugin.GetStream();
        var settings = JsonSerializer.Deserialize<Settings>((await Wire.Read(stream)).Data, Wire.Json)!;
        using var cancel = new CancellationTokenSource();
        var outbox = Channel.CreateUnbounded<Packet>();
        Action<Packet> emit = packet => outbox.Writer.TryWrite(packet);
        var session = new RtcSession(settings, emit);
        Task[] tasks =
        [
            session.Run(settings.Publish, cancel.Token),
            args.Length > 1 ? ControlGateway.Run(int.Parse(args[1]), emit, cancel.Token) : Task.CompletedTask,
            Task.Run(async () => { await foreach (var packet in outbox.Reader.ReadAllAsync(cancel.Token)) await Wire.Write(stream, packet, cancel.Token); }),
        ];
        try
        {
            // Later Settings packets are ignored.
            while (true)
            {
                var packet = await Wire.Read(stream);
                var queue = packet.Kind switch { 2 => session.Video, 3 => session.Audio, 4 => session.Data, _ => null };
                queue?.Writer.TryWrite(packet);
            }
        }
        catch (IOException) { }
        cancel.Cancel();
        foreach (var task in tasks) try { await task; } catch (Exception error) when (error is OperationCanceledException or IOException) { }
        return 0;
    }
}
