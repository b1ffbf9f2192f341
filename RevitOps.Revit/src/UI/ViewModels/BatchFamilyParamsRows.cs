/*
 * Defines two presentation rows for the batch family parameters window: an editable legacy-to-shared
 * parameter name pair whose observable properties the MVVM toolkit generates from the private
 * fields, and a read-only wrapper around one batch family result. The wrapper formats file name,
 * folder, status label and message summary once when constructed, while Succeeded and
 * ParametersReplaced read through to the wrapped result each time.
 */
using System.IO;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RevitOps.Core.Models.ModelHealth;
using RevitOps.Revit.UI.Views;

namespace RevitOps.Revit.UI.ViewModels
{
    /// <summary>
    /// Represents one editable parameter mapping row in the UI.
    /// </summary>
    public sealed partial class ParameterMappingRow : ObservableObject
    {
        /// <summary>
        /// Gets or sets the legacy parameter name displayed to the user.
        /// </summary>
        [ObservableProperty]
        private string _legacyParameterName = string.Empty;

        /// <summary>
        /// Gets or sets the matched shared parameter name displayed to the user.
        /// </summary>
        [ObservableProperty]
        private string _sharedParameterName = string.Empty;
    }

    /// <summary>
    /// Presentation row for one batch-family execution result.
    /// </summary>
    public sealed class BatchFamilyResultItem
    {
        #region Constructors

        /// <summary>
        /// The source must not be null, because its members are read immediately.
        /// </summary>
        public BatchFamilyResultItem( FamilyBatchFileResult source )
        {
            Source = source;
            FileName = System.IO.Path.GetFileName( source.FamilyFilePath );
            // For "C:\Families\Door.rfa" this gives "Door.rfa" and "C:\Families"; GetDirectoryName
            // returns null for a root path, so the empty-string fallback keeps DirectoryPath
            // non-null.
            DirectoryPath = System.IO.Path.GetDirectoryName( source.FamilyFilePath ) ?? string.Empty;
            StatusLabel = source.Succeeded ? "OK" : "FAILED";
            // A null or empty message list shows "-"; otherwise messages are joined in order, so
            // ["Replaced 3", "Saved"] becomes "Replaced 3 | Saved".
            SummaryText = source.Messages != null && source.Messages.Count > 0
                ? string.Join( " | ", source.Messages )
                : "-";
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        ///     Gets the wrapped result payload.
        /// </summary>
        public FamilyBatchFileResult Source { get; }

        /// <summary>
        ///     Gets the family file name without directory path.
        /// </summary>
        public string FileName { get; }

        /// <summary>
        ///     Gets the containing directory path.
        /// </summary>
        public string DirectoryPath { get; }

        /// <summary>
        ///     Gets a value indicating whether the family processing succeeded.
        /// </summary>
        public bool Succeeded => Source.Succeeded;

        /// <summary>
        ///     Gets the status label shown in the grid.
        /// </summary>
        public string StatusLabel { get; }

        /// <summary>
        ///     Gets the number of replaced parameter bindings.
        /// </summary>
        public int ParametersReplaced => Source.ParametersReplaced;

        /// <summary>
        ///     Gets the concatenated message summary.
        /// </summary>
        public string SummaryText { get; }

        #endregion Properties
    }
}
