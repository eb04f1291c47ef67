/*
 * Supplies System.Text.Json metadata and write paths for TraceStep[], Work and Work[] through the
 * partial TrackingJson context. Each public property reads its JsonTypeInfo from
 * Options.GetTypeInfo once and keeps it in a backing field for later reads. Each Create_ method
 * first takes a converter-based description if the options carry a custom converter for the type;
 * otherwise it describes the type as an array or as an object with property accessors and a
 * serialize handler. The handlers write straight to a Utf8JsonWriter: the TraceStep[] handler
 * passes each element to TraceStepSerializeHandler, and WorkSerializeHandler writes twelve
 * properties in one fixed order. TraceStepCtorParamInit describes TraceStep's seven constructor
 * parameters by position.
 */
#pragma warning disable CS0162, CS0219, CS0618, CS1591, CS8524
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace CymeLio.Tracking.Contracts
{
    public partial class TrackingJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns a new array on every call describing seven constructor parameters, Sequence
        /// through Detail, at Positions 0 to 6. Each Position must match the parameter's place in
        /// the TraceStep constructor, or arguments would go to the wrong slot. No entry declares a
        /// default value and all are marked non-nullable, the strings included.
        /// </summary>
        private static JsonParameterInfoValues[] TraceStepCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // The Name identifies which TraceStep value fills the parameter; Sequence is an
                // int at Position 0, so it is passed as the first argument.
                Name = "Sequence",
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = default,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = default,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Location",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = default,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Time",
                ParameterType = typeof(global::System.DateTime),
                Position = 3,
                HasDefaultValue = default,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "ElapsedMs",
                ParameterType = typeof(double),
                Position = 4,
                HasDefaultValue = default,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Outcome",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = default,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Detail",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = default,
                DefaultValue = default,
                IsNullable = false
            },
        };

        /// <summary>
        /// The first read asks Options for the TraceStep[] metadata and stores it in
        /// _TraceStepArray; later reads return the stored instance without asking again. The cast
        /// requires the options to return info typed exactly for TraceStep[].
        /// </summary>
        public JsonTypeInfo<global::CymeLio.Core.Models.TraceStep[]> TraceStepArray
        {
            get => _TraceStepArray ?? (_TraceStepArray = (JsonTypeInfo<global::CymeLio.Core.Models.TraceStep[]>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.TraceStep[])));
        }

        /// <summary>
        /// Builds TraceStep[] metadata for the given options; the result is tagged with this
        /// context whether it comes from a custom converter or from the array description below.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.TraceStep[]> Create_TraceStepArray(JsonSerializerOptions options)
        {
            // When the options register a custom converter for TraceStep[], the info built around
            // that converter is used and the array description and handler below are skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.TraceStep[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.TraceStep[]> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::CymeLio.Core.Models.TraceStep[]> objectInfo = new JsonCollectionInfoValues<global::CymeLio.Core.Models.TraceStep[]>
                {
                    // No creator is supplied, since an array has no parameterless constructor to
                    // call; TraceStepArraySerializeHandler is the write path for the array.
                    ObjectCreator = null,
                    SerializeHandler = TraceStepArraySerializeHandler,
                };

                // CreateArrayInfo is given TraceStep as the element type, so element reading and
                // writing rely on TraceStep's own metadata in these options.
                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::CymeLio.Core.Models.TraceStep>(options, objectInfo);
                // Default number handling means no type-level rule, such as reading numbers from
                // strings, is added for the array.
                jsonTypeInfo.NumberHandling = default;
            }

            // Set on both branches, so converter-based info is also recorded as coming from this
            // context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes a null array as the JSON literal null and returns before any array token is
        /// written. Otherwise it writes an opening bracket, each element in index order through
        /// TraceStepSerializeHandler, then a closing bracket. An empty array gives [] and a
        /// two-element array gives [ first, second ], with each element's layout decided by
        /// TraceStepSerializeHandler.
        /// </summary>
        private void TraceStepArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Core.Models.TraceStep[] value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                TraceStepSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// The first read fetches the Work metadata from Options and stores it in _Work; later
        /// reads reuse that instance.
        /// </summary>
        public JsonTypeInfo<global::CymeLio.Core.Models.Work> Work
        {
            get => _Work ?? (_Work = (JsonTypeInfo<global::CymeLio.Core.Models.Work>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.Work)));
        }

        /// <summary>
        /// Builds Work object metadata unless a custom converter for Work is present in the
        /// options. Reading goes through the parameterless constructor and then the setters listed
        /// by WorkPropInit; writing goes through WorkSerializeHandler. The constructor lookup takes
        /// public or non-public instance constructors with no parameters, and the result is tagged
        /// with this context on both branches.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Work> Create_Work(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.Work>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Work> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::CymeLio.Core.Models.Work> objectInfo = new JsonObjectInfoValues<global::CymeLio.Core.Models.Work>
                {
                    // A Work is created empty and then filled property by property, so no
                    // parameterized constructor or constructor parameter list is described for it.
                    ObjectCreator = static () => new global::CymeLio.Core.Models.Work(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => WorkPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Work).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = WorkSerializeHandler
                };

                // WorkPropInit runs inside the property initializer with the same options passed
                // to this method, so every property's info is bound to those options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::CymeLio.Core.Models.Work>(options, objectInfo);
                // No type-level number handling is added, so Price, PartId and the other numbers
                // follow the option-wide setting.
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns twelve property descriptors in a fixed order: indexes 0 to 7 are read from Work,
        /// index 8 from FactoryEntity and indexes 9 to 11 from Entity. The getters cast the Work
        /// instance to those types, so the order here matches the order WorkSerializeHandler
        /// writes.
        /// </summary>
        private static JsonPropertyInfo[] WorkPropInit(JsonSerializerOptions options)
        {
            // The length is fixed at twelve and every slot 0 to 11 is filled below; adding or
            // removing a property means changing this size and the indexes together.
            var properties = new JsonPropertyInfo[12];

            var info0 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Work),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Work)obj).PartId,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Work)obj).PartId = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PartId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Work).GetProperty("PartId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // PartId is a non-nullable long, so its descriptor needs no nullability flags.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<long>(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Work),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Work)obj).Code,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Work)obj).Code = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Code",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Work).GetProperty("Code", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Code, Name and Unit are the only properties marked non-nullable for both get and
            // set; the serializer enforces this only when its options ask for nullable annotations
            // to be respected.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // Marks that the Code getter is not expected to return null.
            properties[1].IsGetNullable = false;
            // Marks that a JSON null should not be assigned to Code.
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Work),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Work)obj).Name,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Work)obj).Name = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Work).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Work),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Work)obj).Unit,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Work)obj).Unit = value!,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Unit",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Work).GetProperty("Unit", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Work),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Work)obj).Locked,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Work)obj).Locked = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Locked",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Work).GetProperty("Locked", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Locked is a plain bool, written as true or false.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            // ReplacedById is the only nullable number, so it can carry either a long or null;
            // WorkSerializeHandler writes it through the NullableInt64 metadata for the same
            // reason.
            var info5 = new JsonPropertyInfoValues<long?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Work),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Work)obj).ReplacedById,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Work)obj).ReplacedById = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ReplacedById",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Work).GetProperty("ReplacedById", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<long?>(options, info5);

            // Price is a decimal, so values such as 12.50 keep their decimal digits and are not
            // turned into binary floating point.
            var info6 = new JsonPropertyInfoValues<global::System.Decimal>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Work),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Work)obj).Price,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Work)obj).Price = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Price",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Work).GetProperty("Price", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Decimal), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // The generic argument uses the decimal keyword, while the values object above names
            // System.Decimal; both refer to the same type.
            properties[6] = JsonMetadataServices.CreatePropertyInfo<decimal>(options, info6);

            // OrderNumber is an int with a setter, so it is both read and written.
            var info7 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Work),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Work)obj).OrderNumber,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Work)obj).OrderNumber = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "OrderNumber",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Work).GetProperty("OrderNumber", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<int>(options, info7);

            // FactoryId is declared on FactoryEntity; the getter and setter cast the Work instance
            // to that type.
            var info8 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.FactoryEntity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.FactoryEntity)obj).FactoryId,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.FactoryEntity)obj).FactoryId = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "FactoryId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.FactoryEntity).GetProperty("FactoryId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Slot 8 holds the first inherited member; slots 9 to 11 follow with Entity members.
            properties[8] = JsonMetadataServices.CreatePropertyInfo<long>(options, info8);

            // Id comes from Entity, so any type deriving from Entity exposes it under the same
            // name.
            var info9 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Entity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Entity)obj).Id,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Entity)obj).Id = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo<long>(options, info9);

            // IsDeleted is typed int, not bool, so it is read and written as a number such as 0 or
            // 1.
            var info10 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Entity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Entity)obj).IsDeleted,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Entity)obj).IsDeleted = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsDeleted",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity).GetProperty("IsDeleted", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo<int>(options, info10);

            // IsActive has a getter but no setter, so it is written out but an incoming IsActive
            // value cannot be stored on the Work.
            var info11 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Entity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Entity)obj).IsActive,
                Setter = null,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "IsActive",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity).GetProperty("IsActive", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            // Slot 11 is the last entry, which fills the array of twelve.
            properties[11] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info11);

            return properties;
        }

        /// <summary>
        /// Writes a null Work as the JSON literal null. Otherwise it writes one object with twelve
        /// properties in the same order as WorkPropInit, using the PropName_ fields as keys. Values
        /// are written directly by type: numbers for long, int and decimal, true or false for
        /// bools, and strings for Code, Name and Unit. For example, IsDeleted 0 gives a number 0,
        /// and ReplacedById with no value gives null.
        /// </summary>
        private void WorkSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Core.Models.Work value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // PartId leads the object; the inherited FactoryId, Id, IsDeleted and IsActive come
            // after the Work members.
            writer.WriteNumber(PropName_partId, value.PartId);
            // WriteString writes the JSON literal null when Code is null, so no empty string is
            // produced for a missing value.
            writer.WriteString(PropName_code, value.Code);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_unit, value.Unit);
            writer.WriteBoolean(PropName_locked, value.Locked);
            // The key is written on its own because the value goes through a separate serializer
            // call and not a single write method.
            writer.WritePropertyName(PropName_replacedById);
            // Serializing through NullableInt64 writes null when ReplacedById has no value and a
            // number when it has one, for example 42.
            JsonSerializer.Serialize(writer, value.ReplacedById, NullableInt64);
            // Price goes to WriteNumber as a decimal, so its digits are written without conversion
            // to double.
            writer.WriteNumber(PropName_price, value.Price);
            writer.WriteNumber(PropName_orderNumber, value.OrderNumber);
            writer.WriteNumber(PropName_factoryId, value.FactoryId);
            writer.WriteNumber(PropName_id, value.Id);
            // IsDeleted is written as a number because it is an int.
            writer.WriteNumber(PropName_isDeleted, value.IsDeleted);
            // IsActive is always written, even though it cannot be set when reading.
            writer.WriteBoolean(PropName_isActive, value.IsActive);
            writer.WriteEndObject();
        }
        /// <summary>
        /// The first read asks Options for Work[] metadata and caches it in _WorkArray; later reads
        /// return that cached info.
        /// </summary>
        public JsonTypeInfo<global::CymeLio.Core.Models.Work[]> WorkArray
        {
            get => _WorkArray ?? (_WorkArray = (JsonTypeInfo<global::CymeLio.Core.Models.Work[]>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.Work[])));
        }

        /// <summary>
        /// Builds Work[] metadata the same way as for TraceStep[]: a custom converter in the
        /// options takes precedence; otherwise an array description with WorkArraySerializeHandler
        /// as the write path is used.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Work[]> Create_WorkArray(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.Work[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Work[]> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::CymeLio.Core.Models.Work[]> objectInfo = new JsonCollectionInfoValues<global::CymeLio.Core.Models.Work[]>
                {
                    // Arrays have no parameterless constructor, so no creator is given here
                    // either.
                    ObjectCreator = null,
                    SerializeHandler = WorkArraySerializeHandler,
                };

                // Work is the element type, so each element is handled through the Work metadata
                // above in these options.
                jsonTypeInfo = JsonMetadataServices.CreateArrayInfo<global::CymeLio.Core.Models.Work>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            // Tagging happens after the converter check, so both branches return info tied to this
            // context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162, CS0219, CS0618, CS1591, CS8524
