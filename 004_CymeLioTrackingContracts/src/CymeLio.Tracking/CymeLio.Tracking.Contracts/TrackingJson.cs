/*
 * Supplies System.Text.Json metadata to the TrackingJson context for Part, Part arrays and
 * ProductAuditData. Each Create_ method first lets a converter registered at runtime in the
 * options take over the type. Otherwise it builds object or array metadata from a value bag and
 * keeps the options-level number handling. Both paths stamp the context as the originating
 * resolver. Part's nine properties come lazily from PartPropInit, while PartSerializeHandler
 * writes the same nine members in a fixed order. The array handler reuses that per-element writer,
 * and the public accessors cache what Options.GetTypeInfo returns.
 */
namespace CymeLio.Tracking.Contracts;

public partial class TrackingJson
{
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Part>? Create_Part(global::System.Text.Json.JsonSerializerOptions options)
    {
        // When the options carry a custom converter for Part, the metadata comes from that
        // converter and the whole block below is skipped. The resolver is still stamped on the
        // result afterwards.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.Part>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Part> jsonTypeInfo))
        {
            // Part is built through its parameterless constructor, because both
            // parameterized-constructor slots are null. The property list is deferred into a
            // lambda that captures options, so PartPropInit runs only when the metadata is first
            // configured rather than here. The SerializeHandler supplies the direct writing path.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CymeLio.Core.Models.Part> objectInfo = new()
            {
                ObjectCreator = static () => new global::CymeLio.Core.Models.Part(),
                ObjectWithParameterizedConstructorCreator = null,
                PropertyMetadataInitializer = _ => PartPropInit(options),
                ConstructorParameterMetadataInitializer = null,
                ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Part).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                SerializeHandler = PartSerializeHandler,
            };
            // Turns the value bag into a JsonTypeInfo bound to these options.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            // A null NumberHandling sets no type-level override, so the NumberHandling from the
            // options applies to Part's numeric members.
            jsonTypeInfo.NumberHandling = null;
        }

        // Records this context as the resolver that produced the metadata. This also happens when
        // a runtime converter supplied the info.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Returns descriptors for all nine serializable members, so the array size must match the
    /// number of descriptors filled in. Part's own members come first, followed by FactoryId from
    /// FactoryEntity and then Id, IsDeleted and IsActive from Entity. The accessors for those last
    /// four cast to the declaring base type rather than to Part.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] PartPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[9];

        // Kind is read and written through a getter and setter. The setter's null-forgiving
        // operator only silences the compiler warning, so it passes a null from JSON through
        // unchanged.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Core.Models.Part),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Core.Models.Part)obj).Kind,
            Setter = static (obj, value) => ((global::CymeLio.Core.Models.Part)obj).Kind = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Kind",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Part).GetProperty("Kind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
        // Marks Kind as non-nullable for both reading and writing. When the options are set to
        // respect nullable annotations, a null Kind is rejected instead of being serialized or
        // assigned.
        properties[0].IsGetNullable = false;
        properties[0].IsSetNullable = false;

        // DepartmentCode has a getter but a null Setter, so it is written out but a value for it
        // in incoming JSON is not assigned to the object.
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Core.Models.Part),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Core.Models.Part)obj).DepartmentCode,
            Setter = null,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "DepartmentCode",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Part).GetProperty("DepartmentCode", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
        // Only the get side is flagged non-nullable here, since no setter exists to constrain.
        properties[1].IsGetNullable = false;

        // Code follows the same read/write, non-nullable pattern as Kind.
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Core.Models.Part),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Core.Models.Part)obj).Code,
            Setter = static (obj, value) => ((global::CymeLio.Core.Models.Part)obj).Code = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Code",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Part).GetProperty("Code", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        // Name follows the same read/write, non-nullable pattern as Kind and Code.
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Core.Models.Part),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Core.Models.Part)obj).Name,
            Setter = static (obj, value) => ((global::CymeLio.Core.Models.Part)obj).Name = value!,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Part).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        // OrderNumber is an int, so it needs no nullability flags after creation. A JSON null
        // cannot be bound to it.
        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::CymeLio.Core.Models.Part),
            Converter = null,
            Getter = static obj => ((global::CymeLio.Core.Models.Part)obj).OrderNumber,
            Setter = static (obj, value) => ((global::CymeLio.Core.Models.Part)obj).OrderNumber = value,
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "OrderNumber",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Part).GetProperty("OrderNumber", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

        // FactoryId is declared on FactoryEntity and is accessed through that type. It is a long,
        // so values above the int range round-trip intact.
        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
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
            AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.FactoryEntity).GetProperty("FactoryId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(long), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

        // Id is also a long and is declared on Entity, the most basic type in the chain.
        var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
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
            AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(long), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);

        // IsDeleted is an int rather than a bool, so JSON carries it as a number such as 0 or 1,
        // not as true or false.
        var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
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
            AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity).GetProperty("IsDeleted", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);

        // IsActive has no setter, so it appears in output, but a JSON value for it is not assigned
        // when reading.
        var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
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
            AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity).GetProperty("IsActive", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(bool), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };
        properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);

        // The order of this array is the order of the descriptors above, ending with the base-type
        // members.
        return properties;
    }

    /// <summary>
    /// Writes a Part straight to the writer using the PropName_ fields as member names. The nine
    /// members come out in the same order as PartPropInit lists them. A null Part becomes a JSON
    /// null literal instead of an object.
    /// </summary>
    private void PartSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Core.Models.Part? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        // The string members go through WriteString, which emits a JSON null for a null value. A
        // null string therefore yields a null member rather than an exception or a skipped member.
        writer.WriteString(PropName_kind, value.Kind);
        writer.WriteString(PropName_departmentCode, value.DepartmentCode);
        writer.WriteString(PropName_code, value.Code);
        writer.WriteString(PropName_name, value.Name);
        // OrderNumber, FactoryId, Id and IsDeleted are written as JSON numbers. For example, a
        // Part with IsDeleted 1 produces the number 1, not a boolean.
        writer.WriteNumber(PropName_orderNumber, value.OrderNumber);
        writer.WriteNumber(PropName_factoryId, value.FactoryId);
        writer.WriteNumber(PropName_id, value.Id);
        writer.WriteNumber(PropName_isDeleted, value.IsDeleted);
        // IsActive is the only member written as a JSON boolean.
        writer.WriteBoolean(PropName_isActive, value.IsActive);
        writer.WriteEndObject();
    }

    /// <summary>
    /// The first access asks Options for the Part[] metadata and stores it in _PartArray. Later
    /// accesses return the stored instance without another lookup.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Part[]> PartArray => _PartArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Part[]>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.Part[]));

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Part[]>? Create_PartArray(global::System.Text.Json.JsonSerializerOptions options)
    {
        // As with Part, a runtime converter for Part[] in the options takes precedence over the
        // array metadata built below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.Part[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Part[]> jsonTypeInfo))
        {
            // Arrays need no ObjectCreator, since CreateArrayInfo's own handling builds the array
            // when reading. Only the direct writing path is supplied here.
            global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::CymeLio.Core.Models.Part[]> collectionInfo = new()
            {
                ObjectCreator = null,
                SerializeHandler = PartArraySerializeHandler,
            };
            // Builds array metadata for these options, with no type-level number-handling
            // override.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo(options, collectionInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    /// <summary>
    /// Writes JSON null for a null array. Otherwise it writes each element through
    /// PartSerializeHandler, so a null element becomes a null entry in place. For example, an array
    /// holding a Part followed by null produces an object and then null inside the brackets.
    /// </summary>
    private void PartArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Core.Models.Part?[]? value)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        // Walks the array by index from 0 to Length - 1, keeping element order. An empty array
        // yields just the opening and closing brackets.
        for (int i = 0; i < value.Length; i++)
        {
            PartSerializeHandler(writer, value[i]);
        }

        writer.WriteEndArray();
    }
    /// <summary>
    /// Lazily fetches and caches the ProductAuditData metadata in _ProductAuditData, in the same
    /// way as PartArray.
    /// </summary>
    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.ProductAuditData> ProductAuditData => _ProductAuditData ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.ProductAuditData>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.ProductAuditData));

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.ProductAuditData>? Create_ProductAuditData(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A runtime converter for ProductAuditData in the options bypasses the constructor-based
        // metadata below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.ProductAuditData>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.ProductAuditData> jsonTypeInfo))
        {
            // ObjectCreator is null, so reading must go through the six-argument constructor,
            // which takes Work, Work, Part, Part, string[] and string in that order. The args
            // indices in the creator lambda, the parameter list from ProductAuditDataCtorParamInit
            // and the types given to GetConstructor must all stay in that same order. A mismatch
            // would make a cast fail or bind a value to the wrong parameter.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CymeLio.Core.Models.ProductAuditData> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::CymeLio.Core.Models.ProductAuditData(((global::CymeLio.Core.Models.Work)args[0]), ((global::CymeLio.Core.Models.Work)args[1]), ((global::CymeLio.Core.Models.Part)args[2]), ((global::CymeLio.Core.Models.Part)args[3]), ((global::System.String[])args[4]), ((global::System.String)args[5])),
                PropertyMetadataInitializer = _ => ProductAuditDataPropInit(options),
                ConstructorParameterMetadataInitializer = ProductAuditDataCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.ProductAuditData).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new[] { typeof(global::CymeLio.Core.Models.Work), typeof(global::CymeLio.Core.Models.Work), typeof(global::CymeLio.Core.Models.Part), typeof(global::CymeLio.Core.Models.Part), typeof(global::System.String[]), typeof(global::System.String) }, modifiers: null),
                SerializeHandler = ProductAuditDataSerializeHandler,
            };
            // Combines the constructor delegate, the property descriptors and the writer into one
            // object metadata for these options.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        // As with Part and Part[], the result is marked as coming from this context whichever path
        // produced it.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
}
