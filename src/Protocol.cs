/*
 * Frames packets on a stream: a four-byte little-endian length that counts the kind byte plus the
 * payload, then one kind byte, then the payload. Read and Write mirror each other. Video and
 * VideoHeader pack and check BGRA frames inside kind-2 payloads. Recovery computes a capped,
 * jittered exponential retry delay.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Threading.Channels;
namespace MelviLia;
static class Wire
{
 /// <summary>
 /// MaxPacket counts the kind byte and still admits the largest frame VideoHeader accepts: 16 +
 /// 3840*2160*4 payload bytes plus one.
 /// </summary>
 public const int MaxPacket=33_178_624;public static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 public static async Task<Packet> Read(Stream stream,CancellationToken ct=default)
 {
  byte[] header=new byte[5];await stream.ReadExactlyAsync(header,ct);int length=BinaryPrimitives.ReadInt32LittleEndian(header);
  // A length of 1 means an empty payload. Only kinds 1 to 4 pass, and a bad header throws before
  // the payload buffer is allocated.
  if(length is<1 or>MaxPacket||header[4] is<1 or>4)throw new InvalidDataException("Invalid MelviLia packet");
  byte[] payload=new byte[length-1];await stream.ReadExactlyAsync(payload,ct);return new(header[4],payload);
 }
 public static async Task Write(Stream stream,Packet packet,CancellationToken ct)
 {
  byte[] header=new byte[5];BinaryPrimitives.WriteInt32LittleEndian(header,packet.Data.Length+1);header[4]=packet.Kind;
  await stream.WriteAsync(header,ct);await stream.WriteAsync(packet.Data,ct);
 }
 /// <summary>
 /// When the queue is full, a write drops the oldest queued packet instead of waiting, so a slow
 /// reader sees the newest packets.
 /// </summary>
 public static Channel<Packet> Queue(int capacity)=>Channel.CreateBounded<Packet>(new BoundedChannelOptions(capacity){FullMode=BoundedChannelFullMode.DropOldest});
 public static(int w,int h,long ts)VideoHeader(byte[] bytes)
 {
  // The expected size is computed in long so w*h*4 cannot overflow before the bounds check.
  if(bytes.Length<16)throw new InvalidDataException("Short video header");int w=BinaryPrimitives.ReadInt32LittleEndian(bytes),h=BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(4));long expected=16L+(long)w*h*4;
  if(w<2||h<2||w>3840||h>2160||bytes.Length!=expected)throw new InvalidDataException("Invalid video dimensions");return(w,h,BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(8)));
 }
 public static Packet Video(byte[] bgra,int w,int h,long timestamp)
 {
  byte[] payload=new byte[16+bgra.Length];BinaryPrimitives.WriteInt32LittleEndian(payload,w);BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(4),h);BinaryPrimitives.WriteInt64LittleEndian(payload.AsSpan(8),timestamp);
  bgra.CopyTo(payload,16);return new(2,payload);
 }
}
/// <summary>
/// Example: attempt 3 with jitter 0.5 gives 500*8 = 4000 ms times 1.0. Attempt 6 or higher hits the
/// 30000 ms cap, which is then scaled by 0.8 to 1.2.
/// </summary>
static class Recovery {public static TimeSpan Delay(int attempt,double jitter)=>TimeSpan.FromMilliseconds(Math.Min(30000,500*Math.Pow(2,Math.Clamp(attempt,0,6)))*(.8+.4*Math.Clamp(jitter,0,1)));}
