using System;
using System.Collections.Generic;

namespace RevitOps.Core.Models.ParameterSync;

/// <summary>Aggregate result for an entire commit batch including the durable audit artefacts.</summary>
public sealed record ParameterCommitReport(
    DateTimeOffset CommittedAtUtc,
    string DocumentTitle,
    string TransactionName,
    int TotalAttempted,
    int TotalApplied,
    int TotalFailed,
    string JsonAuditPath,
    string CsvAuditPath,
    IReadOnlyList<ParameterCommitEntry> Entries);
