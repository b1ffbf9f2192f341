/*
 * Keeps a warning's original fields alongside its assigned severity, the name of the matched rule
 * and a recommended action.
 */
using System.Collections.Generic;

namespace RevitOps.Core.Models.ModelHealth;

public sealed record TriagedWarning(
    string WarningGuid,
    string Description,
    WarningSeverity Severity,
    string MatchedRuleName,
    string RecommendedAction,
    IReadOnlyList<long> FailingElementIds,
    IReadOnlyList<long> AdditionalElementIds
);
