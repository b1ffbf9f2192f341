using System.Collections.Generic;

namespace RevitOps.Core.Models.Deliverables
{
    /// <summary>
    /// Represents the result of processing an individual sheet deliverable.
    /// </summary>
    /// <param name="SheetId">Element ID of the processed sheet.</param>
    /// <param name="SheetNumber">The sheet number.</param>
    /// <param name="SheetName">The Architectural Drawing Title (Sheet Name).</param>
    /// <param name="Format">The requested export file format.</param>
    /// <param name="Succeeded">Indicates whether the export process completed successfully.</param>
    /// <param name="OutputFilePath">The absolute disk path where the exported file was written.</param>
    /// <param name="DetectedPaperInfo">Descriptive string of the physical paper geometry during export.</param>
    /// <param name="Message">General success/failure message or execution diagnostics.</param>
    /// <param name="SuppressedWarnings">List of warnings suppressed during the export.</param>
    public sealed record DeliverableItemResult(
        long SheetId,
        string SheetNumber,
        string SheetName,
        DeliverableFormat Format,
        bool Succeeded,
        string OutputFilePath,
        string DetectedPaperInfo,
        string Message,
        IReadOnlyList<string> SuppressedWarnings);
}
