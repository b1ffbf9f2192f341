/*
 * Declares the asynchronous contract for listing sheet sets and sheets, and for running a batch
 * export driven by a preset and a list of sheet ids. Each result can be reported through an
 * optional IProgress of DeliverableItemResult. Every call takes an optional cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RevitOps.Core.Models.Deliverables;

namespace RevitOps.Core.Abstractions
{
    /// <summary>
    /// Coordinates batch exporting of construction deliverables (PDF, DWG, IFC).
    /// </summary>
    public interface IDeliverablesExportService
    {
        Task<IReadOnlyList<SheetSetDescriptor>> ListSheetSetsAsync(CancellationToken cancellationToken = default);
        Task<IReadOnlyList<SheetMetadata>> ListSheetsAsync(string sheetSetName = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Executes a batch export operation based on the provided preset, yielding progress updates.
        /// </summary>
        Task<BatchDeliverablesSummary> ExecuteBatchExportAsync(
            DeliverablesExportPreset preset, 
            IReadOnlyList<long> selectedSheetIds, 
            IProgress<DeliverableItemResult> progress = null, 
            CancellationToken cancellationToken = default);
    }
}
