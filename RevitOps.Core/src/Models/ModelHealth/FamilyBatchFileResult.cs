/*
 * Immutable per-file outcome with a success flag, a replaced-parameter count and the collected
 * messages.
 */
namespace RevitOps.Core.Models.ModelHealth;

using System.Collections.Generic;

public sealed record FamilyBatchFileResult(
    string FamilyFilePath,
    bool Succeeded,
    int ParametersReplaced,
    IReadOnlyList<string> Messages);
