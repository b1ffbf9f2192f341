/*
 * Groups one capture: document, profile and source labels, capture time, column definitions and
 * element rows.
 */
using System;
using System.Collections.Generic;

namespace RevitOps.Core.Models.ParameterSync;

public sealed record ParameterTableSnapshot(
    string DocumentTitle,
    string ProfileId,
    string SourceName,
    DateTimeOffset CapturedAtUtc,
    IReadOnlyList<ParameterColumnDefinition> Columns,
    IReadOnlyList<ElementParameterRow> Rows);
