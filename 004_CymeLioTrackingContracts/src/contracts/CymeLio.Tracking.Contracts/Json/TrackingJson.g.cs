using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using CymeLio.Core.Models;
using CymeLio.Tracking.Contracts;

namespace CymeLio.Tracking.Contracts;

public partial class TrackingJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AuditPagePropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::CymeLio.Core.Models.AuditEntry[]>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Tracking.Contracts.AuditPage),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Tracking.Contracts.AuditPage)obj).Items,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Items",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.AuditPage).GetProperty("Items", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::CymeLio.Core.Models.AuditEntry[]), [], modifiers: null),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Tracking.Contracts.AuditPage),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Tracking.Contracts.AuditPage)obj).Total,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Total",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.AuditPage).GetProperty("Total", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), [], modifiers: null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Tracking.Contracts.AuditPage),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Tracking.Contracts.AuditPage)obj).Page,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Page",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.AuditPage).GetProperty("Page", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), [], modifiers: null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Tracking.Contracts.AuditPage),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Tracking.Contracts.AuditPage)obj).PageSize,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "PageSize",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.AuditPage).GetProperty("PageSize", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), [], modifiers: null),
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
        return properties;
    }

    private void AuditPageSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Tracking.Contracts.AuditPage? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        writer.WritePropertyName(PropName_items);
        AuditEntryArraySerializeHandler(writer, value.Items);
        writer.WriteNumber(PropName_total, value.Total);
        writer.WriteNumber(PropName_page, value.Page);
        writer.WriteNumber(PropName_pageSize, value.PageSize);
        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] AuditPageCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "Items",
            ParameterType = typeof(global::CymeLio.Core.Models.AuditEntry[]),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "Total",
            ParameterType = typeof(long),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "Page",
            ParameterType = typeof(int),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "PageSize",
            ParameterType = typeof(int),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        }
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.ClientDeliveryRecord> ClientDeliveryRecord => _ClientDeliveryRecord ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.ClientDeliveryRecord>)Options.GetTypeInfo(typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord));

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.ClientDeliveryRecord> Create_ClientDeliveryRecord(global::System.Text.Json.JsonSerializerOptions options)
    {
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Tracking.Contracts.ClientDeliveryRecord>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.ClientDeliveryRecord> jsonTypeInfo))
        {
            var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CymeLio.Tracking.Contracts.ClientDeliveryRecord>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::CymeLio.Tracking.Contracts.ClientDeliveryRecord((global::CymeLio.Tracking.Contracts.DeliveryContext)args[0], (global::System.DateTime)args[1], (int?)args[2], (string)args[3], (long)args[4], (string)args[5], (string)args[6], (global::System.String[]?)args[7]),
                PropertyMetadataInitializer = _ => ClientDeliveryRecordPropInit(options),
                ConstructorParameterMetadataInitializer = ClientDeliveryRecordCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(global::CymeLio.Tracking.Contracts.DeliveryContext), typeof(global::System.DateTime), typeof(int?), typeof(string), typeof(long), typeof(string), typeof(string), typeof(global::System.String[]) }, modifiers: null),
                SerializeHandler = ClientDeliveryRecordSerializeHandler
            };
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::CymeLio.Tracking.Contracts.ClientDeliveryRecord>(options, objectInfo);
            jsonTypeInfo.NumberHandling = default;
        }
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ClientDeliveryRecordPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[8];
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::CymeLio.Tracking.Contracts.DeliveryContext>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Tracking.Contracts.ClientDeliveryRecord)obj).Context,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Context",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord).GetProperty("Context", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::CymeLio.Tracking.Contracts.DeliveryContext), [], modifiers: null),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Tracking.Contracts.ClientDeliveryRecord)obj).FinishedAt,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "FinishedAt",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord).GetProperty("FinishedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTime), [], modifiers: null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Tracking.Contracts.ClientDeliveryRecord)obj).StatusCode,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "StatusCode",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord).GetProperty("StatusCode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int?), [], modifiers: null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Tracking.Contracts.ClientDeliveryRecord)obj).Outcome,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Outcome",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord).GetProperty("Outcome", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), [], modifiers: null),
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;
        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Tracking.Contracts.ClientDeliveryRecord)obj).PendingAfter,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "PendingAfter",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord).GetProperty("PendingAfter", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), [], modifiers: null),
        };
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Tracking.Contracts.ClientDeliveryRecord)obj).RequestBody,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "RequestBody",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord).GetProperty("RequestBody", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), [], modifiers: null),
        };
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
        properties[5].IsGetNullable = false;
        properties[5].IsSetNullable = false;
        var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Tracking.Contracts.ClientDeliveryRecord)obj).ResponseBody,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "ResponseBody",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord).GetProperty("ResponseBody", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), [], modifiers: null),
        };
        properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
        properties[6].IsGetNullable = false;
        properties[6].IsSetNullable = false;
        var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.String[]>()
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Tracking.Contracts.ClientDeliveryRecord)obj).SessionIds,
            Setter = static (obj, value) => { throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "SessionIds",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord).GetProperty("SessionIds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String[]), [], modifiers: null),
        };
        properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
        return properties;
    }

    private void ClientDeliveryRecordSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Tracking.Contracts.ClientDeliveryRecord? value)
    {
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartObject();
        writer.WritePropertyName(PropName_context);
        DeliveryContextSerializeHandler(writer, value.Context);
        writer.WriteString(PropName_finishedAt, value.FinishedAt);
        writer.WritePropertyName(PropName_statusCode);
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.StatusCode, NullableInt32);
        writer.WriteString(PropName_outcome, value.Outcome);
        writer.WriteNumber(PropName_pendingAfter, value.PendingAfter);
        writer.WriteString(PropName_requestBody, value.RequestBody);
        writer.WriteString(PropName_responseBody, value.ResponseBody);
        writer.WritePropertyName(PropName_sessionIds);
        StringArraySerializeHandler(writer, value.SessionIds);
        writer.WriteEndObject();
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ClientDeliveryRecordCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "Context",
            ParameterType = typeof(global::CymeLio.Tracking.Contracts.DeliveryContext),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "FinishedAt",
            ParameterType = typeof(global::System.DateTime),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "StatusCode",
            ParameterType = typeof(int?),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "Outcome",
            ParameterType = typeof(string),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "PendingAfter",
            ParameterType = typeof(long),
            Position = 4,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "RequestBody",
            ParameterType = typeof(string),
            Position = 5,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "ResponseBody",
            ParameterType = typeof(string),
            Position = 6,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
        {
            Name = "SessionIds",
            ParameterType = typeof(global::System.String[]),
            Position = 7,
            HasDefaultValue = true,
            DefaultValue = null,
            IsNullable = true
        }
    };

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.ClientDeliveryRecord[]> ClientDeliveryRecordArray => _ClientDeliveryRecordArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.ClientDeliveryRecord[]>)Options.GetTypeInfo(typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord[]));
}
