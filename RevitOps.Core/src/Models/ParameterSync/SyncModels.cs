using System.Collections.Generic;

namespace RevitOps.Core.Models.ParameterSync;

// --- Built-in BIM Parameter Sync ---
// Models are immutable records.

/// <summary>
/// Identity of the thing being synced: its kind, id, display name and estimated element count.
/// </summary>
public sealed record SyncSourceDescriptor(
    SyncSourceKind Kind,
    string Id,
    string DisplayName,
    int EstimatedElementCount);

/// <summary>
/// A persisted parameter-sync profile: the source it reads/writes, which parameter groups are
/// included, the chosen parameter names and the last Excel path used.
/// </summary>
public sealed record SyncLinkProfile(
    string ProfileId,
    string Name,
    SyncSourceKind SourceKind,
    string SourceId,
    string SourceDisplayName,
    bool IncludeTypeParameters,
    bool IncludeInstanceParameters,
    IReadOnlyList<string> IncludedParameterNames,
    string? LastExcelPath = null);

/// <summary>
/// Column schema for one synced grid. <see cref="UnitSymbol"/> is the display string as written
/// to the sheet; <see cref="ForgeSpecId"/> is the canonical spec key, when known.
/// </summary>
public sealed record ParameterColumnDefinition(
    string ParameterName,
    ParameterValueType ValueType,
    bool IsTypeParameter,
    bool IsReadOnly,
    string? UnitSymbol = null,
    string? ForgeSpecId = null);
