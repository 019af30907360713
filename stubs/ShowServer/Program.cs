// Stand-in for ShowServer and its WebRTC server, which are not part of this project: the REST calls
// MelviLia makes (LAN login, one-time cloud code, bearer tokens, the cloud proxy prefix, sessions,
// sources, preview) and, at /rtc?access_token=, a WebSocket relay for the rooms in place of the WebRTC
// server, which stubs/LiveKit talks to. Users and the code come from the command line:
//   dotnet run --project stubs/ShowServer -- --urls http://127.0.0.1:5080 --user admin --password secret --code 123456
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

var app = WebApplication.Create(args);
string user = app.Configuration["user"] ?? "", password = app.Configuration["password"] ?? "", code = app.Configuration["code"] ?? "";
var bearers = new ConcurrentDictionary<string, bool>();
var grants = new ConcurrentDictionary<string, (string Room, string Identity)>();
var sources = new ConcurrentDictionary<int, JsonObject>();
var rooms = new ConcurrentDictionary<string, ConcurrentDictionary<WebSocket, Channel<byte[]>>>();
int sessions = 0, redeemed = 0;

string Bearer() { string token = Guid.NewGuid().ToString("N"); bearers[token] = true; return token; }
// An RTC token admits one identity to one room; the URL is the request's own host.
JsonObject Grant(HttpRequest request, string room, string identity)
{
    string token = Guid.NewGuid().ToString("N"), url = (request.IsHttps ? "wss://" : "ws://") + request.Host;
    grants[token] = (room, identity);
    return new() { ["rtcToken"] = token, ["rtcUrl"] = url, ["directRtcUrls"] = new JsonArray(url) };
}

app.MapPost("api/v1/auth/login", (JsonObject body) => user.Length > 0 && (string?)body["username"] == user && (string?)body["password"] == password ? Results.Ok(new { token = Bearer() }) : Results.Unauthorized());
// The code is good for one redemption.
app.MapPost("api/v1/mobile/redeem", (JsonObject body) => code.Length > 0 && (string?)body["code"] == code && Interlocked.Exchange(ref redeemed, 1) == 0 ? Results.Ok(new { sessionToken = Bearer() }) : Results.Unauthorized());
foreach (string prefix in new[] { "", "api/v1/mobile/proxy/" })
{
    var api = app.MapGroup(prefix + "api/v1/webrtc").AddEndpointFilter(async (context, next) =>
        context.HttpContext.Request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ") && bearers.ContainsKey(header[7..]) ? await next(context) : Results.Unauthorized());
    api.MapPost("sessions", (JsonObject body, HttpRequest request) =>
    {
        int id = Interlocked.Increment(ref sessions);
        string identity = (string?)body["identity"] is { Length: > 0 } given ? given : "camera-" + Guid.NewGuid().ToString("N")[..8], room = "room-" + id;
        sources[id] = new() { ["id"] = id.ToString(), ["identity"] = identity, ["displayName"] = (string?)body["displayName"] ?? "", ["webRtcServerId"] = "local", ["roomName"] = room };
        var join = Grant(request, room, identity); join["sessionId"] = id.ToString();
        return join;
    });
    api.MapGet("sources", () => sources.OrderBy(s => s.Key).Select(s => s.Value).ToArray());
    api.MapPost("preview", (JsonObject body, HttpRequest request) =>
        sources.Values.FirstOrDefault(s => (string?)s["webRtcServerId"] == (string?)body["webRtcServerId"] && (string?)s["roomName"] == (string?)body["roomName"]) is { } source
            ? Results.Ok(Grant(request, (string)source["roomName"]!, (string?)body["previewClientIdentity"] ?? "")) : Results.NotFound());
    api.MapDelete("sessions/{id}", (int id) => sources.TryRemove(id, out _) ? Results.NoContent() : Results.NotFound());
}

// The relay: each message of a room's member goes to every other member, its header stamped with the
// sender's identity. A member that reads slowly loses its oldest messages.
app.UseWebSockets();
app.Map("/rtc", async (HttpContext context) =>
{
    if (!grants.TryGetValue(context.Request.Query["access_token"].ToString(), out var grant)) { context.Response.StatusCode = 401; return; }
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var members = rooms.GetOrAdd(grant.Room, _ => new());
    var outbox = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(64) { FullMode = BoundedChannelFullMode.DropOldest });
    members[socket] = outbox;
    var sending = Task.Run(async () => { try { await foreach (var message in outbox.Reader.ReadAllAsync()) await socket.SendAsync(message, WebSocketMessageType.Binary, true, default); } catch { } });
    try
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, context.RequestAborted);
            if (result.MessageType == WebSocketMessageType.Close) break;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            byte[] stamped = Stamp(message.ToArray(), grant.Identity); message.SetLength(0);
            foreach (var (member, queue) in members) if (member != socket) queue.Writer.TryWrite(stamped);
        }
    }
    catch { }
    finally
    {
        members.TryRemove(socket, out _); outbox.Writer.TryComplete(); await sending;
        try { if (socket.State == WebSocketState.CloseReceived) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default); } catch { }
    }
});
app.Run();

// A message is a little-endian int32 header length, the JSON header, then the payload.
static byte[] Stamp(byte[] message, string identity)
{
    int length = BinaryPrimitives.ReadInt32LittleEndian(message);
    var header = JsonNode.Parse(message.AsSpan(4, length))!; header["identity"] = identity;
    byte[] json = JsonSerializer.SerializeToUtf8Bytes(header), stamped = new byte[4 + json.Length + message.Length - 4 - length];
    BinaryPrimitives.WriteInt32LittleEndian(stamped, json.Length); json.CopyTo(stamped, 4); message.AsSpan(4 + length).CopyTo(stamped.AsSpan(4 + json.Length));
    return stamped;
}
