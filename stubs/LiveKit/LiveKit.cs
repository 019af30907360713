// Stand-in for the LiveKit .NET client SDK (LiveKit.Rtc and LiveKit.Proto), which NuGet does not serve
// here: only the members that MelviLia calls. There is no WebRTC and no codec. A Room is one WebSocket
// to {url}/rtc?access_token={token}, the relay of the stand-in ShowServer (stubs/ShowServer), and
// frames travel as raw bytes. Each WebSocket message is a little-endian int32 header length, the
// header as JSON (an Envelope), then the payload; the relay fills in the sender's identity.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using LiveKit.Proto;

namespace LiveKit.Proto
{
    public enum DataPacketKind { KindLossy, KindReliable }
    public enum VideoBufferType { Rgba, Bgra }
    public enum VideoQuality { Low, Medium, High }
    public enum TrackKind { KindUnknown, KindAudio, KindVideo }
}

namespace LiveKit.Rtc
{
    sealed record Envelope(string Kind, string Track = "", string Identity = "", int Width = 0, int Height = 0, VideoBufferType Type = VideoBufferType.Bgra, long Timestamp = 0, int SampleRate = 0, int Channels = 0, string? Topic = null, bool Reliable = false);

    public sealed class RoomOptions { public bool AutoSubscribe { get; set; } = true; public bool AdaptiveStream { get; set; } public bool Dynacast { get; set; } }
    public sealed class VideoEncoding { public ulong MaxBitrate { get; set; } public double MaxFramerate { get; set; } }
    /// <summary>
    /// Simulcast and VideoEncoding are never read in this stub, so frames go out as the raw bytes
    /// given; the real SDK uses them to set up simulcast layers and encoding limits.
    /// </summary>
    public sealed class TrackPublishOptions { public bool Simulcast { get; set; } public VideoEncoding VideoEncoding { get; set; } = new(); }
    public sealed class DataPublishOptions { public string? Topic { get; set; } public bool Reliable { get; set; } }
    public sealed record DataReceivedEventArgs(byte[] Data, string? Topic, DataPacketKind Kind, Participant? Participant);
    public sealed record TrackSubscribedEventArgs(RemoteTrack Track, RemoteTrackPublication? Publication, RemoteParticipant Participant);

    public class Participant { public string Identity { get; init; } = ""; }
    public sealed class RemoteParticipant : Participant { public ConcurrentDictionary<string, RemoteTrackPublication> TrackPublications { get; } = new(); }
    public sealed class LocalParticipant(Room room) : Participant
    {
        /// <summary>Joins the track's source to the room under the track's name; its frames are sent from then on.</summary>
        public Task PublishTrackAsync(LocalTrack track, TrackPublishOptions? options, CancellationToken ct) { track.Source.Room = room; track.Source.Track = track.Name; return Task.CompletedTask; }
        public Task PublishDataAsync(byte[] payload, DataPublishOptions options) { room.Send(new("data", Topic: options.Topic, Reliable: options.Reliable), payload); return Task.CompletedTask; }
    }

    /// <summary>SetSubscribed and SetVideoQuality only record what was asked.</summary>
    public sealed record RemoteTrackPublication(string Name, TrackKind Kind, RemoteTrack Track)
    {
        public bool Subscribed { get; private set; }
        public VideoQuality? Quality { get; private set; }
        public void SetSubscribed(bool subscribed) => Subscribed = subscribed;
        /// <summary>
        /// The real SDK sends this request to the server, which then forwards the chosen simulcast
        /// layer; here frames always arrive exactly as sent, whatever quality is set.
        /// </summary>
        public void SetVideoQuality(VideoQuality quality) => Quality = quality;
    }

    public sealed class Room : IDisposable
    {
        static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
        readonly Channel<byte[]> outbox = Channel.CreateUnbounded<byte[]>();
        ClientWebSocket? socket; Task? sending; bool autoSubscribe;

        public Room() => LocalParticipant = new(this);
        public LocalParticipant LocalParticipant { get; }
        public ConcurrentDictionary<string, RemoteParticipant> RemoteParticipants { get; } = new();
        public bool IsConnected => socket?.State == WebSocketState.Open;
        public event EventHandler<DataReceivedEventArgs>? DataReceived;
        public event EventHandler<TrackSubscribedEventArgs>? TrackSubscribed;

        public async Task ConnectAsync(string url, string token, RoomOptions options, CancellationToken ct)
        {
            // Of the options only AutoSubscribe is read here; AdaptiveStream and Dynacast have no
            // effect in this stub, whereas the real SDK applies them to subscriptions and
            // publishing.
            autoSubscribe = options.AutoSubscribe;
            socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri(url.TrimEnd('/') + "/rtc?access_token=" + Uri.EscapeDataString(token)), ct);
            sending = SendLoop(socket);
            _ = ReceiveLoop(socket);
        }

        public async Task DisconnectAsync()
        {
            outbox.Writer.TryComplete();
            if (sending != null) await sending;
            if (socket is { State: WebSocketState.Open }) await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default);
        }

        public void Dispose() => socket?.Dispose();

        internal void Send(Envelope header, byte[] payload)
        {
            byte[] json = JsonSerializer.SerializeToUtf8Bytes(header, Json);
            var message = new byte[4 + json.Length + payload.Length];
            BinaryPrimitives.WriteInt32LittleEndian(message, json.Length);
            json.CopyTo(message, 4); payload.CopyTo(message, 4 + json.Length);
            outbox.Writer.TryWrite(message);
        }

        async Task SendLoop(ClientWebSocket ws)
        {
            try { await foreach (var message in outbox.Reader.ReadAllAsync()) await ws.SendAsync(message, WebSocketMessageType.Binary, true, default); }
            catch { outbox.Writer.TryComplete(); }
        }

        async Task ReceiveLoop(ClientWebSocket ws)
        {
            var buffer = new byte[64 * 1024];
            using var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var result = await ws.ReceiveAsync(buffer, default);
                    if (result.MessageType == WebSocketMessageType.Close) { if (ws.State == WebSocketState.CloseReceived) await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", default); return; }
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage) continue;
                    Dispatch(message.ToArray()); message.SetLength(0);
                }
            }
            catch { }
        }

        /// <summary>
        /// The first frame of a track not seen yet creates its participant, publication and track, and
        /// raises TrackSubscribed when AutoSubscribe is on, before the frame goes to the track's streams.
        /// </summary>
        void Dispatch(byte[] message)
        {
            int length = BinaryPrimitives.ReadInt32LittleEndian(message);
            var header = JsonSerializer.Deserialize<Envelope>(message.AsSpan(4, length), Json)!;
            byte[] payload = message[(4 + length)..];
            var participant = RemoteParticipants.GetOrAdd(header.Identity, id => new() { Identity = id });
            if (header.Kind == "data") { DataReceived?.Invoke(this, new(payload, header.Topic, header.Reliable ? DataPacketKind.KindReliable : DataPacketKind.KindLossy, participant)); return; }
            if (!participant.TrackPublications.TryGetValue(header.Track, out var publication))
            {
                bool video = header.Kind == "video";
                publication = new(header.Track, video ? TrackKind.KindVideo : TrackKind.KindAudio, video ? new RemoteVideoTrack(header.Track) : new RemoteAudioTrack(header.Track));
                participant.TrackPublications[header.Track] = publication;
                // With AutoSubscribe off nothing ever raises TrackSubscribed in this stub, because
                // SetSubscribed only records the flag; in the real SDK SetSubscribed(true) starts
                // the subscription and the event follows.
                if (autoSubscribe) TrackSubscribed?.Invoke(this, new(publication.Track, publication, participant));
            }
            foreach (var stream in publication.Track.Streams.Keys) stream.Writer.TryWrite((header, payload));
        }
    }

    public sealed class LocalTrack(string name, MediaSource source) { public string Name => name; internal MediaSource Source => source; }
    public abstract class MediaSource : IDisposable
    {
        internal Room? Room; internal string Track = "";
        public LocalTrack CreateTrack(string name) => new(name, this);
        internal void Send(Envelope header, byte[] payload) => Room?.Send(header with { Track = Track }, payload);
        public void Dispose() => Room = null;
    }
    public sealed class VideoSource : MediaSource
    {
        public VideoSource(int width, int height) { }
        public void CaptureFrame(VideoFrame frame, long timestampUs) => Send(new("video", Width: frame.Width, Height: frame.Height, Type: frame.Type, Timestamp: timestampUs), frame.DataBytes);
    }
    public sealed class AudioSource : MediaSource
    {
        public AudioSource(int sampleRate, int channels, int queueMs) { }
        public Task CaptureFrameAsync(AudioFrame frame, CancellationToken ct) { Send(new("audio", SampleRate: frame.SampleRate, Channels: frame.NumChannels), frame.DataBytes); return Task.CompletedTask; }
    }

    public sealed class VideoFrame(int width, int height, VideoBufferType type, byte[] data)
    {
        public int Width => width; public int Height => height; public VideoBufferType Type => type; public byte[] DataBytes => data;
        /// <summary>Rgba and Bgra differ only in the order of R and B.</summary>
        public VideoFrame Convert(VideoBufferType target)
        {
            if (target == type) return this;
            var bytes = (byte[])data.Clone();
            for (int i = 0; i + 2 < bytes.Length; i += 4) (bytes[i], bytes[i + 2]) = (bytes[i + 2], bytes[i]);
            return new(width, height, target, bytes);
        }
    }
    public sealed class AudioFrame
    {
        public AudioFrame(byte[] data, int sampleRate, int numChannels, int samplesPerChannel) { DataBytes = data; SampleRate = sampleRate; NumChannels = numChannels; }
        public byte[] DataBytes { get; } public int SampleRate { get; } public int NumChannels { get; }
    }
    public sealed record VideoFrameEvent(VideoFrame Frame, long TimestampUs);
    public sealed record AudioFrameEvent(AudioFrame Frame);

    public abstract class RemoteTrack(string name)
    {
        public string Name => name;
        internal readonly ConcurrentDictionary<Channel<(Envelope, byte[])>, bool> Streams = new();
    }
    public sealed class RemoteVideoTrack(string name) : RemoteTrack(name);
    public sealed class RemoteAudioTrack(string name) : RemoteTrack(name);

    /// <summary>Each open stream holds the newest few frames of its track, so a slow reader gets recent ones.</summary>
    public abstract class MediaStream<T> : IAsyncEnumerable<T>, IDisposable, IAsyncDisposable
    {
        readonly RemoteTrack track;
        readonly Channel<(Envelope, byte[])> frames = Channel.CreateBounded<(Envelope, byte[])>(new BoundedChannelOptions(4) { FullMode = BoundedChannelFullMode.DropOldest });
        protected MediaStream(RemoteTrack source) { track = source; track.Streams[frames] = true; }
        private protected abstract T Event(Envelope header, byte[] payload);
        public async IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken ct = default) { await foreach (var (header, payload) in frames.Reader.ReadAllAsync(ct)) yield return Event(header, payload); }
        public void Dispose() { track.Streams.TryRemove(frames, out _); frames.Writer.TryComplete(); }
        public ValueTask DisposeAsync() { Dispose(); return default; }
    }
    public sealed class VideoStream(RemoteVideoTrack track) : MediaStream<VideoFrameEvent>(track)
    {
        private protected override VideoFrameEvent Event(Envelope header, byte[] payload) => new(new VideoFrame(header.Width, header.Height, header.Type, payload), header.Timestamp);
    }
    public sealed class AudioStream : MediaStream<AudioFrameEvent>
    {
        /// <summary>
        /// sampleRate and channels are ignored here, so each frame keeps the sender's rate and
        /// channel count; the real SDK's audio stream converts frames to the requested format.
        /// </summary>
        public AudioStream(RemoteAudioTrack track, int sampleRate, int channels) : base(track) { }
        private protected override AudioFrameEvent Event(Envelope header, byte[] payload) => new(new AudioFrame(payload, header.SampleRate, header.Channels, payload.Length / Math.Max(1, 2 * header.Channels)));
    }
}
