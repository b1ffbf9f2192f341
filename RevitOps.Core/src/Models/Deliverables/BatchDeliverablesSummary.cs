using System;
using System.Collections.Generic;

namespace RevitOps.Core.Models.Deliverables
{
    /// <summary>
    /// Represents the aggregated outcome of the entire batch deliverables execution.
    /// </summary>
    /// <param name="StartedAtUtc">UTC timestamp indicating when the batch process was initiated.</param>
    /// <param name="CompletedAtUtc">UTC timestamp indicating when the batch process concluded.</param>
    /// <param name="PresetName">The name of the deliverable preset utilized for the batch run.</param>
    /// <param name="OutputDirectory">The absolute base path where deliverable files were written.</param>
    /// <param name="TotalSucceeded">Total number of deliverables successfully produced.</param>
    /// <param name="TotalFailed">Total number of deliverables that encountered execution errors.</param>
    /// <param name="Results">Detailed list of individual sheet execution results.</param>
    public sealed record BatchDeliverablesSummary(
        DateTimeOffset StartedAtUtc,
        DateTimeOffset CompletedAtUtc,
        string PresetName,
        string OutputDirectory,
        int TotalSucceeded,
        int TotalFailed,
        IReadOnlyList<DeliverableItemResult> Results);
}
