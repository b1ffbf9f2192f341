namespace RevitOps.Core.Serialization;

/// <inheritdoc />
[global::System.Text.Json.Serialization.JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = global::System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Core.Models.ParameterSync.SyncLinkProfile))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Core.Models.ParameterSync.ParameterTableSnapshot))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffReport))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitReport))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Core.Models.Deliverables.DeliverablesExportPreset))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Core.Models.Deliverables.ScheduledExportJob))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Core.Models.ModelHealth.WarningRuleset))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Core.Models.ModelHealth.ModelHealthSnapshot))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Core.Models.ModelHealth.GuardrailPolicy))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Core.Models.ModelHealth.FamilyParameterReplacementRequest))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Collections.Generic.List<global::RevitOps.Core.Models.ModelHealth.FamilyBatchFileResult>))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Core.Models.Licensing.LicenseLeasePayload))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Core.Models.Licensing.SignedLicenseLease))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Core.Models.Licensing.ClockWatermarkState))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Core.Models.Licensing.TrialState))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Core.Models.Licensing.LicenseClientConfig))]
[global::System.Text.Json.Serialization.JsonSerializable(typeof(global::RevitOps.Core.Models.Licensing.LicenseStatus))]
[global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.7010")]
public sealed partial class RevitOpsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? _Boolean;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary>? _BatchDeliverablesSummary;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.Deliverables.DeliverableFormat>? _DeliverableFormat;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.Deliverables.DeliverableItemResult>? _DeliverableItemResult;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.Deliverables.DeliverablesExportPreset>? _DeliverablesExportPreset;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.Deliverables.ScheduledExportJob>? _ScheduledExportJob;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.Licensing.ClockWatermarkState>? _ClockWatermarkState;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.Licensing.LicenseClientConfig>? _LicenseClientConfig;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.Licensing.LicenseLeasePayload>? _LicenseLeasePayload;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.Licensing.LicenseMode>? _LicenseMode;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.Licensing.LicenseStatus>? _LicenseStatus;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.Licensing.ProductFeature>? _ProductFeature;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.Licensing.SeatType>? _SeatType;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.Licensing.SignedLicenseLease>? _SignedLicenseLease;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.Licensing.TrialState>? _TrialState;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ModelHealth.FamilyBatchFileResult>? _FamilyBatchFileResult;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ModelHealth.FamilyParameterReplacementRequest>? _FamilyParameterReplacementRequest;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ModelHealth.GuardrailAction>? _GuardrailAction;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ModelHealth.GuardrailPolicy>? _GuardrailPolicy;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ModelHealth.ModelHealthSnapshot>? _ModelHealthSnapshot;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ModelHealth.OversizedFamilyInfo>? _OversizedFamilyInfo;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ModelHealth.TriagedWarning>? _TriagedWarning;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ModelHealth.WarningRule>? _WarningRule;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ModelHealth.WarningRuleset>? _WarningRuleset;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ModelHealth.WarningSeverity>? _WarningSeverity;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.DiffValidationStatus>? _DiffValidationStatus;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ElementParameterRow>? _ElementParameterRow;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot>? _ParameterCellSnapshot;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition>? _ParameterColumnDefinition;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry>? _ParameterCommitEntry;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterCommitReport>? _ParameterCommitReport;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem>? _ParameterDiffItem;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterDiffReport>? _ParameterDiffReport;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterTableSnapshot>? _ParameterTableSnapshot;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.ParameterValueType>? _ParameterValueType;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.SyncLinkProfile>? _SyncLinkProfile;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.ParameterSync.SyncSourceKind>? _SyncSourceKind;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, global::RevitOps.Core.Models.ParameterSync.ParameterCellSnapshot>>? _IReadOnlyDictionaryStringParameterCellSnapshot;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyDictionary<string, string>>? _IReadOnlyDictionaryStringString;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::RevitOps.Core.Models.Deliverables.DeliverableItemResult>>? _IReadOnlyListDeliverableItemResult;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::RevitOps.Core.Models.ModelHealth.OversizedFamilyInfo>>? _IReadOnlyListOversizedFamilyInfo;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::RevitOps.Core.Models.ModelHealth.TriagedWarning>>? _IReadOnlyListTriagedWarning;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::RevitOps.Core.Models.ModelHealth.WarningRule>>? _IReadOnlyListWarningRule;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::RevitOps.Core.Models.ParameterSync.ElementParameterRow>>? _IReadOnlyListElementParameterRow;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::RevitOps.Core.Models.ParameterSync.ParameterColumnDefinition>>? _IReadOnlyListParameterColumnDefinition;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::RevitOps.Core.Models.ParameterSync.ParameterCommitEntry>>? _IReadOnlyListParameterCommitEntry;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::RevitOps.Core.Models.ParameterSync.ParameterDiffItem>>? _IReadOnlyListParameterDiffItem;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<long>>? _IReadOnlyListInt64;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<string>>? _IReadOnlyListString;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.List<global::RevitOps.Core.Models.ModelHealth.FamilyBatchFileResult>>? _ListFamilyBatchFileResult;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>? _DateTimeOffset;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.DateTimeOffset>>? _NullableDateTimeOffset;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.TimeSpan>? _TimeSpan;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.TimeSpan>>? _NullableTimeSpan;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>? _Int32;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>? _Int64;
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>? _String;

    private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags =
        global::System.Reflection.BindingFlags.Instance |
        global::System.Reflection.BindingFlags.Public |
        global::System.Reflection.BindingFlags.NonPublic;

    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean
    {
        get => _Boolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo;
        if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out jsonTypeInfo))
        {
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary> BatchDeliverablesSummary
    {
        get => _BatchDeliverablesSummary ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary>)Options.GetTypeInfo(typeof(global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary));
    }

    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary> Create_BatchDeliverablesSummary(global::System.Text.Json.JsonSerializerOptions options)
    {
        global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary> jsonTypeInfo;
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary>(options, out jsonTypeInfo))
        {
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary> objectInfo = new()
            {
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = static args => new global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary((global::System.DateTimeOffset)args[0], (global::System.DateTimeOffset)args[1], (string)args[2], (string)args[3], (int)args[4], (int)args[5], (global::System.Collections.Generic.IReadOnlyList<global::RevitOps.Core.Models.Deliverables.DeliverableItemResult>)args[6]),
                PropertyMetadataInitializer = _ => BatchDeliverablesSummaryPropInit(options),
                ConstructorParameterMetadataInitializer = BatchDeliverablesSummaryCtorParamInit,
                ConstructorAttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary).GetConstructor(InstanceMemberBindingFlags, binder: null, new global::System.Type[] { typeof(global::System.DateTimeOffset), typeof(global::System.DateTimeOffset), typeof(string), typeof(string), typeof(int), typeof(int), typeof(global::System.Collections.Generic.IReadOnlyList<global::RevitOps.Core.Models.Deliverables.DeliverableItemResult>) }, modifiers: null),
                SerializeHandler = BatchDeliverablesSummarySerializeHandler
            };

            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary>(options, objectInfo);
            jsonTypeInfo.NumberHandling = null;
        }

        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }

    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BatchDeliverablesSummaryPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary),
            Converter = null,
            Getter = static obj => ((global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary)obj).StartedAtUtc,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "StartedAtUtc",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary).GetProperty("StartedAtUtc", InstanceMemberBindingFlags, binder: null, returnType: typeof(global::System.DateTimeOffset), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary),
            Converter = null,
            Getter = static obj => ((global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary)obj).CompletedAtUtc,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "CompletedAtUtc",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary).GetProperty("CompletedAtUtc", InstanceMemberBindingFlags, binder: null, returnType: typeof(global::System.DateTimeOffset), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary),
            Converter = null,
            Getter = static obj => ((global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary)obj).PresetName,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "PresetName",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary).GetProperty("PresetName", InstanceMemberBindingFlags, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);
        properties[2].IsGetNullable = false;
        properties[2].IsSetNullable = false;

        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary),
            Converter = null,
            Getter = static obj => ((global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary)obj).OutputDirectory,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "OutputDirectory",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary).GetProperty("OutputDirectory", InstanceMemberBindingFlags, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);
        properties[3].IsGetNullable = false;
        properties[3].IsSetNullable = false;

        var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary),
            Converter = null,
            Getter = static obj => ((global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary)obj).TotalSucceeded,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "TotalSucceeded",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary).GetProperty("TotalSucceeded", InstanceMemberBindingFlags, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

        var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary),
            Converter = null,
            Getter = static obj => ((global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary)obj).TotalFailed,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "TotalFailed",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary).GetProperty("TotalFailed", InstanceMemberBindingFlags, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);

        var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::RevitOps.Core.Models.Deliverables.DeliverableItemResult>>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary),
            Converter = null,
            Getter = static obj => ((global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary)obj).Results,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = null,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = null,
            PropertyName = "Results",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary).GetProperty("Results", InstanceMemberBindingFlags, binder: null, returnType: typeof(global::System.Collections.Generic.IReadOnlyList<global::RevitOps.Core.Models.Deliverables.DeliverableItemResult>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
        };

        properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info6);
        properties[6].IsGetNullable = false;
        properties[6].IsSetNullable = false;

        return properties;
    }
}
