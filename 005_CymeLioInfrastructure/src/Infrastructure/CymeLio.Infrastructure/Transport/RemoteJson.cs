/*
 * Describes the Factory and FactoryGrant models, arrays of both, and LegacyWorkerDepartmentLink to
 * System.Text.Json, so they can be read and written without reflection-based member discovery.
 * Public properties cache the JsonTypeInfo that Options.GetTypeInfo returns. The Create_ methods
 * build that metadata: they use a custom converter registered in the options when one applies, and
 * otherwise wire in a property table from the PropInit methods and a serialize handler. The
 * handlers write JSON directly with a Utf8JsonWriter, with array handlers looping over elements
 * and calling the element handler, and all of them take their written keys from the shared
 * PropName_ members.
 */
namespace CymeLio.Infrastructure.Transport;

using global::System.CodeDom.Compiler;
using global::System.Diagnostics.CodeAnalysis;
using global::System.Runtime.CompilerServices;
using global::System.Text.Encodings.Web;
using global::System.Text.Json;
using global::System.Text.Json.Serialization;
using global::System.Text.Json.Serialization.Metadata;
using global::CymeLio.Application;
using global::CymeLio.Core.Models;

public partial class RemoteJson : JsonSerializerContext
{
    /// <summary>
    /// Builds the four property descriptors the serializer uses to read and write a Factory: Id,
    /// Code, Name and IsActived, in that order. The static getter and setter lambdas cast the boxed
    /// object and access the property directly, so no reflection runs per access. The
    /// AttributeProviderFactory lambdas look up the PropertyInfo by reflection only when attributes
    /// are actually requested. JsonPropertyName is null, so the JSON name comes from PropertyName
    /// as adjusted by the options' naming policy.
    /// </summary>
    private static JsonPropertyInfo[] FactoryPropInit(
        JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[4];
        // Id is a long with NumberHandling left null, so whether it may be read from or written as
        // a JSON string follows the options' number handling.
        properties[0] = JsonMetadataServices.CreatePropertyInfo<long>(
            options,
            new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Factory),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Factory)obj).Id,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Factory)obj).Id = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Factory).GetProperty("Id", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            });
        properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(
            options,
            new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Factory),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Factory)obj).Code,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Factory)obj).Code = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Code",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Factory).GetProperty("Code", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            });
        // Code is marked non-nullable for both get and set. When the options respect nullable
        // annotations, the serializer therefore rejects a null Code rather than writing or
        // assigning it.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(
            options,
            new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Factory),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Factory)obj).Name,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Factory)obj).Name = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Factory).GetProperty("Name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            });
        // Name gets the same non-nullable treatment as Code; Id and IsActived are value types and
        // need no such flag.
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;
        properties[3] = JsonMetadataServices.CreatePropertyInfo<bool>(
            options,
            new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Factory),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Factory)obj).IsActived,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Factory)obj).IsActived = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsActived",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Factory).GetProperty("IsActived", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            });
        return properties;
    }

    /// <summary>
    /// Writes a Factory straight to the writer without going through the property table: a null
    /// reference becomes the JSON null literal, otherwise an object with the four members in fixed
    /// order. For Id 7, Code "A1", Name "North" and IsActived true, the object holds 7, "A1",
    /// "North" and true under the PropName_ keys. A null Code or Name passed to WriteString comes
    /// out as a JSON null for that member.
    /// </summary>
    private void FactorySerializeHandler(Utf8JsonWriter writer, global::CymeLio.Core.Models.Factory? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteNumber(PropName_id, value.Id);
        writer.WriteString(PropName_code, value.Code);
        writer.WriteString(PropName_name, value.Name);
        writer.WriteBoolean(PropName_isActived, value.IsActived);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Resolves through Options on first read and keeps the result in _FactoryArray, so later reads
    /// skip the lookup; the cast expects the options to return metadata typed for Factory[].
    /// </summary>
    public JsonTypeInfo<global::CymeLio.Core.Models.Factory[]> FactoryArray => _FactoryArray ??= (JsonTypeInfo<global::CymeLio.Core.Models.Factory[]>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.Factory[]));

    /// <summary>
    /// Builds the metadata for Factory[]. If the options hold a custom converter for this type,
    /// TryGetTypeInfoForRuntimeCustomConverter returns metadata built around it, and the handler
    /// here is not used. Otherwise, array metadata is created with FactoryArraySerializeHandler as
    /// the fast write path.
    /// </summary>
    private JsonTypeInfo<global::CymeLio.Core.Models.Factory[]> Create_FactoryArray(JsonSerializerOptions options)
    {
        JsonTypeInfo<global::CymeLio.Core.Models.Factory[]>? jsonTypeInfo;
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.Factory[]>(options, out jsonTypeInfo))
        {
            JsonCollectionInfoValues<global::CymeLio.Core.Models.Factory[]> info = new JsonCollectionInfoValues<global::CymeLio.Core.Models.Factory[]>
            {
                // An array has no parameterless constructor to call, so no creator is supplied and
                // reading is left to the array metadata created below.
                ObjectCreator = null,
                SerializeHandler = FactoryArraySerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::CymeLio.Core.Models.Factory>(options, info);
            // Null number handling lets reads and writes of this array follow the options'
            // setting.
            jsonTypeInfo.NumberHandling = null;
        }
        // Set after both branches, so the metadata records this context as its source even when it
        // came from a custom converter.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes a Factory[] as a JSON array, or as the null literal for a null reference. Each
    /// element goes through FactorySerializeHandler, so a null element becomes null inside the
    /// array and an empty array becomes []. For two factories the output is two objects in index
    /// order.
    /// </summary>
    private void FactoryArraySerializeHandler(Utf8JsonWriter writer, global::CymeLio.Core.Models.Factory[]? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Length; i++)
        {
            FactorySerializeHandler(writer, value[i]);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Builds the two property descriptors for FactoryGrant, FactoryId as a long and PermissionIds
    /// as an int array, using the same static accessor pattern as the Factory table.
    /// </summary>
    private static JsonPropertyInfo[] FactoryGrantPropInit(
        JsonSerializerOptions options)
    {
        JsonPropertyInfo[] properties = new JsonPropertyInfo[2];
        properties[0] = JsonMetadataServices.CreatePropertyInfo<long>(
            options,
            new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.FactoryGrant),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.FactoryGrant)obj).FactoryId,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.FactoryGrant)obj).FactoryId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FactoryId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.FactoryGrant).GetProperty("FactoryId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            });
        properties[1] = JsonMetadataServices.CreatePropertyInfo<int[]>(
            options,
            new JsonPropertyInfoValues<int[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.FactoryGrant),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.FactoryGrant)obj).PermissionIds,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.FactoryGrant)obj).PermissionIds = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PermissionIds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.FactoryGrant).GetProperty("PermissionIds", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int[]), global::System.Array.Empty<global::System.Type>(), null),
            });
        // PermissionIds is flagged non-nullable, so with nullable annotations respected a null
        // array is rejected on read and write rather than passed through.
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;
        return properties;
    }

    /// <summary>
    /// Writes a FactoryGrant as an object holding FactoryId and PermissionIds, or as the null
    /// literal for a null reference. The array value is written by Int32ArraySerializeHandler right
    /// after its property name, so that handler must emit exactly one JSON value for the object to
    /// stay well formed. For FactoryId 3, the number 3 appears under the factory id key, followed
    /// by the permission list.
    /// </summary>
    private void FactoryGrantSerializeHandler(Utf8JsonWriter writer, global::CymeLio.Core.Models.FactoryGrant? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteNumber(PropName_factoryId, value.FactoryId);
        // The name is written on its own because the value comes from another handler rather than
        // from a single Write call that takes both name and value.
        writer.WritePropertyName(PropName_permissionIds);
        Int32ArraySerializeHandler(writer, value.PermissionIds);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Follows the same lazy pattern as FactoryArray: it looks up through Options once and is then
    /// served from _FactoryGrant.
    /// </summary>
    public JsonTypeInfo<global::CymeLio.Core.Models.FactoryGrant> FactoryGrant => _FactoryGrant ??= (JsonTypeInfo<global::CymeLio.Core.Models.FactoryGrant>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.FactoryGrant));

    /// <summary>
    /// Builds FactoryGrant metadata, again deferring to a custom converter found in the options.
    /// Otherwise it describes the type as an object, using the property table and serialize handler
    /// defined above.
    /// </summary>
    private JsonTypeInfo<global::CymeLio.Core.Models.FactoryGrant> Create_FactoryGrant(JsonSerializerOptions options)
    {
        JsonTypeInfo<global::CymeLio.Core.Models.FactoryGrant>? jsonTypeInfo;
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.FactoryGrant>(options, out jsonTypeInfo))
        {
            JsonObjectInfoValues<global::CymeLio.Core.Models.FactoryGrant> info = new JsonObjectInfoValues<global::CymeLio.Core.Models.FactoryGrant>
            {
                // Deserialization creates instances with the parameterless constructor and then
                // assigns properties through the setters. The property table is built only when
                // the serializer first asks for it, by calling FactoryGrantPropInit with the
                // options captured here; the initializer's own argument is ignored.
                ObjectCreator = static () => new global::CymeLio.Core.Models.FactoryGrant(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => FactoryGrantPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.FactoryGrant).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = FactoryGrantSerializeHandler
            };

            // CreateObjectInfo combines the creator, the deferred property initializer and the
            // handler into the typed metadata handed back to Options.
            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::CymeLio.Core.Models.FactoryGrant>(options, info);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Lazily cached like FactoryArray, backed by _FactoryGrantArray.
    /// </summary>
    public JsonTypeInfo<global::CymeLio.Core.Models.FactoryGrant[]> FactoryGrantArray => _FactoryGrantArray ??= (JsonTypeInfo<global::CymeLio.Core.Models.FactoryGrant[]>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.FactoryGrant[]));

    /// <summary>
    /// Mirrors Create_FactoryArray for FactoryGrant[]: a registered custom converter wins, and
    /// otherwise array metadata is built whose fast writer is FactoryGrantArraySerializeHandler.
    /// </summary>
    private JsonTypeInfo<global::CymeLio.Core.Models.FactoryGrant[]> Create_FactoryGrantArray(JsonSerializerOptions options)
    {
        JsonTypeInfo<global::CymeLio.Core.Models.FactoryGrant[]>? jsonTypeInfo;
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.FactoryGrant[]>(options, out jsonTypeInfo))
        {
            JsonCollectionInfoValues<global::CymeLio.Core.Models.FactoryGrant[]> info = new JsonCollectionInfoValues<global::CymeLio.Core.Models.FactoryGrant[]>
            {
                ObjectCreator = null,
                SerializeHandler = FactoryGrantArraySerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::CymeLio.Core.Models.FactoryGrant>(options, info);
            jsonTypeInfo.NumberHandling = null;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes a FactoryGrant[] as a JSON array in index order, passing each element, including null
    /// ones, to FactoryGrantSerializeHandler; a null array is written as the null literal.
    /// </summary>
    private void FactoryGrantArraySerializeHandler(Utf8JsonWriter writer, global::CymeLio.Core.Models.FactoryGrant[]? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        for (int i = 0; i < value.Length; i++)
        {
            FactoryGrantSerializeHandler(writer, value[i]);
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Backed by _LegacyWorkerDepartmentLink and filled from Options on first read.
    /// </summary>
    public JsonTypeInfo<global::CymeLio.Core.Models.LegacyWorkerDepartmentLink> LegacyWorkerDepartmentLink => _LegacyWorkerDepartmentLink ??= (JsonTypeInfo<global::CymeLio.Core.Models.LegacyWorkerDepartmentLink>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.LegacyWorkerDepartmentLink));

    /// <summary>
    /// Builds LegacyWorkerDepartmentLink metadata on the same pattern as FactoryGrant. A custom
    /// converter is used first if the options hold one. Otherwise the object is created with its
    /// parameterless constructor, its properties come from LegacyWorkerDepartmentLinkPropInit, and
    /// its fast writer is LegacyWorkerDepartmentLinkSerializeHandler.
    /// </summary>
    private JsonTypeInfo<global::CymeLio.Core.Models.LegacyWorkerDepartmentLink> Create_LegacyWorkerDepartmentLink(JsonSerializerOptions options)
    {
        JsonTypeInfo<global::CymeLio.Core.Models.LegacyWorkerDepartmentLink>? jsonTypeInfo;
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.LegacyWorkerDepartmentLink>(options, out jsonTypeInfo))
        {
            JsonObjectInfoValues<global::CymeLio.Core.Models.LegacyWorkerDepartmentLink> info = new JsonObjectInfoValues<global::CymeLio.Core.Models.LegacyWorkerDepartmentLink>
            {
                // ConstructorAttributeProviderFactory looks up the public or non-public
                // parameterless constructor by reflection only when its attributes are needed.
                ObjectCreator = static () => new global::CymeLio.Core.Models.LegacyWorkerDepartmentLink(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => LegacyWorkerDepartmentLinkPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.LegacyWorkerDepartmentLink).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                SerializeHandler = LegacyWorkerDepartmentLinkSerializeHandler
            };

            jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::CymeLio.Core.Models.LegacyWorkerDepartmentLink>(options, info);
            jsonTypeInfo.NumberHandling = null;
        }
        // The resolver is stamped after either branch, so the returned metadata is tied to this
        // context whichever way it was built.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
