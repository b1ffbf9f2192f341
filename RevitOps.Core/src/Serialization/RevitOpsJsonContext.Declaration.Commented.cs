using System.Collections.Generic;
using System.Text.Json.Serialization;
using RevitOps.Core.Models.Deliverables;
using RevitOps.Core.Models.Licensing;
using RevitOps.Core.Models.ModelHealth;
using RevitOps.Core.Models.ParameterSync;

namespace RevitOps.Core.Serialization;

// ============================================================================
// JSON source-generation context.
//
//   Every type listed here gets generated serialization metadata, so
//   serialization of these types does not depend on runtime reflection.
//
//   Serialization code should pass this context (or its type info)
//   to JsonSerializer.Serialize / Deserialize.
// ============================================================================

[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    UseStringEnumConverter = true)]
// --- Parameter Sync ---
[JsonSerializable(typeof(SyncLinkProfile))]
[JsonSerializable(typeof(ParameterTableSnapshot))]
[JsonSerializable(typeof(ParameterDiffReport))]
[JsonSerializable(typeof(ParameterCommitReport))]
// --- Deliverables ---
[JsonSerializable(typeof(DeliverablesExportPreset))]
[JsonSerializable(typeof(BatchDeliverablesSummary))]
[JsonSerializable(typeof(ScheduledExportJob))]
// --- Model Health ---
[JsonSerializable(typeof(WarningRuleset))]
[JsonSerializable(typeof(ModelHealthSnapshot))]
[JsonSerializable(typeof(GuardrailPolicy))]
[JsonSerializable(typeof(FamilyParameterReplacementRequest))]
[JsonSerializable(typeof(List<FamilyBatchFileResult>))]
// --- Licensing ---
[JsonSerializable(typeof(LicenseLeasePayload))]
[JsonSerializable(typeof(SignedLicenseLease))]
[JsonSerializable(typeof(ClockWatermarkState))]
[JsonSerializable(typeof(TrialState))]
[JsonSerializable(typeof(LicenseClientConfig))]
[JsonSerializable(typeof(LicenseStatus))]
public sealed partial class RevitOpsJsonContext : JsonSerializerContext
{
}
