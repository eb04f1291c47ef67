#nullable enable
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8601 // Possible null reference assignment

namespace CymeLio.Infrastructure.Transport
{
    public partial class RemoteJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] AppUserPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[15];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.AppUser),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.AppUser)obj).UserTypeId,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.AppUser)obj).UserTypeId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UserTypeId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.AppUser).GetProperty("UserTypeId", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.AppUser),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.AppUser)obj).UserName,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.AppUser)obj).UserName = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UserName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.AppUser).GetProperty("UserName", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.AppUser),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.AppUser)obj).Password,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.AppUser)obj).Password = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Password",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.AppUser).GetProperty("Password", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.AppUser),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.AppUser)obj).FullName,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.AppUser)obj).FullName = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FullName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.AppUser).GetProperty("FullName", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.AppUser),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.AppUser)obj).Phone,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.AppUser)obj).Phone = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Phone",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.AppUser).GetProperty("Phone", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.AppUser),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.AppUser)obj).Note,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.AppUser)obj).Note = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Note",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.AppUser).GetProperty("Note", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);
            properties[5].IsGetNullable = false;
            properties[5].IsSetNullable = false;

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.AppUser),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.AppUser)obj).Note1,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.AppUser)obj).Note1 = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Note1",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.AppUser).GetProperty("Note1", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.AppUser),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.AppUser)obj).Note2,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.AppUser)obj).Note2 = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Note2",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.AppUser).GetProperty("Note2", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info7);
            properties[7].IsGetNullable = false;
            properties[7].IsSetNullable = false;

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.AppUser),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.AppUser)obj).DelegateIds,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.AppUser)obj).DelegateIds = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DelegateIds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.AppUser).GetProperty("DelegateIds", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Int32[]), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info8);
            properties[8].IsGetNullable = false;
            properties[8].IsSetNullable = false;

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::CymeLio.Core.Models.FactoryGrant[]>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.AppUser),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.AppUser)obj).FactoryGrants,
                Setter = static (obj, value) => ((global::CymeLio.Core.Models.AppUser)obj).FactoryGrants = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FactoryGrants",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.AppUser).GetProperty("FactoryGrants", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(global::CymeLio.Core.Models.FactoryGrant[]), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info9);
            properties[9].IsGetNullable = false;
            properties[9].IsSetNullable = false;

            var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.AppUser),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.AppUser)obj).Initials,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Initials",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.AppUser).GetProperty("Initials", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info10);
            properties[10].IsGetNullable = false;

            var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Core.Models.AppUser),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Core.Models.AppUser)obj).IsAdmin,
                Setter = null,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsAdmin",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.AppUser).GetProperty("IsAdmin", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info11);

            var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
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
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity).GetProperty("Id", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info12);

            var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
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
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity).GetProperty("IsDeleted", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info13);

            var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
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
                AttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Entity).GetProperty("IsActive", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info14);
            return properties;
        }

        private void AppUserSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Core.Models.AppUser? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_userTypeId, value.UserTypeId);
            writer.WriteString(PropName_userName, value.UserName);
            writer.WriteString(PropName_password, value.Password);
            writer.WriteString(PropName_fullName, value.FullName);
            writer.WriteString(PropName_phone, value.Phone);
            writer.WriteString(PropName_note, value.Note);
            writer.WriteString(PropName_note1, value.Note1);
            writer.WriteString(PropName_note2, value.Note2);
            writer.WritePropertyName(PropName_delegateIds);
            Int32ArraySerializeHandler(writer, value.DelegateIds);
            writer.WritePropertyName(PropName_factoryGrants);
            FactoryGrantArraySerializeHandler(writer, value.FactoryGrants);
            writer.WriteString(PropName_initials, value.Initials);
            writer.WriteBoolean(PropName_isAdmin, value.IsAdmin);
            writer.WriteNumber(PropName_id, value.Id);
            writer.WriteNumber(PropName_isDeleted, value.IsDeleted);
            writer.WriteBoolean(PropName_isActive, value.IsActive);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Factory> Factory
        {
            get => _Factory ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Factory>)Options.GetTypeInfo(typeof(global::CymeLio.Core.Models.Factory));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Factory> Create_Factory(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Core.Models.Factory>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Core.Models.Factory> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CymeLio.Core.Models.Factory>
                {
                    ObjectCreator = static () => new global::CymeLio.Core.Models.Factory(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => FactoryPropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Core.Models.Factory).GetConstructor(global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = FactorySerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::CymeLio.Core.Models.Factory>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
