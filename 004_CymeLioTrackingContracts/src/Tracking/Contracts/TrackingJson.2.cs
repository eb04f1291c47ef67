/*
 * Supplies System.Text.Json metadata and serialization handlers for ImportantAction, arrays of
 * ImportantAction, and PerformanceGroup inside the TrackingJson serializer context. The public
 * type-info properties cache whatever Options resolves for their type. The Create_ methods either
 * adopt a converter registered at runtime or build metadata from property tables,
 * constructor-parameter tables and serialize handlers. Writing an ImportantAction emits its four
 * properties in a fixed order and passes the nested Event to the AuditEntry handler. Reading has
 * to go through constructor parameters, because every property setter here throws.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using CymeLio.Core.Models;

namespace CymeLio.Tracking.Contracts;

public partial class TrackingJson : JsonSerializerContext
{
    /// <summary>
    /// Builds the metadata for ImportantAction's four public properties against the given options.
    /// Each entry pairs a static getter with a setter that throws, so a deserialized instance can
    /// only receive its values through the constructor described by ImportantActionCtorParamInit.
    /// </summary>
    private static JsonPropertyInfo[] ImportantActionPropInit(JsonSerializerOptions options)
    {
        // The slots are filled in JSON order (Event, Category, Title, Summary), which is also the
        // order the serialize handler below writes.
        JsonPropertyInfo[] properties = new JsonPropertyInfo[4];

        // Event is typed as AuditEntry. With Converter left null, the options supply the converter
        // for AuditEntry when this property is read or written.
        JsonPropertyInfoValues<AuditEntry> info0 = new JsonPropertyInfoValues<AuditEntry>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Tracking.Contracts.ImportantAction),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Tracking.Contracts.ImportantAction)obj).Event,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Event",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.ImportantAction).GetProperty("Event", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::CymeLio.Core.Models.AuditEntry), global::System.Array.Empty<global::System.Type>(), null),
        };
        // Binds the property to these options. The attribute provider factory above is a delegate,
        // so the reflection lookup for attributes happens only if something asks for them.
        properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
        // Marking both directions non-nullable lets options that enforce nullable annotations
        // reject a JSON null for Event instead of passing it to the constructor.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // Category follows the same pattern as Event, except that its value is a plain string.
        JsonPropertyInfoValues<string> info1 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Tracking.Contracts.ImportantAction),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Tracking.Contracts.ImportantAction)obj).Category,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Category",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.ImportantAction).GetProperty("Category", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
        properties[1].IsGetNullable = false;
        properties[1].IsSetNullable = false;

        JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Tracking.Contracts.ImportantAction),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Tracking.Contracts.ImportantAction)obj).Title,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Title",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.ImportantAction).GetProperty("Title", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        // Title gets the same non-nullable flags as the other three properties.
        properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        JsonPropertyInfoValues<string> info3 = new JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Tracking.Contracts.ImportantAction),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Tracking.Contracts.ImportantAction)obj).Summary,
            Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Summary",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.ImportantAction).GetProperty("Summary", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
        };
        // Summary completes the table; the array now has no empty slots.
        properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        // The caller owns the returned array; nothing here keeps a reference to it.
        return properties;
    }

    /// <summary>
    /// Writes an ImportantAction directly to the writer without consulting converters for its
    /// string members. The output shape must stay in step with the property table above.
    /// </summary>
    private void ImportantActionSerializeHandler(Utf8JsonWriter writer, ImportantAction? value)
    {
        // A null instance becomes a JSON null literal, not an empty object.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // Only the property name is written here. AuditEntrySerializeHandler then writes the whole
        // nested value, so a null Event is handled inside that handler.
        writer.WritePropertyName(PropName_event);
        AuditEntrySerializeHandler(writer, value.Event);
        // The three strings follow in table order, so a value with Category "a" produces
        // {"Event":...,"Category":"a","Title":...,"Summary":...} when the PropName fields hold
        // those names.
        writer.WriteString(PropName_category, value.Category);
        writer.WriteString(PropName_title, value.Title);
        writer.WriteString(PropName_summary, value.Summary);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes the four constructor parameters. Position is the index into the args array the
    /// object creator receives, so Event lands in args[0] and Summary in args[3]. JSON members are
    /// matched to these entries by Name.
    /// </summary>
    private static JsonParameterInfoValues[] ImportantActionCtorParamInit() => new JsonParameterInfoValues[]
    {
        new JsonParameterInfoValues
        {
            // None of the four has a default value, and none is nullable, matching the property
            // flags above.
            Name = "Event",
            ParameterType = typeof(global::CymeLio.Core.Models.AuditEntry),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new JsonParameterInfoValues
        {
            Name = "Category",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new JsonParameterInfoValues
        {
            Name = "Title",
            ParameterType = typeof(string),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        },
        new JsonParameterInfoValues
        {
            Name = "Summary",
            ParameterType = typeof(string),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false,
        }
    };

    /// <summary>
    /// Lazily resolves the metadata for ImportantAction arrays. The first call asks Options for it
    /// and stores the result, and later calls return the stored instance.
    /// </summary>
    public JsonTypeInfo<ImportantAction[]> ImportantActionArray
    {
        get
        {
            // If two threads race here, both may resolve and one assignment wins. Either way the
            // property returns a usable instance.
            return _ImportantActionArray ?? (_ImportantActionArray = (JsonTypeInfo<ImportantAction[]>)Options.GetTypeInfo(typeof(ImportantAction[])));
        }
    }

    /// <summary>
    /// Builds the metadata for ImportantAction arrays when no runtime converter applies.
    /// </summary>
    private JsonTypeInfo<ImportantAction[]> Create_ImportantActionArray(JsonSerializerOptions options)
    {
        JsonTypeInfo<ImportantAction[]>? info;
        // A custom converter registered on the options for ImportantAction[] takes precedence. In
        // that case the array-specific handler below is never attached.
        if (!TryGetTypeInfoForRuntimeCustomConverter(options, out info))
        {
            // ObjectCreator stays null because arrays are sized only after all elements are read.
            // The library collects elements and then allocates the array.
            JsonCollectionInfoValues<ImportantAction[]> collectionInfo = new JsonCollectionInfoValues<ImportantAction[]>
            {
                ObjectCreator = null,
                SerializeHandler = ImportantActionArraySerializeHandler,
            };
            // The resulting type info has no number-handling override, so the options' own setting
            // applies.
            info = JsonMetadataServices.CreateArrayInfo(options, collectionInfo);
            info.NumberHandling = null;
        }

        // Recording this context as the originating resolver ties the metadata to TrackingJson,
        // whichever branch produced it.
        info.OriginatingResolver = this;
        return info;
    }

    /// <summary>
    /// Serializes an array by wrapping the per-element handler in array brackets.
    /// </summary>
    private void ImportantActionArraySerializeHandler(Utf8JsonWriter writer, ImportantAction[]? value)
    {
        // A null array is written as null rather than as [].
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();

        // Elements are visited in index order. A null element is written as null by
        // ImportantActionSerializeHandler, so an array of length 2 with a null second entry
        // becomes [{...},null].
        for (int i = 0; i < value.Length; i++)
        {
            ImportantActionSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Cached accessor for PerformanceGroup metadata, resolved through Options in the same way as
    /// ImportantActionArray.
    /// </summary>
    public JsonTypeInfo<PerformanceGroup> PerformanceGroup
    {
        get
        {
            return _PerformanceGroup ?? (_PerformanceGroup = (JsonTypeInfo<PerformanceGroup>)Options.GetTypeInfo(typeof(PerformanceGroup)));
        }
    }

    /// <summary>
    /// Builds PerformanceGroup metadata. Instances are created only through the parameterized
    /// constructor, since ObjectCreator is null.
    /// </summary>
    private JsonTypeInfo<PerformanceGroup> Create_PerformanceGroup(JsonSerializerOptions options)
    {
        JsonTypeInfo<PerformanceGroup>? info;
        if (!TryGetTypeInfoForRuntimeCustomConverter(options, out info))
        {
            // The creator reads 28 slots from args. Indexes 0 to 25 feed the 26 constructor
            // parameters positionally: nine strings, then longs, doubles, nullable doubles, a
            // DateTime, a nullable Guid, a string, a nullable double and a bool. Indexes 26 and 27
            // are assigned afterwards to FactoryId and SourceDatabaseId through the object
            // initializer. Property names and parameter positions come from
            // PerformanceGroupPropInit and PerformanceGroupCtorParamInit, and their order must
            // match these casts.
            JsonObjectInfoValues<PerformanceGroup> objectInfo = new JsonObjectInfoValues<PerformanceGroup>
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::CymeLio.Tracking.Contracts.PerformanceGroup((global::System.String)args[0], (global::System.String)args[1], (global::System.String)args[2], (global::System.String)args[3], (global::System.String)args[4], (global::System.String)args[5], (global::System.String)args[6], (global::System.String)args[7], (global::System.String)args[8], (System.Int64)args[9], (System.Int64)args[10], (System.Int64)args[11], (System.Double)args[12], (System.Double)args[13], (System.Double)args[14], (System.Double)args[15], (System.Int64)args[16], (System.Nullable<System.Double>)args[17], (System.Nullable<System.Double>)args[18], (System.Double)args[19], (System.Int64)args[20], (System.DateTime)args[21], (System.Nullable<System.Guid>)args[22], (global::System.String)args[23], (System.Nullable<System.Double>)args[24], (System.Boolean)args[25]) { FactoryId = (System.Nullable<System.Int64>)args[26], SourceDatabaseId = (System.Nullable<System.Guid>)args[27] },
                PropertyMetadataInitializer = _ => PerformanceGroupPropInit(options),
                ConstructorParameterMetadataInitializer = PerformanceGroupCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.PerformanceGroup).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.Int64), typeof(global::System.Int64), typeof(global::System.Int64), typeof(global::System.Double), typeof(global::System.Double), typeof(global::System.Double), typeof(global::System.Double), typeof(global::System.Int64), typeof(global::System.Nullable<System.Double>), typeof(global::System.Nullable<System.Double>), typeof(global::System.Double), typeof(global::System.Int64), typeof(global::System.DateTime), typeof(global::System.Nullable<System.Guid>), typeof(global::System.String), typeof(global::System.Nullable<System.Double>), typeof(global::System.Boolean) }, null),
                SerializeHandler = PerformanceGroupSerializeHandler,
            };
            // The object type info is created here with the serialize handler attached. That
            // handler is used when the options allow the fast path.
            info = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            info.NumberHandling = null;
        }

        // As with the array metadata, the context is recorded as owner before the info is
        // returned.
        info.OriginatingResolver = this;
        return info;
    }
}
