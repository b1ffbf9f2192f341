/*
 * Supplies System.Text.Json metadata for two parameter-sync models: the cell snapshot and the
 * column definition. For the cell snapshot it builds property descriptors, a direct writer that
 * emits the six fields in a fixed order, and constructor-parameter descriptors. For the column
 * definition it builds the type info, its property descriptors and a constructor-based creator.
 * Every property setter throws, so on reading, values reach an object only through its constructor
 * arguments. Type info for the column definition is resolved through Options on first request and
 * cached on the context.
 */
#nullable disable

namespace RevitOps.Core.Serialization
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Reflection;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public sealed partial class RevitOpsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the six property descriptors for a cell snapshot in the order ParameterName,
        /// DisplayValue, RawValue, ValueType, IsReadOnly, IsTypeParameter. Each array index follows
        /// that order, so adding a property means growing the array and keeping the indexes
        /// contiguous. Each getter casts the boxed object to the snapshot type, so it must only be
        /// handed a snapshot.
        /// </summary>
        private static JsonPropertyInfo[] ParameterCellSnapshotPropInit(JsonSerializerOptions options)
        {
            // The size must equal the number of slots filled below, or the unfilled slots stay
            // null.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[6];

            // The setter throws InvalidOperationException, so the serializer cannot assign this
            // value after construction and relies on the constructor parameters in
            // ParameterCellSnapshotCtorParamInit. AttributeProviderFactory looks the property up
            // by name, binding flags and exact property type, so renaming the property or changing
            // its type means changing the string and typeof here as well.
            JsonPropertyInfoValues<string> info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot)obj).ParameterName,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ParameterName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot).GetProperty("ParameterName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // Only ParameterName is marked non-nullable for both get and set. When the options
            // enable RespectNullableAnnotations, a null ParameterName is rejected on this metadata
            // path.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            JsonPropertyInfoValues<string> info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot)obj).DisplayValue,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DisplayValue",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot).GetProperty("DisplayValue", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            // DisplayValue and RawValue get no nullability flags, so both keep the nullable
            // defaults of a string property and may be null in either direction.
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot)obj).RawValue,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RawValue",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot).GetProperty("RawValue", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            // ValueType holds the ParameterValueType enum, and Converter is null, so the enum's
            // converter comes from the options. Whether the value appears as a number or a name
            // depends on how those options are configured.
            JsonPropertyInfoValues<global::RevitOps.Core.Models.ParameterSync.ParameterValueType> info3 = new JsonPropertyInfoValues<global::RevitOps.Core.Models.ParameterSync.ParameterValueType>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot)obj).ValueType,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ValueType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot).GetProperty("ValueType", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::RevitOps.Core.Models.ParameterSync.ParameterValueType), Array.Empty<Type>(), null),
            };
            // For this type the descriptor order and the constructor Position order coincide, with
            // ValueType at index 3 in both.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::RevitOps.Core.Models.ParameterSync.ParameterValueType>(options, info3);

            JsonPropertyInfoValues<bool> info4 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot)obj).IsReadOnly,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsReadOnly",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot).GetProperty("IsReadOnly", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), Array.Empty<Type>(), null),
            };
            // Booleans cannot be null, so no nullability flags are set for IsReadOnly or
            // IsTypeParameter.
            properties[4] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info4);

            JsonPropertyInfoValues<bool> info5 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot)obj).IsTypeParameter,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsTypeParameter",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot).GetProperty("IsTypeParameter", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), Array.Empty<Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);

            // A new array is built on every call, and nothing here caches it.
            return properties;
        }

        /// <summary>
        /// Writes a snapshot straight to the writer in fixed code. When this handler is used, the
        /// output comes from the code below alone and not from the descriptors above, so the two
        /// must be edited together. A null snapshot becomes a JSON null.
        /// </summary>
        private void ParameterCellSnapshotSerializeHandler(Utf8JsonWriter writer, global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Properties are always written in this order: the three strings, then ValueType,
            // IsReadOnly and IsTypeParameter.
            writer.WriteStartObject();

            // Each string is read once into a local and written only when it is non-null, so a
            // null string leaves its key out instead of writing null. Example: ParameterName
            // "Width", DisplayValue null and RawValue "1.5" yield keys for the name and the raw
            // value, then the value type and both flags, with no display-value key.
            string valueParameterName = value.ParameterName;
            if (valueParameterName != null)
            {
                // The key text comes from PropName_parameterName rather than from the PropertyName
                // string in the descriptors, so any change to key names must be made in those
                // fields.
                writer.WriteString(PropName_parameterName, valueParameterName);
            }

            string valueDisplayValue = value.DisplayValue;
            if (valueDisplayValue != null)
            {
                writer.WriteString(PropName_displayValue, valueDisplayValue);
            }

            string valueRawValue = value.RawValue;
            if (valueRawValue != null)
            {
                writer.WriteString(PropName_rawValue, valueRawValue);
            }

            // ValueType is written even when it holds the enum's zero value. Its value is
            // delegated to the ParameterValueType type info on this context, so the converter
            // configured for the enum decides its form.
            writer.WritePropertyName(PropName_valueType);
            JsonSerializer.Serialize(writer, value.ValueType, ParameterValueType);

            // Both flags are written every time, including when they are false.
            writer.WriteBoolean(PropName_isReadOnly, value.IsReadOnly);

            writer.WriteBoolean(PropName_isTypeParameter, value.IsTypeParameter);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Declares the six constructor parameters the serializer fills when reading a snapshot.
        /// Position is the index in the argument array, and Name ties each parameter to the
        /// property of the same name. HasDefaultValue is false for all of them, so unless the
        /// options require constructor parameters, an absent key yields the type's default. For
        /// example, {"ParameterName":"Width"} gives null DisplayValue and RawValue, the enum's zero
        /// value, and false for both flags.
        /// </summary>
        private static JsonParameterInfoValues[] ParameterCellSnapshotCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Of the strings, only ParameterName has IsNullable false. With
                // RespectNullableAnnotations enabled, a JSON null for it is rejected, while
                // DisplayValue and RawValue accept null.
                Name = "ParameterName",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },

            new JsonParameterInfoValues
            {
                Name = "DisplayValue",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = true,
            },

            new JsonParameterInfoValues
            {
                Name = "RawValue",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = true,
            },

            new JsonParameterInfoValues
            {
                Name = "ValueType",
                ParameterType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterValueType),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },

            new JsonParameterInfoValues
            {
                Name = "IsReadOnly",
                ParameterType = typeof(bool),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },

            new JsonParameterInfoValues
            {
                Name = "IsTypeParameter",
                ParameterType = typeof(bool),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            }
        };
        /// <summary>
        /// Resolves the column-definition type info from Options on first access and stores it in
        /// _ParameterColumnDefinition, so later reads return the cached instance. The cast assumes
        /// the options return the generic type info for exactly this type.
        /// </summary>
        public JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition> ParameterColumnDefinition
{
            get => _ParameterColumnDefinition ??= (JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition>)Options.GetTypeInfo(typeof(global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition));
        }

        /// <summary>
        /// Builds type info for a column definition under the given options. If
        /// TryGetTypeInfoForRuntimeCustomConverter yields one, that result is kept as it is apart
        /// from its resolver. Otherwise object metadata is assembled from the constructor, the
        /// property initializer and the write handler.
        /// </summary>
        private JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition> Create_ParameterColumnDefinition(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition>(options, out JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition> jsonTypeInfo))
            {
                // PropertyMetadataInitializer ignores its argument and uses the options captured
                // by this method, so the descriptors are built for the same options as the type
                // info. ConstructorAttributeProviderFactory finds the constructor by its exact
                // parameter types, so changing that signature means changing the Type array too.
                JsonObjectInfoValues<global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition> objectInfo = new JsonObjectInfoValues<global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition>
                {
                    // ObjectCreator is null, so there is no parameterless path: every column
                    // definition read from JSON is built by the six-argument constructor, with
                    // args cast by position to string, enum, bool, bool, string, string. If
                    // ParameterColumnDefinitionCtorParamInit disagrees with this order, either a
                    // cast fails or, between the two bools, values are swapped without any error.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition((string)args[0], (global::RevitOps.Core.Models.ParameterSync.ParameterValueType)args[1], (bool)args[2], (bool)args[3], (string)args[4], (string)args[5]),
                    PropertyMetadataInitializer = _ => ParameterColumnDefinitionPropInit(options),
                    ConstructorParameterMetadataInitializer = ParameterColumnDefinitionCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(string), typeof(global::RevitOps.Core.Models.ParameterSync.ParameterValueType), typeof(bool), typeof(bool), typeof(string), typeof(string) }, null),
                    SerializeHandler = ParameterColumnDefinitionSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition>(options, objectInfo);
                // A null setting adds no type-level override, so number handling comes from the
                // options and the property settings.
                jsonTypeInfo.NumberHandling = null;
            }
            // This is set on both branches, so the type info records this context as its resolver
            // even when it came from the custom-converter path.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the six column property descriptors in the order ParameterName, ValueType,
        /// IsTypeParameter, IsReadOnly, UnitSymbol, ForgeSpecId. Unlike the cell snapshot,
        /// IsTypeParameter comes before IsReadOnly, so slot indexes cannot be shared between the
        /// two types.
        /// </summary>
        private static JsonPropertyInfo[] ParameterColumnDefinitionPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[6];

            JsonPropertyInfoValues<string> info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition)obj).ParameterName,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ParameterName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition).GetProperty("ParameterName", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            // As for the snapshot, ParameterName is the only property marked non-nullable.
            // UnitSymbol and ForgeSpecId keep the nullable defaults, so a column with no unit or
            // spec id can still be written and read when RespectNullableAnnotations is enabled.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            // The column's ValueType uses the same enum as the snapshot, and its converter
            // likewise comes from the options.
            JsonPropertyInfoValues<global::RevitOps.Core.Models.ParameterSync.ParameterValueType> info1 = new JsonPropertyInfoValues<global::RevitOps.Core.Models.ParameterSync.ParameterValueType>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition)obj).ValueType,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ValueType",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition).GetProperty("ValueType", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::RevitOps.Core.Models.ParameterSync.ParameterValueType), Array.Empty<Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::RevitOps.Core.Models.ParameterSync.ParameterValueType>(options, info1);

            // Setters throw here as well, so IsTypeParameter reaches the object only through one
            // of the two boolean constructor arguments. Which one is set by the constructor's
            // parameter order, not by this slot index.
            JsonPropertyInfoValues<bool> info2 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition)obj).IsTypeParameter,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsTypeParameter",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition).GetProperty("IsTypeParameter", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), Array.Empty<Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info2);

            JsonPropertyInfoValues<bool> info3 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition)obj).IsReadOnly,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "IsReadOnly",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition).GetProperty("IsReadOnly", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(bool), Array.Empty<Type>(), null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info3);

            // UnitSymbol and ForgeSpecId are plain strings, and their reflection lookups require
            // the property type to stay string.
            JsonPropertyInfoValues<string> info4 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition)obj).UnitSymbol,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UnitSymbol",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition).GetProperty("UnitSymbol", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<string>(options, info4);

            JsonPropertyInfoValues<string> info5 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition)obj).ForgeSpecId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ForgeSpecId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition).GetProperty("ForgeSpecId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Array.Empty<Type>(), null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<string>(options, info5);

            // A new array is returned on each call, and the type info reaches this method through
            // PropertyMetadataInitializer.
            return properties;
        }
    }
}
