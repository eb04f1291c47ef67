/*
 * Turns the tracking contract types and the CymeLio.Core models into JSON and back with
 * System.Text.Json, using metadata set up ahead of time rather than runtime reflection over
 * members. Each JsonTypeInfo property fetches its metadata once through Options.GetTypeInfo and
 * caches it in a backing field. The matching Create_ method builds that metadata unless a custom
 * converter for the type is registered at runtime. WorkData arrays and WorkDataDetail objects are
 * written by serialize handlers that emit camelCase names from the shared PropName_ fields in a
 * fixed order, while WorkDataDetail reading relies on the twelve property descriptors built by
 * WorkDataDetailPropInit.
 */
#pragma warning disable CS1591

namespace CymeLio.Tracking.Contracts
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;
    using global::CymeLio.Core.Models;

    // These options apply to every listed type. CamelCase maps a CLR name such as WorkDataId to
    // "workDataId" on the wire. PropertyNameCaseInsensitive lets reading match "WorkDataId" or
    // "workdataid" to the same property. WriteIndented = false keeps the output on one line with
    // no extra whitespace. Each JsonSerializable entry names a root type that can be passed
    // straight to the serializer; the types those roots reach get metadata as well.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.32716")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true, WriteIndented = false)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.TrackingBatch))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.TrackingReceipt))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.TrackingEnvelope))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.AuditPage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.ErrorPage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.ErrorBundle))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.ErrorUpdate))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Core.Models.Employee[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.TrackingLoginRequest))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.TrackingLoginResponse))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.ErrorStatistics))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.ActionStatistics))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.ReviewedError[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.PerformanceReport))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.PerformanceSamples))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.AttendanceSessionPage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.AttendanceSessionDetail))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.AttendanceTraceDossier))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.DeliveryRecord))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.DeliveryRecord[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord[]))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::CymeLio.Tracking.Contracts.TrackingQueueStatus))]
    public partial class TrackingJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        // Writes one WorkData straight to the writer in a fixed property order, with no
        // per-property lookup. A null instance becomes the literal null, which lets
        // WorkDataArraySerializeHandler pass null array elements through unchanged. Nullable
        // members (Status, ProductionBatchId, Date) are left out entirely when they have no value,
        // not written as null, so a reader sees them as missing. PayrollLocked is treated more
        // strictly than the others, as noted below. The remaining members are always written, zero
        // values included.
        private void WorkDataSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Core.Models.WorkData value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }


            writer.WriteStartObject();
            // The pattern only matches when the nullable has a value, so a missing Status produces
            // no "status" key at all. The value is written through the NullableInt32 type info
            // rather than WriteNumber, so whatever converter and number handling that type info
            // carries apply here.
            if (value.Status is global::System.Int32 valueStatus)
            {
                writer.WritePropertyName(PropName_status);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueStatus, NullableInt32);
            }
    
            writer.WriteNumber(PropName_workGroupDataId, value.WorkGroupDataId);
            // Same rule as Status: a null ProductionBatchId drops the key, and a value goes
            // through the NullableInt64 type info.
            if (value.ProductionBatchId is global::System.Int64 valueProductionBatchId)
            {
                writer.WritePropertyName(PropName_productionBatchId);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueProductionBatchId, NullableInt64);
            }
    
            writer.WriteNumber(PropName_workerId, value.WorkerId);
            writer.WriteNumber(PropName_machineId, value.MachineId);
            writer.WriteNumber(PropName_serialId, value.SerialId);
            writer.WriteNumber(PropName_partId, value.PartId);
            writer.WriteNumber(PropName_totalPrice, value.TotalPrice);
            // WriteString with a null string writes "note": null, so Note and Description keep
            // their keys even when empty. This differs from the nullable numbers above, which lose
            // their keys.
            writer.WriteString(PropName_note, value.Note);
            writer.WriteString(PropName_description, value.Description);
            writer.WriteNumber(PropName_done, value.Done);
            // The key is written only when PayrollLocked holds true. Null and false both match no
            // branch, so for false the "payrollLocked" key is absent and a reader falls back to
            // its default.
            if (value.PayrollLocked is global::System.Boolean valuePayrollLocked && default(global::System.Boolean) != valuePayrollLocked)
            {
                writer.WriteBoolean(PropName_payrollLocked, valuePayrollLocked);
            }
    
            writer.WriteNumber(PropName_createdByUserId, value.CreatedByUserId);
            writer.WriteString(PropName_createdDateTime, value.CreatedDateTime);
            // A Date without a value produces no "date" key. A present Date is written through the
            // NullableDateOnly type info, so its format comes from that converter.
            if (value.Date is global::System.DateOnly valueDate)
            {
                writer.WritePropertyName(PropName_date);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueDate, NullableDateOnly);
            }
    
            writer.WriteNumber(PropName_factoryId, value.FactoryId);
            writer.WriteNumber(PropName_id, value.Id);
            // IsDeleted is an Int32 here, so it goes out as a number such as 0 or 1, not as a JSON
            // boolean.
            writer.WriteNumber(PropName_isDeleted, value.IsDeleted);
            writer.WriteBoolean(PropName_isActive, value.IsActive);
            writer.WriteEndObject();
        }

        // The first read calls Options.GetTypeInfo, which resolves WorkData[] through this context
        // and ends up in Create_WorkDataArray. The result is stored in _WorkDataArray, so later
        // reads skip the lookup. The cast assumes the resolver returns metadata typed for
        // WorkData[].
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkData[]> WorkDataArray { get => _WorkDataArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkData[]>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.WorkData[])); }
        // Builds array metadata for WorkData[]. If the options carry a custom converter for this
        // type at runtime, TryGetTypeInfoForRuntimeCustomConverter supplies the type info and the
        // block below is skipped. In both paths OriginatingResolver is set to this context, which
        // ties the metadata back to the resolver that produced it.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkData[]> Create_WorkDataArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.WorkData[]>(options, out JsonTypeInfo<global::CymeLio.Core.Models.WorkData[]> jsonTypeInfo))
            {
                // Arrays need no parameterless creator, so ObjectCreator stays null. The
                // SerializeHandler is what lets writes go through WorkDataArraySerializeHandler.
                JsonCollectionInfoValues<global::CymeLio.Core.Models.WorkData[]> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = WorkDataArraySerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo(options, objectInfo);
                // Null number handling means this type adds no override and the options' setting
                // decides how numbers are read and written.
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        // A null array is written as null; otherwise each element goes through
        // WorkDataSerializeHandler in index order. For example, { a, null } becomes [{...},null],
        // and an empty array becomes [].
        private void WorkDataArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Core.Models.WorkData[] value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                WorkDataSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        // Lazily caches the WorkDataDetail metadata the same way as WorkDataArray: the first
        // access goes through Options.GetTypeInfo and Create_WorkDataDetail, and later accesses
        // reuse _WorkDataDetail.
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkDataDetail> WorkDataDetail { get => _WorkDataDetail ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkDataDetail>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.WorkDataDetail)); }
        // Builds object metadata for WorkDataDetail unless a runtime custom converter takes over.
        // Reading creates instances through the public parameterless constructor and then fills
        // them through the property setters from WorkDataDetailPropInit. The property list is
        // produced only when the initializer runs. The constructor lookup by reflection happens
        // only if its attributes are requested.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkDataDetail> Create_WorkDataDetail(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.WorkDataDetail>(options, out JsonTypeInfo<global::CymeLio.Core.Models.WorkDataDetail> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::CymeLio.Core.Models.WorkDataDetail> objectInfo = new()
                {
                    ObjectCreator = static () => new global::CymeLio.Core.Models.WorkDataDetail(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => WorkDataDetailPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkDataDetail).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = WorkDataDetailSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        // Returns the descriptors used when WorkDataDetail is read and when it is written without
        // the fast handler. The class's own members fill slots 0 to 7, FactoryEntity's FactoryId
        // fills slot 8, and Entity's Id, IsDeleted and IsActive fill slots 9 to 11. This is the
        // same order WorkDataDetailSerializeHandler writes in. PropertyName holds the CLR name;
        // because JsonPropertyName is null, the camelCase policy derives the wire name, so
        // "WorkDataId" becomes "workDataId".
        private static JsonPropertyInfo[] WorkDataDetailPropInit(JsonSerializerOptions options)
        {
            // The length must match the number of slots filled below. Adding a member means
            // growing this array and adding a slot, or the extra assignment throws
            // IndexOutOfRangeException.
            var properties = new JsonPropertyInfo[12];

            var info0 = new JsonPropertyInfoValues<global::System.Int64>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkDataDetail),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkDataDetail)obj).WorkDataId,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.WorkDataDetail)obj).WorkDataId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WorkDataId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkDataDetail).GetProperty("WorkDataId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.Int64), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<global::System.Int64>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkDataDetail),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkDataDetail)obj).WorkId,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.WorkDataDetail)obj).WorkId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WorkId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkDataDetail).GetProperty("WorkId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.Int64), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<global::System.Decimal>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkDataDetail),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkDataDetail)obj).Number,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.WorkDataDetail)obj).Number = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Number",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkDataDetail).GetProperty("Number", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.Decimal), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<global::System.Decimal>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkDataDetail),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkDataDetail)obj).Price,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.WorkDataDetail)obj).Price = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Price",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkDataDetail).GetProperty("Price", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.Decimal), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            // The null-forgiving operator only silences the nullable warning. A JSON null for
            // workCodeSnapshot still stores null in the property.
            var info4 = new JsonPropertyInfoValues<global::System.String?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkDataDetail),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkDataDetail)obj).WorkCodeSnapshot,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.WorkDataDetail)obj).WorkCodeSnapshot = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WorkCodeSnapshot",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkDataDetail).GetProperty("WorkCodeSnapshot", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            // WhenWritingNull makes metadata-driven writes leave out ProductionPrice when it has
            // no value. This matches the check in WorkDataDetailSerializeHandler, so both write
            // paths produce the same keys.
            var info5 = new JsonPropertyInfoValues<global::System.Nullable<global::System.Decimal>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkDataDetail),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkDataDetail)obj).ProductionPrice,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.WorkDataDetail)obj).ProductionPrice = value!,
                IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ProductionPrice",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkDataDetail).GetProperty("ProductionPrice", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.Nullable<global::System.Decimal>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new JsonPropertyInfoValues<global::System.String?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkDataDetail),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkDataDetail)obj).WorkNameSnapshot,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.WorkDataDetail)obj).WorkNameSnapshot = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WorkNameSnapshot",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkDataDetail).GetProperty("WorkNameSnapshot", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            var info7 = new JsonPropertyInfoValues<global::System.String?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkDataDetail),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkDataDetail)obj).WorkUnitSnapshot,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.WorkDataDetail)obj).WorkUnitSnapshot = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "WorkUnitSnapshot",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkDataDetail).GetProperty("WorkUnitSnapshot", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.String), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);

            // FactoryId is declared on FactoryEntity, so the getter and setter cast to that base
            // type, and the attribute lookup searches FactoryEntity rather than WorkDataDetail.
            var info8 = new JsonPropertyInfoValues<global::System.Int64>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.FactoryEntity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.FactoryEntity)obj).FactoryId,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.FactoryEntity)obj).FactoryId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FactoryId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.FactoryEntity).GetProperty("FactoryId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.Int64), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);

            // Id, IsDeleted and IsActive are declared on Entity, so these three descriptors cast
            // to Entity and look up their attributes there.
            var info9 = new JsonPropertyInfoValues<global::System.Int64>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Entity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Entity)obj).Id,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Entity)obj).Id = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity).GetProperty("Id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.Int64), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);

            var info10 = new JsonPropertyInfoValues<global::System.Int32>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Entity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Entity)obj).IsDeleted,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Entity)obj).IsDeleted = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsDeleted",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity).GetProperty("IsDeleted", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.Int32), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo(options, info10);

            // With no setter, the property is read-only from the serializer's view. An incoming
            // "isActive" value is not assigned when reading, even though both write paths still
            // output it.
            var info11 = new JsonPropertyInfoValues<global::System.Boolean>()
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
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity).GetProperty("IsActive", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.Boolean), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[11] = JsonMetadataServices.CreatePropertyInfo(options, info11);
            return properties;
        }
        // Writes one WorkDataDetail in the same order as WorkDataDetailPropInit, using the shared
        // camelCase PropName_ names, and writes a null instance as null. Only ProductionPrice can
        // lose its key. For example, ProductionPrice = null with WorkCodeSnapshot = null writes
        // "workCodeSnapshot": null but no "productionPrice" at all. A value such as 12.5 is
        // written through the NullableDecimal type info.
        private void WorkDataDetailSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Core.Models.WorkDataDetail value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }


            writer.WriteStartObject();
            writer.WriteNumber(PropName_workDataId, value.WorkDataId);
            writer.WriteNumber(PropName_workId, value.WorkId);
            writer.WriteNumber(PropName_number, value.Number);
            writer.WriteNumber(PropName_price, value.Price);
            writer.WriteString(PropName_workCodeSnapshot, value.WorkCodeSnapshot);
            if (value.ProductionPrice is global::System.Decimal valueProductionPrice)
            {
                writer.WritePropertyName(PropName_productionPrice);
                global::System.Text.Json.JsonSerializer.Serialize(writer, valueProductionPrice, NullableDecimal);
            }
    
            // The snapshot strings keep their keys when null, since WriteString writes a null
            // literal for a null value.
            writer.WriteString(PropName_workNameSnapshot, value.WorkNameSnapshot);
            writer.WriteString(PropName_workUnitSnapshot, value.WorkUnitSnapshot);
            writer.WriteNumber(PropName_factoryId, value.FactoryId);
            writer.WriteNumber(PropName_id, value.Id);
            writer.WriteNumber(PropName_isDeleted, value.IsDeleted);
            // IsActive is always written, even though reading ignores it because its descriptor
            // has no setter, so a round trip does not carry it back into the object.
            writer.WriteBoolean(PropName_isActive, value.IsActive);
            writer.WriteEndObject();
        }
    }
}
#pragma warning restore CS1591
