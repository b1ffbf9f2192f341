using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RevitOps.Core.Models.ParameterSync;

namespace RevitOps.Core.Abstractions
{
    /// <summary>
    /// Coordinates schedule snapshots, Excel exports, and parameter updates.
    /// </summary>
    public interface IParameterSyncService
    {
        /// <summary>
        /// Lists available schedules and categories in the active project document.
        /// </summary>
        Task<IReadOnlyList<SyncSourceDescriptor>> ListAvailableSourcesAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Captures a snapshot of the selected schedule or category.
        /// </summary>
        Task<ParameterTableSnapshot> CaptureSnapshotAsync(SyncLinkProfile profile, CancellationToken cancellationToken = default);

        /// <summary>
        /// Exports the snapshot to an Excel workbook.
        /// </summary>
        Task<string> ExportToExcelAsync(SyncLinkProfile profile, string outputXlsxPath, CancellationToken cancellationToken = default);

        /// <summary>
        /// Parses the edited Excel workbook and computes a diff report against current model state.
        /// </summary>
        Task<ParameterDiffReport> PreviewImportDiffAsync(string xlsxPath, SyncLinkProfile profile = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Commits approved changes back to the model 
        /// and writes an audit output to the specified directory.
        /// </summary>
        Task<ParameterCommitReport> CommitApprovedDiffsAsync(ParameterDiffReport diffReport, string auditOutputDirectory, CancellationToken cancellationToken = default);
    }
}
