using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace RevitOps.Core.Serialization;

/// <summary>
/// Source-generated <see cref="JsonSerializerContext"/> for every MDF JSON payload. One context
/// instance holds metadata for every type in the roster below:
/// <code>
/// RevitOpsJsonContext.Default.ParameterTableSnapshot;
/// JsonSerializer.Serialize(report, RevitOpsJsonContext.Default.ParameterDiffReport);
/// JsonSerializer.Deserialize(json, RevitOpsJsonContext.Default.ParameterTableSnapshot);
/// </code>
/// </summary>
[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    UseStringEnumConverter = true)]
// --- Revit Model Delivery Framework / Parameter Sync ---
[JsonSerializable(typeof(RevitOps.Core.Models.ParameterSync.SyncLinkProfile))]
[JsonSerializable(typeof(RevitOps.Core.Models.ParameterSync.ParameterTableSnapshot))]
[JsonSerializable(typeof(RevitOps.Core.Models.ParameterSync.ParameterDiffReport))]
[JsonSerializable(typeof(RevitOps.Core.Models.ParameterSync.ParameterCommitReport))]
// --- Revit Model Delivery Framework / Scheduled Deliverables ---
[JsonSerializable(typeof(RevitOps.Core.Models.Deliverables.DeliverablesExportPreset))]
[JsonSerializable(typeof(RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary))]
[JsonSerializable(typeof(RevitOps.Core.Models.Deliverables.ScheduledExportJob))]
// --- Revit Model Delivery Framework / Model Health ---
[JsonSerializable(typeof(RevitOps.Core.Models.ModelHealth.WarningRuleset))]
[JsonSerializable(typeof(RevitOps.Core.Models.ModelHealth.ModelHealthSnapshot))]
[JsonSerializable(typeof(RevitOps.Core.Models.ModelHealth.GuardrailPolicy))]
[JsonSerializable(typeof(RevitOps.Core.Models.ModelHealth.FamilyParameterReplacementRequest))]
[JsonSerializable(typeof(List<RevitOps.Core.Models.ModelHealth.FamilyBatchFileResult>))]
// --- Revit Model Delivery Framework / Licensing ---
[JsonSerializable(typeof(RevitOps.Core.Models.Licensing.LicenseLeasePayload))]
[JsonSerializable(typeof(RevitOps.Core.Models.Licensing.SignedLicenseLease))]
[JsonSerializable(typeof(RevitOps.Core.Models.Licensing.ClockWatermarkState))]
[JsonSerializable(typeof(RevitOps.Core.Models.Licensing.TrialState))]
[JsonSerializable(typeof(RevitOps.Core.Models.Licensing.LicenseClientConfig))]
[JsonSerializable(typeof(RevitOps.Core.Models.Licensing.LicenseStatus))]
public sealed partial class RevitOpsJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
{
}
