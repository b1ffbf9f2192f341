namespace RevitOps.Core.Models.Deliverables
{
    /// <summary>
    /// A reusable workspace preset for the Revit-native Export Sheets workflow.
    /// </summary>
    public sealed record DeliverablesExportPreset(
        string PresetId,
        string Name,
        string OutputDirectory,
        string NamingTemplate,
        bool ExportPdf,
        bool ExportDwg,
        bool ExportIfc,
        bool AutoDetectPaperSize,
        bool CombinePdf,
        bool ExportPdfInBackground,
        bool VerifyRevisionStamp,
        string? DwgSetupName,
        string? IfcVersion,
        int PdfDpi = 300,
        bool SuppressNonFatalWarnings = true,
        bool StampRevisionOnExport = false,
        string? RevisionStampDescription = null,
        string? RevisionStampIssuedBy = null,
        string? RevisionStampIssuedTo = null);

}
