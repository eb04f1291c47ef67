/*
 * Describes to System.Text.Json how WorkGroupData and ActionStatistics are read and written, on a
 * JsonSerializerContext partial class. WorkGroupDataPropInit builds per-property metadata (name,
 * type, getter, setter, null rules) that the serializer uses for general reads and writes.
 * WorkGroupDataSerializeHandler writes the same members straight to a Utf8JsonWriter, in the same
 * order and with the same skip rule for a null Date. ActionStatistics resolves its metadata
 * through Options once and caches it. Create_ActionStatistics builds that metadata, constructing
 * instances through a five-argument constructor rather than a parameterless one.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using CymeLio.Core.Models;
using CymeLio.Tracking.Contracts;

namespace CymeLio.Tracking.Contracts
{
    public partial class TrackingJson : JsonSerializerContext
    {
        /// <summary>
        /// Returns one JsonPropertyInfo per serialized member of WorkGroupData, including members
        /// inherited from FactoryEntity and Entity, built from the given options so converters and
        /// naming follow that configuration. Each entry pairs a typed getter and setter lambda,
        /// which cast the untyped object to the declaring type, with the CLR property name used as
        /// the JSON name because JsonPropertyName is left null.
        /// </summary>
        private static JsonPropertyInfo[] WorkGroupDataPropInit(JsonSerializerOptions options)
        {
            // Thirteen slots: indexes 0 to 8 are declared on WorkGroupData, 9 on FactoryEntity and
            // 10 to 12 on Entity, so adding or removing a member means changing this size and
            // every later index together.
            var properties = new JsonPropertyInfo[13];

            // Converter and NumberHandling are null, so the long is handled by whatever the
            // options supply, by default a plain JSON number.
            var info0 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkGroupData),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkGroupData)obj).WorkerGroupId,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.WorkGroupData)obj).WorkerGroupId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WorkerGroupId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkGroupData)
                    .GetProperty("WorkerGroupId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };

            // CreatePropertyInfo binds the value bag to the options; the result is stored at the
            // index that fixes this member's position in the property list.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            // A long array, so the serializer handles it as a JSON array of numbers and can also
            // see a null reference here.
            var info1 = new JsonPropertyInfoValues<long[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkGroupData),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkGroupData)obj).WorkerIds,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.WorkGroupData)obj).WorkerIds = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WorkerIds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkGroupData)
                    .GetProperty("WorkerIds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long[]), global::System.Array.Empty<global::System.Type>(), null),
            };

            // The two flags below mark WorkerIds as non-nullable in both directions, which lets
            // the serializer reject a JSON null or a null getter result when the options respect
            // nullable annotations.
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // Decimal keeps its exact base-10 value through JSON, so a price such as 12.30 is not
            // rounded by a binary float conversion.
            var info2 = new JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkGroupData),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkGroupData)obj).TotalPrice,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.WorkGroupData)obj).TotalPrice = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "TotalPrice",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkGroupData)
                    .GetProperty("TotalPrice", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), null),
            };

            // No nullability flags follow, since decimal is a value type and can never be null.
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            // Note is a reference-type string, so it gets the same non-nullable flags as WorkerIds
            // after creation.
            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkGroupData),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkGroupData)obj).Note,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.WorkGroupData)obj).Note = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Note",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkGroupData)
                    .GetProperty("Note", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Only the nullability flags mark Note as non-nullable; the setter lambda's
            // null-forgiving operator performs no check at run time.
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            // Description follows the same pattern as Note: a string with non-nullable get and set
            // flags.
            var info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkGroupData),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkGroupData)obj).Description,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.WorkGroupData)obj).Description = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Description",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkGroupData)
                    .GetProperty("Description", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Without these two flags the serializer would treat Description as nullable and
            // accept a JSON null for it under annotation-respecting options.
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            // Done is an int, not a bool, so it travels as a JSON number such as 0 or 1 rather
            // than true or false.
            var info5 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkGroupData),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkGroupData)obj).Done,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.WorkGroupData)obj).Done = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Done",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkGroupData)
                    .GetProperty("Done", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            // CreatedByUserId is a plain long with default handling, identical in shape to
            // WorkerGroupId.
            var info6 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkGroupData),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkGroupData)obj).CreatedByUserId,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.WorkGroupData)obj).CreatedByUserId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CreatedByUserId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkGroupData)
                    .GetProperty("CreatedByUserId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            // A DateTime property, read and written by the options' DateTime handling; by default
            // that is an ISO 8601 string.
            var info7 = new JsonPropertyInfoValues<global::System.DateTime>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkGroupData),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkGroupData)obj).CreatedDateTime,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.WorkGroupData)obj).CreatedDateTime = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "CreatedDateTime",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkGroupData)
                    .GetProperty("CreatedDateTime", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

            // The nullable DateOnly carries WhenWritingNull, so a null Date is left out of the
            // output entirely instead of being written as JSON null; the fast path below repeats
            // that rule by hand.
            var info8 = new JsonPropertyInfoValues<global::System.DateOnly?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkGroupData),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkGroupData)obj).Date,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.WorkGroupData)obj).Date = value!,
                IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Date",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkGroupData)
                    .GetProperty("Date", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateOnly?), global::System.Array.Empty<global::System.Type>(), null),
            };

            // No nullability flags follow: this is a Nullable value type, and null is a legal
            // value here.
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);

            // Property metadata for declaring type CymeLio.Core.Models.FactoryEntity
            var info9 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.FactoryEntity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.FactoryEntity)obj).FactoryId,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.FactoryEntity)obj).FactoryId = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FactoryId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.FactoryEntity)
                    .GetProperty("FactoryId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };

            // DeclaringType is FactoryEntity, so the getter and setter cast to that base type and
            // reach the member declared there.
            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);

            // Property metadata for declaring type CymeLio.Core.Models.Entity
            var info10 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Entity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Entity)obj).Id,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Entity)obj).Id = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity)
                    .GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Id comes from the root Entity type and sits after every WorkGroupData and
            // FactoryEntity member in the list.
            properties[10] = JsonMetadataServices.CreatePropertyInfo(options, info10);

            // IsDeleted is an int, so it is written as a number rather than a JSON boolean.
            var info11 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Entity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Entity)obj).IsDeleted,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Entity)obj).IsDeleted = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsDeleted",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity)
                    .GetProperty("IsDeleted", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[11] = JsonMetadataServices.CreatePropertyInfo(options, info11);

            // IsActive has a getter but a null Setter, so it appears in written JSON while a value
            // read for it cannot be stored back on the object.
            var info12 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Entity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Entity)obj).IsActive,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsActive",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity)
                    .GetProperty("IsActive", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };

            // Last of the thirteen slots; a member added after this needs a larger array.
            properties[12] = JsonMetadataServices.CreatePropertyInfo(options, info12);

            // The array order is the order the serializer writes these members through the
            // metadata path, and it matches the fast-path handler below.
            return properties;
        }

        /// <summary>
        /// Writes a WorkGroupData directly with Utf8JsonWriter calls, without walking the metadata
        /// array, using the preset encoded PropName_ values as keys. Its member order and its Date
        /// skip must stay in step with WorkGroupDataPropInit, or the two write paths would give
        /// different JSON for the same object.
        /// </summary>
        private void WorkGroupDataSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Core.Models.WorkGroupData? value)
        {
            // A null object becomes the JSON literal null, not an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every member below is written inside this single object, and each write must come
            // between this call and WriteEndObject.
            writer.WriteStartObject();

            // Members come out in the same order as their metadata indexes 0 through 12,
            // derived-class members first.
            writer.WriteNumber(PropName_workerGroupId, value.WorkerGroupId);
            // The array has no single writer call, so the name is written first and the
            // Int64ArraySerializeHandler helper then writes the value at the writer's current
            // position.
            writer.WritePropertyName(PropName_workerIds);
            Int64ArraySerializeHandler(writer, value.WorkerIds);
            // WriteNumber takes the decimal as is, so 12.30 is written with its digits kept, not
            // through a double.
            writer.WriteNumber(PropName_totalPrice, value.TotalPrice);
            // Strings are passed without a null check here, unlike Date; the writer decides how a
            // null string comes out.
            writer.WriteString(PropName_note, value.Note);
            writer.WriteString(PropName_description, value.Description);
            writer.WriteNumber(PropName_done, value.Done);
            writer.WriteNumber(PropName_createdByUserId, value.CreatedByUserId);
            // The DateTime overload of WriteString formats the value as an ISO 8601 string.
            writer.WriteString(PropName_createdDateTime, value.CreatedDateTime);
            // Read into a local once so the null test and the write see the same value.
            global::System.DateOnly? dateValue = value.Date;
            // This check is the hand-written form of WhenWritingNull: with Date null, neither the
            // name nor a value is written.
            if (dateValue != null)
            {
                writer.WritePropertyName(PropName_date);
                // The value is handed to the serializer with the NullableDateOnly type info rather
                // than written directly, so the DateOnly handling from the options applies.
                global::System.Text.Json.JsonSerializer.Serialize(writer, dateValue, NullableDateOnly);
            }
            // Serialization info for property 'FactoryId' declared on FactoryEntity
            writer.WriteNumber(PropName_factoryId, ((global::CymeLio.Core.Models.FactoryEntity)value).FactoryId);
            // Serialization info for property 'Id' declared on Entity
            writer.WriteNumber(PropName_id, ((global::CymeLio.Core.Models.Entity)value).Id);
            // Serialization info for property 'IsDeleted' declared on Entity
            writer.WriteNumber(PropName_isDeleted, ((global::CymeLio.Core.Models.Entity)value).IsDeleted);
            // The casts to FactoryEntity and Entity select the members declared on those base
            // types, matching the DeclaringType in the metadata.
            writer.WriteBoolean(PropName_isActive, ((global::CymeLio.Core.Models.Entity)value).IsActive);

            // Closes the object opened above; without it the writer would be left inside an
            // unfinished object.
            writer.WriteEndObject();
        }

        /// <summary>
        /// On first access the metadata is resolved through Options, which can apply options-level
        /// customizations, then cast to the typed form and cached in the backing field so later
        /// reads skip the lookup.
        /// </summary>
        public JsonTypeInfo<global::CymeLio.Core.Models.ActionStatistics> ActionStatistics
            => _ActionStatistics ??= (JsonTypeInfo<global::CymeLio.Core.Models.ActionStatistics>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.ActionStatistics));

        /// <summary>
        /// Builds the metadata for ActionStatistics, unless the options supply a converter for that
        /// type at run time, and ties the result to this context.
        /// </summary>
        private JsonTypeInfo<global::CymeLio.Core.Models.ActionStatistics> Create_ActionStatistics(JsonSerializerOptions options)
        {
            // When the options already hold a converter for ActionStatistics, that metadata is
            // used as is and none of the object description below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.ActionStatistics>(options, out JsonTypeInfo<global::CymeLio.Core.Models.ActionStatistics> jsonTypeInfo))
            {
                // ObjectCreator is null because the type is built only through its constructor;
                // the args array is cast by position as ActionSummary, ImportantAction array,
                // long, int, int, so the order must match ActionStatisticsCtorParamInit and the
                // constructor's signature.
                JsonObjectInfoValues<global::CymeLio.Core.Models.ActionStatistics> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CymeLio.Core.Models.ActionStatistics((global::CymeLio.Core.Models.ActionSummary)args[0], (global::CymeLio.Core.Models.ImportantAction[])args[1], (long)args[2], (int)args[3], (int)args[4]),
                    PropertyMetadataInitializer = _ => ActionStatisticsPropInit(options),
                    ConstructorParameterMetadataInitializer = ActionStatisticsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.ActionStatistics)
                        .GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new[] { typeof(global::CymeLio.Core.Models.ActionSummary), typeof(global::CymeLio.Core.Models.ImportantAction[]), typeof(long), typeof(int), typeof(int) }, null),
                    SerializeHandler = ActionStatisticsSerializeHandler
                };

                // The resulting metadata also records SerializeHandler, the direct write routine
                // for ActionStatistics.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling sets no rule of its own for this type, so number parsing
                // and writing fall back to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the resolver that produced the metadata, so the serializer can
            // link it back to its source.
            jsonTypeInfo.OriginatingResolver = this;
            // Returns either the converter-based info or the newly built object info, marked in
            // both cases with this context as its source.
            return jsonTypeInfo;
        }
    }
}
