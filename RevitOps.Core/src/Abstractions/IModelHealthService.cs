using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RevitOps.Core.Models.ModelHealth;

namespace RevitOps.Core.Abstractions
{
    /// <summary>
    /// Service interfaces for Guardrails & Model Health operations.
    /// </summary>
    public interface IModelHealthService
    {
        /// <summary>
        /// Analyzes the warnings of the active document against the ruleset
        /// and computes a ModelHealthSnapshot.
        /// </summary>
        Task<ModelHealthSnapshot> AnalyzeActiveDocumentAsync(string rulesetId = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Isolates the specified elements in a QA view.
        /// </summary>
        Task<bool> IsolateElementsInQaViewAsync(IReadOnlyList<long> elementIds, double sectionBoxPaddingFeet = 2.0, CancellationToken cancellationToken = default);

        /// <summary>
        /// Exports the snapshot to an HTML / JSON file in the provided directory.
        /// </summary>
        Task<string> ExportHealthSnapshotAsync(ModelHealthSnapshot snapshot, string outputDirectory, bool includeHtml = true, bool includeJson = true, CancellationToken cancellationToken = default);

        /// <summary>
        /// Processes a folder of family files according to the parameter replacement request,
        /// reporting a result per file.
        /// </summary>
        Task<IReadOnlyList<FamilyBatchFileResult>> ProcessFamilyFolderAsync(
            FamilyParameterReplacementRequest request,
            System.IProgress<FamilyBatchFileResult> progress = null,
            CancellationToken cancellationToken = default);
    }
}
