using System.Collections.Generic;

namespace RevitOps.Core.Engines;

/// <summary>
/// Represents the static validation report of a sheet/schedule title block template.
/// </summary>
public sealed record TemplateValidationResult(
    bool IsValid,
    IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings,
    IReadOnlyList<string> ReferencedTokens);
