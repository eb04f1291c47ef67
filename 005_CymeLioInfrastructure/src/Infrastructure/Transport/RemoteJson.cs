using System.Text.Json;
using System.Text.Json.Serialization;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using CymeLio.Application;

namespace CymeLio.Infrastructure.Transport
{
    /// <summary>
    /// Source-generated JSON metadata for all CymeLio wire records.
    /// </summary>
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(global::CymeLio.Application.RemoteCall))]
    [JsonSerializable(typeof(global::CymeLio.Application.RemoteReply))]
    [JsonSerializable(typeof(global::CymeLio.Application.RemoteLogin))]
    [JsonSerializable(typeof(global::CymeLio.Application.RemoteAccess))]
    [JsonSerializable(typeof(global::CymeLio.Application.ProductLotDirectory))]
    public partial class RemoteJson : JsonSerializerContext
    {
    }
}
