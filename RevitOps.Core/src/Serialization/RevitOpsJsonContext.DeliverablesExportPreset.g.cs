/*
 * Supplies System.Text.Json metadata for deliverable export types so they can be read and written
 * through this context. A static method describes the nine constructor parameters of
 * DeliverableItemResult in positional order. DeliverablesExportPreset is exposed as a lazily
 * cached JsonTypeInfo that is fetched through Options.GetTypeInfo. Create_DeliverablesExportPreset
 * builds that type info for a given options instance, using the 19-argument constructor, and falls
 * back to a runtime converter when one is registered.
 */
#pragma warning disable CS8669
#nullable disable annotations // Marking nullable annotations as unconstrained (interpreted on '-nullable+' code).
namespace RevitOps.Core.Serialization
{
    using global::System;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public sealed partial class RevitOpsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Returns a new array on each call, one entry per constructor parameter; Position values 0
        /// to 8 must follow the constructor's argument order, because the deserializer places each
        /// bound value into the argument slot at that index.
        /// </summary>
        private static JsonParameterInfoValues[] DeliverableItemResultCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues()
            {
                // Name is the constructor parameter name that JSON properties are bound to;
                // SheetId at Position 0 becomes the first constructor argument, an Int64.
                Name = "SheetId",
                ParameterType = typeof(global::System.Int64),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues()
            {
                Name = "SheetNumber",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues()
            {
                Name = "SheetName",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues()
            {
                Name = "Format",
                ParameterType = typeof(global::RevitOps.Core.Models.Deliverables.DeliverableFormat),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues()
            {
                Name = "Succeeded",
                ParameterType = typeof(global::System.Boolean),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues()
            {
                Name = "OutputFilePath",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues()
            {
                Name = "DetectedPaperInfo",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues()
            {
                Name = "Message",
                ParameterType = typeof(string),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues()
            {
                Name = "SuppressedWarnings",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::System.String>),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>
        /// The <see cref="JsonTypeInfo{T}"/> for <see cref="global::RevitOps.Core.Models.Deliverables.DeliverablesExportPreset"/>.
        /// </summary>
        public JsonTypeInfo<global::RevitOps.Core.Models.Deliverables.DeliverablesExportPreset> DeliverablesExportPreset
        {
            // On first access the type info is resolved through the context's Options and cast to
            // the typed form, then stored in the backing field; later calls return the stored
            // instance without resolving again.
            get => _DeliverablesExportPreset ?? (_DeliverablesExportPreset = (JsonTypeInfo<global::RevitOps.Core.Models.Deliverables.DeliverablesExportPreset>)Options.GetTypeInfo(typeof(global::RevitOps.Core.Models.Deliverables.DeliverablesExportPreset)));
        }

        /// <summary>
        /// Builds the metadata for one options instance; the PropertyMetadataInitializer below
        /// closes over the same options.
        /// </summary>
        private JsonTypeInfo<global::RevitOps.Core.Models.Deliverables.DeliverablesExportPreset> Create_DeliverablesExportPreset(JsonSerializerOptions options)
        {
            // When the options hold a converter for DeliverablesExportPreset, this call yields
            // type info that uses that converter, and the object metadata below is not built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::RevitOps.Core.Models.Deliverables.DeliverablesExportPreset>(options, out JsonTypeInfo<global::RevitOps.Core.Models.Deliverables.DeliverablesExportPreset> jsonTypeInfo))
            {
                // Describes how the object is constructed, how its properties are found and how it
                // is serialized.
                var objectInfo = new JsonObjectInfoValues<global::RevitOps.Core.Models.Deliverables.DeliverablesExportPreset>()
                {
                    // With no parameterless creator, instances come only from the 19-argument
                    // constructor: args holds bound values by position and each is cast to its
                    // parameter type. For example, args[13] is unboxed as Int32, the only integer
                    // in the list, and args[4] through args[10] as Boolean. The type array in
                    // ConstructorAttributeProviderFactory, the casts here and
                    // DeliverablesExportPresetCtorParamInit must all describe the same signature.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::RevitOps.Core.Models.Deliverables.DeliverablesExportPreset((global::System.String)args[0], (global::System.String)args[1], (global::System.String)args[2], (global::System.String)args[3], (global::System.Boolean)args[4], (global::System.Boolean)args[5], (global::System.Boolean)args[6], (global::System.Boolean)args[7], (global::System.Boolean)args[8], (global::System.Boolean)args[9], (global::System.Boolean)args[10], (global::System.String)args[11], (global::System.String)args[12], (global::System.Int32)args[13], (global::System.Boolean)args[14], (global::System.Boolean)args[15], (global::System.String)args[16], (global::System.String)args[17], (global::System.String)args[18]),
                    PropertyMetadataInitializer = _ => DeliverablesExportPresetPropInit(options),
                    ConstructorParameterMetadataInitializer = DeliverablesExportPresetCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.Deliverables.DeliverablesExportPreset).GetConstructor(global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.Boolean), typeof(global::System.Boolean), typeof(global::System.Boolean), typeof(global::System.Boolean), typeof(global::System.Boolean), typeof(global::System.Boolean), typeof(global::System.Boolean), typeof(global::System.String), typeof(global::System.String), typeof(global::System.Int32), typeof(global::System.Boolean), typeof(global::System.Boolean), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String) }, null),
                    SerializeHandler = DeliverablesExportPresetSerializeHandler
                };
                // Combines the object description with the options to produce the finished type
                // info.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::RevitOps.Core.Models.Deliverables.DeliverablesExportPreset>(options, objectInfo);
                // A null value sets no number handling for this type, so number handling is left
                // to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the resolver that produced the type info, whichever branch
            // created it.
            jsonTypeInfo.OriginatingResolver = this;
            // Both branches return here: either the converter-based info or the object metadata
            // built above.
            return jsonTypeInfo;
        }
    }
}
