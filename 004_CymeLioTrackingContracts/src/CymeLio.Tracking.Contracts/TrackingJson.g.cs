#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
namespace CymeLio.Tracking.Contracts
{
    public partial class TrackingJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        #region Source-generated types
#nullable enable
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] DeliveryRecordCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "RequestId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default(string),
                IsNullable = false,
            },
            new()
            {
                Name = "ReceivedAt",
                ParameterType = typeof(global::System.DateTime),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "CompletedAt",
                ParameterType = typeof(global::System.DateTime?),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default(global::System.DateTime?),
                IsNullable = true,
            },
            new()
            {
                Name = "Outcome",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default(string),
                IsNullable = false,
            },
            new()
            {
                Name = "StatusCode",
                ParameterType = typeof(int),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Application",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = default(string),
                IsNullable = false,
            },
            new()
            {
                Name = "DeviceId",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = default(string),
                IsNullable = false,
            },
            new()
            {
                Name = "PendingBefore",
                ParameterType = typeof(long),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "ExpectedPendingAfterAck",
                ParameterType = typeof(long?),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = default(long?),
                IsNullable = true,
            },
            new()
            {
                Name = "SessionIds",
                ParameterType = typeof(string[]),
                Position = 9,
                HasDefaultValue = false,
                DefaultValue = default(string[]),
                IsNullable = false,
            },
            new()
            {
                Name = "RequestBody",
                ParameterType = typeof(string),
                Position = 10,
                HasDefaultValue = false,
                DefaultValue = default(string),
                IsNullable = false,
            },
            new()
            {
                Name = "ResponseBody",
                ParameterType = typeof(string),
                Position = 11,
                HasDefaultValue = false,
                DefaultValue = default(string),
                IsNullable = false,
            },
            new()
            {
                Name = "Steps",
                ParameterType = typeof(global::CymeLio.Core.Models.TraceStep[]),
                Position = 12,
                HasDefaultValue = false,
                DefaultValue = default(global::CymeLio.Core.Models.TraceStep[]),
                IsNullable = false,
            },
            new()
            {
                Name = "Error",
                ParameterType = typeof(global::CymeLio.Core.Models.ErrorIssue),
                Position = 13,
                HasDefaultValue = true,
                DefaultValue = default(global::CymeLio.Core.Models.ErrorIssue),
                IsNullable = true,
            },
            new()
            {
                Name = "ClientObservation",
                ParameterType = typeof(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord),
                Position = 14,
                HasDefaultValue = true,
                DefaultValue = default(global::CymeLio.Tracking.Contracts.ClientDeliveryRecord),
                IsNullable = true,
            },
        };
#nullable disable

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.DeliveryRecord[]> DeliveryRecordArray
        {
            get => _DeliveryRecordArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.DeliveryRecord[]>)Options.GetTypeInfo(typeof(global::CymeLio.Tracking.Contracts.DeliveryRecord[]));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.DeliveryRecord[]> Create_DeliveryRecordArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Tracking.Contracts.DeliveryRecord[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.DeliveryRecord[]>? jsonTypeInfo))
            {
                var valuesInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::CymeLio.Tracking.Contracts.DeliveryRecord[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = DeliveryRecordArraySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::CymeLio.Tracking.Contracts.DeliveryRecord>(
                    options, valuesInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DeliveryRecordArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Tracking.Contracts.DeliveryRecord[] value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                DeliveryRecordSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.Employee> Employee
        {
            get => _Employee ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.Employee>)Options.GetTypeInfo(typeof(global::CymeLio.Tracking.Contracts.Employee));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.Employee> Create_Employee(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Tracking.Contracts.Employee>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.Employee>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CymeLio.Tracking.Contracts.Employee>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CymeLio.Tracking.Contracts.Employee((long)args[0], (string)args[1], (string)args[2], (string)args[3], (string)args[4]),
                    PropertyMetadataInitializer = _ => EmployeePropInit(options),
                    ConstructorParameterMetadataInitializer = EmployeeCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.Employee).GetConstructor(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                    [typeof(long), typeof(string), typeof(string), typeof(string), typeof(string)]),
                    SerializeHandler = EmployeeSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::CymeLio.Tracking.Contracts.Employee>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] EmployeePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[5];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Tracking.Contracts.Employee),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Tracking.Contracts.Employee)obj).UserId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UserId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.Employee).GetProperty("UserId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(long), global::System.Array.Empty<System.Type>(), null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Tracking.Contracts.Employee),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Tracking.Contracts.Employee)obj).UserName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UserName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.Employee).GetProperty("UserName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Tracking.Contracts.Employee),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Tracking.Contracts.Employee)obj).Application,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Application",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.Employee).GetProperty("Application", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Tracking.Contracts.Employee),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Tracking.Contracts.Employee)obj).DeviceId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DeviceId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.Employee).GetProperty("DeviceId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::CymeLio.Tracking.Contracts.Employee),
                Converter = null,
                Getter = static obj => ((global::CymeLio.Tracking.Contracts.Employee)obj).AccountName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AccountName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.Employee).GetProperty("AccountName", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            return properties;
        }
        private void EmployeeSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Tracking.Contracts.Employee value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteNumber(PropName_userId, value.UserId);
            writer.WriteString(PropName_userName, value.UserName);
            writer.WriteString(PropName_application, value.Application);
            writer.WriteString(PropName_deviceId, value.DeviceId);
            writer.WriteString(PropName_accountName, value.AccountName);

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] EmployeeCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "UserId",
                ParameterType = typeof(long),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "UserName",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default(string),
                IsNullable = false,
            },
            new()
            {
                Name = "Application",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default(string),
                IsNullable = false,
            },
            new()
            {
                Name = "DeviceId",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default(string),
                IsNullable = false,
            },
            new()
            {
                Name = "AccountName",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = "",
                IsNullable = false,
            },
        };

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.Employee[]> EmployeeArray
        {
            get => _EmployeeArray ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.Employee[]>)Options.GetTypeInfo(typeof(global::CymeLio.Tracking.Contracts.Employee[]));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.Employee[]> Create_EmployeeArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Tracking.Contracts.Employee[]>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.Employee[]>? jsonTypeInfo))
            {
                var valuesInfo = new global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::CymeLio.Tracking.Contracts.Employee[]>
                {
                    ObjectCreator = null,
                    SerializeHandler = EmployeeArraySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<global::CymeLio.Tracking.Contracts.Employee>(
                    options, valuesInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void EmployeeArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::CymeLio.Tracking.Contracts.Employee[] value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                EmployeeSerializeHandler(writer, value[i]);
            }

            writer.WriteEndArray();
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.ErrorBundle> ErrorBundle
        {
            get => _ErrorBundle ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.ErrorBundle>)Options.GetTypeInfo(typeof(global::CymeLio.Tracking.Contracts.ErrorBundle));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.ErrorBundle> Create_ErrorBundle(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::CymeLio.Tracking.Contracts.ErrorBundle>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::CymeLio.Tracking.Contracts.ErrorBundle>? jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::CymeLio.Tracking.Contracts.ErrorBundle>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::CymeLio.Tracking.Contracts.ErrorBundle((global::CymeLio.Core.Models.ErrorIssue)args[0], (global::CymeLio.Core.Models.AuditEntry[])args[1], (string)args[2], (string)args[3], (string)args[4], (string)args[5], (string)args[6], (string)args[7], (string)args[8], (string)args[9], (global::System.Nullable<global::System.DateTime>)args[10], (string)args[11]),        PropertyMetadataInitializer = _ => ErrorBundlePropInit(options),
                    ConstructorParameterMetadataInitializer = ErrorBundleCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::CymeLio.Tracking.Contracts.ErrorBundle).GetConstructor(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                    [typeof(global::CymeLio.Core.Models.ErrorIssue), typeof(global::CymeLio.Core.Models.AuditEntry[]), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(string), typeof(global::System.Nullable<global::System.DateTime>), typeof(string)]),
                    SerializeHandler = ErrorBundleSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::CymeLio.Tracking.Contracts.ErrorBundle>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        #endregion
    }
}
#pragma warning restore CS0162
#pragma warning restore CS0219
