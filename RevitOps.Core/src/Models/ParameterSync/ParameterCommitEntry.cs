namespace RevitOps.Core.Models.ParameterSync;

/// <summary>Per-element result details for the commit audit log.</summary>
public sealed record ParameterCommitEntry(
    long ElementId,
    string UniqueId,
    string ParameterName,
    string OldValue,
    string NewValue,
    bool Applied,
    string Message);
