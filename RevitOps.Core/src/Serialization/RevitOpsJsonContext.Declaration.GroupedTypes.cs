using System.Collections.Generic;
using System.Text.Json.Serialization;
using RevitOps.Core.Models.ParameterSync;
using RevitOps.Core.Models.Deliverables;
using RevitOps.Core.Models.ModelHealth;
using RevitOps.Core.Models.Licensing;

namespace RevitOps.Core.Serialization
{
    [JsonSourceGenerationOptions(
        WriteIndented = true,
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UseStringEnumConverter = true
    )]
    // Parameter Sync Types
    [JsonSerializable(typeof(SyncLinkProfile))]
    [JsonSerializable(typeof(ParameterTableSnapshot))]
    [JsonSerializable(typeof(ParameterDiffReport))]
    [JsonSerializable(typeof(ParameterCommitReport))]

    // Deliverables Types
    [JsonSerializable(typeof(DeliverablesExportPreset))]
    [JsonSerializable(typeof(BatchDeliverablesSummary))]
    [JsonSerializable(typeof(ScheduledExportJob))]

    // Model Health Types
    [JsonSerializable(typeof(WarningRuleset))]
    [JsonSerializable(typeof(ModelHealthSnapshot))]
    [JsonSerializable(typeof(GuardrailPolicy))]
    [JsonSerializable(typeof(FamilyParameterReplacementRequest))]
    [JsonSerializable(typeof(List<FamilyBatchFileResult>))]

    // Licensing Types
    [JsonSerializable(typeof(LicenseLeasePayload))]
    [JsonSerializable(typeof(SignedLicenseLease))]
    [JsonSerializable(typeof(ClockWatermarkState))]
    [JsonSerializable(typeof(TrialState))]
    [JsonSerializable(typeof(LicenseClientConfig))]
    [JsonSerializable(typeof(LicenseStatus))]
    public sealed partial class RevitOpsJsonContext : JsonSerializerContext
    {
    }
}
