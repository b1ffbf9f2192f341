namespace RevitOps.Core.Models.ModelHealth;

/// <summary>One rule inside a ruleset.</summary>
public sealed record WarningRule(
    string RuleName,
    string DescriptionContains,
    WarningSeverity Severity,
    string RecommendedAction,
    string? WarningGuid = null);
