/*
 * Lists a Revit document's sheets and sheet sets, reads per-sheet metadata and the title-block
 * paper size, and runs licensed batch exports of selected sheets to PDF and DWG, plus a model IFC.
 * Every document access goes through the injected dispatcher. Each public operation and each
 * exported item is a separate dispatched delegate that looks up the active document again. A batch
 * first validates the preset. One dispatch then optionally stamps a revision and collects metadata
 * for the selected sheets and the project tokens. File names for all sheets are built at once, and
 * PDFs, DWGs and the IFC are exported in that order, with each item result reported through
 * progress as it finishes. Exceptions raised inside an export call are caught and returned as
 * failed items, so the summary counts successes and failures across all items.
 */
using System.Globalization;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Events;
using RevitOps.Core.Abstractions;
using RevitOps.Core.Engines;
using RevitOps.Core.Models.Deliverables;
using RevitOps.Core.Models.Licensing;
using RevitOps.Revit.Threading;
using RevitDoc = global::Autodesk.Revit.DB.Document;
using RevitExportPaperFormat = global::Autodesk.Revit.DB.ExportPaperFormat;
using RevitIFCVersion = global::Autodesk.Revit.DB.IFCVersion;
using RevitTransaction = global::Autodesk.Revit.DB.Transaction;
using RevitUIApplication = global::Autodesk.Revit.UI.UIApplication;
using FamilyInstance = global::Autodesk.Revit.DB.FamilyInstance;

namespace RevitOps.Revit.Modules.Deliverables;

/// <summary>
/// Revit implementation of <see cref="IDeliverablesExportService"/>. Discovers sheets and
/// sheet sets, detects ISO paper sizes from the placed title-block bounding box, stamps the
/// active revision onto selected sheets, and performs batched PDF / DWG / IFC exports against
/// the live Revit document.
/// </summary>
public sealed class RevitDeliverablesExportService : IDeliverablesExportService
{
    /// <summary>
    /// Synthetic name for the head entry returned by ListSheetSetsAsync. CollectSheetsMetadata
    /// compares against it case-insensitively and treats it like a blank set name, returning every
    /// non-placeholder sheet.
    /// </summary>
    public const string AllSheetsSetName = "<All Sheets>";

    /// <summary>
    /// Runs each Revit-facing delegate. The delegate receives a context that this class casts to
    /// RevitExecutionContext to reach the active document and the UI application.
    /// </summary>
    private readonly IRevitEventDispatcher _dispatcher;
    /// <summary>
    /// Consulted only by ExecuteBatchExportAsync, after the null checks and before the output
    /// directory and format checks.
    /// </summary>
    private readonly ILicenseService _licenseService;

    /// <summary>
    /// Set only by ListSheetSetsAsync, and only when the active document has a non-blank PathName.
    /// It therefore keeps the last such path across later calls on documents that have none.
    /// </summary>
    public string? LastActiveDocumentPath { get; private set; }

    public RevitDeliverablesExportService(
        IRevitEventDispatcher dispatcher,
        ILicenseService licenseService)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
    }

    /// <summary>
    /// Returns the "&lt;All Sheets&gt;" entry first, then each saved sheet set sorted by name.
    /// Every count includes only non-placeholder sheets, so the numbers match what ListSheetsAsync
    /// returns for the same name.
    /// </summary>
    public Task<IReadOnlyList<SheetSetDescriptor>> ListSheetSetsAsync(CancellationToken cancellationToken = default)
    {
        return _dispatcher.DispatchAsync<IReadOnlyList<SheetSetDescriptor>>(ctx =>
        {
            RevitDoc doc = ((RevitExecutionContext)ctx).RequireActiveDocument();

            if (!string.IsNullOrWhiteSpace(doc.PathName))
            {
                LastActiveDocumentPath = doc.PathName;
            }

            // Always emit a synthesised "<All Sheets>" head entry, even on documents without any
            // saved sheet sets. It is not a Revit element, so it has no ElementId.
            int allSheetsCount = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Count(s => !s.IsPlaceholder);

            List<SheetSetDescriptor> ordered =
            [
                new SheetSetDescriptor(null, AllSheetsSetName, allSheetsCount)
            ];

            IEnumerable<ViewSheetSet> sheetSets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheetSet))
                .Cast<ViewSheetSet>();

            // OrdinalIgnoreCase sorting puts "a-set" before "B-set" whatever the letter case, and
            // names differing only in case keep collector order relative to each other.
            foreach (ViewSheetSet set in sheetSets.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
            {
                int memberCount = 0;
                // A set's Views can hold non-sheet views and placeholder sheets. Both are skipped
                // so the count agrees with the rows CollectSheetsMetadata builds for this set.
                foreach (View view in set.Views)
                {
                    if (view is ViewSheet sheet && !sheet.IsPlaceholder)
                    {
                        memberCount++;
                    }
                }

                // Saved sets carry their element id value, which is what separates them from the
                // null-id head entry.
                ordered.Add(new SheetSetDescriptor(
                    set.Id.Value,
                    set.Name,
                    memberCount));
            }

            return ordered;
        }, cancellationToken);
    }

    /// <summary>
    /// A null, blank or "&lt;All Sheets&gt;" name lists every non-placeholder sheet, and an unknown
    /// set name yields an empty list rather than an error. Rows come back sorted by sheet number.
    /// </summary>
    public Task<IReadOnlyList<SheetMetadata>> ListSheetsAsync(
        string? sheetSetName = null,
        CancellationToken cancellationToken = default)
    {
        return _dispatcher.DispatchAsync<IReadOnlyList<SheetMetadata>>(ctx =>
        {
            RevitDoc doc = ((RevitExecutionContext)ctx).RequireActiveDocument();
            return CollectSheetsMetadata(doc, sheetSetName, filterIds: null);
        }, cancellationToken);
    }

    /// <summary>
    /// Checks run in this order: null arguments, licence entitlement, output directory, then at
    /// least one enabled format. A failed check throws before any directory is created or the model
    /// is touched.
    /// </summary>
    public async Task<BatchDeliverablesSummary> ExecuteBatchExportAsync(
        DeliverablesExportPreset preset,
        IReadOnlyList<long> selectedSheetIds,
        IProgress<DeliverableItemResult>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (preset is null) throw new ArgumentNullException(nameof(preset));
        if (selectedSheetIds is null) throw new ArgumentNullException(nameof(selectedSheetIds));

        if (!_licenseService.IsFeatureEnabled(ProductFeature.BatchDeliverables))
        {
            throw new UnauthorizedAccessException("Batch Deliverables Export requires an active license with the BatchDeliverables entitlement.");
        }

        if (string.IsNullOrWhiteSpace(preset.OutputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(preset));
        }

        if (!preset.ExportPdf && !preset.ExportDwg && !preset.ExportIfc)
        {
            throw new InvalidOperationException("At least one export format (PDF, DWG, or IFC) must be enabled.");
        }

        DateTimeOffset startedAtUtc = DateTimeOffset.UtcNow;
        // Trimmed and made absolute, so a relative directory resolves against the process working
        // directory. CreateDirectory does nothing when the directory already exists, and the full
        // path is what the summary reports.
        string outputDir = Path.GetFullPath(preset.OutputDirectory.Trim());
        Directory.CreateDirectory(outputDir);

        var results = new List<DeliverableItemResult>();
        // Duplicate ids in the selection collapse here, so each sheet is exported once per format
        // however often it was selected. Ids that match no sheet are simply never found later.
        HashSet<long> selectedIdSet = new(selectedSheetIds);

        // Load the selected sheets and project tokens within the Revit thread envelope. With no
        // selection, no sheets are loaded.
        (List<SheetMetadata> allSheetsMetadata, Dictionary<string, string> projectTokens) =
            await _dispatcher.DispatchAsync(ctx =>
            {
                RevitDoc doc = ((RevitExecutionContext)ctx).RequireActiveDocument();

                // Stamping runs inside the same dispatch and before the metadata is read, so the
                // collected Revision values reflect the committed stamp. Read-only documents and
                // empty selections skip stamping without any warning.
                if (preset.StampRevisionOnExport && selectedIdSet.Count > 0 && !doc.IsReadOnly)
                {
                    StampRevisionOnSelectedSheets(doc, selectedIdSet, preset);
                }

                // An empty selection gives no rows, so the PDF and DWG blocks below are skipped
                // and only the IFC export runs, if enabled.
                List<SheetMetadata> rows = selectedIdSet.Count > 0
                    ? CollectSheetsMetadata(doc, sheetSetName: null, filterIds: selectedIdSet)
                    : new List<SheetMetadata>();

                // Project tokens are read even for an empty selection because the combined-PDF and
                // IFC file names are built from them.
                Dictionary<string, string> tokens = ReadProjectTokens(doc);
                return (rows, tokens);
            }, cancellationToken).ConfigureAwait(false);

        // Uses the same comparer CollectSheetsMetadata sorts with, so export order, progress order
        // and the sheets[0] used for the combined PDF all follow sheet number.
        List<SheetMetadata> orderedSheets = allSheetsMetadata
            .OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // All sheet names are formatted in one call using the batch start time as the date, so
        // every file in a run shares one date. The map is keyed by SheetId and capped at a
        // 180-character base name.
        IReadOnlyDictionary<long, string> fileNameMap = Iso19650NamingEngine.FormatBatch(
            preset.NamingTemplate,
            orderedSheets,
            maxBaseNameLength: 180,
            currentDateUtc: startedAtUtc);

        // ---------------------------------------------------------------- PDFs
        if (preset.ExportPdf && orderedSheets.Count > 0)
        {
            // Cancellation is checked only between items. An export already handed to Revit runs
            // to completion, and results gathered so far are lost when the exception propagates.
            cancellationToken.ThrowIfCancellationRequested();

            // Combined mode yields a single result covering all sheets. Otherwise one result is
            // produced per sheet, each named from the batch map.
            if (preset.CombinePdf)
            {
                DeliverableItemResult combined = await ExportCombinedPdfAsync(
                    preset, outputDir, orderedSheets, projectTokens, startedAtUtc, cancellationToken)
                    .ConfigureAwait(false);
                results.Add(combined);
                progress?.Report(combined);
            }
            else
            {
                foreach (SheetMetadata sheet in orderedSheets)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The indexer throws KeyNotFoundException if FormatBatch produced no entry for
                    // this sheet id. That ends the batch rather than producing a failed item.
                    string baseName = fileNameMap[sheet.SheetId];
                    DeliverableItemResult result = await ExportSingleSheetPdfAsync(
                        preset, outputDir, sheet, baseName, cancellationToken).ConfigureAwait(false);
                    results.Add(result);
                    progress?.Report(result);
                }
            }
        }

        // ---------------------------------------------------------------- DWGs
        if (preset.ExportDwg && orderedSheets.Count > 0)
        {
            // DWG export always produces one file per sheet, even when PDFs are combined. It
            // reuses the base names from the batch map, so PDF and DWG of a sheet differ only in
            // extension.
            foreach (SheetMetadata sheet in orderedSheets)
            {
                cancellationToken.ThrowIfCancellationRequested();
                string baseName = fileNameMap[sheet.SheetId];
                DeliverableItemResult result = await ExportSingleSheetDwgAsync(
                    preset, outputDir, sheet, baseName, cancellationToken).ConfigureAwait(false);
                results.Add(result);
                progress?.Report(result);
            }
        }

        // ---------------------------------------------------------------- IFC (Model)
        if (preset.ExportIfc)
        {
            // IFC does not depend on the selection. It runs whenever it is enabled, once per
            // batch, after all sheet exports.
            cancellationToken.ThrowIfCancellationRequested();
            DeliverableItemResult ifcResult = await ExportModelIfcAsync(
                preset, outputDir, projectTokens, startedAtUtc, cancellationToken).ConfigureAwait(false);
            results.Add(ifcResult);
            progress?.Report(ifcResult);
        }

        DateTimeOffset finishedAtUtc = DateTimeOffset.UtcNow;
        // Each result counts once, so a combined PDF is a single item however many sheets it
        // holds.
        int successful = results.Count(r => r.Succeeded);
        int failed = results.Count - successful;

        // A blank preset name is reported as "Custom Batch". Results keep the order PDFs, DWGs,
        // IFC.
        return new BatchDeliverablesSummary(
            StartedAtUtc: startedAtUtc,
            CompletedAtUtc: finishedAtUtc,
            PresetName: string.IsNullOrWhiteSpace(preset.Name) ? "Custom Batch" : preset.Name,
            OutputDirectory: outputDir,
            TotalSucceeded: successful,
            TotalFailed: failed,
            Results: results);
    }

    // -------------------------------------------------------------------
    // Sheet enumeration / metadata extraction
    // -------------------------------------------------------------------

    private static void StampRevisionOnSelectedSheets(
        RevitDoc doc,
        HashSet<long> selectedSheetIds,
        DeliverablesExportPreset preset)
    {
        // For example, a preset named "Tender" with no description gives "Batch Issue — Tender".
        // The same string is the key used below to find an existing revision to reuse.
        string description = string.IsNullOrWhiteSpace(preset.RevisionStampDescription)
            ? $"Batch Issue — {preset.Name}"
            : preset.RevisionStampDescription.Trim();

        // The batch-issue stamp is anchored on today's local calendar date.
        string revisionDate = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Creating or editing the revision and updating every sheet's revision list commit
        // together at the end. If an exception escapes first, disposing the started transaction
        // rolls it back.
        using var trans = new RevitTransaction(doc, "RevitOps: Stamp Batch Export Revision");
        trans.Start();

        // Reuses the last unissued revision, in collector order, whose trimmed description equals
        // the stamp description ignoring case. Repeated runs of the same preset before issuing
        // therefore add no new revisions.
        var existingActiveRevision = new FilteredElementCollector(doc)
            .OfClass(typeof(Revision))
            .Cast<Revision>()
            .LastOrDefault(r => !r.Issued
                && string.Equals(r.Description?.Trim(), description, StringComparison.OrdinalIgnoreCase));

        Revision revision = existingActiveRevision ?? Revision.Create(doc);
        // Date, issued-by and issued-to are written only on a newly created revision. A reused
        // revision keeps its existing values even if the preset now differs.
        if (existingActiveRevision is null)
        {
            revision.Description = description;
            revision.RevisionDate = revisionDate;
            if (!string.IsNullOrWhiteSpace(preset.RevisionStampIssuedBy))
            {
                revision.IssuedBy = preset.RevisionStampIssuedBy.Trim();
            }

            if (!string.IsNullOrWhiteSpace(preset.RevisionStampIssuedTo))
            {
                revision.IssuedTo = preset.RevisionStampIssuedTo.Trim();
            }
        }

        // The same Revision is added to every selected sheet that does not carry it yet.
        IEnumerable<ViewSheet> sheets = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .Where(s => !s.IsPlaceholder && selectedSheetIds.Contains(s.Id.Value));

        foreach (ViewSheet sheet in sheets)
        {
            // The sheet's additional revision ids are read, extended and written back only when
            // the revision is absent, so a rerun leaves already-stamped sheets unchanged.
            ICollection<ElementId> existingIds = sheet.GetAdditionalRevisionIds();
            if (!existingIds.Contains(revision.Id))
            {
                existingIds.Add(revision.Id);
                sheet.SetAdditionalRevisionIds(existingIds);
            }
        }

        trans.Commit();
    }

    /// <summary>
    /// Needs a non-empty sheet list because sheets[0] is read. The caller invokes it only when
    /// orderedSheets has items.
    /// </summary>
    private Task<DeliverableItemResult> ExportCombinedPdfAsync(
        DeliverablesExportPreset preset,
        string outputDir,
        List<SheetMetadata> sheets,
        IReadOnlyDictionary<string, string> projectTokens,
        DateTimeOffset timestampUtc,
        CancellationToken cancellationToken)
    {
        return _dispatcher.DispatchAsync(ctx =>
        {
            RevitExecutionContext revitCtx = (RevitExecutionContext)ctx;
            RevitDoc doc = revitCtx.RequireActiveDocument();
            List<string> warnings = new();

            // The revision check only adds warnings, and a sheet without a current revision is
            // still included in the file.
            if (preset.VerifyRevisionStamp)
            {
                foreach (SheetMetadata sheet in sheets)
                {
                    if (string.IsNullOrWhiteSpace(sheet.Revision))
                    {
                        warnings.Add($"Revision stamp check: Sheet {sheet.SheetNumber} has no current revision.");
                    }
                }
            }

            // The copy lets the combined file override the sheet-level tokens without changing the
            // shared project tokens that the IFC export also uses.
            Dictionary<string, string> combineTokens = CopyTokens(projectTokens);
            combineTokens["SheetNumber"] = "COMBINED";
            combineTokens["SheetName"] = string.IsNullOrWhiteSpace(preset.Name) ? "CombinedSet" : preset.Name;
            // Takes the first non-blank revision in sheet-number order. For example, revisions "",
            // "P02", "P03" give "P02", and all-blank gives an empty string.
            combineTokens["Revision"] = sheets.Select(s => s.Revision).FirstOrDefault(r => !string.IsNullOrWhiteSpace(r)) ?? string.Empty;
            combineTokens["Date"] = timestampUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            combineTokens["DateIso"] = timestampUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            string combinedBaseName = Iso19650NamingEngine.FormatFileName(preset.NamingTemplate, combineTokens, maxBaseNameLength: 180);
            string expectedPath = Path.Combine(outputDir, combinedBaseName + ".pdf");

            SheetMetadata firstSheet = sheets[0];
            // Paper names compare case-insensitively and orientation must match too. For example,
            // two landscape sheets and one portrait sheet of the same size count as mixed.
            bool homogeneous = sheets.All(s => string.Equals(s.DetectedPaperSize, firstSheet.DetectedPaperSize, StringComparison.OrdinalIgnoreCase)
                && s.IsLandscape == firstSheet.IsLandscape);

            // Mixed sets, or auto-detection turned off, use Default paper and Auto orientation. A
            // detected name that MapToExportPaperFormat does not list also yields Default.
            RevitExportPaperFormat paperFormat = preset.AutoDetectPaperSize && homogeneous
                ? MapToExportPaperFormat(firstSheet.DetectedPaperSize)
                : RevitExportPaperFormat.Default;

            PageOrientationType orientation = preset.AutoDetectPaperSize && homogeneous
                ? (firstSheet.IsLandscape ? PageOrientationType.Landscape : PageOrientationType.Portrait)
                : PageOrientationType.Auto;

            // For a mixed set the paper info reports only the sheet count, since no single size
            // describes it.
            string paperInfo = homogeneous ? FormatPaperInfo(firstSheet) : $"Mixed ({sheets.Count} sheets, Use Sheet Size)";

            return ExecuteWithDialogSuppression(revitCtx.UiApplication, preset.SuppressNonFatalWarnings, warnings, () =>
            {
                try
                {
                    PDFExportOptions pdfOptions = BuildPdfExportOptions(preset, paperFormat, orientation, combine: true, fileName: combinedBaseName);
                    List<ElementId> ids = sheets.Select(s => new ElementId(s.SheetId)).ToList();

                    // The combined file is written into outputDir under the FileName set in the
                    // options. Its ids come straight from the metadata rows.
                    bool success = doc.Export(outputDir, ids, pdfOptions);
                    string statusMessage = success
                        ? (warnings.Count > 0 ? $"Exported combined PDF ({sheets.Count} sheets) with {warnings.Count} warning(s)." : $"Exported combined PDF ({sheets.Count} sheets).")
                        : "Revit returned false during combined PDF export.";

                    // SheetId 0 marks an aggregate item. Unlike the single-sheet exports, the
                    // expected path is reported without checking what was written to disk.
                    return new DeliverableItemResult(
                        SheetId: 0,
                        SheetNumber: $"[{sheets.Count} Sheets]",
                        SheetName: combinedBaseName,
                        Format: DeliverableFormat.Pdf,
                        Succeeded: success,
                        OutputFilePath: expectedPath,
                        DetectedPaperInfo: paperInfo,
                        Message: statusMessage,
                        SuppressedWarnings: warnings);
                }
                catch (Exception ex)
                {
                    return new DeliverableItemResult(0, $"[{sheets.Count} Sheets]", combinedBaseName, DeliverableFormat.Pdf, false, expectedPath, paperInfo, "Combined PDF export failed: " + ex.Message, warnings);
                }
            });
        }, cancellationToken);
    }

    /// <summary>
    /// When auto-detection is on, paper format and orientation come from this sheet's own detected
    /// size. Otherwise Default paper and Auto orientation are used.
    /// </summary>
    private Task<DeliverableItemResult> ExportSingleSheetPdfAsync(
        DeliverablesExportPreset preset,
        string outputDir,
        SheetMetadata sheet,
        string baseFileName,
        CancellationToken cancellationToken)
    {
        return _dispatcher.DispatchAsync(ctx =>
        {
            RevitExecutionContext revitCtx = (RevitExecutionContext)ctx;
            RevitDoc doc = revitCtx.RequireActiveDocument();
            List<string> warnings = new();

            if (preset.VerifyRevisionStamp && string.IsNullOrWhiteSpace(sheet.Revision))
            {
                warnings.Add($"Revision stamp check: Sheet {sheet.SheetNumber} is missing SHEET_CURRENT_REVISION metadata.");
            }

            RevitExportPaperFormat paperFormat = preset.AutoDetectPaperSize
                ? MapToExportPaperFormat(sheet.DetectedPaperSize)
                : RevitExportPaperFormat.Default;
            PageOrientationType orientation = preset.AutoDetectPaperSize
                ? (sheet.IsLandscape ? PageOrientationType.Landscape : PageOrientationType.Portrait)
                : PageOrientationType.Auto;

            string paperInfo = FormatPaperInfo(sheet);
            string expectedPath = Path.Combine(outputDir, baseFileName + ".pdf");

            return ExecuteWithDialogSuppression(revitCtx.UiApplication, preset.SuppressNonFatalWarnings, warnings, () =>
            {
                try
                {
                    // Combine is set with one id, so the single sheet is written to the file named
                    // by FileName.
                    PDFExportOptions pdfOptions = BuildPdfExportOptions(preset, paperFormat, orientation, combine: true, fileName: baseFileName);
                    var ids = new List<ElementId> { new ElementId(sheet.SheetId) };

                    bool success = doc.Export(outputDir, ids, pdfOptions);
                    // The reported path may differ from expectedPath when the file on disk carries
                    // extra text after the base name; see ResolveActualOutputPath.
                    string outputPath = ResolveActualOutputPath(outputDir, baseFileName, ".pdf", expectedPath);

                    return new DeliverableItemResult(
                        SheetId: sheet.SheetId,
                        SheetNumber: sheet.SheetNumber,
                        SheetName: sheet.SheetName,
                        Format: DeliverableFormat.Pdf,
                        Succeeded: success,
                        OutputFilePath: outputPath,
                        DetectedPaperInfo: paperInfo,
                        Message: success
                            ? (warnings.Count > 0 ? $"Exported PDF with {warnings.Count} warning(s)." : "Exported PDF successfully.")
                            : "Revit returned false during PDF export.",
                        SuppressedWarnings: warnings);
                }
                catch (Exception ex)
                {
                    // On an exception the item is marked failed and reports the expected path
                    // unchecked, together with any warnings gathered so far.
                    return new DeliverableItemResult(sheet.SheetId, sheet.SheetNumber, sheet.SheetName, DeliverableFormat.Pdf, false, expectedPath, paperInfo, "PDF export failed: " + ex.Message, warnings);
                }
            });
        }, cancellationToken);
    }

    /// <summary>
    /// A named export setup is looked up by its trimmed name. A blank name, or a lookup that
    /// returns null, falls back to default DWGExportOptions, and only the not-found case adds a
    /// warning.
    /// </summary>
    private Task<DeliverableItemResult> ExportSingleSheetDwgAsync(
        DeliverablesExportPreset preset,
        string outputDir,
        SheetMetadata sheet,
        string baseFileName,
        CancellationToken cancellationToken)
    {
        return _dispatcher.DispatchAsync(ctx =>
        {
            RevitExecutionContext revitCtx = (RevitExecutionContext)ctx;
            RevitDoc doc = revitCtx.RequireActiveDocument();
            List<string> warnings = new();

            if (preset.VerifyRevisionStamp && string.IsNullOrWhiteSpace(sheet.Revision))
            {
                warnings.Add($"Revision stamp check: Sheet {sheet.SheetNumber} is missing SHEET_CURRENT_REVISION metadata.");
            }

            string paperInfo = FormatPaperInfo(sheet);
            string expectedPath = Path.Combine(outputDir, baseFileName + ".dwg");

            return ExecuteWithDialogSuppression(revitCtx.UiApplication, preset.SuppressNonFatalWarnings, warnings, () =>
            {
                try
                {
                    DWGExportOptions dwgOptions = null;
                    if (!string.IsNullOrWhiteSpace(preset.DwgSetupName))
                    {
                        dwgOptions = DWGExportOptions.GetPredefinedOptions(doc, preset.DwgSetupName.Trim());
                        if (dwgOptions is null)
                        {
                            warnings.Add($"DWG export setup '{preset.DwgSetupName}' was not found; fell back to default DWGExportOptions.");
                        }
                    }

                    dwgOptions ??= new DWGExportOptions();

                    var ids = new List<ElementId> { new ElementId(sheet.SheetId) };
                    // Unlike the PDF export, this overload takes the base file name directly
                    // instead of through options.
                    bool success = doc.Export(outputDir, baseFileName, ids, dwgOptions);
                    string outputPath = ResolveActualOutputPath(outputDir, baseFileName, ".dwg", expectedPath);

                    return new DeliverableItemResult(
                        SheetId: sheet.SheetId,
                        SheetNumber: sheet.SheetNumber,
                        SheetName: sheet.SheetName,
                        Format: DeliverableFormat.Dwg,
                        Succeeded: success,
                        OutputFilePath: outputPath,
                        DetectedPaperInfo: paperInfo,
                        Message: success
                            ? (warnings.Count > 0 ? $"Exported DWG with {warnings.Count} warning(s)." : "Exported DWG successfully.")
                            : "Revit returned false during DWG export.",
                        SuppressedWarnings: warnings);
                }
                catch (Exception ex)
                {
                    return new DeliverableItemResult(sheet.SheetId, sheet.SheetNumber, sheet.SheetName, DeliverableFormat.Dwg, false, expectedPath, paperInfo, "DWG export failed: " + ex.Message, warnings);
                }
            });
        }, cancellationToken);
    }

    /// <summary>
    /// The file name comes from the project tokens, with "MODEL" as sheet number and the document
    /// title as sheet name, or "RevitModel" when the title is blank. Revision is left empty and the
    /// date is the batch start.
    /// </summary>
    private Task<DeliverableItemResult> ExportModelIfcAsync(
        DeliverablesExportPreset preset,
        string outputDir,
        IReadOnlyDictionary<string, string> projectTokens,
        DateTimeOffset timestampUtc,
        CancellationToken cancellationToken)
    {
        return _dispatcher.DispatchAsync(ctx =>
        {
            RevitExecutionContext revitCtx = (RevitExecutionContext)ctx;
            RevitDoc doc = revitCtx.RequireActiveDocument();
            List<string> warnings = new();

            Dictionary<string, string> ifcTokens = CopyTokens(projectTokens);
            ifcTokens["SheetNumber"] = "MODEL";
            ifcTokens["SheetName"] = string.IsNullOrWhiteSpace(doc.Title) ? "RevitModel" : doc.Title;
            ifcTokens["Revision"] = string.Empty;
            ifcTokens["Date"] = timestampUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            ifcTokens["DateIso"] = timestampUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            string baseName = Iso19650NamingEngine.FormatFileName(preset.NamingTemplate, ifcTokens, maxBaseNameLength: 180);
            string ifcFileName = baseName + ".ifc";
            string expectedPath = Path.Combine(outputDir, ifcFileName);

            return ExecuteWithDialogSuppression(revitCtx.UiApplication, preset.SuppressNonFatalWarnings, warnings, () =>
            {
                // attemptResolveErrors is always true here, while non-fatal warnings follow the
                // preset. Its SuppressedWarnings and CapturedErrors are read back after the
                // export.
                var failuresPreprocessor = new BatchFailuresPreprocessor(
                    suppressWarnings: preset.SuppressNonFatalWarnings,
                    attemptResolveErrors: true);

                // The export runs inside a transaction that is rolled back whenever it is still
                // started afterwards, so model changes made while exporting are discarded.
                // SetClearAfterRollback drops failure messages left by that rollback.
                using var transaction = new RevitTransaction(doc, "RevitOps Batch IFC Export");
                FailureHandlingOptions failureOptions = transaction.GetFailureHandlingOptions();
                failureOptions.SetFailuresPreprocessor(failuresPreprocessor);
                failureOptions.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(failureOptions);

                try
                {
                    IFCExportOptions ifcOptions = BuildIfcExportOptions(preset.IfcVersion);

                    transaction.Start();
                    bool success = doc.Export(outputDir, ifcFileName, ifcOptions);
                    // The status check avoids calling RollBack on a transaction that is no longer
                    // in the started state after the export.
                    if (transaction.GetStatus() == TransactionStatus.Started)
                    {
                        transaction.RollBack();
                    }

                    // Preprocessor messages become item warnings. Captured errors get a "[Failure]
                    // " prefix to tell them apart from suppressed warnings.
                    warnings.AddRange(failuresPreprocessor.SuppressedWarnings);
                    if (failuresPreprocessor.CapturedErrors.Count > 0)
                    {
                        warnings.AddRange(failuresPreprocessor.CapturedErrors.Select(e => "[Failure] " + e));
                    }

                    // FileVersion shows the mapped enum value, so a blank or unknown version name
                    // in the preset appears as Default.
                    string statusMessage = success
                        ? $"Exported IFC ({ifcOptions.FileVersion}) successfully."
                        : "Revit returned false during IFC export.";

                    return new DeliverableItemResult(
                        SheetId: 0,
                        SheetNumber: "MODEL",
                        SheetName: doc.Title,
                        Format: DeliverableFormat.Ifc,
                        Succeeded: success,
                        OutputFilePath: expectedPath,
                        DetectedPaperInfo: $"IFC ({ifcOptions.FileVersion})",
                        Message: statusMessage,
                        SuppressedWarnings: warnings);
                }
                catch (Exception ex)
                {
                    // Rolls back here too, so a throwing export never leaves a started
                    // transaction. The paper info uses the preset's raw version name, or "Default"
                    // when it is null.
                    if (transaction.GetStatus() == TransactionStatus.Started)
                    {
                        transaction.RollBack();
                    }

                    warnings.AddRange(failuresPreprocessor.SuppressedWarnings);
                    return new DeliverableItemResult(0, "MODEL", doc.Title, DeliverableFormat.Ifc, false, expectedPath, "IFC (" + (preset.IfcVersion ?? "Default") + ")", "IFC export failed: " + ex.Message, warnings);
                }
            });
        }, cancellationToken);
    }

    // -------------------------------------------------------------------
    // Helpers
    // -------------------------------------------------------------------

    private static PDFExportOptions BuildPdfExportOptions(
        DeliverablesExportPreset preset,
        RevitExportPaperFormat paperFormat,
        PageOrientationType orientation,
        bool combine,
        string fileName)
    {
        // Centres each sheet and fits it to the page. Crop boundaries, reference planes and scope
        // boxes are hidden, unreferenced view tags are kept, and raster output is not forced. The
        // quality step comes from the preset DPI.
        return new PDFExportOptions
        {
            PaperFormat = paperFormat,
            PaperOrientation = orientation,
            PaperPlacement = PaperPlacementType.Center,
            ZoomType = ZoomType.FitToPage,
            ExportQuality = MapToPdfQuality(preset.PdfDpi),
            Combine = combine,
            FileName = fileName,
            HideCropBoundaries = true,
            HideReferencePlane = true,
            HideScopeBoxes = true,
            HideUnreferencedViewTags = false,
            AlwaysUseRaster = false
        };
    }

    private static IFCExportOptions BuildIfcExportOptions(string? ifcVersionName)
    {
        // Sets base quantities, first-level space boundaries and no wall or column splitting, then
        // adds named exporter options as string key and value pairs.
        var options = new IFCExportOptions
        {
            FileVersion = MapToIfcVersion(ifcVersionName),
            ExportBaseQuantities = true,
            SpaceBoundaryLevel = 1,
            WallAndColumnSplitting = false
        };

        options.AddOption("ExportInternalRevitPropertySets", "true");
        options.AddOption("ExportIFCCommonPropertySets", "true");
        options.AddOption("ExportBaseQuantities", "true");
        options.AddOption("UseActiveViewGeometry", "false");
        options.AddOption("Export2DElements", "false");

        return options;
    }

    /// <summary>
    /// Chooses sheets from a named set or the whole document and narrows them to filterIds when
    /// given. It then builds one row per sheet in sheet-number order, with a title-block lookup
    /// built once for all rows.
    /// </summary>
    private static List<SheetMetadata> CollectSheetsMetadata(
        RevitDoc doc,
        string? sheetSetName,
        HashSet<long>? filterIds)
    {
        IEnumerable<ViewSheet> sheets;

        if (!string.IsNullOrWhiteSpace(sheetSetName)
            && !string.Equals(sheetSetName, AllSheetsSetName, StringComparison.OrdinalIgnoreCase))
        {
            ViewSheetSet? match = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheetSet))
                .Cast<ViewSheetSet>()
                .FirstOrDefault(s => string.Equals(s.Name, sheetSetName, StringComparison.OrdinalIgnoreCase));

            // A set name with no case-insensitive match returns an empty list instead of falling
            // back to all sheets.
            if (match is null) return new List<SheetMetadata>();

            List<ViewSheet> setSheets = new();
            foreach (View view in match.Views)
            {
                if (view is ViewSheet s && !s.IsPlaceholder)
                {
                    setSheets.Add(s);
                }
            }
            sheets = setSheets;
        }
        else
        {
            // ToList runs the collector once, so the filter and sort below work on an in-memory
            // list.
            sheets = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(s => !s.IsPlaceholder)
                .ToList();
        }

        // filterIds narrows whichever source was chosen, and ids that are not among those sheets
        // are ignored.
        if (filterIds is not null)
        {
            sheets = sheets.Where(s => filterIds.Contains(s.Id.Value));
        }

        // Index placed title-blocks by their owner-view id so we can resolve the
        // canonical title-block dimensions per sheet without an inner Revit query per row.
        Dictionary<long, List<FamilyInstance>> titleBlocksBySheetId = new FilteredElementCollector(doc)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .OfClass(typeof(FamilyInstance))
            .WhereElementIsNotElementType()
            .Cast<FamilyInstance>()
            .Where(tb => tb.OwnerViewId != ElementId.InvalidElementId)
            .GroupBy(tb => tb.OwnerViewId.Value)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Project fields are read once for all rows. A blank project name falls back to the
        // document title, as in ReadProjectTokens.
        ProjectInfo? projectInfo = doc.ProjectInformation;
        string project = projectInfo?.Number ?? string.Empty;
        string projectName = !string.IsNullOrWhiteSpace(projectInfo?.Name) ? projectInfo!.Name : doc.Title;
        string originator = projectInfo?.OrganizationName ?? string.Empty;

        var rows = new List<SheetMetadata>();
        foreach (ViewSheet sheet in sheets.OrderBy(s => s.SheetNumber, StringComparer.OrdinalIgnoreCase))
        {
            // Each value falls back when missing or blank. Number and name fall back to the
            // sheet's own properties, while revision, revision date and drawn-by fall back to
            // empty strings.
            string sheetNumber = ReadStringParam(sheet, BuiltInParameter.SHEET_NUMBER, fallback: sheet.SheetNumber);
            string title = ReadStringParam(sheet, BuiltInParameter.SHEET_NAME, fallback: sheet.Name);
            string revision = ReadStringParam(sheet, BuiltInParameter.SHEET_CURRENT_REVISION, fallback: string.Empty);
            string revisionDate = ReadStringParam(sheet, BuiltInParameter.SHEET_CURRENT_REVISION_DATE, fallback: string.Empty);
            string drawnBy = ReadStringParam(sheet, BuiltInParameter.SHEET_DRAWN_BY, fallback: string.Empty);

            (double widthMm, double heightMm) = DetectTitleBlockDimensionsMm(sheet, titleBlocksBySheetId);

            // The row stores the matcher's width, height, name and orientation, not the raw
            // measurement. A sheet without a usable title block is passed to the matcher as 0 × 0.
            PaperSizeMatchResult paper = PaperSizeMatcher.Match(widthMm, heightMm, PaperSizeMatcher.DefaultToleranceMm);

            // Every non-empty sheet parameter is also exposed as a naming token, keyed by its name
            // with spaces removed.
            Dictionary<string, string> customTokens = ExtractCustomSheetTokens(sheet);

            rows.Add(new SheetMetadata(
                SheetId: sheet.Id.Value,
                UniqueId: sheet.UniqueId,
                SheetNumber: sheetNumber,
                SheetName: title,
                Revision: revision,
                RevisionDate: revisionDate,
                DrawnBy: drawnBy,
                ProjectNumber: project,
                ProjectName: projectName,
                Originator: originator,
                WidthMm: paper.WidthMm,
                HeightMm: paper.HeightMm,
                DetectedPaperSize: paper.PaperFormatName,
                IsLandscape: paper.IsLandscape,
                CustomTokens: customTokens));
        }

        return rows;
    }

    /// <summary>
    /// Returns the title-block size in millimetres, or (0, 0) when the sheet has no title block or
    /// no block yields a positive size.
    /// </summary>
    private static (double WidthMm, double HeightMm) DetectTitleBlockDimensionsMm(
        ViewSheet sheet,
        Dictionary<long, List<FamilyInstance>> titleBlocksBySheetId)
    {
        if (!titleBlocksBySheetId.TryGetValue(sheet.Id.Value, out List<FamilyInstance>? blocks) || blocks.Count == 0)
        {
            return (0, 0);
        }

        // Sheets should normally carry one Title Block; if several are present we pick the
        // one with the largest footprint as the canonical sheet outline.
        double selectedWidth = 0;
        double selectedHeight = 0;
        double selectedArea = 0;

        foreach (FamilyInstance block in blocks)
        {
            double widthInternal = 0;
            double heightInternal = 0;

            // These parameters hold Revit internal lengths in feet. For example, 1.378 ft converts
            // to about 420 mm below.
            Parameter? widthParam = block.get_Parameter(BuiltInParameter.SHEET_WIDTH);
            Parameter? heightParam = block.get_Parameter(BuiltInParameter.SHEET_HEIGHT);
            if (widthParam is not null && widthParam.HasValue &&
                heightParam is not null && heightParam.HasValue)
            {
                widthInternal = widthParam.AsDouble();
                heightInternal = heightParam.AsDouble();
            }

            if (widthInternal <= 0 || heightInternal <= 0)
            {
                // When the parameters are missing or not positive, the block's bounding box in the
                // sheet view supplies the size. Math.Abs keeps it positive whatever the corner
                // ordering.
                BoundingBoxXYZ? bb = block.get_BoundingBox(sheet);
                if (bb is not null)
                {
                    widthInternal = Math.Abs(bb.Max.X - bb.Min.X);
                    heightInternal = Math.Abs(bb.Max.Y - bb.Min.Y);
                }
            }

            // A block without a positive width and height from either source is skipped entirely.
            if (widthInternal <= 0 || heightInternal <= 0)
            {
                continue;
            }

            double widthMm = UnitUtils.ConvertFromInternalUnits(widthInternal, UnitTypeId.Millimeters);
            double heightMm = UnitUtils.ConvertFromInternalUnits(heightInternal, UnitTypeId.Millimeters);
            double area = widthMm * heightMm;
            // The strict comparison keeps the earlier block on ties. For example, blocks of 420 ×
            // 297 and 297 × 210 mm have areas 124740 and 62370, so the first is chosen.
            if (area > selectedArea)
            {
                selectedArea = area;
                selectedWidth = widthMm;
                selectedHeight = heightMm;
            }
        }

        return (selectedWidth, selectedHeight);
    }

    /// <summary>
    /// Keys compare case-insensitively, so template tokens match parameter names regardless of
    /// letter case.
    /// </summary>
    private static Dictionary<string, string> ExtractCustomSheetTokens(ViewSheet sheet)
    {
        var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (Parameter p in sheet.Parameters)
        {
            if (p?.Definition is null || !p.HasValue) continue;

            string name = p.Definition.Name;
            if (string.IsNullOrWhiteSpace(name)) continue;

            // String parameters give their raw text. Other storage types give their formatted
            // display value, for example a length with its units.
            string? value = p.StorageType == StorageType.String ? p.AsString() : p.AsValueString();

            if (string.IsNullOrWhiteSpace(value)) continue;

            // Tokenize the parameter key by stripping spaces so user-friendly Revit names
            // like "Sheet Issue Date" become "{SheetIssueDate}" inside the naming template.
            string tokenKey = name.Replace(" ", string.Empty);
            // When two names collide after stripping spaces, such as "Drawn By" and "DrawnBy", the
            // first parameter seen keeps the key.
            if (!tokens.ContainsKey(tokenKey))
            {
                tokens[tokenKey] = value;
            }
        }

        return tokens;
    }

    /// <summary>
    /// Holds the same project fields the metadata rows use, keyed for the naming template. The
    /// case-insensitive comparer lets "projectnumber" match as well.
    /// </summary>
    private static Dictionary<string, string> ReadProjectTokens(RevitDoc doc)
    {
        ProjectInfo? info = doc.ProjectInformation;
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ProjectNumber"] = info?.Number ?? string.Empty,
            ["ProjectName"] = !string.IsNullOrWhiteSpace(info?.Name) ? info!.Name! : doc.Title,
            ["Originator"] = info?.OrganizationName ?? string.Empty
        };
    }

    /// <summary>
    /// Returns the fallback when the parameter is absent or has no value, or when its string is
    /// null or whitespace.
    /// </summary>
    private static string ReadStringParam(Element element, BuiltInParameter bip, string fallback)
    {
        Parameter? p = element.get_Parameter(bip);
        if (p is null || !p.HasValue) return fallback;
        string? v = p.AsString();
        return string.IsNullOrWhiteSpace(v) ? fallback : v;
    }

    /// <summary>
    /// Suppresses native Revit warning dialogs for the duration of a batch export. Captured
    /// messages are added to the per-item warning list.
    /// </summary>
    private static TResult ExecuteWithDialogSuppression<TResult>(
        RevitUIApplication uiApp,
        bool suppressDialogs,
        List<string> capturedWarnings,
        Func<TResult> action)
    {
        // With suppression off, dialogs reach the user as usual and no dialog text is added to the
        // warnings.
        if (!suppressDialogs)
        {
            return action();
        }

        // A named local function, so the same delegate instance that was attached can be detached
        // in finally.
        void Handler(object? sender, DialogBoxShowingEventArgs e)
        {
            try
            {
                string dialogDescription;
                // The captured text depends on the dialog kind. Task dialogs and message boxes
                // include their message, while other dialogs record only their id.
                if (e is TaskDialogShowingEventArgs tdEvent)
                {
                    dialogDescription = tdEvent.DialogId + ": " + tdEvent.Message;
                }
                else if (e is MessageBoxShowingEventArgs mbEvent)
                {
                    dialogDescription = "MessageBox (" + mbEvent.DialogId + "): " + mbEvent.Message;
                }
                else
                {
                    dialogDescription = "Dialog (" + e.DialogId + ")";
                }

                capturedWarnings.Add("[Suppressed Dialog] " + dialogDescription);
                // OverrideResult answers the dialog with the given result so it is not shown and
                // the batch does not wait on it.
                e.OverrideResult(1);
            }
            catch
            {
                // Suppression is best-effort: on failure the dialog is left to Revit.
            }
        }

        // The handler is attached only while the action runs. finally detaches it even when the
        // action throws, so later dialogs are unaffected.
        uiApp.DialogBoxShowing += Handler;
        try
        {
            return action();
        }
        finally
        {
            uiApp.DialogBoxShowing -= Handler;
        }
    }

    /// <summary>
    /// Matches case-insensitively. Any name outside this list, including null or empty, maps to
    /// Default.
    /// </summary>
    private static RevitExportPaperFormat MapToExportPaperFormat(string? paperFormatName)
    {
        switch ((paperFormatName ?? string.Empty).ToUpperInvariant())
        {
            case "ISO_A0": return RevitExportPaperFormat.ISO_A0;
            case "ISO_A1": return RevitExportPaperFormat.ISO_A1;
            case "ISO_A2": return RevitExportPaperFormat.ISO_A2;
            case "ISO_A3": return RevitExportPaperFormat.ISO_A3;
            case "ISO_A4": return RevitExportPaperFormat.ISO_A4;
            case "ANSI_A": return RevitExportPaperFormat.ANSI_A;
            case "ANSI_B": return RevitExportPaperFormat.ANSI_B;
            case "ANSI_C": return RevitExportPaperFormat.ANSI_C;
            case "ANSI_D": return RevitExportPaperFormat.ANSI_D;
            case "ANSI_E": return RevitExportPaperFormat.ANSI_E;
            case "ARCH_A": return RevitExportPaperFormat.ARCH_A;
            case "ARCH_B": return RevitExportPaperFormat.ARCH_B;
            case "ARCH_C": return RevitExportPaperFormat.ARCH_C;
            case "ARCH_D": return RevitExportPaperFormat.ARCH_D;
            case "ARCH_E": return RevitExportPaperFormat.ARCH_E;
            case "ARCH_E1": return RevitExportPaperFormat.ARCH_E1;
            default: return RevitExportPaperFormat.Default;
        }
    }

    /// <summary>
    /// Builds a fresh case-insensitive copy, so callers can override keys without changing the
    /// shared project tokens.
    /// </summary>
    private static Dictionary<string, string> CopyTokens(IReadOnlyDictionary<string, string> source)
    {
        var copy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, string> pair in source)
        {
            copy[pair.Key] = pair.Value;
        }

        return copy;
    }

    /// <summary>
    /// Rounds up to the next supported step. For example, 100 gives DPI144, 200 gives DPI300, zero
    /// or negative gives DPI72, and anything above 2400 gives DPI4000.
    /// </summary>
    private static PDFExportQualityType MapToPdfQuality(int dpi)
    {
        return dpi switch
        {
            <= 72 => PDFExportQualityType.DPI72,
            <= 150 => PDFExportQualityType.DPI144,
            <= 300 => PDFExportQualityType.DPI300,
            <= 600 => PDFExportQualityType.DPI600,
            <= 1200 => PDFExportQualityType.DPI1200,
            <= 2400 => PDFExportQualityType.DPI2400,
            _ => PDFExportQualityType.DPI4000
        };
    }

    /// <summary>
    /// Trims and upper-cases the name, so "ifc2x3 " maps to IFC2x3. Blank and unknown names map to
    /// Default.
    /// </summary>
    private static RevitIFCVersion MapToIfcVersion(string? ifcVersionName)
    {
        if (string.IsNullOrWhiteSpace(ifcVersionName)) return RevitIFCVersion.Default;

        switch (ifcVersionName.Trim().ToUpperInvariant())
        {
            case "IFC2X2": return RevitIFCVersion.IFC2x2;
            case "IFC2X3": return RevitIFCVersion.IFC2x3;
            case "IFC2X3CV2": return RevitIFCVersion.IFC2x3CV2;
            case "IFC4": return RevitIFCVersion.IFC4;
            case "IFC4RV": return RevitIFCVersion.IFC4RV;
            case "IFC4DTV": return RevitIFCVersion.IFC4DTV;
            default: return RevitIFCVersion.Default;
        }
    }

    /// <summary>
    /// Omits the dimensions when either is not positive. Otherwise it rounds to whole millimetres,
    /// so 419.6 × 297.2 shows as 420 × 297.
    /// </summary>
    private static string FormatPaperInfo(SheetMetadata sheet)
    {
        string orientation = sheet.IsLandscape ? "Landscape" : "Portrait";
        if (sheet.WidthMm <= 0 || sheet.HeightMm <= 0)
        {
            return $"{sheet.DetectedPaperSize} ({orientation})";
        }

        return $"{sheet.DetectedPaperSize} ({sheet.WidthMm:0} × {sheet.HeightMm:0} mm, {orientation})";
    }

    /// <summary>
    /// When the expected file is absent, picks the most recently written file in the top directory
    /// matching the base name, any suffix and the extension. For example, base "A-101" with ".pdf"
    /// matches "A-101-rev.pdf".
    /// </summary>
    private static string ResolveActualOutputPath(string outputDir, string baseFileName, string extension, string expectedPath)
    {
        if (File.Exists(expectedPath)) return expectedPath;

        try
        {
            string? candidate = Directory
                .EnumerateFiles(outputDir, baseFileName + "*" + extension, SearchOption.TopDirectoryOnly)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
            if (!string.IsNullOrWhiteSpace(candidate))
            {
                return candidate;
            }
        }
        catch
        {
            // Resolution is informational: failing to enumerate never invalidates the
            // export result that was already returned by Revit, so we silently fall back.
        }

        // Reached when nothing matches or enumeration failed, so the caller always receives a
        // path.
        return expectedPath;
    }
}
