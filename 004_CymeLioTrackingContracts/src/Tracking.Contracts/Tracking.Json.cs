/*
 * Describes to System.Text.Json how to read and write three tracking contract types:
 * PerformanceSamples, PerformanceSummary and ReviewedError. PerformanceSummary and ReviewedError
 * each expose a public property that caches its JsonTypeInfo. On first access that property
 * resolves through Options.GetTypeInfo, which leads to the matching Create_ method. That method
 * ties together a constructor-based creator, a property initializer, a constructor-parameter
 * initializer and a serialize handler. Reading builds each object by passing JSON values to its
 * constructor by position, because every property setter here throws. Writing can go through the
 * handlers, which emit members in a fixed order straight to a Utf8JsonWriter.
 */
using System.CodeDom.Compiler;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System;
using CymeLio.Core.Models;
namespace CymeLio.Tracking.Contracts
{
    public partial class TrackingJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the single-entry property list for PerformanceSamples, giving the serializer the
        /// Items member's name and type and how to read it from an instance.
        /// </summary>
        private static JsonPropertyInfo[] PerformanceSamplesPropInit(JsonSerializerOptions options)
        {
            // The size is 1 because PerformanceSamples is described with exactly one member; each
            // array index is that member's position in the metadata.
            var properties = new JsonPropertyInfo[1];

            var info0 = new JsonPropertyInfoValues<global::CymeLio.Core.Models.DataLoadTiming[]>
            {
                // The getter casts the boxed instance and returns Items. The setter always throws
                // because the property is init-only, so a JSON value for Items reaches the object
                // only as constructor argument 0 from PerformanceSamplesCtorParamInit.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Tracking.Contracts.PerformanceSamples),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Tracking.Contracts.PerformanceSamples)obj).Items,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Items",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.PerformanceSamples).GetProperty("Items", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::CymeLio.Core.Models.DataLoadTiming[]), global::System.Array.Empty<Type>(), null)
            };
            // Because JsonPropertyName is null, the JSON name comes from PropertyName after any
            // naming policy in the options. Converters registered in those options also apply to
            // the array.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::CymeLio.Core.Models.DataLoadTiming[]>(options, info0);
            // Marks Items as non-nullable for both reading and writing. When the options enable
            // nullable-annotation checks, a null array is therefore rejected instead of passed
            // through.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            return properties;
        }

        /// <summary>
        /// Writes a PerformanceSamples directly to the writer without consulting the property
        /// metadata. The member set and order here must stay in step with
        /// PerformanceSamplesPropInit.
        /// </summary>
        private void PerformanceSamplesSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Tracking.Contracts.PerformanceSamples? value)
        {
            // A null instance becomes the JSON literal null rather than an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Writes the name held in PropName_items exactly as stored. Changing the JSON name on
            // this path means changing that field, not only the options.
            writer.WritePropertyName(PropName_items);
            // The array is written by DataLoadTimingArraySerializeHandler, so each DataLoadTiming
            // element follows that handler's layout.
            DataLoadTimingArraySerializeHandler(writer, value.Items);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the constructor parameters used when reading; PerformanceSamples is built from one
        /// argument, the Items array, at position 0.
        /// </summary>
        private static JsonParameterInfoValues[] PerformanceSamplesCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // This name must equal the property's PropertyName so that the JSON value matched
                // to Items is routed into this parameter.
                Name = "Items",
                ParameterType = typeof(global::CymeLio.Core.Models.DataLoadTiming[]),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            }
        };

        /// <summary>
        /// The cached JsonTypeInfo for <see cref="global::CymeLio.Tracking.Contracts.PerformanceSummary"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.PerformanceSummary> PerformanceSummary
        {
            // Resolves once and stores the result in _PerformanceSummary. Options.GetTypeInfo asks
            // this context, which reaches Create_PerformanceSummary. Later reads return the cached
            // instance without another lookup.
            get => _PerformanceSummary ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.PerformanceSummary>)Options.GetTypeInfo(typeof(global::CymeLio.Tracking.Contracts.PerformanceSummary));
        }

        /// <summary>
        /// Produces PerformanceSummary metadata for the given options. It wraps a converter found
        /// in those options if there is one, and otherwise builds the metadata from the constructor
        /// and property descriptions below.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.PerformanceSummary> Create_PerformanceSummary(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the options register a custom converter that handles PerformanceSummary, this
            // yields metadata around that converter and the object description below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Tracking.Contracts.PerformanceSummary>(options, out JsonTypeInfo<global::CymeLio.Tracking.Contracts.PerformanceSummary> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::CymeLio.Tracking.Contracts.PerformanceSummary>
                {
                    // ObjectCreator is null, so reading never uses a parameterless path. Values
                    // are collected into args and passed to the four-long constructor, where
                    // args[0] to args[3] feed Samples, Groups, Failures and ActiveAlerts, matching
                    // the positions in PerformanceSummaryCtorParamInit. The property initializer
                    // ignores its argument and reuses the captured options.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CymeLio.Tracking.Contracts.PerformanceSummary((long)args[0], (long)args[1], (long)args[2], (long)args[3]),
                    PropertyMetadataInitializer = _ => PerformanceSummaryPropInit(options),
                    ConstructorParameterMetadataInitializer = PerformanceSummaryCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.PerformanceSummary).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, [typeof(long), typeof(long), typeof(long), typeof(long)], null),
                    SerializeHandler = PerformanceSummarySerializeHandler
                };

                // Merges the object description with the options into the final metadata.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null here means the type adds no number handling of its own, so the options'
                // setting decides, for example, whether a quoted "5" is accepted for Samples.
                jsonTypeInfo.NumberHandling = default;
            }

            // This is set on both branches, so the returned metadata, converter-based or not,
            // names this context as the resolver it came from.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes PerformanceSummary's four long members. Their array order, Samples, Groups,
        /// Failures, ActiveAlerts, is the order metadata-driven serialization uses.
        /// </summary>
        private static JsonPropertyInfo[] PerformanceSummaryPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[4];

            // Like the other three entries, the getter reads one long and the setter throws
            // because the property is init-only; values are set only through the constructor.
            var info0 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Tracking.Contracts.PerformanceSummary),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Tracking.Contracts.PerformanceSummary)obj).Samples,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Samples",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.PerformanceSummary).GetProperty("Samples", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Array.Empty<Type>(), null)
            };
            // No nullability flags are set here, unlike Items, because a long cannot hold null.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info0);

            var info1 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Tracking.Contracts.PerformanceSummary),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Tracking.Contracts.PerformanceSummary)obj).Groups,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Groups",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.PerformanceSummary).GetProperty("Groups", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Array.Empty<Type>(), null)
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info1);

            var info2 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Tracking.Contracts.PerformanceSummary),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Tracking.Contracts.PerformanceSummary)obj).Failures,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Failures",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.PerformanceSummary).GetProperty("Failures", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Array.Empty<Type>(), null)
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info2);

            var info3 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Tracking.Contracts.PerformanceSummary),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Tracking.Contracts.PerformanceSummary)obj).ActiveAlerts,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "ActiveAlerts",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.PerformanceSummary).GetProperty("ActiveAlerts", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long), global::System.Array.Empty<Type>(), null)
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info3);

            return properties;
        }

        /// <summary>
        /// Writes PerformanceSummary straight to the writer as one object with four numbers. With
        /// Samples 120, Groups 8, Failures 3 and ActiveAlerts 0, it emits 120, 8, 3 and 0 in that
        /// order under the names held in the PropName_ fields.
        /// </summary>
        private void PerformanceSummarySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Tracking.Contracts.PerformanceSummary? value)
        {
            // A null summary produces JSON null, not an object of zeros.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_samples, value.Samples);
            writer.WriteNumber(PropName_groups, value.Groups);
            writer.WriteNumber(PropName_failures, value.Failures);
            writer.WriteNumber(PropName_activeAlerts, value.ActiveAlerts);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Gives the four constructor parameters in positional order. Each Position must match the
        /// index the creator in Create_PerformanceSummary reads from args.
        /// </summary>
        private static JsonParameterInfoValues[] PerformanceSummaryCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // The name ties this parameter to the Samples property. HasDefaultValue is false,
                // so there is no declared fallback; under default options, a JSON object without
                // Samples hands the constructor 0.
                Name = "Samples",
                ParameterType = typeof(long),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Groups",
                ParameterType = typeof(long),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Failures",
                ParameterType = typeof(long),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "ActiveAlerts",
                ParameterType = typeof(long),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            }
        };

        /// <summary>
        /// The cached JsonTypeInfo for <see cref="global::CymeLio.Tracking.Contracts.ReviewedError"/>.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.ReviewedError> ReviewedError
        {
            // Uses the same lazy caching as PerformanceSummary, with _ReviewedError holding the
            // resolved metadata after first access.
            get => _ReviewedError ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.ReviewedError>)Options.GetTypeInfo(typeof(global::CymeLio.Tracking.Contracts.ReviewedError));
        }

        /// <summary>
        /// Builds ReviewedError metadata in the same two ways as Create_PerformanceSummary; only
        /// the constructor shape differs.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.ReviewedError> Create_ReviewedError(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered in the options for ReviewedError takes precedence and skips
            // the description below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Tracking.Contracts.ReviewedError>(options, out JsonTypeInfo<global::CymeLio.Tracking.Contracts.ReviewedError> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::CymeLio.Tracking.Contracts.ReviewedError>
                {
                    // The constructor takes ten arguments: an ErrorIssue, seven strings, a
                    // nullable DateTime and a final string. Each is cast from args by position, so
                    // their order must agree with ReviewedErrorCtorParamInit. A null in position 8
                    // casts to an empty DateTime?, and null strings pass through unchanged.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CymeLio.Tracking.Contracts.ReviewedError((global::CymeLio.Core.Models.ErrorIssue)args[0], (string)args[1], (string)args[2], (string)args[3], (string)args[4], (string)args[5], (string)args[6], (string)args[7], (global::System.DateTime?)args[8], (string)args[9]),
                    PropertyMetadataInitializer = _ => ReviewedErrorPropInit(options),
                    ConstructorParameterMetadataInitializer = ReviewedErrorCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.ReviewedError).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, null, [typeof(global::CymeLio.Core.Models.ErrorIssue), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(global::System.DateTime?), typeof(string)], null),
                    SerializeHandler = ReviewedErrorSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Leaves number handling to the options, as for PerformanceSummary.
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
