/*
 * Holds proposed per-element parameter changes as mutable items, each with old and new values, a
 * validation status and message, and an approval flag; the report recomputes its counts by
 * scanning Items on each access.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RevitOps.Core.Models.ParameterSync;

public sealed class ParameterDiffItem
{
    public string UniqueId { get; set; } = string.Empty;
    public long ElementId { get; set; }
    public string Category { get; set; } = string.Empty;
    public string FamilyAndType { get; set; } = string.Empty;
    public string ParameterName { get; set; } = string.Empty;
    public ParameterValueType ExpectedType { get; set; }
    public bool IsTypeParameter { get; set; }
    /// <summary>
    /// Unlike the other strings, both start null until assigned.
    /// </summary>
    public string OldValue { get; set; }
    public string NewValue { get; set; }
    public DiffValidationStatus ValidationStatus { get; set; }
    public string ValidationMessage { get; set; } = string.Empty;
    public bool IsApproved { get; set; }
}

public sealed record ParameterDiffReport(
    string SourceXlsxPath,
    string DocumentTitle,
    DateTimeOffset EvaluatedAtUtc,
    IReadOnlyList<ParameterDiffItem> Items)
{
    public int ValidChangeCount => Items.Count(i => i.ValidationStatus == DiffValidationStatus.Ok);
    /// <summary>
    /// Anything neither Ok nor Unchanged counts here, so the three counts sum to Items.Count;
    /// approval is ignored.
    /// </summary>
    public int BlockedCount => Items.Count(i => i.ValidationStatus is not DiffValidationStatus.Ok and not DiffValidationStatus.Unchanged);
    public int UnchangedCount => Items.Count(i => i.ValidationStatus == DiffValidationStatus.Unchanged);
}
