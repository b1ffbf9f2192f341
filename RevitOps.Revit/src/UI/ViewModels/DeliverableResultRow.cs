/*
 * Wraps one export result as a read-only display row. Its success flag, format and output path
 * become labels, and its suppressed warnings become a count and a tooltip.
 */
using System;
using System.IO;
using RevitOps.Core.Models.Deliverables;

namespace RevitOps.Revit.UI.ViewModels;

public sealed class DeliverableResultRow
{
    public DeliverableResultRow(DeliverableItemResult result)
    {
        Result = result ?? throw new ArgumentNullException(nameof(result));
    }

    public DeliverableItemResult Result { get; }

    public string StatusBadge => Result.Succeeded ? "PASS" : "FAIL";

    public bool Succeeded => Result.Succeeded;

    /// <summary>
    /// The format's enum name is upper-cased for the label column.
    /// </summary>
    public string FormatLabel => Result.Format.ToString().ToUpperInvariant();

    public string SheetNumber => Result.SheetNumber;

    public string SheetName => Result.SheetName;

    public string DetectedPaperInfo => Result.DetectedPaperInfo;

    public string OutputFilePath => Result.OutputFilePath;

    /// <summary>
    /// A blank path yields an empty name instead of being passed to Path.GetFileName.
    /// </summary>
    public string OutputFileName => string.IsNullOrWhiteSpace(Result.OutputFilePath)
        ? string.Empty
        : Path.GetFileName(Result.OutputFilePath);

    public string Message => Result.Message;

    public int WarningCount => Result.SuppressedWarnings.Count;

    /// <summary>
    /// Warnings are joined one per line. For example, two warnings give a two-line tooltip, and
    /// none gives the fixed message.
    /// </summary>
    public string WarningsTooltip
        => Result.SuppressedWarnings.Count == 0
            ? "No suppressed warnings."
            : string.Join(Environment.NewLine, Result.SuppressedWarnings);
}
