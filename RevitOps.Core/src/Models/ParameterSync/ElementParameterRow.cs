/*
 * An element's ids and labels, with a string-keyed map of parameter cell snapshots.
 */
using System.Collections.Generic;

namespace RevitOps.Core.Models.ParameterSync;

public sealed record ElementParameterRow(
    long ElementId,
    string UniqueId,
    string Category,
    string FamilyAndType,
    IReadOnlyDictionary<string, ParameterCellSnapshot> Parameters);
