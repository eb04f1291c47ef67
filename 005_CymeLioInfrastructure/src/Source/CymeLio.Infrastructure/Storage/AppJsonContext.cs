/*
 * Supplies System.Text.Json with contract metadata for WorkerFactoryChange,
 * WorkerFactoryMembership and WorkerGroup, so these models can be read and written without runtime
 * reflection over their members. Each Create_ method first checks whether a runtime custom
 * converter applies. If none does, it builds a JsonObjectInfoValues record that tells the
 * serializer how to construct the object, how to fill in its property list later, and which
 * handler writes it directly to a Utf8JsonWriter. The public typed properties fetch that metadata
 * once through Options and cache it in a backing field. The per-type property initializers,
 * constructor-parameter tables and write handlers must list members with the same names and in the
 * same order.
 */
#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS8597
#pragma warning disable CA1861
namespace CymeLio.Infrastructure.Storage
{
    /// <inheritdoc />
    public partial class AppJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        /// <summary>
        /// Builds the contract for WorkerFactoryChange, an immutable type that can only be
        /// populated through its three-argument constructor. Both branches end by stamping this
        /// context as the originating resolver, so the returned metadata is tied to this context
        /// whether it wraps a custom converter or describes the object.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkerFactoryChange> Create_WorkerFactoryChange(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the options carry a custom converter for this type, the base helper hands back
            // metadata wrapping that converter, and the object description below is skipped
            // entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.WorkerFactoryChange>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkerFactoryChange> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CymeLio.Core.Models.WorkerFactoryChange> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CymeLio.Core.Models.WorkerFactoryChange>()
                {
                    // No parameterless creator is given, so deserialization must gather all values
                    // first and then call the parameterized constructor on the next line.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CymeLio.Core.Models.WorkerFactoryChange((long)args[0], (long)args[1], (global::System.DateTime)args[2]),
                    PropertyMetadataInitializer = _ => WorkerFactoryChangePropInit(options),
                    ConstructorParameterMetadataInitializer = WorkerFactoryChangeCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkerFactoryChange).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(long), typeof(long), typeof(global::System.DateTime)}, modifiers: null),
                    SerializeHandler = WorkerFactoryChangeSerializeHandler
                };
                // Combines the construction rules, the deferred property list and the fast write
                // handler into one JsonTypeInfo bound to these options.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::CymeLio.Core.Models.WorkerFactoryChange>(options, objectInfo);
                // A null value means no type-level number rule is set, so the number handling
                // configured on the options applies.
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            // Set on both paths, including the custom-converter path, so every result from this
            // method reports this context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns exactly three entries in the same order the write handler emits them:
        /// FromFactoryId, ToFactoryId, EffectiveAt.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] WorkerFactoryChangePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkerFactoryChange),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkerFactoryChange)obj).FromFactoryId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "FromFactoryId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkerFactoryChange).GetProperty("FromFactoryId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Each CreatePropertyInfo call binds the description to the same options instance that
            // was passed into the type's metadata.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkerFactoryChange),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkerFactoryChange)obj).ToFactoryId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "ToFactoryId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkerFactoryChange).GetProperty("ToFactoryId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTime>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkerFactoryChange),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkerFactoryChange)obj).EffectiveAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "EffectiveAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkerFactoryChange).GetProperty("EffectiveAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.DateTime), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // The DateTime entry goes last, matching both constructor position 2 and the write
            // order in the handler.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.DateTime>(options, info2);

            return properties;
        }

        /// <summary>
        /// Writes a WorkerFactoryChange straight to the writer without consulting the property
        /// array. For example, an instance with FromFactoryId 3, ToFactoryId 7 and some EffectiveAt
        /// produces one object with the number 3, then the number 7, then the date as a string,
        /// under the keys held in the PropName_ fields.
        /// </summary>
        private void WorkerFactoryChangeSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Core.Models.WorkerFactoryChange? value)
        {
            // A null reference is written as a JSON null literal rather than an empty object, and
            // nothing else is emitted.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_fromFactoryId, value.FromFactoryId);
            writer.WriteNumber(PropName_toFactoryId, value.ToFactoryId);
            // The WriteString overload for DateTime formats the value as an ISO 8601 string, so
            // the timestamp appears in quotes rather than as a number.
            writer.WriteString(PropName_effectiveAt, value.EffectiveAt);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the constructor's three parameters for deserialization. Each Name matches a
        /// PropertyName in WorkerFactoryChangePropInit, which is how incoming members are paired
        /// with constructor slots. None declares a default value.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] WorkerFactoryChangeCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
            {
                // Position 0 is the first long in the constructor; it must stay in step with
                // args[0] in the creator lambda.
                Name = "FromFactoryId",
                ParameterType = typeof(long),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
            {
                // Position 1 is the second long and feeds args[1].
                Name = "ToFactoryId",
                ParameterType = typeof(long),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
            {
                // Position 2 is the DateTime and feeds args[2], the only non-long parameter.
                Name = "EffectiveAt",
                ParameterType = typeof(global::System.DateTime),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
        };
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkerFactoryMembership> WorkerFactoryMembership
        {
            // Reads the cached metadata if present. Otherwise it asks Options for the
            // WorkerFactoryMembership type info, casts it to the typed form and stores it, so
            // later reads skip the lookup. The cast assumes the options resolve this type to the
            // matching generic JsonTypeInfo.
            get => _WorkerFactoryMembership ?? (_WorkerFactoryMembership = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkerFactoryMembership>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.WorkerFactoryMembership)));
        }

        /// <summary>
        /// Builds the contract for WorkerFactoryMembership, a mutable type. It is created empty and
        /// then filled member by member, so no constructor-parameter table is needed.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkerFactoryMembership> Create_WorkerFactoryMembership(global::System.Text.Json.JsonSerializerOptions options)
        {
            // As with the other types, a configured runtime converter takes precedence over the
            // object description.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.WorkerFactoryMembership>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkerFactoryMembership> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CymeLio.Core.Models.WorkerFactoryMembership> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CymeLio.Core.Models.WorkerFactoryMembership>()
                {
                    // Deserialization starts from a new instance made by the parameterless
                    // constructor, and the setters in WorkerFactoryMembershipPropInit then assign
                    // each value read from JSON.
                    ObjectCreator = static () => new global::CymeLio.Core.Models.WorkerFactoryMembership(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => WorkerFactoryMembershipPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkerFactoryMembership).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = WorkerFactoryMembershipSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::CymeLio.Core.Models.WorkerFactoryMembership>(options, objectInfo);
                // No per-type number rule is set, so the options-level setting governs how
                // WorkerId, FactoryId, Id and IsDeleted are read and written.
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Lists five members drawn from three declaring types: WorkerId from
        /// WorkerFactoryMembership, FactoryId from FactoryEntity, and Id, IsDeleted and IsActive
        /// from Entity. Each getter and setter casts to the type that declares the member, and the
        /// array order matches the write handler.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] WorkerFactoryMembershipPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.WorkerFactoryMembership),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.WorkerFactoryMembership)obj).WorkerId,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.WorkerFactoryMembership)obj).WorkerId = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "WorkerId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkerFactoryMembership).GetProperty("WorkerId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.FactoryEntity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.FactoryEntity)obj).FactoryId,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.FactoryEntity)obj).FactoryId = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "FactoryId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.FactoryEntity).GetProperty("FactoryId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Entity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Entity)obj).Id,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Entity)obj).Id = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info2);

            // IsDeleted is typed as int, not bool, so it travels as a JSON number such as 0 or 1,
            // and a JSON true or false will not bind to it.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Entity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Entity)obj).IsDeleted,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.Entity)obj).IsDeleted = value,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "IsDeleted",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity).GetProperty("IsDeleted", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.Entity),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.Entity)obj).IsActive,
                Setter = null,
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "IsActive",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity).GetProperty("IsActive", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // The bool entry comes last, matching the final WriteBoolean in the handler.
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            return properties;
        }

        /// <summary>
        /// Writes a WorkerFactoryMembership directly to the writer as one object with five members,
        /// in the same order as the property array: its own WorkerId first, then the members
        /// inherited from the base types.
        /// </summary>
        private void WorkerFactoryMembershipSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Core.Models.WorkerFactoryMembership? value)
        {
            // A null membership becomes a JSON null literal, and the method returns without
            // opening an object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_workerId, value.WorkerId);
            // Casts to FactoryEntity to reach the inherited FactoryId, the same type the property
            // metadata names as its declaring type.
            writer.WriteNumber(PropName_factoryId, ((global::CymeLio.Core.Models.FactoryEntity)value).FactoryId);
            writer.WriteNumber(PropName_id, ((global::CymeLio.Core.Models.Entity)value).Id);
            // IsDeleted goes out through WriteNumber because it is an int, so it appears as a
            // number rather than true or false.
            writer.WriteNumber(PropName_isDeleted, ((global::CymeLio.Core.Models.Entity)value).IsDeleted);
            // IsActive is written even though it cannot be read back, so serialized output is not
            // a complete round trip for this member.
            writer.WriteBoolean(PropName_isActive, ((global::CymeLio.Core.Models.Entity)value).IsActive);
            writer.WriteEndObject();
        }
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkerGroup> WorkerGroup
        {
            // Reads the cached WorkerGroup metadata if present, or fetches it from Options, casts
            // it and stores it in _WorkerGroup for later reads.
            get => _WorkerGroup ?? (_WorkerGroup = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkerGroup>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.WorkerGroup)));
        }

        /// <summary>
        /// Builds the contract for WorkerGroup using the same pattern as the membership type: a
        /// parameterless creator, a deferred property list from WorkerGroupPropInit and a direct
        /// write handler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkerGroup> Create_WorkerGroup(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A runtime custom converter for WorkerGroup replaces the object description built
            // below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.WorkerGroup>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.WorkerGroup> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CymeLio.Core.Models.WorkerGroup> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CymeLio.Core.Models.WorkerGroup>()
                {
                    // Instances start empty, so every member read from JSON has to be assigned
                    // through a property setter after construction.
                    ObjectCreator = static () => new global::CymeLio.Core.Models.WorkerGroup(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => WorkerGroupPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.WorkerGroup).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = WorkerGroupSerializeHandler
                };
                // Packages the creator, the deferred property list and WorkerGroupSerializeHandler
                // into the metadata the serializer uses for this type.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::CymeLio.Core.Models.WorkerGroup>(options, objectInfo);
                // No per-type number rule is set, so the options decide how numeric members of
                // WorkerGroup are handled.
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            // Marks this context as the source of the WorkerGroup metadata on both the converter
            // path and the object path before it is returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CA1861
#pragma warning restore CS8597
#pragma warning restore CS0219
#pragma warning restore CS0162
