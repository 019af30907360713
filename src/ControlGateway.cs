using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
namespace MelviLia;
/// <summary>
/// Face weights (JSON), OSC messages and Art-Net DMX arrive on one UDP port and go to the plugin as JSON
/// packets. Each parser returns null for anything malformed or truncated instead of throwing.
/// </summary>
static class ControlGateway
{
 public static async Task Run(int port,Action<Packet> emit,CancellationToken ct)
 {
  using var socket=new UdpClient(port);
  while(true)
  {
   byte[] data=(await socket.ReceiveAsync(ct)).Buffer;
   var message=data.AsSpan().StartsWith("Art-Net\0"u8)?ParseArtNet(data):data is[(byte)'/',..]?ParseOsc(data):data is[(byte)'{',..]?ParseFace(data):null;
   if(message!=null)emit(Packet.Json(message));
  }
 }
 /// <summary>
 /// A JSON object whose weights is an object of numbers from 0 to 1.
 /// </summary>
 public static JsonObject? ParseFace(byte[] data)
 {
  try{if(JsonNode.Parse(data)?["weights"] is not JsonObject weights||!weights.All(w=>w.Value is JsonValue v&&v.TryGetValue<double>(out var d)&&d is>=0 and<=1))return null;return new(){["type"]="face",["weights"]=weights.DeepClone()};}
  catch(Exception error)when(error is System.Text.Json.JsonException or InvalidOperationException){return null;}
 }
 /// <summary>
 /// One OSC message: the address, then the type tags after a comma (f float32, i int32, s string), each
 /// string NUL-ended and padded to 4 bytes, numbers big-endian.
 /// </summary>
 public static JsonObject? ParseOsc(byte[] data)
 {
  int offset=0;string? address=OscString(data,ref offset),tags=OscString(data,ref offset);
  if(address is not['/',..]||tags is not[',',..])return null;var arguments=new JsonArray();
  foreach(char tag in tags[1..])
  {
   if(tag=='s'){if(OscString(data,ref offset) is not{} text)return null;arguments.Add(text);continue;}
   if(tag is not('f' or 'i')||offset+4>data.Length)return null;var word=data.AsSpan(offset,4);offset+=4;
   arguments.Add(tag=='f'?JsonValue.Create(BinaryPrimitives.ReadSingleBigEndian(word)):JsonValue.Create(BinaryPrimitives.ReadInt32BigEndian(word)));
  }
  return new(){["type"]="osc",["address"]=address,["arguments"]=arguments};
 }
 static string? OscString(byte[] data,ref int offset)
 {
  int end=offset<data.Length?Array.IndexOf(data,(byte)0,offset):-1;if(end<0)return null;
  int next=(end+4)&~3;if(next>data.Length)return null;string text=Encoding.UTF8.GetString(data,offset,end-offset);offset=next;return text;
 }
 /// <summary>
 /// ArtDmx: Art-Net\0, opcode 0x5000 little-endian at 8, protocol version 14 or more big-endian at 10,
 /// universe low and high at 14 and 15, value count big-endian at 16, the values from 18.
 /// </summary>
 public static JsonObject? ParseArtNet(byte[] data)
 {
  if(data.Length<18||!data.AsSpan().StartsWith("Art-Net\0"u8)||BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(8))!=0x5000||BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(10))<14)return null;
  int count=BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(16));if(18+count>data.Length)return null;
  return new(){["type"]="dmx",["universe"]=data[14]|data[15]<<8,["values"]=new JsonArray(data[18..(18+count)].Select(v=>(JsonNode?)(int)v).ToArray())};
 }
}
