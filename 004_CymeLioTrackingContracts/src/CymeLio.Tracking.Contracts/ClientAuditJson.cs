/*
 * Describes how TraceStep arrays, Work objects, Work arrays and WorkData objects become JSON
 * contracts inside a serializer context. Each public property asks Options for its metadata once
 * and caches the result in a backing field. Each Create_ method first defers to a converter
 * registered at runtime in the options, and otherwise builds array or object metadata through
 * JsonMetadataServices, attaching a direct-write handler. Array handlers loop over the elements
 * and hand each one to the element's handler, and the Work handler writes twelve members in the
 * same order that WorkPropInit lists them. Every Create_ method ends by recording this context as
 * the originating resolver.
 */
#pragma warning disable CS0162 // Unreachable code detected
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable IL2026 // Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code
#pragma warning disable IL3050 // Calling members annotated with 'RequiresDynamicCodeAttribute' may break functionality when AOT compiling.
namespace CymeLio.Tracking.Contracts
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Globalization;
    using global::System.Reflection;
    using global::System.Runtime.CompilerServices;
    using global::System.Runtime.InteropServices;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;
    using global::CymeLio.Core.Models;

    public partial class ClientAuditJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.TraceStep[]> TraceStepArray =>
            _TraceStepArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.TraceStep[]>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.TraceStep[]))!;

        /// <summary>
        /// Produces the TraceStep array contract for the given options, preferring a converter
        /// supplied at runtime over the built-in array handling.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.TraceStep[]> Create_TraceStepArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            // TryGetTypeInfoForRuntimeCustomConverter succeeds when the options carry a converter
            // for TraceStep[] added at runtime. In that case the returned metadata wraps that
            // converter, none of the array setup below runs, and no SerializeHandler is attached.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.TraceStep[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.TraceStep[]> jsonTypeInfo))
            {
                // Arrays have no parameterless constructor, so ObjectCreator stays null and
                // reading relies on the array handling that CreateArrayInfo sets up. The handler
                // named here only covers writing.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::CymeLio.Core.Models.TraceStep[]> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = TraceStepArraySerializeHandler
                };

                // CreateArrayInfo takes the element type TraceStep, not the array type, and the
                // element contract comes from the same options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::CymeLio.Core.Models.TraceStep>(options, collectionInfo);
                // A null NumberHandling means no type-level override, so number handling falls
                // back to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // This runs on both branches, so metadata wrapping a runtime converter is also marked
            // as coming from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Writes the array directly with Utf8JsonWriter when the serializer takes this path
        /// instead of the converter pipeline.
        /// </summary>
        private void TraceStepArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Core.Models.TraceStep[]? value)
        {
            // A null array is written as the JSON literal null rather than as an empty array, so
            // null and empty stay distinguishable in the output.
            if (value == null)
            {
                writer.WriteNullValue();
                // Returning here keeps the array start and end tokens from being written around
                // the null.
                return;
            }

            // An empty array produces just [] because the loop below runs zero times. A
            // two-element array produces the brackets with each element's JSON between them.
            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                // Each element, including a null one, goes to TraceStepSerializeHandler, which
                // decides how that element appears. Commas between elements need no handling here
                // because Utf8JsonWriter inserts them itself.
                this.TraceStepSerializeHandler(writer, value[i]);
            }

            // Must pair with WriteStartArray above; dropping it would leave the array unclosed in
            // the output.
            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Work> Work =>
            _Work ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Work>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.Work))!;

        /// <summary>
        /// Produces the Work contract: an object created through its parameterless constructor,
        /// whose twelve members are described by WorkPropInit.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Work> Create_Work(global::System.Text.Json.JsonSerializerOptions options)
        {
            // This is the same runtime-converter check as for arrays. A converter registered for
            // Work in the options takes over, and the object metadata below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.Work>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Work> jsonTypeInfo))
            {
                // No parameterized-constructor creator or constructor parameter metadata is given,
                // so reading a Work first calls new Work() and then assigns each member through
                // the setters declared in WorkPropInit. The constructor attribute lookup finds the
                // parameterless instance constructor by reflection.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CymeLio.Core.Models.Work> objectInfo = new()
                {
                    ObjectCreator = static () => new global::CymeLio.Core.Models.Work(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => WorkPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Work).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = WorkSerializeHandler
                };

                // CreateObjectInfo binds these pieces together. The member list comes from the
                // initializer delegate, which ignores its own argument and calls WorkPropInit with
                // the options captured from this method.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::CymeLio.Core.Models.Work>(options, objectInfo);
                // As for arrays, a null value defers number handling to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set after either branch, so the Work contract always names this context as
            // its origin.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes each serialized member of Work as a JsonPropertyInfo, with its CLR name,
        /// declaring type, typed getter and setter, and a reflection hook for attributes. The array
        /// order is the member order of the metadata-driven path. WorkSerializeHandler writes the
        /// same twelve members in the same order, so adding, removing or reordering a member means
        /// changing both methods and the array size.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] WorkPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array is sized to exactly twelve. Entries 0 to 7 are declared on Work, entry 8
            // on FactoryEntity, and entries 9 to 11 on Entity, so inherited members come after
            // Work's own.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[12];

            // Each values object names the member by its CLR name. JsonPropertyName is null
            // throughout, so the JSON name comes from PropertyName as adjusted by any naming
            // policy in the options.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                // The getter and setter lambdas cast the boxed object to the declaring type, so
                // they throw on an instance of any other type.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Work),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Work)obj).PartId,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Work)obj).PartId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PartId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Work).GetProperty("PartId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Each entry is created with the same options that were passed in, binding it to them.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info0);

            // Code is a string. The setter's value! lets a null from the reader through at compile
            // time, so a JSON null would be stored unless the nullability flags below are
            // enforced.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Work),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Work)obj).Code,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Work)obj).Code = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Code",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Work).GetProperty("Code", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // The generic argument here is string while the values object was built for string?;
            // both name the same runtime type.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // Marking get and set as non-nullable lets the serializer reject a null Code when the
            // options ask it to respect nullable annotations. Otherwise these flags have no
            // effect.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Work),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Work)obj).Name,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Work)obj).Name = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Work).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Name follows the same pattern as Code: a non-nullable string whose setter forces the
            // value through with value!.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Work),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Work)obj).Unit,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Work)obj).Unit = value!,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Unit",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Work).GetProperty("Unit", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Unit is the third non-nullable string and gets the same flags as Code and Name.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            // Locked is a plain bool, so no nullability flags are set on it.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Work),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Work)obj).Locked,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Work)obj).Locked = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Locked",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Work).GetProperty("Locked", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            // ReplacedById is a long?. A JSON null leaves it without a value and a JSON number
            // fills it, and no nullability flags apply to a value type.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<long>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Work),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Work)obj).ReplacedById,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Work)obj).ReplacedById = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReplacedById",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Work).GetProperty("ReplacedById", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Nullable<long>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<long>>(options, info5);

            // Price is a decimal, so it keeps decimal precision instead of passing through double.
            // With NumberHandling null, a quoted number is accepted only if the options allow it.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Work),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Work)obj).Price,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Work)obj).Price = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Price",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Work).GetProperty("Price", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(decimal), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<decimal>(options, info6);

            // OrderNumber is an int, so a JSON number outside the int range fails to read rather
            // than wrapping.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Work),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Work)obj).OrderNumber,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Work)obj).OrderNumber = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OrderNumber",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Work).GetProperty("OrderNumber", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info7);

            // FactoryId lives on FactoryEntity, so DeclaringType, the casts and the attribute
            // lookup all use that base type. Because Work's metadata lists this entry, the cast to
            // FactoryEntity has to succeed on a Work instance.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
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
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.FactoryEntity).GetProperty("FactoryId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info8);

            // Id comes from Entity, the type that the two remaining entries also use.
            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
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
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info9);

            // IsDeleted is an int, not a bool, so it reads and writes as a JSON number rather than
            // true or false.
            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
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
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity).GetProperty("IsDeleted", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info10);

            // IsActive has a getter but a null Setter. It is therefore written on output, and any
            // incoming value for it is skipped when reading.
            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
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
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity).GetProperty("IsActive", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info11);

            // All twelve entries are returned together in the fixed order built above.
            return properties;
        }

        /// <summary>
        /// Writes a Work straight to the writer, using the precomputed names held in the PropName_
        /// fields instead of looking up per-member metadata.
        /// </summary>
        private void WorkSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Core.Models.Work? value)
        {
            // A null Work, including a null element passed in by WorkArraySerializeHandler,
            // becomes the JSON null literal.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // For example, a Work with Locked false, ReplacedById null, Price 12.5m and
            // OrderNumber 3 writes false, null, 12.5 and 3 for those members inside the braces, in
            // the order below.
            writer.WriteStartObject();

            // Members are written in the order WorkPropInit lists them; keep the two methods in
            // step when members change.
            writer.WriteNumber(PropName_partId, value.PartId);
            // For a null string, WriteString emits the null literal under that property name.
            writer.WriteString(PropName_code, value.Code);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_unit, value.Unit);
            writer.WriteBoolean(PropName_locked, value.Locked);
            // ReplacedById is the only member written through JsonSerializer with the
            // NullableInt64 metadata. Its name is written first, and that metadata then writes
            // either the number or null as the value.
            writer.WritePropertyName(PropName_replacedById);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ReplacedById, NullableInt64);
            // The decimal goes to WriteNumber unchanged, so 12.5m appears as 12.5 with no
            // conversion through double.
            writer.WriteNumber(PropName_price, value.Price);
            writer.WriteNumber(PropName_orderNumber, value.OrderNumber);
            // The inherited members follow Work's own, matching entries 8 to 11 in WorkPropInit.
            writer.WriteNumber(PropName_factoryId, value.FactoryId);
            writer.WriteNumber(PropName_id, value.Id);
            // IsDeleted is written as a number because it is an int.
            writer.WriteNumber(PropName_isDeleted, value.IsDeleted);
            // IsActive is written even though reading never sets it, since it has no setter.
            writer.WriteBoolean(PropName_isActive, value.IsActive);

            // Closes the object opened above; every member written in between belongs to this
            // Work.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Work[]> WorkArray =>
            _WorkArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Work[]>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.Work[]))!;

        /// <summary>
        /// Builds the Work[] contract the same way as the TraceStep array contract, with
        /// WorkArraySerializeHandler as the writing path.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Work[]> Create_WorkArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A runtime converter registered for Work[] in the options replaces the array metadata
            // below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.Work[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Work[]> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::CymeLio.Core.Models.Work[]> collectionInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = WorkArraySerializeHandler
                };

                // The element type passed is Work, so the elements are handled by whatever
                // contract the options give Work.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::CymeLio.Core.Models.Work>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // As in each Create_ method here, this context is recorded as the originating resolver
            // on both branches.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Mirrors TraceStepArraySerializeHandler, with WorkSerializeHandler writing each element.
        /// </summary>
        private void WorkArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Core.Models.Work[]? value)
        {
            // A null array becomes null, while an empty one becomes [] through the zero-pass loop
            // below.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                // Calling the handler directly keeps the whole array on the direct-write path.
                // WorkSerializeHandler turns a null element into null.
                this.WorkSerializeHandler(writer, value[i]);
            }

            // Closes the array opened above after the last element.
            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkData> WorkData =>
            _WorkData ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkData>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.WorkData))!;

        /// <summary>
        /// Produces the WorkData contract: an object built through its parameterless constructor,
        /// with members from WorkDataPropInit, written through WorkDataSerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkData> Create_WorkData(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The runtime-converter check runs first here too, so a WorkData converter in the
            // options wins over the object metadata.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.WorkData>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkData> jsonTypeInfo))
            {
                // As with Work, no constructor parameters are described, so reading creates the
                // object first and then sets its members. The member initializer ignores its
                // argument and uses the captured options.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CymeLio.Core.Models.WorkData> objectInfo = new()
                {
                    ObjectCreator = static () => new global::CymeLio.Core.Models.WorkData(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => WorkDataPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkData).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = WorkDataSerializeHandler
                };

                // CreateObjectInfo combines the creator, member initializer and write handler into
                // one contract for these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::CymeLio.Core.Models.WorkData>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Each path through this method records the context before returning, matching the
            // other Create_ methods.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162 // Unreachable code detected
#pragma warning restore CS0219 // Variable is assigned but its value is never used
#pragma warning restore IL2026 // Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code
#pragma warning restore IL3050 // Calling members annotated with 'RequiresDynamicCodeAttribute' may break functionality when AOT compiling.
