/*
 * Wraps one sheet's metadata as a selectable row for binding. Only the selection flag and preview
 * file name are stored and raise change notifications through the toolkit's generated properties.
 * Every display value is read from the metadata each time it is requested.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using RevitOps.Core.Models.Deliverables;

namespace RevitOps.Revit.UI.ViewModels;

public sealed partial class SelectableSheetItem : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    [ObservableProperty]
    private string _previewFileName = string.Empty;

    public SelectableSheetItem(SheetMetadata metadata, bool isSelected = true)
    {
        Metadata = metadata ?? throw new ArgumentNullException(nameof(metadata));
        // Sets the backing field directly, so no change notification fires during construction.
        _isSelected = isSelected;
    }

    public SheetMetadata Metadata { get; }

    public long SheetId => Metadata.SheetId;

    public string SheetNumber => Metadata.SheetNumber;

    public string SheetName => Metadata.SheetName;

    /// <summary>
    /// A blank or whitespace-only revision shows as a dash.
    /// </summary>
    public string Revision
        => string.IsNullOrWhiteSpace(Metadata.Revision) ? "—" : Metadata.Revision;

    public string DetectedPaperSize => Metadata.DetectedPaperSize;

    public string OrientationDisplay => Metadata.IsLandscape ? "Landscape" : "Portrait";

    public string PaperSummary
    {
        get
        {
            // Dimensions are rounded to whole millimetres (296.8 shows as 297). If either
            // dimension is zero or less, only the paper size and orientation are shown.
            if (Metadata.WidthMm > 0 && Metadata.HeightMm > 0)
            {
                return string.Format("{0} ({1:0}×{2:0} mm, {3})",
                    Metadata.DetectedPaperSize,
                    Metadata.WidthMm,
                    Metadata.HeightMm,
                    OrientationDisplay);
            }

            return $"{Metadata.DetectedPaperSize} ({OrientationDisplay})";
        }
    }
}
