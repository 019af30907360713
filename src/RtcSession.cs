/*
 * Keeps one LiveKit room connection alive, either publishing local media or subscribing to a
 * remote source. Run asks ShowServerApi for a join token and candidate URLs, tries each URL in
 * turn, and then watches the room, its pump and its receive tasks until something fails, the
 * session is cancelled, or sign-in is needed. Failures back off through Recovery.Delay before the
 * next attempt. When publishing, Publish moves packets from the Video, Audio and Data channels
 * into local tracks and data messages. When subscribing, the room event handlers and the receive
 * tasks pass every frame and message to the emit callback, which also carries the status reports.
 */
using LiveKit.Rtc;
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Text.Json;

namespace MelviLia;

internal sealed class RtcSession(Settings config, Action<Packet> emit)
{
    readonly Settings settings = config;
    readonly Action<Packet> output = emit;
    /// <summary>
    /// These channels are only read by Publish, and they are drained after each room attempt so
    /// packets queued for an old room are never sent to the next one.
    /// </summary>
    public readonly Channel<Packet> Video = Wire.Queue(1);
    public readonly Channel<Packet> Audio = Wire.Queue(8);
    public readonly Channel<Packet> Data = Wire.Queue(32);

    void Status(bool publish, string state) => output(Packet.Json(new { type = "status", mode = publish ? "publisher" : "subscriber", state }));

    public async Task Run(bool publish, CancellationToken ct)
    {
        using var api = new ShowServerApi(settings, output);
        // Kept outside the retry loop so the finally block can delete the most recent publisher
        // session on the server when Run exits.
        string sessionId = "";
        try
        {
            // Counts failures in a row to size the backoff; the watch loop resets it to zero once
            // the room has stayed connected for more than 30 seconds after joining.
            int attempt = 0;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                Status(publish, "Connecting");
                var join = await api.Join(publish, ct);
                if (publish) sessionId = ShowServerApi.Text(join, "sessionId");
                string token = ShowServerApi.Text(join, "rtcToken");
                if (token.Length == 0) throw new InvalidDataException("Missing RTC token");
                string[] urls = ShowServerApi.Candidates(join, settings.Cloud);
                bool joined = false;
                foreach (string url in urls)
                {
                    // Each URL attempt gets its own token linked to ct; cancelling it in finally
                    // stops that room's handlers, pump and consumers without touching the outer
                    // session.
                    using var generation = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    var generationToken = generation.Token;
                    var room = new Room();
                    var consumers = new ConcurrentBag<Task>();
                    var compositors = new ConcurrentDictionary<string, Alpha>();
                    string selected = settings.SourceIdentity;
                    object selectionGate = new();
                    room.DataReceived += (_, e) =>
                    {
                        // Late events from a room being torn down are ignored, and payloads over
                        // 15,000 bytes are dropped before being forwarded as packet kind 4.
                        if (generation.IsCancellationRequested || e.Data.Length > 15_000) return;
                        output(new(4, JsonSerializer.SerializeToUtf8Bytes(new DataMessage(e.Topic ?? "", e.Data, e.Kind == LiveKit.Proto.DataPacketKind.KindReliable, e.Participant?.Identity ?? ""), Wire.Json)));
                    };
                    if (!publish)
                    {
                        room.TrackSubscribed += (_, e) =>
                        {
                            if (generation.IsCancellationRequested) return;
                            string id = e.Participant.Identity;
                            // With an empty SourceIdentity, the first participant whose track
                            // arrives becomes the only accepted source. For example, selected ""
                            // plus "cam1" locks in "cam1", and a later track from "cam2" returns
                            // here.
                            lock (selectionGate) { selected = selected.Length==0 ? id : selected; if (selected != id) return; }
                            e.Publication?.SetSubscribed(true);
                            if (e.Track is RemoteVideoTrack video)
                            {
                                HeadlessVideo.DemandProgramLayer(e.Publication);
                                // A participant's fill and mask tracks share one Alpha, and
                                // maskTrack tells Push which of the two a frame belongs to.
                                var alpha = compositors.GetOrAdd(id, _ => new(settings.ReceiveAlpha));
                                string name = e.Publication?.Name ?? video.Name;
                                bool maskTrack = name.Equals("mask", StringComparison.OrdinalIgnoreCase) || name.Contains("bps.alpha=mask", StringComparison.OrdinalIgnoreCase);
                                consumers.Add(ReceiveVideo(video, alpha, maskTrack, generationToken));
                            }
                            else if (e.Track is RemoteAudioTrack audio)
                                consumers.Add(ReceiveAudio(audio, generationToken));
                        };
                    }
                    Task? pendingConnect = null, pump = null;
                    try
                    {
                        // The connect call gets no cancellation token, so only the wait is bounded
                        // to 8 seconds. A timed-out connect keeps running and is later handed to
                        // CloseLate.
                        pendingConnect = room.ConnectAsync(url, token, new RoomOptions { AutoSubscribe = !publish, AdaptiveStream = false, Dynacast = false }, default);
                        await pendingConnect.WaitAsync(TimeSpan.FromSeconds(8), ct);
                        joined = true;
                        if (!publish) HeadlessVideo.DemandAll(room);
                        Drain(Data); Status(publish, "Connected");
                        // A subscriber has nothing to publish, so an endless delay gives the loop
                        // a pump that ends only on cancellation.
                        pump = publish ? Publish(room, generationToken) : Task.Delay(Timeout.Infinite, generationToken);
                        DateTime? downSince = null; DateTime nextProbe = DateTime.UtcNow.AddSeconds(10), stableSince = DateTime.UtcNow;
                        while (!ct.IsCancellationRequested)
                        {
                            // Awaiting a finished pump or a faulted consumer rethrows its
                            // exception, which ends this attempt and reaches the outer retry.
                            if (pump.IsCompleted) await pump;
                            foreach (var consumer in consumers) if (consumer.IsFaulted) await consumer;
                            if (!room.IsConnected)
                            {
                                if (downSince == null) Status(publish, "Reconnecting"); downSince ??= DateTime.UtcNow;
                                // The room's own reconnection gets 30 seconds before the attempt
                                // is abandoned and a fresh join is made.
                                if (DateTime.UtcNow - downSince > TimeSpan.FromSeconds(30)) throw new IOException("RTC recovery timeout");
                            }
                            else { if (downSince != null) Status(publish, "Connected"); downSince = null; if (DateTime.UtcNow - stableSince > TimeSpan.FromSeconds(30)) attempt = 0; }
                            // Every 10 seconds the server is probed; a failing probe throws and
                            // forces a new join.
                            if (DateTime.UtcNow >= nextProbe) { await api.Send("GET", "api/v1/webrtc/sources", null, ct); nextProbe = DateTime.UtcNow.AddSeconds(10); }
                            await Task.Delay(250, ct);
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (CredentialException) { throw; }
                    catch when (!joined) { }
                    finally
                    {
                        generation.Cancel();
                        // If the connect is still pending, CloseLate owns the room and disposes it
                        // after the connect settles, so this block must not dispose it.
                        bool late = pendingConnect is {IsCompleted:false};
                        if (late) _ = CloseLate(room, pendingConnect!);
                        try { await room.DisconnectAsync().WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
                        if (pump != null) try { await pump.WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
                        try { await Task.WhenAll(consumers).WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
                        compositors.Clear(); Drain(Video); Drain(Audio); Drain(Data);
                        if (!late) room.Dispose();
                    }
                    if (joined) break;
                }
                if (!joined) throw new IOException("All RTC signaling paths failed");
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
                catch (CredentialException)
                {
                    Status(publish, "AuthenticationRequired");
                    // Bad credentials are not retried; the loop waits here until Run is cancelled.
                    await Task.Delay(Timeout.Infinite, ct);
                }
                catch (Exception) { Status(publish, "Reconnecting"); await Task.Delay(Recovery.Delay(attempt++, Random.Shared.NextDouble()), ct); }
            }
        }
        finally
        {
            // ct is already cancelled here, so the delete uses its own 3-second token, and any
            // error is ignored.
            if (publish && sessionId.Length > 0) { using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(3)); try { await api.Send("DELETE", "api/v1/webrtc/sessions/" + Uri.EscapeDataString(sessionId), null, cleanup.Token); } catch { } }
        }
    }
    /// <summary>
    /// Waits for the abandoned connect to finish either way, then disconnects and disposes the
    /// room.
    /// </summary>
    static async Task CloseLate(Room room, Task connect)
    {
        try { await connect; } catch { }
        try { await room.DisconnectAsync(); } catch { }
        room.Dispose();
    }
    static void Drain(Channel<Packet> queue) { while (queue.Reader.TryRead(out _)) { } }

    /// <summary>
    /// Polls all three channels in one loop with a 2 ms pause. Tracks are published lazily: video
    /// when the first frame arrives, at that frame's size, and audio when the first PCM packet
    /// arrives.
    /// </summary>
    async Task Publish(Room room, CancellationToken ct)
    {
        VideoSource? fill = null; VideoSource? mask = null; AudioSource? audio = null;
        int width = 0, height = 0;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (Video.Reader.TryRead(out var v))
                {
                    var (w, h, ts) = Wire.VideoHeader(v.Data);
                    if (fill == null)
                    {
                        width = w; height = h; fill = new(w, h);
                        var options = new TrackPublishOptions { Simulcast = false, VideoEncoding = new() { MaxBitrate = 12_000_000, MaxFramerate = (uint)settings.Fps } };
                        await room.LocalParticipant.PublishTrackAsync(fill.CreateTrack("video"), options, ct);
                        if (settings.Alpha)
                        {
                            mask = new(w, h);
                            await room.LocalParticipant.PublishTrackAsync(mask.CreateTrack("mask"), options, ct);
                        }
                    }
                    // A size change faults the pump, which ends the attempt so the next room
                    // publishes new tracks at the new size.
                    if (w != width || h != height) throw new InvalidOperationException("Capture size changed; republish");
                    // The first 16 bytes are the header read by Wire.VideoHeader; the rest is the
                    // BGRA image.
                    byte[] frame = v.Data[16..];
                    if (settings.Alpha)
                    {
                        Alpha.Split(frame, out var color, out var maskData);
                        fill.CaptureFrame(new VideoFrame(w, h, LiveKit.Proto.VideoBufferType.Bgra, color), ts);
                        mask!.CaptureFrame(new VideoFrame(w, h, LiveKit.Proto.VideoBufferType.Bgra, maskData), ts);
                    }
                    else fill.CaptureFrame(new VideoFrame(w, h, LiveKit.Proto.VideoBufferType.Bgra, frame), ts);
                }
                if (Audio.Reader.TryRead(out var pcm))
                {
                    // 4 bytes per frame covers 2 channels of 2 bytes. The limit is 48,000 × 2 × 2
                    // / 10 = 9,600 bytes, which is 2,400 frames or 100 ms at 48 kHz.
                    if (pcm.Data.Length == 0 || pcm.Data.Length % 4 != 0 || pcm.Data.Length > 48_000 * 2 * 2 / 10) throw new InvalidDataException("Invalid PCM packet");
                    if (audio == null) { audio = new(48000, 2, 100); await room.LocalParticipant.PublishTrackAsync(audio.CreateTrack("audio"), null, ct); }
                    await audio.CaptureFrameAsync(new AudioFrame(pcm.Data, 48000, 2, pcm.Data.Length / 4), ct);
                }
                // Messages that fail to parse as null, or that exceed 15,000 payload bytes or a
                // 128-character topic, are dropped without error.
                if (Data.Reader.TryRead(out var d)) { var message = JsonSerializer.Deserialize<DataMessage>(d.Data, Wire.Json); if (message != null && message.Payload.Length <= 15_000 && message.Topic.Length <= 128) await room.LocalParticipant.PublishDataAsync(message.Payload, new DataPublishOptions { Topic = message.Topic, Reliable = message.Reliable }).WaitAsync(ct); }
                await Task.Delay(2, ct);
            }
        }
        finally { fill?.Dispose(); mask?.Dispose(); audio?.Dispose(); }
    }

    async Task ReceiveVideo(RemoteVideoTrack track, Alpha alpha, bool maskTrack, CancellationToken ct)
    {
        await using var stream = new VideoStream(track);
        await foreach (var e in stream.WithCancellation(ct))
        {
            // Frames smaller than 2×2 are skipped.
            var frame = e.Frame; if (ct.IsCancellationRequested) break; if (frame.Width < 2 || frame.Height < 2) continue;
            // Non-BGRA frames are converted so Alpha always receives BGRA bytes.
            byte[] bgra = frame.Type == LiveKit.Proto.VideoBufferType.Bgra ? frame.DataBytes : frame.Convert(LiveKit.Proto.VideoBufferType.Bgra).DataBytes;
            // Push returns null when it has no packet to emit for this input.
            var packet = alpha.Push(maskTrack, bgra, frame.Width, frame.Height, e.TimestampUs);
            if (packet != null) output(packet);
        }
    }

    async Task ReceiveAudio(RemoteAudioTrack track, CancellationToken ct)
    {
        using var stream = new AudioStream(track, 48000, 2);
        // The stream is requested at 48 kHz stereo, and each frame's raw bytes are emitted as
        // packet kind 3.
        await foreach (var e in stream.WithCancellation(ct)) if (!ct.IsCancellationRequested) output(new(3, e.Frame.DataBytes));
    }
}
