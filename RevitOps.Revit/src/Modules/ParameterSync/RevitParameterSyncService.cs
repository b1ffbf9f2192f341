/*
 * Moves element parameters between the building model and an Excel workbook in both directions.
 * For export, it lists schedules and populated categories as sources, captures one row per element
 * for a chosen profile and writes that table to a workbook. For import, it reads the workbook,
 * captures fresh values only for the elements its rows point to, and hands both sets to the diff
 * engine. Approved, matched diff items are then written inside one named transaction, and every
 * commit path ends by exporting an audit report. All model reads and writes run inside callbacks
 * given to the event dispatcher, while workbook, preset and audit I/O happen outside them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using RevitOps.Core.Abstractions;
using RevitOps.Core.Engines;
using RevitOps.Core.Models.Licensing;
using RevitOps.Core.Models.ParameterSync;
using RevitOps.Excel;
using RevitOps.Revit.Threading;

namespace RevitOps.Revit.Modules.ParameterSync;

/// <summary>
/// Revit-hosted implementation of the Excel parameter synchronization service,
/// executing data extraction and transactional commits cleanly on the main Revit thread.
/// </summary>
public sealed class RevitParameterSyncService : IParameterSyncService
{
    /// <summary>Preset category for export and sync settings profiles.</summary>
    public const string PresetCategory = "ParameterSyncProfiles";

    /// <summary>Transaction name for committing parameter spreadsheet modifications.</summary>
    public const string CommitTransactionName = "RevitOps: Excel Parameter Sync";

    // Model categories offered as category sync sources
    private static readonly BuiltInCategory[] CommonModelCategories =
    {
        BuiltInCategory.OST_Walls,
        BuiltInCategory.OST_Floors,
        BuiltInCategory.OST_Ceilings,
        BuiltInCategory.OST_Doors,
        BuiltInCategory.OST_Windows,
        BuiltInCategory.OST_Rooms,
        BuiltInCategory.OST_Areas,
        BuiltInCategory.OST_Roofs,
        BuiltInCategory.OST_Stairs
    };

    /// <summary>
    /// Every model query and the commit transaction are routed through this dispatcher; the
    /// Document is only obtained from the context it passes to each callback.
    /// </summary>
    private readonly IRevitEventDispatcher _dispatcher;
    /// <summary>
    /// Consulted only by the commit path, to require the ModelCommit feature before any write.
    /// </summary>
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Holds saved profiles under PresetCategory: export saves the updated profile, and import
    /// loads one by the profile id stored in the workbook metadata.
    /// </summary>
    private readonly IExportPresetStore _presetStore;

    /// <summary>
    /// Initializes a new instance of the <see cref="RevitParameterSyncService"/> class.
    /// </summary>
    public RevitParameterSyncService(
        IRevitEventDispatcher dispatcher,
        ILicenseService licenseService,
        IExportPresetStore presetStore)
    {
        // The null checks make construction fail at once instead of failing later inside a
        // dispatched callback.
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        _presetStore = presetStore ?? throw new ArgumentNullException(nameof(presetStore));
    }

    /// <inheritdoc />
    public Task<IReadOnlyList<SyncSourceDescriptor>> ListAvailableSourcesAsync(
        CancellationToken cancellationToken = default)
    {
        // Returns schedules first, sorted by name, followed by the non-empty categories from
        // CommonModelCategories, sorted by display name; the two groups are sorted separately and
        // never interleaved.
        return _dispatcher.DispatchAsync<IReadOnlyList<SyncSourceDescriptor>>(context =>
        {
            Document doc = ((RevitExecutionContext)context).RequireActiveDocument();
            List<SyncSourceDescriptor> results = new List<SyncSourceDescriptor>();

            // 1. Discover non-template ViewSchedules
            IEnumerable<ViewSchedule> schedules = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewSchedule))
                .Cast<ViewSchedule>()
                .Where(vs => !vs.IsTemplate && !vs.IsTitleblockRevisionSchedule && !vs.IsInternalKeynoteSchedule)
                .OrderBy(vs => vs.Name, StringComparer.OrdinalIgnoreCase);

            // Templates, title block revision schedules and internal keynote schedules are
            // filtered out above, so they are never offered as sources.
            foreach (ViewSchedule vs in schedules)
            {
                // Counts non-type elements visible in the schedule view, using the same collector
                // shape that CollectElementsForProfile uses, so the count matches the rows an
                // export of this schedule would produce.
                int count = new FilteredElementCollector(doc, vs.Id).WhereElementIsNotElementType().GetElementCount();
                // The source id is the schedule's ElementId as an invariant integer string, which
                // CollectElementsForProfile parses back with long.TryParse.
                results.Add(new SyncSourceDescriptor(
                    SyncSourceKind.Schedule,
                    vs.Id.Value.ToString(CultureInfo.InvariantCulture),
                    "[Schedule] " + vs.Name,
                    count));
            }

            // 2. Discover active categories containing elements
            List<SyncSourceDescriptor> catResults = new List<SyncSourceDescriptor>();
            // Categories are probed in the fixed CommonModelCategories order and only reordered by
            // name after the loop.
            foreach (BuiltInCategory bic in CommonModelCategories)
            {
                Category cat = Category.GetCategory(doc, bic);
                // GetCategory yields null when the document has no such category, and that
                // category is skipped rather than listed with zero elements.
                if (cat == null)
                {
                    continue;
                }

                int count = new FilteredElementCollector(doc)
                    .OfCategory(bic)
                    .WhereElementIsNotElementType()
                    .GetElementCount();

                // Categories with no placed instances are left out, so a model containing only
                // walls and doors lists just those two categories.
                if (count > 0)
                {
                    // The source id is the enum member name, for example OST_Walls, which
                    // CollectElementsForProfile parses back with Enum.TryParse.
                    catResults.Add(new SyncSourceDescriptor(
                        SyncSourceKind.Category,
                        bic.ToString(),
                        "[Category] " + cat.Name,
                        count));
                }
            }

            results.AddRange(catResults.OrderBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase));
            return results;
        }, cancellationToken);
    }

    /// <inheritdoc />
    public Task<ParameterTableSnapshot> CaptureSnapshotAsync(
        SyncLinkProfile profile,
        CancellationToken cancellationToken = default)
    {
        if (profile == null)
        {
            throw new ArgumentNullException(nameof(profile));
        }

        // Element collection and snapshot building happen inside one dispatched callback, so the
        // elements and their values are read against the same document state.
        return _dispatcher.DispatchAsync(context =>
        {
            Document doc = ((RevitExecutionContext)context).RequireActiveDocument();

            (IList<Element> elements, HashSet<long> scheduleParamIds) =
                CollectElementsForProfile(doc, profile);

            // An explicit included-name list wins over schedule filtering: when it has entries,
            // the schedule field ids are dropped below; when it is null or empty, the name filter
            // is null and the schedule's visible fields, if any, decide which parameters are
            // captured.
            HashSet<string> includedNames = profile.IncludedParameterNames != null &&
                                            profile.IncludedParameterNames.Count > 0
                ? new HashSet<string>(profile.IncludedParameterNames, StringComparer.OrdinalIgnoreCase)
                : null;

            // The snapshot's source name falls back to the raw SourceId when the profile has no
            // readable display name.
            return BuildSnapshotFromElements(
                doc,
                elements,
                profile.ProfileId,
                string.IsNullOrWhiteSpace(profile.SourceDisplayName)
                    ? profile.SourceId
                    : profile.SourceDisplayName,
                profile.IncludeInstanceParameters,
                profile.IncludeTypeParameters,
                includedNames,
                includedNames == null ? scheduleParamIds : null);
        }, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<string> ExportToExcelAsync(
        SyncLinkProfile profile,
        string outputXlsxPath,
        CancellationToken cancellationToken = default)
    {
        if (profile == null)
        {
            throw new ArgumentNullException(nameof(profile));
        }

        if (string.IsNullOrWhiteSpace(outputXlsxPath))
        {
            throw new ArgumentException("Output Excel path is required.", nameof(outputXlsxPath));
        }

        // The snapshot is captured through the dispatcher first; the workbook is written only
        // after that await returns, outside the model callback.
        ParameterTableSnapshot snapshot = await CaptureSnapshotAsync(profile, cancellationToken)
            .ConfigureAwait(false);

        // The path returned by the writer, not the requested path, is what gets recorded in the
        // profile and returned to the caller.
        string savedPath = ExcelWorkbookWriter.Write(snapshot, outputXlsxPath);

        // Update profile's last export path and save back to presets
        SyncLinkProfile updatedProfile = profile with { LastExcelPath = savedPath };
        // The with expression copies the record, so the caller's profile keeps its old
        // LastExcelPath. Only the stored preset receives the new path, and only when the profile
        // has a non-blank id to key it under.
        if (!string.IsNullOrWhiteSpace(updatedProfile.ProfileId))
        {
            await _presetStore.SavePresetAsync(PresetCategory, updatedProfile.ProfileId, updatedProfile, cancellationToken)
                .ConfigureAwait(false);
        }

        return savedPath;
    }

    /// <inheritdoc />
    public async Task<ParameterDiffReport> PreviewImportDiffAsync(
        string xlsxPath,
        SyncLinkProfile profile = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(xlsxPath))
        {
            throw new ArgumentException("Excel file path is required.", nameof(xlsxPath));
        }

        // 1. Read edited Excel file
        ExcelReadResult readResult = ExcelWorkbookReader.Read(xlsxPath);

        // 2. Resolve profile settings to guide filtering
        SyncLinkProfile effectiveProfile = profile;
        // An explicit profile argument wins; otherwise the profile id carried in the workbook
        // metadata is looked up in the preset store. If neither yields a profile, both include
        // flags below default to true.
        if (effectiveProfile == null && !string.IsNullOrWhiteSpace(readResult.Metadata.ProfileId))
        {
            effectiveProfile = await _presetStore.LoadPresetAsync<SyncLinkProfile>(
                PresetCategory,
                readResult.Metadata.ProfileId,
                cancellationToken).ConfigureAwait(false);
        }

        bool includeInstance = effectiveProfile?.IncludeInstanceParameters ?? true;
        bool includeType = effectiveProfile?.IncludeTypeParameters ?? true;

        // The workbook's column headers become a case-insensitive filter, so the current snapshot
        // holds only parameters the sheet can be compared against; an empty header set is passed
        // as null, meaning no name filter at all.
        HashSet<string> requestedColumns = new HashSet<string>(
            readResult.ParameterColumns,
            StringComparer.OrdinalIgnoreCase);

        // 3. Query current Revit model state strictly covering unique IDs from Excel rows
        ParameterTableSnapshot currentSnapshot = await _dispatcher.DispatchAsync(context =>
        {
            Document doc = ((RevitExecutionContext)context).RequireActiveDocument();

            // Collect unique resolving elements from Excel rows
            HashSet<long> seenIds = new HashSet<long>();
            List<Element> targetElements = new List<Element>();

            // Each row is resolved by UniqueId first, then by ElementId. Rows that match nothing
            // contribute no element, and several rows naming the same element add it once because
            // seenIds keys on the element id.
            foreach (ExcelImportedRow row in readResult.Rows)
            {
                Element el = ResolveElement(doc, row.UniqueId, row.ElementId);
                if (el != null && seenIds.Add(el.Id.Value))
                {
                    targetElements.Add(el);
                }
            }

            // Schedule field filtering is not applied here, since the last argument is null and
            // the workbook headers already define the columns. The profile id and source name fall
            // back to workbook metadata, and the source name finally to the file name.
            return BuildSnapshotFromElements(
                doc,
                targetElements,
                effectiveProfile?.ProfileId ?? readResult.Metadata.ProfileId ?? string.Empty,
                effectiveProfile?.SourceDisplayName ?? readResult.Metadata.SourceName ?? Path.GetFileName(xlsxPath),
                includeInstance,
                includeType,
                requestedColumns.Count > 0 ? requestedColumns : null,
                null);

        }, cancellationToken).ConfigureAwait(false);

        // 4. Compute diff between Excel rows and the current model state
        return ParameterDiffEngine.ComputeDiff(
            readResult.Rows,
            currentSnapshot,
            xlsxPath,
            null);
    }

    /// <inheritdoc />
    public async Task<ParameterCommitReport> CommitApprovedDiffsAsync(
        ParameterDiffReport diffReport,
        string auditOutputDirectory,
        CancellationToken cancellationToken = default)
    {
        if (diffReport == null)
        {
            throw new ArgumentNullException(nameof(diffReport));
        }

        if (string.IsNullOrWhiteSpace(auditOutputDirectory))
        {
            throw new ArgumentException("Audit output directory is required.", nameof(auditOutputDirectory));
        }

        // Guard: commit writes back to Revit, so require the ModelCommit entitlement
        // before opening a Revit transaction.
        if (!_licenseService.IsFeatureEnabled(ProductFeature.ParameterSyncCommit))
        {
            throw new InvalidOperationException(
                "RevitOps is running in Read-Only Audit Mode. Activate a valid license to " +
                "commit parameter edits to Revit.");
        }

        // Identify approved items
        List<ParameterDiffItem> approvedItems = diffReport.Items
            .Where(i => i.IsApproved && i.ValidationStatus == DiffValidationStatus.Ok)
            .ToList();

        // The timestamp is taken once, before any model work, and is shared by the empty report
        // and the full report.
        DateTimeOffset committedAtUtc = DateTimeOffset.UtcNow;

        // Only items that are both approved and Matched reach this point. If none do, no
        // transaction is opened, and an audit report with zero totals is still written and its
        // result returned.
        if (approvedItems.Count == 0)
        {
            ParameterCommitReport emptyReport = new ParameterCommitReport(
                committedAtUtc,
                diffReport.DocumentTitle,
                CommitTransactionName,
                0,
                0,
                0,
                null,
                null,
                Array.Empty<ParameterCommitEntry>());

            return await AuditReportExporter
                .ExportAsync(emptyReport, auditOutputDirectory, cancellationToken)
                .ConfigureAwait(false);
        }

        // 5. Perform write-back safely in a Revit Transaction
        TransactionOutcome<(string DocumentTitle, IReadOnlyList<ParameterCommitEntry> Entries)> applyOutcome =
            await _dispatcher.DispatchInTransactionAsync(
                transactionName: CommitTransactionName,
                func: context =>
                {
                    Document doc = ((RevitExecutionContext)context).RequireActiveDocument();
                    // Each approved item yields exactly one entry, in list order.
                    // ApplySingleDiffItem returns failed entries for missing elements, missing or
                    // read-only parameters, unparsable values and exceptions thrown while setting,
                    // so one bad value does not stop the rest of the batch.
                    List<ParameterCommitEntry> entries = new List<ParameterCommitEntry>(approvedItems.Count);

                    foreach (ParameterDiffItem item in approvedItems)
                    {
                        ParameterCommitEntry entry = ApplySingleDiffItem(doc, item);
                        entries.Add(entry);
                    }

                    // The document title is read inside the callback because the Document is only
                    // reachable there.
                    return (DocumentTitle: doc.Title, Entries: (IReadOnlyList<ParameterCommitEntry>)entries);
                },
                suppressNonFatalWarnings: true,
                cancellationToken: cancellationToken).ConfigureAwait(false);

        string finalDocTitle;
        IReadOnlyList<ParameterCommitEntry> finalEntries;

        // On commit, the title and entries come from the callback; a null title falls back to the
        // diff report's title and null entries to an empty list.
        if (applyOutcome.Committed)
        {
            finalDocTitle = applyOutcome.Value.DocumentTitle ?? diffReport.DocumentTitle;
            finalEntries = applyOutcome.Value.Entries ?? Array.Empty<ParameterCommitEntry>();
        }
        else
        {
            // Transaction rolled back or failed
            finalDocTitle = diffReport.DocumentTitle;
            // A rolled-back transaction undoes every assignment, so all approved items are
            // reported as not applied with the same reason, including items whose own Set calls
            // had succeeded.
            string rollbackReason = string.IsNullOrWhiteSpace(applyOutcome.ErrorMessage)
                ? "Transaction rolled back."
                : "Transaction rolled back: " + applyOutcome.ErrorMessage;

            finalEntries = approvedItems
                .Select(i => new ParameterCommitEntry(
                    i.ElementId,
                    i.UniqueId,
                    i.ParameterName,
                    i.OldValue,
                    i.NewValue,
                    false,
                    rollbackReason))
                .ToList();
        }

        // Totals are derived from the entries: with 5 entries of which 3 were applied, the report
        // shows 5 total, 3 applied and 2 failed.
        int appliedCount = finalEntries.Count(e => e.Applied);
        int failedCount = finalEntries.Count - appliedCount;

        ParameterCommitReport finalReport = new ParameterCommitReport(
            committedAtUtc,
            finalDocTitle,
            CommitTransactionName,
            finalEntries.Count,
            appliedCount,
            failedCount,
            null,
            null,
            finalEntries);

        // 6. Write Audit Report Log and return
        return await AuditReportExporter
            .ExportAsync(finalReport, auditOutputDirectory, cancellationToken)
            .ConfigureAwait(false);
    }

    // ------------------------------------------------------------------------
    // Internal element collection & extraction logic
    // ------------------------------------------------------------------------

    private static (IList<Element> Elements, HashSet<long> ScheduleParamIds) CollectElementsForProfile(
        Document doc,
        SyncLinkProfile profile)
    {
        // Resolves a profile's source into the elements to export and, for schedules only, the ids
        // of parameters shown as visible schedule fields. Category sources always return null for
        // that set, so no field filter applies to them.
        if (profile.SourceKind == SyncSourceKind.Schedule)
        {
            // A non-numeric schedule id raises an exception instead of producing an empty result.
            if (!long.TryParse(profile.SourceId, NumberStyles.Integer, CultureInfo.InvariantCulture, out long scheduleIntId))
            {
                throw new InvalidOperationException($"Invalid schedule ElementId '{profile.SourceId}'.");
            }

            // The as-cast turns an id that points at any element other than a ViewSchedule into
            // the same not-found error.
            ViewSchedule schedule = doc.GetElement(new ElementId(scheduleIntId)) as ViewSchedule;
            if (schedule == null)
            {
                throw new InvalidOperationException(
                    $"ViewSchedule (Id={scheduleIntId}) was not found in the active document.");
            }

            // Use Revit's native engine to compute schedule rows reliably
            IList<Element> elements = new FilteredElementCollector(doc, schedule.Id)
                .WhereElementIsNotElementType()
                .ToElements();

            HashSet<long> paramIds = new HashSet<long>();
            ScheduleDefinition definition = schedule.Definition;
            // Fields are walked in display order; hidden fields and fields whose ParameterId is
            // InvalidElementId contribute no id.
            if (definition != null)
            {
                IList<ScheduleFieldId> fieldIds = definition.GetFieldOrder();
                foreach (ScheduleFieldId fieldId in fieldIds)
                {
                    ScheduleField field = definition.GetField(fieldId);
                    if (field != null && !field.IsHidden && field.ParameterId != ElementId.InvalidElementId)
                    {
                        paramIds.Add(field.ParameterId.Value);
                    }
                }
            }

            // An empty id set is returned as null, so a schedule with no qualifying fields exports
            // every parameter instead of none.
            return (elements, paramIds.Count > 0 ? paramIds : null);
        }

        // Collector by Category
        if (Enum.TryParse(profile.SourceId, true, out BuiltInCategory bic))
        {
            // This path handles the enum names that ListAvailableSourcesAsync produces; the parse
            // ignores case.
            IList<Element> catElements = new FilteredElementCollector(doc)
                .OfCategory(bic)
                .WhereElementIsNotElementType()
                .ToElements();

            return (catElements, null);
        }

        // If the enum parse fails, a numeric SourceId is used as a category ElementId.
        if (long.TryParse(profile.SourceId, NumberStyles.Integer, CultureInfo.InvariantCulture, out long catIntId))
        {
            IList<Element> catElements = new FilteredElementCollector(doc)
                .OfCategoryId(new ElementId(catIntId))
                .WhereElementIsNotElementType()
                .ToElements();

            return (catElements, null);
        }

        // Any other identifier cannot be mapped to a collector and is rejected.
        throw new InvalidOperationException($"Unsupported category source identifier '{profile.SourceId}'.");
    }

    /// <summary>
    /// Turns elements into one row each plus a shared column list. Columns are keyed
    /// case-insensitively on first sight of a name, so 'Mark' and 'MARK' share one column. Both
    /// export capture and import comparison use this method, so both produce the same cell formats.
    /// </summary>
    private static ParameterTableSnapshot BuildSnapshotFromElements(
        Document doc,
        IList<Element> elements,
        string profileId,
        string sourceName,
        bool includeInstanceParameters,
        bool includeTypeParameters,
        HashSet<string> includedParameterNames,
        HashSet<long> scheduleParameterIds)
    {
        Dictionary<string, ColumnTracker> columnTrackers = new Dictionary<string, ColumnTracker>(StringComparer.OrdinalIgnoreCase);
        List<string> orderedColumnNames = new List<string>();
        List<ElementParameterRow> rows = new List<ElementParameterRow>(elements.Count);

        foreach (Element element in elements)
        {
            // Fetch Type Element when requested
            ElementId typeId = element.GetTypeId();
            // Elements with no type, or whose type id resolves to something other than an
            // ElementType, get a null type: they contribute no type parameters and show their own
            // name as the type name.
            ElementType typeElement = typeId != ElementId.InvalidElementId
                ? doc.GetElement(typeId) as ElementType
                : null;

            // Example: family 'Basic Door' with type '900x2100' becomes 'Basic Door: 900x2100'; a
            // type with a blank FamilyName shows just its type name.
            string typeName = typeElement != null
                ? (string.IsNullOrWhiteSpace(typeElement.FamilyName)
                    ? typeElement.Name
                    : $"{typeElement.FamilyName}: {typeElement.Name}")
                : element.Name;

            Dictionary<string, ParameterCellSnapshot> extractedParams = new Dictionary<string, ParameterCellSnapshot>(
                StringComparer.OrdinalIgnoreCase);

            // Instance parameters are extracted before type parameters, and the extractor skips
            // names already on the row, so the instance value wins when both carry the same name.
            if (includeInstanceParameters)
            {
                ExtractParametersFromElement(
                    doc,
                    element,
                    isTypeParameter: false,
                    includedParameterNames,
                    scheduleParameterIds,
                    extractedParams,
                    columnTrackers,
                    orderedColumnNames);
            }

            if (includeTypeParameters && typeElement != null)
            {
                ExtractParametersFromElement(
                    doc,
                    typeElement,
                    isTypeParameter: true,
                    includedParameterNames,
                    scheduleParameterIds,
                    extractedParams,
                    columnTrackers,
                    orderedColumnNames);
            }

            // Category and type names are stored as empty strings rather than null.
            rows.Add(new ElementParameterRow(
                element.Id.Value,
                element.UniqueId,
                element.Category?.Name ?? string.Empty,
                typeName ?? string.Empty,
                extractedParams));
        }

        // Build immutable column definitions
        IReadOnlyList<ParameterColumnDefinition> columns = orderedColumnNames
            .Select(name => columnTrackers[name].ToDefinition())
            .OrderBy(c => c.IsReadOnly) // read-only bubble to end
            .ThenBy(c => c.IsTypeParameter) // instance first, type later
            .ThenBy(c => c.ParameterName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Columns reach the snapshot sorted editable before read-only, then instance before type,
        // then by name: an editable instance 'Comments' precedes an editable type 'Cost', which
        // precedes a read-only 'Area'.
        return new ParameterTableSnapshot(
            doc.Title,
            profileId,
            sourceName,
            DateTimeOffset.UtcNow,
            columns,
            rows);
    }

    /// <summary>
    /// Adds the qualifying parameters of one element, either the instance or its type, to the row
    /// and registers new columns. A parameter is skipped when it has no definition, no storage, a
    /// blank name, a name outside the include list, an id outside the schedule field ids, or a name
    /// already on the row.
    /// </summary>
    private static void ExtractParametersFromElement(
        Document doc,
        Element sourceElement,
        bool isTypeParameter,
        HashSet<string> includedParameterNames,
        HashSet<long> scheduleParameterIds,
        Dictionary<string, ParameterCellSnapshot> rowParams,
        Dictionary<string, ColumnTracker> columnTrackers,
        List<string> orderedColumnNames)
    {
        foreach (Parameter param in sourceElement.Parameters)
        {
            if (param.Definition == null || param.StorageType == StorageType.None)
            {
                continue;
            }

            string paramName = param.Definition.Name;
            if (string.IsNullOrWhiteSpace(paramName))
            {
                continue;
            }

            // Filter by included list
            if (includedParameterNames != null && !includedParameterNames.Contains(paramName))
            {
                continue;
            }

            // Filter by schedule fields Id
            if (scheduleParameterIds != null && !scheduleParameterIds.Contains(param.Id.Value))
            {
                continue;
            }

            // Avoid duplicate parameter names on the same row (instance params take precedence over type)
            if (rowParams.ContainsKey(paramName))
            {
                continue;
            }

            // The value type decides formatting: Yes/No integers become Yes/No text, and other
            // kinds keep a display string plus an invariant raw string.
            ParameterValueType valueType = MapParameterValueType(param, out string forgeSpecId);
            (string displayValue, string rawStableValue) = ExtractParameterValues(param, valueType);
            bool isReadOnly = param.IsReadOnly;

            rowParams[paramName] = new ParameterCellSnapshot(
                paramName,
                displayValue,
                rawStableValue,
                valueType,
                isReadOnly,
                isTypeParameter);

            // Track column metadata
            if (!columnTrackers.TryGetValue(paramName, out ColumnTracker tracker))
            {
                // The unit symbol and spec id come from the first parameter seen under this name;
                // later occurrences never change them.
                string unitSymbol = TryResolveUnitSymbol(doc, param);

                // The column's instance or type flag is likewise fixed by the first element that
                // contributes the name.
                tracker = new ColumnTracker(
                    paramName,
                    valueType,
                    isTypeParameter,
                    isReadOnly,
                    unitSymbol,
                    forgeSpecId);

                columnTrackers[paramName] = tracker;
                orderedColumnNames.Add(paramName);
            }
            else
            {
                // A column stays read-only only while every occurrence seen so far is read-only; a
                // single writable occurrence makes it editable for the rest of the snapshot.
                if (!isReadOnly)
                {
                    tracker.AllObservedReadOnly = false;
                }
            }
        }
    }

    /// <summary>
    /// Classifies a parameter by its storage type and uses the spec only to tell Yes/No integers
    /// from plain integers. The spec's TypeId string is passed out as well, or null when the spec
    /// is absent or its id is blank.
    /// </summary>
    private static ParameterValueType MapParameterValueType(Parameter param, out string forgeSpecId)
    {
        ForgeTypeId dataType = null;
        try
        {
            // Any exception from reading the data type is swallowed, leaving the spec unknown
            // rather than failing the whole extraction.
            dataType = param.Definition?.GetDataType();
        }
        catch
        {
            dataType = null;
        }

        forgeSpecId = dataType != null && !string.IsNullOrWhiteSpace(dataType.TypeId)
            ? dataType.TypeId
            : null;

        switch (param.StorageType)
        {
            case StorageType.String:
                return ParameterValueType.Text;

            case StorageType.Integer:
                {
                    // Only the Yes/No spec changes an integer's classification; every other
                    // integer spec stays Integer.
                    if (dataType != null && dataType == SpecTypeId.Boolean.YesNo)
                    {
                        return ParameterValueType.YesNo;
                    }

                    return ParameterValueType.WholeNumber;
                }

            case StorageType.Double:
                return ParameterValueType.RealNumber;

            case StorageType.ElementId:
                return ParameterValueType.ElementId;

            case StorageType.None:
            default:
                return ParameterValueType.Text;
        }
    }

    /// <summary>
    /// Produces a display string for the sheet and a culture-independent raw string for comparison.
    /// For text parameters both are the same string, with null becoming empty.
    /// </summary>
    private static (string DisplayValue, string RawStableValue) ExtractParameterValues(
        Parameter param,
        ParameterValueType valueType)
    {
        switch (param.StorageType)
        {
            case StorageType.String:
                {
                    string str = param.AsString() ?? string.Empty;
                    return (str, str);
                }

            case StorageType.Integer:
                {
                    int intVal = param.AsInteger();

                    // Any non-zero integer counts as Yes, so a stored 2 reads back as 'Yes' with
                    // raw value '1'.
                    if (valueType == ParameterValueType.YesNo)
                    {
                        bool boolVal = intVal != 0;
                        return (boolVal ? "Yes" : "No", boolVal ? "1" : "0");
                    }

                    string rawStr = intVal.ToString(CultureInfo.InvariantCulture);
                    // AsValueString formats the value with document units; when it yields blank
                    // text, the raw number is shown instead.
                    string str = param.AsValueString();
                    return (string.IsNullOrWhiteSpace(str) ? rawStr : str, rawStr);
                }

            case StorageType.Double:
                {
                    double dblVal = param.AsDouble();
                    // G17 with the invariant culture round-trips the stored double exactly, in the
                    // API's internal units and independent of the display format. For example, 3.5
                    // gives raw '3.5' while the display string follows project units.
                    string rawStr = dblVal.ToString("G17", CultureInfo.InvariantCulture);
                    string str = param.AsValueString();
                    return (string.IsNullOrWhiteSpace(str) ? rawStr : str, rawStr);
                }

            case StorageType.ElementId:
                {
                    // Element ids are shown and stored as the plain id number, with the same text
                    // in both slots.
                    long eidVal = param.AsElementId().Value;
                    string rawStr = eidVal.ToString(CultureInfo.InvariantCulture);
                    return (rawStr, rawStr);
                }

            default:
                return (string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Returns a unit label only for measurable double parameters, using the document's format
    /// options for that spec. Text, integers, ids, non-measurable doubles, specs without a symbol
    /// and any exception all give null.
    /// </summary>
    private static string TryResolveUnitSymbol(Document doc, Parameter param)
    {
        if (param.StorageType != StorageType.Double)
        {
            return null;
        }

        try
        {
            ForgeTypeId dataType = param.Definition?.GetDataType();
            if (dataType == null || !UnitUtils.IsMeasurableSpec(dataType))
            {
                return null;
            }

            FormatOptions formatOptions = doc.GetUnits().GetFormatOptions(dataType);
            ForgeTypeId unitTypeId = formatOptions.GetSymbolTypeId();
            if (unitTypeId != null && !unitTypeId.Empty())
            {
                return LabelUtils.GetLabelForSymbol(unitTypeId);
            }
        }
        catch
        {
            // Safe fallback
        }

        return null;
    }

    // ------------------------------------------------------------------------
    // Revit write-back single item commit logic
    // ------------------------------------------------------------------------

    private static ParameterCommitEntry ApplySingleDiffItem(Document doc, ParameterDiffItem item)
    {
        // Runs inside the commit transaction once per approved item and reports every outcome as
        // an entry, so the caller can count results without handling per-item exceptions.
        Element element = ResolveElement(doc, item.UniqueId, item.ElementId);
        if (element == null)
        {
            // With no element resolved, the entry can only echo the ids stored on the diff item;
            // later entries carry the resolved element's ids instead.
            return new ParameterCommitEntry(
                item.ElementId,
                item.UniqueId,
                item.ParameterName,
                item.OldValue,
                item.NewValue,
                false,
                "Element was not found in the active Revit document.");
        }

        // The parameter is looked up on the side the item names first and then on the other side,
        // so an item marked as a type parameter can still find an instance parameter of that name,
        // and vice versa.
        Parameter param = ResolveTargetParameter(doc, element, item.ParameterName, item.IsTypeParameter);
        if (param == null)
        {
            return new ParameterCommitEntry(
                element.Id.Value,
                element.UniqueId,
                item.ParameterName,
                item.OldValue,
                item.NewValue,
                false,
                $"Parameter '{item.ParameterName}' was not found on element {element.Id.Value}.");
        }

        // Read-only parameters are rejected before any Set call, so the entry names the read-only
        // state instead of the generic rejection message used below.
        if (param.IsReadOnly)
        {
            return new ParameterCommitEntry(
                element.Id.Value,
                element.UniqueId,
                item.ParameterName,
                item.OldValue,
                item.NewValue,
                false,
                $"Parameter '{item.ParameterName}' is read-only.");
        }

        try
        {
            // A null new value becomes an empty string; plain integer and ElementId parsing reject
            // it, which produces a failed entry.
            string valueToSet = item.NewValue ?? string.Empty;
            bool applied = false;

            switch (param.StorageType)
            {
                case StorageType.String:
                    applied = param.Set(valueToSet);
                    break;

                case StorageType.Integer:
                    {
                        // Support both Yes/No checkboxes and regular numbers
                        if (item.ExpectedType == ParameterValueType.YesNo ||
                            param.Definition?.GetDataType() == SpecTypeId.Boolean.YesNo)
                        {
                            // Yes/No handling applies when either the diff item expects Yes/No or
                            // the parameter's spec is Yes/No; the diff engine's parser decides
                            // which spellings are accepted.
                            if (!ParameterDiffEngine.TryParseYesNo(valueToSet, out bool b))
                            {
                                return FailEntry(element, item, $"Invalid Yes/No value '{valueToSet}'.");
                            }

                            applied = param.Set(b ? 1 : 0);
                        }
                        else
                        {
                            // Plain integers are trimmed and parsed with the invariant culture: '
                            // 42 ' sets 42, while '4.2' or '1,000' fail.
                            if (!int.TryParse(valueToSet.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int intVal))
                            {
                                return FailEntry(element, item, $"Invalid integer value '{valueToSet}'.");
                            }

                            applied = param.Set(intVal);
                        }
                        break;
                    }

                case StorageType.ElementId:
                    {
                        // The text is parsed as a raw element id number, the same form
                        // ExtractParameterValues exports for ElementId parameters.
                        if (!long.TryParse(valueToSet.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out long eidVal))
                        {
                            return FailEntry(element, item, $"Invalid ElementId value '{valueToSet}'.");
                        }

                        applied = param.Set(new ElementId(eidVal));
                        break;
                    }

                case StorageType.Double:
                    {
                        // Prefer setting via formatted string value (e.g. standard metric unit '3500.00 mm')
                        applied = param.SetValueString(valueToSet);
                        // SetValueString interprets the text in the document's display units. If
                        // it returns false, a plain invariant number is written with Set, which
                        // takes internal units, so '12.5' there means 12.5 internal units; this
                        // matches the raw value form the snapshot exports.
                        if (!applied)
                        {
                            // Fallback: parse as an invariant-culture raw double if SetValueString fails
                            if (double.TryParse(valueToSet.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double dblVal))
                            {
                                applied = param.Set(dblVal);
                            }
                        }
                        break;
                    }

                default:
                    return FailEntry(element, item, $"Unsupported storage type '{param.StorageType}'.");
            }

            // applied is false when the Set call returned false, or when SetValueString failed and
            // the text did not parse as a double; both cases report the same rejection message.
            return new ParameterCommitEntry(
                element.Id.Value,
                element.UniqueId,
                item.ParameterName,
                item.OldValue,
                item.NewValue,
                applied,
                applied ? "Committed." : "Revit rejected the parameter assignment.");
        }
        catch (Exception ex)
        {
            // Exceptions thrown during assignment become failed entries, so the remaining items
            // still run in the same transaction.
            return FailEntry(element, item, "Error setting parameter: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds a not-applied entry carrying the resolved element's ids; it is used only after an
    /// element has been found.
    /// </summary>
    private static ParameterCommitEntry FailEntry(Element element, ParameterDiffItem item, string reason)
    {
        return new ParameterCommitEntry(
            element.Id.Value,
            element.UniqueId,
            item.ParameterName,
            item.OldValue,
            item.NewValue,
            false,
            reason);
    }

    /// <summary>
    /// The UniqueId lookup is tried first, on the trimmed value. When the UniqueId is blank or
    /// finds nothing, a positive ElementId is tried, and a zero or negative id gives null.
    /// </summary>
    private static Element ResolveElement(Document doc, string uniqueId, long elementId)
    {
        if (!string.IsNullOrWhiteSpace(uniqueId))
        {
            Element byUid = doc.GetElement(uniqueId.Trim());
            if (byUid != null)
            {
                return byUid;
            }
        }

        if (elementId > 0)
        {
            return doc.GetElement(new ElementId(elementId));
        }

        return null;
    }

    /// <summary>
    /// The first place to look is the instance, or the element's type for type items. An element
    /// with no type gives a null target, which FindParameterByName treats as not found.
    /// </summary>
    private static Parameter ResolveTargetParameter(
        Document doc,
        Element element,
        string parameterName,
        bool isTypeParameter)
    {
        Element targetElement = isTypeParameter
            ? (element.GetTypeId() != ElementId.InvalidElementId ? doc.GetElement(element.GetTypeId()) : null)
            : element;

        Parameter fallback = FindParameterByName(targetElement, parameterName);
        if (fallback != null)
        {
            return fallback;
        }

        // Second attempt: query the other side (e.g. instance element when type was requested)
        Element fallbackElement = isTypeParameter
            ? element
            : (element.GetTypeId() != ElementId.InvalidElementId ? doc.GetElement(element.GetTypeId()) : null);

        // If neither side has the name, null is returned and the caller records a not-found entry.
        return FindParameterByName(fallbackElement, parameterName);
    }

    /// <summary>
    /// Tries an exact LookupParameter first; if that finds nothing, the first parameter whose name
    /// matches ignoring case is returned, in line with the case-insensitive columns the snapshot
    /// builds.
    /// </summary>
    private static Parameter FindParameterByName(Element element, string parameterName)
    {
        if (element == null)
        {
            return null;
        }

        // 1. Fast native engine lookup
        Parameter param = element.LookupParameter(parameterName);
        if (param != null)
        {
            return param;
        }

        // 2. Fall back to a case-insensitive scan of all parameters
        foreach (Parameter p in element.Parameters)
        {
            if (p.Definition != null && string.Equals(p.Definition.Name, parameterName, StringComparison.OrdinalIgnoreCase))
            {
                return p;
            }
        }

        return null;
    }

    // ------------------------------------------------------------------------
    // Internal column tracker metadata
    // ------------------------------------------------------------------------

    private sealed class ColumnTracker
    {
        /// <summary>
        /// Accumulates per-name column state while a snapshot is built; every value except the
        /// read-only flag is fixed at creation.
        /// </summary>
        public ColumnTracker(
            string parameterName,
            ParameterValueType valueType,
            bool isTypeParameter,
            bool initialReadOnly,
            string unitSymbol,
            string forgeSpecId)
        {
            ParameterName = parameterName;
            ValueType = valueType;
            IsTypeParameter = isTypeParameter;
            AllObservedReadOnly = initialReadOnly;
            UnitSymbol = unitSymbol;
            ForgeSpecId = forgeSpecId;
        }

        public string ParameterName { get; }
        public ParameterValueType ValueType { get; }
        public bool IsTypeParameter { get; }
        /// <summary>
        /// Starts from the first occurrence's read-only state and is only ever set to false
        /// afterwards, by ExtractParametersFromElement.
        /// </summary>
        public bool AllObservedReadOnly { get; set; }
        public string UnitSymbol { get; }
        public string ForgeSpecId { get; }

        /// <summary>
        /// Freezes the accumulated state into the immutable definition stored on the snapshot.
        /// </summary>
        public ParameterColumnDefinition ToDefinition()
        {
            return new ParameterColumnDefinition(
                ParameterName,
                ValueType,
                IsTypeParameter,
                AllObservedReadOnly,
                UnitSymbol,
                ForgeSpecId);
        }
    }
}
