/*
 * Supplies System.Text.Json metadata and direct-write routines for the Part model, arrays of Part,
 * and the ProductAuditData model within the ClientAuditJson serializer context. Part is described
 * in two ways. PartPropInit builds per-property metadata with getters and setters that serve both
 * reading and writing. PartSerializeHandler writes the same nine values straight to a
 * Utf8JsonWriter, and arrays of Part reuse that handler element by element. The public PartArray
 * and ProductAuditData properties resolve their type info through Options once and cache it. Each
 * Create_ method first lets a runtime custom converter in the options take over, then builds
 * metadata and tags it with this context as its resolver.
 */
using System;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using CymeLio.Core.Models;

#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8765 // Nullability of type doesn't match overridden member (possibly due to nullability attributes).
#nullable enable annotations

namespace CymeLio.Tracking.Contracts
{
    public partial class ClientAuditJson : JsonSerializerContext
    {
        /// <summary>
        /// Builds the nine property descriptors for Part. Part's own properties come first (Kind,
        /// DepartmentCode, Code, Name, OrderNumber), then FactoryId from FactoryEntity, then Id,
        /// IsDeleted and IsActive from Entity. Each getter and setter casts the incoming object to
        /// the type that declares the property.
        /// </summary>
        private static JsonPropertyInfo[] PartPropInit(JsonSerializerOptions options)
        {
            // The size must equal the number of slots filled below. Adding a property to Part
            // means raising this count and adding a matching entry; otherwise the new index falls
            // outside the array.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[9];

            // A null Converter leaves the choice of string converter to the options.
            // AttributeProviderFactory looks the property up by name, type and an empty
            // index-parameter list, and it only runs when attributes are requested.
            JsonPropertyInfoValues<string> info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CymeLio.Core.Models.Part),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Part)obj).Kind,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Part)obj).Kind = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CymeLio.Core.Models.Part).GetProperty("Kind", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Marking both directions non-nullable matters only when the options enable
            // RespectNullableAnnotations. In that case, writing a null Kind or reading a JSON null
            // into it raises an error; otherwise these flags have no effect.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // DepartmentCode has no setter here, so a value for it in incoming JSON cannot be
            // assigned through this metadata, and the instance keeps whatever it already holds.
            JsonPropertyInfoValues<string> info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CymeLio.Core.Models.Part),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Part)obj).DepartmentCode,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "DepartmentCode",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CymeLio.Core.Models.Part).GetProperty("DepartmentCode", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // Only the get side is flagged, because without a setter there is no set-side rule to
            // apply.
            properties[1].IsGetNullable = false;

            JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CymeLio.Core.Models.Part),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Part)obj).Code,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Part)obj).Code = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Code",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CymeLio.Core.Models.Part).GetProperty("Code", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            JsonPropertyInfoValues<string> info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CymeLio.Core.Models.Part),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Part)obj).Name,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Part)obj).Name = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CymeLio.Core.Models.Part).GetProperty("Name", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            // OrderNumber is a value type, so no nullability flags follow it. With default
            // NumberHandling it is read and written as a plain JSON number unless the options say
            // otherwise.
            JsonPropertyInfoValues<int> info4 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CymeLio.Core.Models.Part),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Part)obj).OrderNumber,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Part)obj).OrderNumber = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "OrderNumber",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CymeLio.Core.Models.Part).GetProperty("OrderNumber", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<int>(options, info4);

            // FactoryId's DeclaringType is FactoryEntity rather than Part. The getter and setter
            // cast to that base, which relies on Part deriving from FactoryEntity, as the casts in
            // PartSerializeHandler also do.
            JsonPropertyInfoValues<long> info5 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CymeLio.Core.Models.FactoryEntity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.FactoryEntity)obj).FactoryId,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.FactoryEntity)obj).FactoryId = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FactoryId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CymeLio.Core.Models.FactoryEntity).GetProperty("FactoryId", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<long>(options, info5);

            // Id and the two properties after it are declared on Entity, so their accessors cast
            // to Entity; a change to Entity's members affects every model serialized through these
            // casts.
            JsonPropertyInfoValues<long> info6 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CymeLio.Core.Models.Entity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Entity)obj).Id,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Entity)obj).Id = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CymeLio.Core.Models.Entity).GetProperty("Id", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<long>(options, info6);

            // IsDeleted is typed int, not bool, and PartSerializeHandler writes it with
            // WriteNumber, so it appears in JSON as a number such as 0 rather than as true or
            // false.
            JsonPropertyInfoValues<int> info7 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CymeLio.Core.Models.Entity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Entity)obj).IsDeleted,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Entity)obj).IsDeleted = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsDeleted",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CymeLio.Core.Models.Entity).GetProperty("IsDeleted", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<int>(options, info7);

            // Like DepartmentCode, IsActive is get-only here: it is written out but never set from
            // JSON through this metadata.
            JsonPropertyInfoValues<bool> info8 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(CymeLio.Core.Models.Entity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Entity)obj).IsActive,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsActive",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(CymeLio.Core.Models.Entity).GetProperty("IsActive", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info8);

            return properties;
        }

        /// <summary>
        /// Writes a Part directly, without consulting the descriptors above. The library uses such
        /// a handler only when the active options match those the context was built for. Because of
        /// that, the set of values written here must stay in step with PartPropInit, or the two
        /// paths will produce different JSON.
        /// </summary>
        private void PartSerializeHandler(Utf8JsonWriter writer, global::CymeLio.Core.Models.Part? value)
        {
            // A null Part becomes the JSON literal null rather than an empty object; inside an
            // array it shows up as a null element.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // JSON names come from the PropName_ values, not from the PropertyName strings in
            // PartPropInit. When a string value is null, WriteString writes JSON null for it.
            writer.WriteString(PropName_kind, ((global::CymeLio.Core.Models.Part)value).Kind);
            writer.WriteString(PropName_departmentCode, ((global::CymeLio.Core.Models.Part)value).DepartmentCode);
            writer.WriteString(PropName_code, ((global::CymeLio.Core.Models.Part)value).Code);
            writer.WriteString(PropName_name, ((global::CymeLio.Core.Models.Part)value).Name);
            writer.WriteNumber(PropName_orderNumber, ((global::CymeLio.Core.Models.Part)value).OrderNumber);
            // The casts to FactoryEntity and Entity mirror the DeclaringType of the matching
            // descriptors; they read the same properties from the same Part instance.
            writer.WriteNumber(PropName_factoryId, ((global::CymeLio.Core.Models.FactoryEntity)value).FactoryId);
            writer.WriteNumber(PropName_id, ((global::CymeLio.Core.Models.Entity)value).Id);
            writer.WriteNumber(PropName_isDeleted, ((global::CymeLio.Core.Models.Entity)value).IsDeleted);
            writer.WriteBoolean(PropName_isActive, ((global::CymeLio.Core.Models.Entity)value).IsActive);

            writer.WriteEndObject();
        }
        /// <summary>
        /// The first access resolves the type info through Options and stores it in _PartArray, and
        /// later accesses reuse it. Two threads racing on first use may each resolve it, and the
        /// last assignment is kept.
        /// </summary>
        public JsonTypeInfo<global::CymeLio.Core.Models.Part[]> PartArray => _PartArray ??= (JsonTypeInfo<global::CymeLio.Core.Models.Part[]>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.Part[]));

        /// <summary>
        /// Produces the type info for Part[], preferring a runtime converter from the options over
        /// the metadata built here.
        /// </summary>
        private JsonTypeInfo<global::CymeLio.Core.Models.Part[]> Create_PartArray(JsonSerializerOptions options)
        {
            // If the options carry a custom converter for Part[],
            // TryGetTypeInfoForRuntimeCustomConverter supplies type info around it, and the array
            // metadata below is skipped entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.Part[]>(options, out JsonTypeInfo<global::CymeLio.Core.Models.Part[]> jsonTypeInfo))
            {
                // ObjectCreator stays null because the library builds arrays itself from the
                // elements it reads. Only the write path receives a handler of its own.
                JsonCollectionInfoValues<global::CymeLio.Core.Models.Part[]> objectInfo = new JsonCollectionInfoValues<global::CymeLio.Core.Models.Part[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = PartArraySerializeHandler,
                };

                // Number handling for the array is left at its default, so element numbers follow
                // the options and the element metadata.
                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::CymeLio.Core.Models.Part>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            // This is set on both branches, so the resulting info reports this context as its
            // resolver even when a custom converter supplied it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// A null array is written as null and an empty array as []. For example, an array holding
        /// one Part followed by null is written as an object, then null.
        /// </summary>
        private void PartArraySerializeHandler(Utf8JsonWriter writer, global::CymeLio.Core.Models.Part[]? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                // Each element goes through the same direct writer, so null elements take its null
                // branch rather than failing.
                PartSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// Uses the same resolve-once caching as PartArray, backed by _ProductAuditData.
        /// </summary>
        public JsonTypeInfo<global::CymeLio.Core.Models.ProductAuditData> ProductAuditData => _ProductAuditData ??= (JsonTypeInfo<global::CymeLio.Core.Models.ProductAuditData>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.ProductAuditData));

        /// <summary>
        /// ProductAuditData is built only through its constructor. Property metadata and
        /// constructor parameter metadata are supplied lazily through the initializer delegates.
        /// </summary>
        private JsonTypeInfo<global::CymeLio.Core.Models.ProductAuditData> Create_ProductAuditData(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.ProductAuditData>(options, out JsonTypeInfo<global::CymeLio.Core.Models.ProductAuditData> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::CymeLio.Core.Models.ProductAuditData> objectInfo = new JsonObjectInfoValues<global::CymeLio.Core.Models.ProductAuditData>
                {
                    // There is no parameterless creator. Arguments arrive in constructor parameter
                    // order: two Work, two Part, a string array and a string. The indices in the
                    // creator lambda must therefore match ProductAuditDataCtorParamInit and the
                    // type list given to GetConstructor. The property initializer ignores its
                    // argument and reuses the options passed to this method.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CymeLio.Core.Models.ProductAuditData((global::CymeLio.Core.Models.Work)args[0], (global::CymeLio.Core.Models.Work)args[1], (global::CymeLio.Core.Models.Part)args[2], (global::CymeLio.Core.Models.Part)args[3], (string[])args[4], (string)args[5]),
                    PropertyMetadataInitializer = _ => ProductAuditDataPropInit(options),
                    ConstructorParameterMetadataInitializer = ProductAuditDataCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.ProductAuditData).GetConstructor(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, [typeof(CymeLio.Core.Models.Work), typeof(CymeLio.Core.Models.Work), typeof(CymeLio.Core.Models.Part), typeof(CymeLio.Core.Models.Part), typeof(string[]), typeof(string)], null),
                    SerializeHandler = ProductAuditDataSerializeHandler,
                };

                // CreateObjectInfo combines the creator, property and parameter metadata with
                // ProductAuditDataSerializeHandler. Number handling stays at its default, so the
                // options decide.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::CymeLio.Core.Models.ProductAuditData>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            // This tags the info with this context whether it came from a custom converter or from
            // the metadata above.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
