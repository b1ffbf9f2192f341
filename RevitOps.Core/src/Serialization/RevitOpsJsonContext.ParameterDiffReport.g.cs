#nullable enable
#pragma warning disable CS0618 // Type or member is obsolete
#pragma warning disable CS0162 // Unreachable code detected

namespace RevitOps.Core.Serialization
{
    using global::RevitOps.Core.Models.Deliverables;
    using global::RevitOps.Core.Models.Licensing;
    using global::RevitOps.Core.Models.ModelHealth;
    using global::RevitOps.Core.Models.ParameterSync;
    using global::System;
    using global::System.Buffers;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.IO;
    using global::System.Reflection;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public sealed partial class RevitOpsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] ParameterDiffItemPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[12];
            var info0 = new JsonPropertyInfoValues<global::System.Int64>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).ElementId,
                Setter = static (obj, value) => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).ElementId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ElementId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem).GetProperty("ElementId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Int64), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).UniqueId,
                Setter = static (obj, value) => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).UniqueId = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UniqueId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem).GetProperty("UniqueId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).Category,
                Setter = static (obj, value) => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).Category = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Category",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem).GetProperty("Category", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            var info3 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).FamilyAndType,
                Setter = static (obj, value) => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).FamilyAndType = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FamilyAndType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem).GetProperty("FamilyAndType", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            var info4 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).ParameterName,
                Setter = static (obj, value) => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).ParameterName = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ParameterName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem).GetProperty("ParameterName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;
            var info5 = new JsonPropertyInfoValues<global::RevitOps.Core.Models.ParameterSync.ParameterValueType>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).ExpectedType,
                Setter = static (obj, value) => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).ExpectedType = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ExpectedType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem).GetProperty("ExpectedType", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::RevitOps.Core.Models.ParameterSync.ParameterValueType), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
            var info6 = new JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).IsTypeParameter,
                Setter = static (obj, value) => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).IsTypeParameter = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsTypeParameter",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem).GetProperty("IsTypeParameter", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
            var info7 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).OldValue,
                Setter = static (obj, value) => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).OldValue = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "OldValue",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem).GetProperty("OldValue", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
            var info8 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).NewValue,
                Setter = static (obj, value) => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).NewValue = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NewValue",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem).GetProperty("NewValue", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo(options, info8);
            var info9 = new JsonPropertyInfoValues<global::RevitOps.Core.Models.ParameterSync.DiffValidationStatus>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).ValidationStatus,
                Setter = static (obj, value) => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).ValidationStatus = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ValidationStatus",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem).GetProperty("ValidationStatus", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::RevitOps.Core.Models.ParameterSync.DiffValidationStatus), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo(options, info9);
            var info10 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).ValidationMessage,
                Setter = static (obj, value) => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).ValidationMessage = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ValidationMessage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem).GetProperty("ValidationMessage", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo(options, info10);
            properties[10].IsGetNullable = false;
            properties[10].IsSetNullable = false;
            var info11 = new JsonPropertyInfoValues<global::System.Boolean>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).IsApproved,
                Setter = static (obj, value) => ((global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem)obj).IsApproved = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsApproved",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem).GetProperty("IsApproved", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Boolean), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[11] = JsonMetadataServices.CreatePropertyInfo(options, info11);
            return properties;
        }
                private void ParameterDiffItemSerializeHandler(Utf8JsonWriter writer, global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteNumber(PropName_elementId, value.ElementId);
            var __value_UniqueId = value.UniqueId;
            if (__value_UniqueId != null)
            {
                writer.WriteString(PropName_uniqueId, __value_UniqueId);
            }
            var __value_Category = value.Category;
            if (__value_Category != null)
            {
                writer.WriteString(PropName_category, __value_Category);
            }
            var __value_FamilyAndType = value.FamilyAndType;
            if (__value_FamilyAndType != null)
            {
                writer.WriteString(PropName_familyAndType, __value_FamilyAndType);
            }
            var __value_ParameterName = value.ParameterName;
            if (__value_ParameterName != null)
            {
                writer.WriteString(PropName_parameterName, __value_ParameterName);
            }
            writer.WritePropertyName(PropName_expectedType);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ExpectedType, ParameterValueType);
            writer.WriteBoolean(PropName_isTypeParameter, value.IsTypeParameter);
            var __value_OldValue = value.OldValue;
            if (__value_OldValue != null)
            {
                writer.WriteString(PropName_oldValue, __value_OldValue);
            }
            var __value_NewValue = value.NewValue;
            if (__value_NewValue != null)
            {
                writer.WriteString(PropName_newValue, __value_NewValue);
            }
            writer.WritePropertyName(PropName_validationStatus);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ValidationStatus, DiffValidationStatus);
            var __value_ValidationMessage = value.ValidationMessage;
            if (__value_ValidationMessage != null)
            {
                writer.WriteString(PropName_validationMessage, __value_ValidationMessage);
            }
            writer.WriteBoolean(PropName_isApproved, value.IsApproved);
            writer.WriteEndObject();
        }

        /// <summary>
        /// The associated <see cref="global::System.Text.Json.Serialization.Metadata.JsonTypeInfo{T}"/> for <see cref="global::RevitOps.Core.Models.ParameterSync.ParameterDiffReport"/>.
        /// </summary>
        public JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterDiffReport> ParameterDiffReport
        {
            get => _ParameterDiffReport ??= (JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterDiffReport>)Options.GetTypeInfo(typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffReport));
        }

        private JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterDiffReport> Create_ParameterDiffReport(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RevitOps.Core.Models.ParameterSync.ParameterDiffReport>(options, out JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterDiffReport>? jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::RevitOps.Core.Models.ParameterSync.ParameterDiffReport>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RevitOps.Core.Models.ParameterSync.ParameterDiffReport((global::System.String)args[0]!, (global::System.String?)args[1], (global::System.DateTimeOffset)args[2]!, (global::System.Collections.Generic.IReadOnlyList<global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem>)args[3]!),
                    PropertyMetadataInitializer = _ => ParameterDiffReportPropInit(options),
                    ConstructorParameterMetadataInitializer = ParameterDiffReportCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffReport).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new global::System.Type[]{typeof(global::System.String), typeof(global::System.String), typeof(global::System.DateTimeOffset), typeof(global::System.Collections.Generic.IReadOnlyList<global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem>)}, null),
                    SerializeHandler = ParameterDiffReportSerializeHandler,
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
