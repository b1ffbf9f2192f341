using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using RevitOps.Core.Models.Deliverables;
using RevitOps.Core.Models.Licensing;
using RevitOps.Core.Models.ModelHealth;
using RevitOps.Core.Models.ParameterSync;

namespace RevitOps.Core.Serialization
{
    /// <summary>
    /// Source-generated, trim/AoT-safe <see cref="JsonSerializerContext"/> covering the
    /// durable RevitOps contract payloads.
    /// </summary>
    [JsonSourceGenerationOptions(
        WriteIndented = true,
        PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UseStringEnumConverter = true)]
    [JsonSerializable(typeof(SyncLinkProfile))]
    [JsonSerializable(typeof(ParameterTableSnapshot))]
    [JsonSerializable(typeof(ParameterDiffReport))]
    [JsonSerializable(typeof(ParameterCommitReport))]
    [JsonSerializable(typeof(DeliverablesExportPreset))]
    [JsonSerializable(typeof(BatchDeliverablesSummary))]
    [JsonSerializable(typeof(ScheduledExportJob))]
    [JsonSerializable(typeof(WarningRuleset))]
    [JsonSerializable(typeof(ModelHealthSnapshot))]
    [JsonSerializable(typeof(GuardrailPolicy))]
    [JsonSerializable(typeof(FamilyParameterReplacementRequest))]
    [JsonSerializable(typeof(List<FamilyBatchFileResult>))]
    [JsonSerializable(typeof(LicenseLeasePayload))]
    [JsonSerializable(typeof(SignedLicenseLease))]
    [JsonSerializable(typeof(ClockWatermarkState))]
    [JsonSerializable(typeof(TrialState))]
    [JsonSerializable(typeof(LicenseClientConfig))]
    [JsonSerializable(typeof(LicenseStatus))]
    public sealed partial class RevitOpsJsonContext : JsonSerializerContext
    {
        // No partial body members are required: the source generator emits the static
        // `Default` singleton and the per-type JsonTypeInfo<T> accessors.
    }
}
