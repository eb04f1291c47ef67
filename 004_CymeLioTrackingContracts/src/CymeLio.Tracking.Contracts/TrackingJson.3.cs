/*
 * Builds the System.Text.Json metadata that lets the TrackingJson context read and write
 * ClientDeliveryRecord arrays, DeliveryContext and DeliveryRecord without reflection-based
 * discovery. Each type follows one path: a cached public JsonTypeInfo property asks
 * Options.GetTypeInfo, which reaches the matching Create_ method. That method either uses a custom
 * converter registered on the options or builds object or array metadata from creator delegates,
 * property descriptors and constructor-parameter descriptors. The SerializeHandler delegates write
 * JSON directly through Utf8JsonWriter. Reading goes through the parameterized constructor, since
 * every property setter throws.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

#nullable disable annotations // Disable the 'nullable reference warnings' from the compiler for this file only.

namespace CymeLio.Tracking.Contracts
{
    /// <summary>
    /// Provides metadata about a program's types, without requiring reflection.
    /// </summary>
    public partial class TrackingJson : JsonSerializerContext
    {
        /// <summary>
        /// Returns the contract for ClientDeliveryRecord[]; the same instance serves both reading
        /// and writing.
        /// </summary>
        private JsonTypeInfo<global::CymeLio.Tracking.Contracts.ClientDeliveryRecord[]> Create_ClientDeliveryRecordArray(JsonSerializerOptions options)
        {
            // A converter registered for this type on the options takes precedence; only when
            // there is none is array metadata built here.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Tracking.Contracts.ClientDeliveryRecord[]>(options, out JsonTypeInfo<global::CymeLio.Tracking.Contracts.ClientDeliveryRecord[]> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::CymeLio.Tracking.Contracts.ClientDeliveryRecord[]> objectInfo = new JsonCollectionInfoValues<global::CymeLio.Tracking.Contracts.ClientDeliveryRecord[]>
                {
                    // No parameterless creator is supplied; CreateArrayInfo builds the array
                    // itself when it reads.
                    ObjectCreator = null,
                    SerializeHandler = ClientDeliveryRecordArraySerializeHandler
                };

                // The metadata is created against the given options, so a contract built for one
                // options instance belongs to that instance.
                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo(options, objectInfo);
                // Null leaves number handling to whatever the options specify rather than
                // overriding it for this type.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so even a converter-backed contract reports this context as
            // the resolver that produced it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes the array directly: a null array becomes the JSON literal null, and an empty
        /// array becomes []. A two-element array becomes [ {…}, {…} ], with each element written by
        /// ClientDeliveryRecordSerializeHandler in index order.
        /// </summary>
        private void ClientDeliveryRecordArraySerializeHandler(Utf8JsonWriter writer, global::CymeLio.Tracking.Contracts.ClientDeliveryRecord[] value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                ClientDeliveryRecordSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::CymeLio.Tracking.Contracts.DeliveryContext> DeliveryContext
        {
            // Resolves once through Options.GetTypeInfo, which leads to Create_DeliveryContext,
            // and caches the cast result in _DeliveryContext. Later reads return the cached
            // contract. There is no lock, so two first calls made at the same moment may each
            // resolve before one result is stored.
            get => _DeliveryContext ?? (_DeliveryContext = (JsonTypeInfo<global::CymeLio.Tracking.Contracts.DeliveryContext>)Options.GetTypeInfo(typeof(global::CymeLio.Tracking.Contracts.DeliveryContext))!);
        }

        /// <summary>
        /// Builds the DeliveryContext contract. Reading goes through the six-argument constructor;
        /// writing uses DeliveryContextSerializeHandler.
        /// </summary>
        private JsonTypeInfo<global::CymeLio.Tracking.Contracts.DeliveryContext> Create_DeliveryContext(JsonSerializerOptions options)
        {
            // A custom converter on the options replaces all of the object metadata below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Tracking.Contracts.DeliveryContext>(options, out JsonTypeInfo<global::CymeLio.Tracking.Contracts.DeliveryContext> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::CymeLio.Tracking.Contracts.DeliveryContext> objectInfo = new JsonObjectInfoValues<global::CymeLio.Tracking.Contracts.DeliveryContext>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CymeLio.Tracking.Contracts.DeliveryContext((string)args[0], (global::System.DateTime)args[1], (string)args[2], (string)args[3], (long)args[4], (global::System.DateTime?)args[5]),
                    PropertyMetadataInitializer = _ => DeliveryContextPropInit(options),
                    ConstructorParameterMetadataInitializer = DeliveryContextCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.DeliveryContext).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(string), typeof(global::System.DateTime), typeof(string), typeof(string), typeof(long), typeof(global::System.DateTime?) }, null),
                    SerializeHandler = DeliveryContextSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the six DeliveryContext properties, with array slots matching the order of the
        /// constructor parameters. Each getter casts the boxed object back to DeliveryContext. No
        /// property carries a custom name or converter, so naming comes from the options.
        /// </summary>
        private static JsonPropertyInfo[] DeliveryContextPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[6];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Tracking.Contracts.DeliveryContext),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Tracking.Contracts.DeliveryContext)obj).RequestId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RequestId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.DeliveryContext).GetProperty("RequestId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            // The string properties are flagged as non-nullable for both get and set. With
            // nullable-annotation enforcement turned on in the options, a null RequestId is then
            // rejected.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Tracking.Contracts.DeliveryContext),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Tracking.Contracts.DeliveryContext)obj).SentAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SentAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.DeliveryContext).GetProperty("SentAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null)
            };

            // DateTime is a value type, so it needs no nullability flags.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Tracking.Contracts.DeliveryContext),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Tracking.Contracts.DeliveryContext)obj).Application,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Application",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.DeliveryContext).GetProperty("Application", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            // Application gets the same non-nullable flags as RequestId.
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Tracking.Contracts.DeliveryContext),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Tracking.Contracts.DeliveryContext)obj).DeviceId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DeviceId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.DeliveryContext).GetProperty("DeviceId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };

            // DeviceId gets the same non-nullable flags.
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Tracking.Contracts.DeliveryContext),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Tracking.Contracts.DeliveryContext)obj).PendingBefore,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PendingBefore",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.DeliveryContext).GetProperty("PendingBefore", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null)
            };

            // PendingBefore is a long and is left without nullability flags.
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new JsonPropertyInfoValues<global::System.DateTime?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Tracking.Contracts.DeliveryContext),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Tracking.Contracts.DeliveryContext)obj).OldestPendingAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OldestPendingAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.DeliveryContext).GetProperty("OldestPendingAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime?), global::System.Array.Empty<global::System.Type>(), null)
            };

            // OldestPendingAt is DateTime?, so it is deliberately left nullable and may read or
            // write null.
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            return properties;
        }

        /// <summary>
        /// Writes DeliveryContext directly, bypassing the property metadata. A null instance
        /// becomes the JSON literal null. Otherwise the six properties are written in constructor
        /// order, using name fields declared elsewhere in this class.
        /// </summary>
        private void DeliveryContextSerializeHandler(Utf8JsonWriter writer, global::CymeLio.Tracking.Contracts.DeliveryContext value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // WriteString writes a null string as the JSON literal null, so this handler does not
            // reject a null RequestId the way the nullability flags can on read.
            writer.WriteString(PropName_requestId, value.RequestId);
            // WriteString for a DateTime emits an ISO 8601 round-trip string.
            writer.WriteString(PropName_sentAt, value.SentAt);
            writer.WriteString(PropName_application, value.Application);
            writer.WriteString(PropName_deviceId, value.DeviceId);
            // PendingBefore is emitted as a JSON number, not a string, whatever the options'
            // number handling says.
            writer.WriteNumber(PropName_pendingBefore, value.PendingBefore);
            // The name must be written first, because JsonSerializer.Serialize writes only a
            // value.
            writer.WritePropertyName(PropName_oldestPendingAt);
            // Passing through the NullableDateTime contract writes null when no value is present
            // and a date string otherwise.
            JsonSerializer.Serialize(writer, value.OldestPendingAt, NullableDateTime);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the six constructor parameters for reading. Each Name matches a property name,
        /// and each Position is the args index used by the creator in Create_DeliveryContext. None
        /// has a default value, and only OldestPendingAt is marked nullable.
        /// </summary>
        private static JsonParameterInfoValues[] DeliveryContextCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // This name is what links the JSON property to constructor slot 0 when the object
                // is read.
                Name = "RequestId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "SentAt",
                ParameterType = typeof(global::System.DateTime),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Application",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "DeviceId",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "PendingBefore",
                ParameterType = typeof(long),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "OldestPendingAt",
                ParameterType = typeof(global::System.DateTime?),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::CymeLio.Tracking.Contracts.DeliveryRecord> DeliveryRecord
        {
            // Same lazy pattern as DeliveryContext: the first read resolves through
            // Options.GetTypeInfo, reaching Create_DeliveryRecord, and stores the contract in
            // _DeliveryRecord.
            get => _DeliveryRecord ?? (_DeliveryRecord = (JsonTypeInfo<global::CymeLio.Tracking.Contracts.DeliveryRecord>)Options.GetTypeInfo(typeof(global::CymeLio.Tracking.Contracts.DeliveryRecord))!);
        }

        /// <summary>
        /// Builds the DeliveryRecord contract in the same way as Create_DeliveryContext, but for a
        /// fifteen-argument constructor.
        /// </summary>
        private JsonTypeInfo<global::CymeLio.Tracking.Contracts.DeliveryRecord> Create_DeliveryRecord(JsonSerializerOptions options)
        {
            // A registered custom converter again takes priority over the object metadata.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Tracking.Contracts.DeliveryRecord>(options, out JsonTypeInfo<global::CymeLio.Tracking.Contracts.DeliveryRecord> jsonTypeInfo))
            {

                JsonObjectInfoValues<global::CymeLio.Tracking.Contracts.DeliveryRecord> objectInfo = new JsonObjectInfoValues<global::CymeLio.Tracking.Contracts.DeliveryRecord>
                {
                    // No parameterless creator is set, so reading a DeliveryRecord always goes
                    // through the constructor below.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CymeLio.Tracking.Contracts.DeliveryRecord((string)args[0], (global::System.DateTime)args[1], (global::System.DateTime?)args[2], (string)args[3], (int)args[4], (string)args[5], (string)args[6], (long)args[7], (long?)args[8], (string[])args[9], (string)args[10], (string)args[11], (global::CymeLio.Core.Models.TraceStep[])args[12], (global::CymeLio.Core.Models.ErrorIssue)args[13], (global::CymeLio.Tracking.Contracts.ClientDeliveryRecord)args[14]),
                    PropertyMetadataInitializer = _ => DeliveryRecordPropInit(options),
                    ConstructorParameterMetadataInitializer = DeliveryRecordCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.DeliveryRecord).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(string), typeof(global::System.DateTime), typeof(global::System.DateTime?), typeof(string), typeof(int), typeof(string), typeof(string), typeof(long), typeof(long?), typeof(string[]), typeof(string), typeof(string), typeof(global::CymeLio.Core.Models.TraceStep[]), typeof(global::CymeLio.Core.Models.ErrorIssue), typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord) }, null),
                    SerializeHandler = DeliveryRecordSerializeHandler
                };

                // The object metadata is bound to the options passed to this method.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null defers number handling to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Both branches record this context as the origin before the contract is returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
