using System;

namespace RevitOps.Core.Models.Deliverables
{
    /// <summary>
    /// A scheduled export definition.
    /// </summary>
    public sealed record ScheduledExportJob(
        string JobId,
        string Name,
        string RevitModelPath,
        string SheetSetName,
        DeliverablesExportPreset Preset,
        string DailyTimeLocal = "02:00",
        bool CloseRevitAfterExport = false,
        DateTimeOffset? CreatedAtUtc = null,
        DateTimeOffset? LastRunAtUtc = null,
        string? LastRunSummary = null);

}
