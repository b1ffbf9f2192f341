using System.Collections.Generic;

namespace RevitOps.Core.Models.ModelHealth;

/// <summary>Warning policy with a default severity and its rules.</summary>
public sealed record WarningRuleset(
    string RulesetId,
    string Name,
    WarningSeverity DefaultSeverity,
    IReadOnlyList<WarningRule> Rules);
