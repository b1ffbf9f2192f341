namespace RevitOps.Core.Serialization
{
    using global::System.Text.Json.Serialization;
    
    /// <summary>
    /// Source-generated JSON serialization helper. This context speeds up serialization by pre-generating code for custom JSON serialization and deserialization.
    /// </summary>
    [JsonSerializable(typeof(global::RevitOps.Core.Models.ParameterSync.SyncLinkProfile))]
    [JsonSerializable(typeof(global::RevitOps.Core.Models.ParameterSync.ParameterTableSnapshot))]
    [JsonSerializable(typeof(global::RevitOps.Core.Models.ParameterSync.ParameterDiffReport))]
    [JsonSerializable(typeof(global::RevitOps.Core.Models.ParameterSync.ParameterCommitReport))]
    [JsonSerializable(typeof(global::RevitOps.Core.Models.Deliverables.DeliverablesExportPreset))]
    [JsonSerializable(typeof(global::RevitOps.Core.Models.Deliverables.BatchDeliverablesSummary))]
    [JsonSerializable(typeof(global::RevitOps.Core.Models.Deliverables.ScheduledExportJob))]
    [JsonSerializable(typeof(global::RevitOps.Core.Models.ModelHealth.WarningRuleset))]
    [JsonSerializable(typeof(global::RevitOps.Core.Models.ModelHealth.ModelHealthSnapshot))]
    [JsonSerializable(typeof(global::RevitOps.Core.Models.ModelHealth.GuardrailPolicy))]
    [JsonSerializable(typeof(global::RevitOps.Core.Models.ModelHealth.FamilyParameterReplacementRequest))]
    [JsonSerializable(typeof(global::System.Collections.Generic.List<global::RevitOps.Core.Models.ModelHealth.FamilyBatchFileResult>))]
    [JsonSerializable(typeof(global::RevitOps.Core.Models.Licensing.LicenseLeasePayload))]
    [JsonSerializable(typeof(global::RevitOps.Core.Models.Licensing.SignedLicenseLease))]
    [JsonSerializable(typeof(global::RevitOps.Core.Models.Licensing.ClockWatermarkState))]
    [JsonSerializable(typeof(global::RevitOps.Core.Models.Licensing.TrialState))]
    [JsonSerializable(typeof(global::RevitOps.Core.Models.Licensing.LicenseClientConfig))]
    [JsonSerializable(typeof(global::RevitOps.Core.Models.Licensing.LicenseStatus))]
    [JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, UseStringEnumConverter = true)]
    public sealed partial class RevitOpsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
