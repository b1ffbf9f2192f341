/*
 * Supplies System.Text.Json metadata and write handlers for parameter column definitions,
 * parameter commit entries and parameter commit reports, as part of a partial
 * JsonSerializerContext. Public properties hand out JsonTypeInfo objects that are cached after
 * first use and obtained from the context's options. The Create_ methods build that metadata from
 * property descriptors, constructor parameter descriptors and a serialize handler. Writing goes
 * through the handlers, which emit properties in a fixed order and skip null strings. Entries and
 * reports are read only through their parameterized constructors, with argument indices matching
 * the Position values in the CtorParamInit arrays.
 */
#nullable enable annotations
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8765 // Nullability of type doesn't match overridden member (possibly due to nullability attributes).
namespace RevitOps.Core.Serialization
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;


    public sealed partial class RevitOpsJsonContext : JsonSerializerContext
    {

        /// <summary>
        /// Writes one column definition as a JSON object in this order: ParameterName, ValueType,
        /// the two flags, then UnitSymbol and ForgeSpecId. A string is written only when it is
        /// non-null, so a definition whose UnitSymbol is null yields an object with no unit symbol
        /// key. The booleans are always present.
        /// </summary>
        private void ParameterColumnDefinitionSerializeHandler(Utf8JsonWriter writer, global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition? value)
        {
            // A null definition becomes a JSON null literal instead of an object, and nothing else
            // is written for it.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every property write below must sit between this start and the WriteEndObject at the
            // end. Returning early after this point would leave the writer inside an unclosed
            // object.
            writer.WriteStartObject();

            {
                // ParameterName is typed as non-nullable here, yet the check still skips it when
                // it is null, so the output then lacks that key rather than holding a null.
                string propVal = value.ParameterName;
                if (propVal != null)
                {
                    writer.WriteString(PropName_parameterName, propVal);
                }
            }

            // The name is written separately because the value goes to JsonSerializer.Serialize
            // with this context's ParameterValueType type info, which writes only the value at the
            // writer's current position.
            writer.WritePropertyName(PropName_valueType);
            JsonSerializer.Serialize(writer, value.ValueType, ParameterValueType);
            // Booleans have no null state, so both flags are written for every definition.
            writer.WriteBoolean(PropName_isTypeParameter, value.IsTypeParameter);
            writer.WriteBoolean(PropName_isReadOnly, value.IsReadOnly);

            {
                // UnitSymbol and ForgeSpecId are each omitted when null, which matches their
                // constructor parameters that default to null.
                string? propVal = value.UnitSymbol;
                if (propVal != null)
                {
                    writer.WriteString(PropName_unitSymbol, propVal);
                }
            }

            {
                string? propVal = value.ForgeSpecId;
                if (propVal != null)
                {
                    writer.WriteString(PropName_forgeSpecId, propVal);
                }
            }

            // Closes the object opened above, returning the writer to the depth it had before this
            // handler ran.
            writer.WriteEndObject();
        }
        /// <summary>
        /// Describes the six constructor parameters used when a column definition is read. Position
        /// is the index into the argument array handed to the constructor, so ParameterName is
        /// argument 0 and ForgeSpecId is argument 5. The first four declare no default and are
        /// marked non-nullable. The last two default to null and accept null.
        /// </summary>
        private static JsonParameterInfoValues[] ParameterColumnDefinitionCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // JSON properties are bound to constructor arguments through these names, so
                // renaming a constructor parameter without updating this value breaks that
                // binding.
                Name = "ParameterName",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "ValueType",
                ParameterType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterValueType),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "IsTypeParameter",
                ParameterType = typeof(bool),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "IsReadOnly",
                ParameterType = typeof(bool),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "UnitSymbol",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "ForgeSpecId",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            }
        };
        /// <summary>
        /// Public entry point for commit entry metadata. The result can be passed to JsonSerializer
        /// overloads that take a JsonTypeInfo.
        /// </summary>
        public JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry> ParameterCommitEntry
        {
            // The first read asks Options.GetTypeInfo for the type and stores the cast result in
            // _ParameterCommitEntry, and later reads return the stored value. If two threads race
            // on the first read, both may resolve it, and the last assignment wins.
            get => this._ParameterCommitEntry ?? (this._ParameterCommitEntry = (JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry>)this.Options.GetTypeInfo(typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry)));
        }

        /// <summary>
        /// Builds metadata for ParameterCommitEntry against the given options. It serializes
        /// nothing itself. It only wires the constructor, the property descriptors and the write
        /// handler together for the serializer.
        /// </summary>
        private JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry> Create_ParameterCommitEntry(JsonSerializerOptions options)
        {
            // The object metadata below is assembled only when this check yields no type info. In
            // either case the result is then tied to this context.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry>(options, out JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry> jsonTypeInfo))
            {
                // The property initializer ignores its own argument and builds descriptors with
                // the options passed to this method. The constructor attribute factory looks up
                // the public or non-public instance constructor with exactly these seven parameter
                // types.
                var objectInfo = new JsonObjectInfoValues<global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry>
                {
                    // With no parameterless creator, reading an entry always goes through the
                    // seven-argument constructor. The casts follow the Position order of
                    // ParameterCommitEntryCtorParamInit: args[0] is the long ElementId, args[5] is
                    // the bool Applied and args[6] is the Message string. Reordering one list
                    // without the other makes these casts fail or feed the wrong argument.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry((long)args[0], (string)args[1], (string)args[2], (string)args[3], (string)args[4], (bool)args[5], (string)args[6]),
                    PropertyMetadataInitializer = _ => ParameterCommitEntryPropInit(options),
                    ConstructorParameterMetadataInitializer = ParameterCommitEntryCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[] { typeof(long), typeof(string), typeof(string), typeof(string), typeof(string), typeof(bool), typeof(string) }, modifiers: null),
                    SerializeHandler = ParameterCommitEntrySerializeHandler
                };

                // CreateObjectInfo combines the options and the descriptors into the typed
                // JsonTypeInfo. Property and constructor descriptors are supplied as delegates
                // here, not as ready arrays.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry>(options, objectInfo);
                // Leaves number handling unset at the level of this type.
                jsonTypeInfo.NumberHandling = default;
            }
            // Records this context as the resolver the type info came from, also when the type
            // info came from the runtime converter check.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds one descriptor per property, in the same order as the write handler: ElementId,
        /// UniqueId, ParameterName, OldValue, NewValue, Applied, Message. Every setter throws
        /// InvalidOperationException, so values reach an entry only through its constructor. The
        /// getters are what serialization reads.
        /// </summary>
        private static JsonPropertyInfo[] ParameterCommitEntryPropInit(JsonSerializerOptions options)
        {
            // There are seven slots, one for each property filled below. The array is returned
            // whole, so every index from 0 to 6 must be assigned.
            var properties = new JsonPropertyInfo[7];

            // ElementId is a long with no converter or number handling set here, so it follows the
            // options' defaults for long.
            var info0 = new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry)obj).ElementId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ElementId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry).GetProperty("ElementId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            // Each descriptor becomes a JsonPropertyInfo bound to the same options object as the
            // type.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<long>(options, info0);

            // Each descriptor's AttributeProviderFactory finds the property by name and type
            // through reflection, so it must stay in step with the property's declared name and
            // type.
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry)obj).UniqueId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "UniqueId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry).GetProperty("UniqueId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // UniqueId, ParameterName and Message are flagged non-nullable for both get and set.
            // OldValue and NewValue keep their default nullability, since their constructor
            // parameters accept null.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry)obj).ParameterName,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ParameterName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry).GetProperty("ParameterName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            // OldValue and NewValue are declared string? in their descriptors, matching the
            // nullable constructor parameters at positions 3 and 4.
            var info3 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry)obj).OldValue,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "OldValue",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry).GetProperty("OldValue", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);

            var info4 = new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry)obj).NewValue,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "NewValue",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry).GetProperty("NewValue", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo<string?>(options, info4);

            // Applied is a plain bool, so it has no null state.
            var info5 = new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry)obj).Applied,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Applied",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry).GetProperty("Applied", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(bool), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo<bool>(options, info5);

            // Message is the last descriptor and also the last constructor argument, at index 6.
            var info6 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry),
                Converter = null,
                Getter = static obj => ((global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry)obj).Message,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry).GetProperty("Message", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[6] = JsonMetadataServices.CreatePropertyInfo<string>(options, info6);
            properties[6].IsGetNullable = false;
            properties[6].IsSetNullable = false;

            // The array goes back to the property initializer delegate, which rebuilds it on each
            // call instead of caching it here.
            return properties;
        }

        /// <summary>
        /// Writes one commit entry as a JSON object in fixed order: the numeric ElementId, the four
        /// strings, the Applied flag, then Message. Null strings are skipped. For example, an entry
        /// built from (12, "u", "Mark", null, "A1", true, "ok") is written with six keys, and the
        /// PropName_oldValue key is absent rather than null.
        /// </summary>
        private void ParameterCommitEntrySerializeHandler(Utf8JsonWriter writer, global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry? value)
        {
            // A null entry is written as the JSON null literal, and no object is opened.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // WriteNumber emits the long as an integer. There is no null check, because a long
            // always has a value.
            writer.WriteNumber(PropName_elementId, value.ElementId);

            {
                // UniqueId is declared non-nullable, but the null check still guards it, and a
                // null value omits the key instead of writing null.
                string propVal = value.UniqueId;
                if (propVal != null)
                {
                    writer.WriteString(PropName_uniqueId, propVal);
                }
            }

            {
                string propVal = value.ParameterName;
                if (propVal != null)
                {
                    writer.WriteString(PropName_parameterName, propVal);
                }
            }

            {
                // OldValue and NewValue are each written only when present, so readers see a
                // missing key for null, never an explicit null.
                string? propVal = value.OldValue;
                if (propVal != null)
                {
                    writer.WriteString(PropName_oldValue, propVal);
                }
            }

            {
                string? propVal = value.NewValue;
                if (propVal != null)
                {
                    writer.WriteString(PropName_newValue, propVal);
                }
            }

            // Applied is written for every entry, true or false.
            writer.WriteBoolean(PropName_applied, value.Applied);

            {
                // Message is the last property written, and a null message is dropped like the
                // other strings.
                string propVal = value.Message;
                if (propVal != null)
                {
                    writer.WriteString(PropName_message, propVal);
                }
            }

            // Ends the entry object, so every property written above sits inside it.
            writer.WriteEndObject();
        }
        /// <summary>
        /// Constructor metadata for ParameterCommitEntry. Positions 0 to 6 match the cast order in
        /// the creator delegate. None of the seven parameters declares a default value, and only
        /// OldValue and NewValue, at positions 3 and 4, are marked as accepting null.
        /// </summary>
        private static JsonParameterInfoValues[] ParameterCommitEntryCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // ElementId is the only numeric constructor argument and sits at position 0, which
                // is why args[0] is cast to long.
                Name = "ElementId",
                ParameterType = typeof(long),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "UniqueId",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "ParameterName",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "OldValue",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "NewValue",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Applied",
                ParameterType = typeof(bool),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Message",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false
            }
        };
        /// <summary>
        /// Public entry point for commit report metadata, used the same way as the
        /// ParameterCommitEntry property.
        /// </summary>
        public JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterCommitReport> ParameterCommitReport
        {
            // Cached in _ParameterCommitReport on first access through Options.GetTypeInfo, like
            // the entry property above.
            get => this._ParameterCommitReport ?? (this._ParameterCommitReport = (JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterCommitReport>)this.Options.GetTypeInfo(typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitReport)));
        }

        /// <summary>
        /// Builds metadata for ParameterCommitReport the same way as for entries, but with a
        /// nine-argument constructor. The descriptors come from ParameterCommitReportPropInit and
        /// ParameterCommitReportCtorParamInit.
        /// </summary>
        private JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterCommitReport> Create_ParameterCommitReport(JsonSerializerOptions options)
        {
            // As for entries, the object metadata below is built only when this check yields no
            // type info.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RevitOps.Core.Models.ParameterSync.ParameterCommitReport>(options, out JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterCommitReport> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::RevitOps.Core.Models.ParameterSync.ParameterCommitReport>
                {
                    // A report is created only through its constructor. args[0] is a
                    // DateTimeOffset, args[1] and args[2] are strings, args[3] to args[5] are
                    // ints, args[6] and args[7] are strings, and args[8] is an IReadOnlyList of
                    // ParameterCommitEntry. The constructor parameter metadata must keep this
                    // order.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RevitOps.Core.Models.ParameterSync.ParameterCommitReport((global::System.DateTimeOffset)args[0], (string)args[1], (string)args[2], (int)args[3], (int)args[4], (int)args[5], (string)args[6], (string)args[7], (global::System.Collections.Generic.IReadOnlyList<global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry>)args[8]),
                    PropertyMetadataInitializer = _ => ParameterCommitReportPropInit(options),
                    ConstructorParameterMetadataInitializer = ParameterCommitReportCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitReport).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[] { typeof(global::System.DateTimeOffset), typeof(string), typeof(string), typeof(int), typeof(int), typeof(int), typeof(string), typeof(string), typeof(global::System.Collections.Generic.IReadOnlyList<global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry>) }, modifiers: null),
                    SerializeHandler = ParameterCommitReportSerializeHandler
                };

                // Options plus descriptors produce the typed JsonTypeInfo for reports, as they do
                // for entries.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::RevitOps.Core.Models.ParameterSync.ParameterCommitReport>(options, objectInfo);
                // Leaves number handling unset at the level of this type, so the three int
                // arguments follow the options.
                jsonTypeInfo.NumberHandling = default;
            }
            // As for entries, the context is recorded as the originating resolver whichever path
            // produced the type info, and the result is then returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162 // Unreachable code
#pragma warning restore CS0219 // Variable assigned but never used
#pragma warning restore CS8765 // Nullability of type doesn't match overridden member (possibly due to nullability attributes).
