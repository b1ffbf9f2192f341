/*
 * One imported spreadsheet row for an element, with string values by key and its source row.
 */
using System.Collections.Generic;

namespace RevitOps.Core.Engines;

public sealed record ExcelImportedRow(
    long ElementId,
    string UniqueId,
    string Category,
    string FamilyAndType,
    IReadOnlyDictionary<string, string> Values,
    int SourceRowNumber = 0);
