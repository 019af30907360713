using System.Collections.Concurrent;
using System.IO.Compression;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelviLia;

sealed record Packet(byte Kind, byte[] Data)
{
    /// <summary>
    /// Kind 1 marks the payload as UTF-8 JSON serialized with the shared Wire.Json options.
    /// </summary>
    public static Packet Json(object value) => new(1, JsonSerializer.SerializeToUtf8Bytes(value, Wire.Json));
}
