namespace RevitOps.Core.Models.ModelHealth;

/// <summary>
/// Per-event guardrail policy. Mirrors the <c>guardrail_policy</c> wire
/// message shape. Consumers (CAD importers, family-load hooks) read it on
/// each event.
///
/// <para>
/// <b>Defaults</b> are deliberately permissive: non-standard family loads
/// default to <see cref="GuardrailAction.Warn"/> and violations are logged
/// locally.
/// </para>
/// </summary>
public sealed record GuardrailPolicy(
    string PolicyId,
    string Name,
    bool Enabled,
    GuardrailAction OnCadFullExplode,
    GuardrailAction OnDuplicateCadImport,
    int ExplodeBurstElementThreshold = 250,
    bool LogViolationsLocally = true,
    GuardrailAction OnNonStandardFamilyLoad = GuardrailAction.Warn,
    string? FamilyNameAllowedRegex = null,
    long MaxFamilyFileSizeBytes = 15L * 1024 * 1024);
