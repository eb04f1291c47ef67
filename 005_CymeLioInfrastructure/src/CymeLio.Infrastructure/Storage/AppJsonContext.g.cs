#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CS0618 // Type or member is obsolete
#pragma warning disable IL2006 // Unrecognized input for an annotation
#pragma warning disable IL2026 // Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access
#pragma warning disable IL2111 // Method with parameters or return value with `DynamicallyAccessedMembersAttribute` is accessed via reflection
#pragma warning disable IL3050 // Calling members annotated with 'RequiresDynamicCodeAttribute' may break functionality when AOT compiling

namespace CymeLio.Infrastructure.Storage
{
    public partial class AppJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Generic.List&lt;global::CymeLio.Core.Models.WorkDataDetail&gt;.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkDataDetail>> Create_ListWorkDataDetail(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkDataDetail>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkDataDetail>>? jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkDataDetail>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkDataDetail>(),
                    SerializeHandler = ListWorkDataDetailSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkDataDetail>, global::CymeLio.Core.Models.WorkDataDetail>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListWorkDataDetailSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkDataDetail> value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                WorkDataDetailSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.Worker>> ListWorker
        {
            get => _ListWorker ?? (_ListWorker = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.Worker>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::CymeLio.Core.Models.Worker>)));
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Generic.List&lt;global::CymeLio.Core.Models.Worker&gt;.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.Worker>> Create_ListWorker(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::CymeLio.Core.Models.Worker>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.Worker>>? jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::CymeLio.Core.Models.Worker>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::CymeLio.Core.Models.Worker>(),
                    SerializeHandler = ListWorkerSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.Worker>, global::CymeLio.Core.Models.Worker>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListWorkerSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::CymeLio.Core.Models.Worker> value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                WorkerSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerFactoryMembership>> ListWorkerFactoryMembership
        {
            get => _ListWorkerFactoryMembership ?? (_ListWorkerFactoryMembership = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerFactoryMembership>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerFactoryMembership>)));
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Generic.List&lt;global::CymeLio.Core.Models.WorkerFactoryMembership&gt;.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerFactoryMembership>> Create_ListWorkerFactoryMembership(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerFactoryMembership>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerFactoryMembership>>? jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerFactoryMembership>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerFactoryMembership>(),
                    SerializeHandler = ListWorkerFactoryMembershipSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerFactoryMembership>, global::CymeLio.Core.Models.WorkerFactoryMembership>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListWorkerFactoryMembershipSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerFactoryMembership> value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                WorkerFactoryMembershipSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroup>> ListWorkerGroup
        {
            get => _ListWorkerGroup ?? (_ListWorkerGroup = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroup>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroup>)));
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Generic.List&lt;global::CymeLio.Core.Models.WorkerGroup&gt;.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroup>> Create_ListWorkerGroup(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroup>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroup>>? jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroup>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroup>(),
                    SerializeHandler = ListWorkerGroupSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroup>, global::CymeLio.Core.Models.WorkerGroup>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListWorkerGroupSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroup> value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                WorkerGroupSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroupDetail>> ListWorkerGroupDetail
        {
            get => _ListWorkerGroupDetail ?? (_ListWorkerGroupDetail = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroupDetail>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroupDetail>)));
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Generic.List&lt;global::CymeLio.Core.Models.WorkerGroupDetail&gt;.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroupDetail>> Create_ListWorkerGroupDetail(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroupDetail>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroupDetail>>? jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroupDetail>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroupDetail>(),
                    SerializeHandler = ListWorkerGroupDetailSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroupDetail>, global::CymeLio.Core.Models.WorkerGroupDetail>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListWorkerGroupDetailSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkerGroupDetail> value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                WorkerGroupDetailSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkGroupData>> ListWorkGroupData
        {
            get => _ListWorkGroupData ?? (_ListWorkGroupData = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkGroupData>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkGroupData>)));
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Generic.List&lt;global::CymeLio.Core.Models.WorkGroupData&gt;.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkGroupData>> Create_ListWorkGroupData(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkGroupData>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkGroupData>>? jsonTypeInfo))
            {
                var collectionInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkGroupData>>
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkGroupData>(),
                    SerializeHandler = ListWorkGroupDataSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateListInfo<global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkGroupData>, global::CymeLio.Core.Models.WorkGroupData>(options, collectionInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ListWorkGroupDataSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.List<global::CymeLio.Core.Models.WorkGroupData> value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Count; i++)
            {
                WorkGroupDataSerializeHandler(writer, value[i]);
            }
            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateOnly> DateOnly
        {
            get => _DateOnly ?? (_DateOnly = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateOnly>)Options.GetTypeInfo(typeof(global::System.DateOnly)));
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.DateOnly.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateOnly> Create_DateOnly(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateOnly>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateOnly> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateOnly>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateOnlyConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateOnly>> NullableDateOnly
        {
            get => _NullableDateOnly ?? (_NullableDateOnly = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateOnly>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::System.DateOnly>)));
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.Nullable&lt;global::System.DateOnly&gt;.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateOnly>> Create_NullableDateOnly(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::System.DateOnly>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateOnly>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.DateOnly>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::System.DateOnly>>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> DateTime
        {
            get => _DateTime ?? (_DateTime = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime>)Options.GetTypeInfo(typeof(global::System.DateTime)));
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.DateTime.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> Create_DateTime(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTime>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTime> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTime>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTime>> NullableDateTime
        {
            get => _NullableDateTime ?? (_NullableDateTime = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTime>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::System.DateTime>)));
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.Nullable&lt;global::System.DateTime&gt;.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTime>> Create_NullableDateTime(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::System.DateTime>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTime>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.DateTime>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::System.DateTime>>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffset
        {
            get => _DateTimeOffset ?? (_DateTimeOffset = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset)));
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.DateTimeOffset.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> Create_DateTimeOffset(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeOffsetConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTimeOffset>> NullableDateTimeOffset
        {
            get => _NullableDateTimeOffset ?? (_NullableDateTimeOffset = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTimeOffset>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::System.DateTimeOffset>)));
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.Nullable&lt;global::System.DateTimeOffset&gt;.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTimeOffset>> Create_NullableDateTimeOffset(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::System.DateTimeOffset>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTimeOffset>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.DateTimeOffset>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::System.DateTimeOffset>>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> Guid
        {
            get => _Guid ?? (_Guid = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid>)Options.GetTypeInfo(typeof(global::System.Guid)));
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.Guid.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> Create_Guid(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Guid>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Guid>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GuidConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Guid>> NullableGuid
        {
            get => _NullableGuid ?? (_NullableGuid = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Guid>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::System.Guid>)));
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.Nullable&lt;global::System.Guid&gt;.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Guid>> Create_NullableGuid(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::System.Guid>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Guid>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.Guid>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::System.Guid>>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Application.CurrentCredential> CurrentCredential
        {
            get => _CurrentCredential ?? (_CurrentCredential = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Application.CurrentCredential>)Options.GetTypeInfo(typeof(global::CymeLio.Application.CurrentCredential)));
        }

        /// <summary>
        /// The JsonTypeInfo for global::CymeLio.Application.CurrentCredential.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Application.CurrentCredential> Create_CurrentCredential(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Application.CurrentCredential>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Application.CurrentCredential> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CymeLio.Application.CurrentCredential>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CymeLio.Application.CurrentCredential((long)args[0], (string)args[1]),
                    PropertyMetadataInitializer = _ => CurrentCredentialPropInit(options),
                    ConstructorParameterMetadataInitializer = CurrentCredentialCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Application.CurrentCredential).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(long), typeof(string)}, modifiers: null),
                    SerializeHandler = CurrentCredentialSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::CymeLio.Application.CurrentCredential>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162 // Unreachable code
#pragma warning restore CS0219 // Variable is assigned but its value is never used
#pragma warning restore CS0618 // Type or member is obsolete
#pragma warning restore IL2006 // Unrecognized input for an annotation
#pragma warning restore IL2026 // Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access
#pragma warning restore IL2111 // Method with parameters or return value with `DynamicallyAccessedMembersAttribute` is accessed via reflection
#pragma warning restore IL3050 // Calling members annotated with 'RequiresDynamicCodeAttribute' may break functionality when AOT compiling
