/*
 * Collects the active model's warnings on the Revit thread, classifies them against a stored or
 * built-in ruleset, and combines them with counts of CAD imports, unplaced rooms and heuristically
 * oversized families into a ModelHealthSnapshot. A separate call isolates chosen element ids in a
 * named 3D QA view, fitting a padded section box around them. Snapshots can be written to disk as
 * HTML and/or JSON. A licensed batch routine opens each .rfa in a folder, swaps mapped legacy
 * parameters for shared-parameter definitions and saves only changed families. All document work
 * runs inside callbacks handed to the injected dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitOps.Core.Abstractions;
using RevitOps.Core.Engines;
using RevitOps.Core.Models.Licensing;
using RevitOps.Core.Models.ModelHealth;
using RevitOps.Revit.Threading;

namespace RevitOps.Revit.Modules.ModelHealth;

/// <summary>
/// Production model-warning triage: harvests <see cref="Document.GetWarnings"/> on the Revit thread, classifies via
/// <see cref="WarningClassifierEngine"/>, and supports QA isolation in a dedicated 3D view with section box.
/// </summary>
public sealed class RevitModelHealthService : IModelHealthService
{
    /// <summary>Dedicated isolated QA view name (created on first use).</summary>
    public const string QaViewName = "RevitOps_3D_QA";

    /// <summary>Storage category for persisted <see cref="WarningRuleset"/> JSON presets.</summary>
    public const string WarningRulesCategory = "warning-rules";

    /// <summary>Default oversized family heuristic threshold: 5 MB estimated weight.</summary>
    public const long DefaultOversizedFamilyThresholdBytes = 5L * 1024 * 1024;

    /// <summary>
    /// Matches file names ending in a dot, exactly four digits and ".rfa", such as
    /// "Chair.0003.rfa", so numbered backup copies are left out of batch processing.
    /// </summary>
    private static readonly Regex RevitAutoBackupRegex = new(@"\.\d{4}\.rfa$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Group keys accepted by <see cref="ResolveGroupTypeId"/>, plus the keep-existing option.</summary>
    public static IReadOnlyList<string> SupportedGroupTypeIdKeys { get; } =
    [
        "KeepExisting",
        "IdentityData",
        "Data",
        "Dimensions",
        "Materials",
        "Construction",
        "Constraints",
        "Text",
        "General",
        "Graphics",
        "Phasing",
        "Structural",
        "Mechanical",
        "Electrical",
        "Plumbing",
        "FireProtection",
        "Ifc",
    ];

    /// <summary>
    /// Runs each callback on the Revit thread; the analyze, isolate and batch methods do all of
    /// their document access inside DispatchAsync callbacks.
    /// </summary>
    private readonly IRevitEventDispatcher _dispatcher;
    /// <summary>
    /// Source of saved WarningRuleset presets, read under WarningRulesCategory by
    /// ResolveRulesetAsync.
    /// </summary>
    private readonly IExportPresetStore _presetStore;
    /// <summary>
    /// Gates ProcessFamilyFolderAsync only; the other public methods do not consult it.
    /// </summary>
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Turns raw warnings plus a ruleset into triaged warnings carrying a severity.
    /// </summary>
    private readonly WarningClassifierEngine _classifier;

    public RevitModelHealthService(
        IRevitEventDispatcher dispatcher,
        IExportPresetStore presetStore,
        ILicenseService licenseService,
        WarningClassifierEngine? classifier = null)
    {
        // The first three dependencies are required and fail fast here rather than on first use.
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _presetStore = presetStore ?? throw new ArgumentNullException(nameof(presetStore));
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        // A null classifier is replaced by a default engine, so _classifier is never null
        // afterwards.
        _classifier = classifier ?? new WarningClassifierEngine();
    }

    /// <inheritdoc />
    public async Task<ModelHealthSnapshot> AnalyzeActiveDocumentAsync(string? rulesetId = null, CancellationToken cancellationToken = default)
    {
        // The ruleset is loaded before dispatching, so preset storage I/O stays outside the Revit
        // callback; any load failure falls back to the built-in default.
        var ruleset = await ResolveRulesetAsync(rulesetId, cancellationToken).ConfigureAwait(false);

        // Everything from here to the snapshot runs on the Revit thread because it reads the
        // active document.
        return await _dispatcher.DispatchAsync(ctx =>
        {
            // Cancellation is checked once when the callback starts; once harvesting begins it
            // runs to completion.
            cancellationToken.ThrowIfCancellationRequested();

            // The dispatcher's context must be a RevitExecutionContext; any other type throws
            // InvalidCastException here.
            var revitCtx = (RevitExecutionContext)ctx;
            var doc = revitCtx.RequireActiveDocument();

            IList<FailureMessage> failureMessages = doc.GetWarnings();
            var rawWarnings = new List<RawRevitWarning>(failureMessages.Count);
            foreach (FailureMessage failure in failureMessages)
            {
                // A missing definition id becomes an empty string rather than null, so the
                // classifier always receives a non-null key.
                string defGuid = failure.GetFailureDefinitionId()?.Guid.ToString("D") ?? string.Empty;
                string description = failure.GetDescriptionText() ?? string.Empty;
                // Element ids are reduced to their raw long values so RawRevitWarning carries no
                // Revit types.
                var failingIds = failure.GetFailingElements().Select(static id => id.Value).ToList();
                var additionalIds = failure.GetAdditionalElements().Select(static id => id.Value).ToList();

                rawWarnings.Add(new RawRevitWarning(defGuid, description, failingIds, additionalIds));
            }

            IReadOnlyList<TriagedWarning> triaged = _classifier.Classify(rawWarnings, ruleset);

            // The three severity counts need not add up to TotalWarningCount if the classifier
            // produces any other severity value.
            int criticalCount = triaged.Count(static w => w.Severity == WarningSeverity.Critical);
            int warningCount = triaged.Count(static w => w.Severity == WarningSeverity.Moderate);
            int infoCount = triaged.Count(static w => w.Severity == WarningSeverity.Benign);

            var importInstances = new FilteredElementCollector(doc)
                .OfClass(typeof(ImportInstance))
                .Cast<ImportInstance>()
                .ToList();
            // Imports are split by IsLinked; everything not linked is counted as a CAD import, so
            // the two counts always sum to the number of ImportInstance elements.
            int linkedImportCount = importInstances.Count(static imp => imp.IsLinked);
            int cadImportCount = importInstances.Count - linkedImportCount;

            // Rooms with no location and placed rooms whose area is zero or negative are counted
            // together as unplaced.
            int unplacedRoomCount = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .WhereElementIsNotElementType()
                .OfType<SpatialElement>()
                .Count(room => room.Location is null || room.Area <= 0);

            // Uses the fixed 5 MB default; the snapshot records that threshold alongside the
            // result.
            IReadOnlyList<OversizedFamilyInfo> oversized = DetectOversizedFamilies(doc, DefaultOversizedFamilyThresholdBytes);

            return new ModelHealthSnapshot(
                CapturedAtUtc: DateTimeOffset.UtcNow,
                DocumentTitle: doc.Title,
                RevitVersion: revitCtx.RevitVersionNumber,
                TotalWarnings: triaged.Count,
                CriticalWarnings: criticalCount,
                ModerateWarnings: warningCount,
                BenignWarnings: infoCount,
                ImportedCadCount: cadImportCount,
                LinkedCadCount: linkedImportCount,
                UnplacedRoomCount: unplacedRoomCount,
                OversizedFamilyCount: oversized.Count,
                OversizedFamilyThresholdBytes: DefaultOversizedFamilyThresholdBytes,
                OversizedFamilies: oversized,
                Warnings: triaged);
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<bool> IsolateElementsInQaViewAsync(
        IReadOnlyList<long> elementIds,
        double sectionBoxPaddingFeet = 2.0,
        CancellationToken cancellationToken = default)
    {
        // Null or empty input returns false without dispatching to the Revit thread.
        if (elementIds is null || elementIds.Count == 0)
        {
            return false;
        }

        // Padding is clamped to at least 0.25 ft: a request of 0.1 becomes 0.25, while the default
        // 2.0 is kept.
        double padding = Math.Max(0.25, sectionBoxPaddingFeet);

        return await _dispatcher.DispatchAsync(ctx =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            var revitCtx = (RevitExecutionContext)ctx;
            Document doc = revitCtx.RequireActiveDocument();
            UIDocument? uiDoc = revitCtx.ActiveUiDocument;

            // validIds keeps input order minus rejected ids; seen drops repeats so an id listed
            // twice is isolated once.
            var validIds = new List<ElementId>(elementIds.Count);
            var seen = new HashSet<long>();
            // The min/max accumulators start at opposite infinities so the first bounding box sets
            // them outright; anyBox records whether any element contributed.
            bool anyBox = false;
            double minX = double.PositiveInfinity;
            double minY = double.PositiveInfinity;
            double minZ = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity;
            double maxZ = double.NegativeInfinity;

            for (int i = 0; i < elementIds.Count; i++)
            {
                long rawId = elementIds[i];
                // Zero and negative ids are skipped along with duplicates.
                if (rawId <= 0 || !seen.Add(rawId))
                {
                    continue;
                }

                var elementId = new ElementId(rawId);
                Element? element = doc.GetElement(elementId);
                // Ids that no longer resolve to an element in the document are ignored rather than
                // failing the call.
                if (element is null)
                {
                    continue;
                }

                validIds.Add(elementId);
                // A null view argument asks for the element's model box; elements without one are
                // still isolated but do not shape the section box.
                BoundingBoxXYZ? bbox = element.get_BoundingBox(null);
                if (bbox is not null)
                {
                    anyBox = true;
                    // Taking the min and max of both corners on each axis keeps the union correct
                    // even if a box reports Min and Max swapped.
                    minX = Math.Min(minX, Math.Min(bbox.Min.X, bbox.Max.X));
                    minY = Math.Min(minY, Math.Min(bbox.Min.Y, bbox.Max.Y));
                    minZ = Math.Min(minZ, Math.Min(bbox.Min.Z, bbox.Max.Z));
                    maxX = Math.Max(maxX, Math.Max(bbox.Min.X, bbox.Max.X));
                    maxY = Math.Max(maxY, Math.Max(bbox.Min.Y, bbox.Max.Y));
                    maxZ = Math.Max(maxZ, Math.Max(bbox.Min.Z, bbox.Max.Z));
                }
            }

            // If no id resolved to an element, nothing is changed and false is returned.
            if (validIds.Count == 0)
            {
                return false;
            }

            // Example: two elements spanning X 0..10 and 5..20 with padding 2 give a section box
            // from X -2 to 22, and likewise on Y and Z.
            BoundingBoxXYZ? unionBox = null;
            if (anyBox)
            {
                unionBox = new BoundingBoxXYZ
                {
                    Min = new XYZ(minX - padding, minY - padding, minZ - padding),
                    Max = new XYZ(maxX + padding, maxY + padding, maxZ + padding),
                };
            }

            View3D? qaView;
            // View lookup or creation, section box and isolation all happen in one transaction so
            // a failure leaves the model unchanged.
            using (var tx = new Transaction(doc, "RevitOps: Isolate Elements in 3D QA View"))
            {
                tx.Start();
                qaView = FindOrCreateQa3DView(doc);
                if (qaView is null)
                {
                    // No 3D view family type exists, so no QA view can be made; rolling back also
                    // discards nothing else because nothing else was changed yet.
                    tx.RollBack();
                    return false;
                }

                // Any earlier temporary hide/isolate is cleared first so the new isolation is not
                // applied on top of a previous set.
                if (qaView.IsTemporaryHideIsolateActive())
                {
                    qaView.DisableTemporaryViewMode(TemporaryViewMode.TemporaryHideIsolate);
                }

                if (unionBox is not null)
                {
                    qaView.SetSectionBox(unionBox);
                    qaView.IsSectionBoxActive = true;
                }
                else
                {
                    // With no bounding boxes at all the section box is turned off instead of
                    // keeping a stale one from an earlier run.
                    qaView.IsSectionBoxActive = false;
                }

                qaView.IsolateElementsTemporary(validIds);
                tx.Commit();
            }

            // UI changes happen after commit; without a UI document the view is still prepared in
            // the model and the method still returns true.
            if (uiDoc is not null && qaView is not null)
            {
                uiDoc.ActiveView = qaView;
                uiDoc.Selection.SetElementIds(validIds);

                // The view may not be open as a UI view; in that case no zoom is applied.
                UIView? uiView = uiDoc.GetOpenUIViews()
                    .FirstOrDefault(v => v.ViewId == qaView.Id);

                if (uiView is not null)
                {
                    if (unionBox is not null)
                    {
                        // Zooms to the padded union box corners, matching the section box just
                        // set.
                        uiView.ZoomAndCenterRectangle(unionBox.Min, unionBox.Max);
                    }
                    else
                    {
                        uiView.ZoomToFit();
                    }
                }
            }

            return true;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<string> ExportHealthSnapshotAsync(
        ModelHealthSnapshot snapshot,
        string outputDirectory,
        bool includeHtml = true,
        bool includeJson = true,
        CancellationToken cancellationToken = default)
    {
        // Validation order: null snapshot, blank directory, then no format selected; each throws
        // before any file system access.
        if (snapshot is null)
        {
            throw new ArgumentNullException(nameof(snapshot));
        }

        if (string.IsNullOrWhiteSpace(outputDirectory))
        {
            throw new ArgumentException("Output directory is required.", nameof(outputDirectory));
        }

        if (!includeHtml && !includeJson)
        {
            throw new ArgumentException("At least one export format (HTML or JSON) must be enabled.");
        }

        // Cancellation is checked only once here, before the directory is created.
        cancellationToken.ThrowIfCancellationRequested();
        // Creates the whole directory chain if missing and does nothing if it already exists.
        Directory.CreateDirectory(outputDirectory);

        // Example: title "Tower A/B" becomes stem "Tower_A_B", and the capture time is formatted
        // as yyyyMMdd_HHmmss in UTC with invariant culture, so both files share one base name.
        string safeStem = SanitizeFileName(snapshot.DocumentTitle);
        string stamp = snapshot.CapturedAtUtc.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        string baseName = $"RevitOps_ModelHealth_{safeStem}_{stamp}";

        // Both files are written as UTF-8 without a byte-order mark.
        var utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        string? primaryPath = null;

        if (includeHtml)
        {
            string htmlPath = Path.Combine(outputDirectory, baseName + ".html");
            string html = HealthSnapshotFormatter.ToHtml(snapshot);
            await WriteTextFileAsync(htmlPath, html, utf8NoBom, cancellationToken).ConfigureAwait(false);
            // The HTML path is preferred as the return value when both formats are written.
            primaryPath = htmlPath;
        }

        if (includeJson)
        {
            string jsonPath = Path.Combine(outputDirectory, baseName + ".json");
            string json = HealthSnapshotFormatter.ToJson(snapshot);
            await WriteTextFileAsync(jsonPath, json, utf8NoBom, cancellationToken).ConfigureAwait(false);
            // The JSON path is returned only when HTML was not written.
            primaryPath ??= jsonPath;
        }

        // At least one format was enforced above, so primaryPath is set by this point.
        return primaryPath!;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FamilyBatchFileResult>> ProcessFamilyFolderAsync(
        FamilyParameterReplacementRequest request,
        IProgress<FamilyBatchFileResult>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // The license check runs before any path checks, so an unlicensed caller gets
        // UnauthorizedAccessException even for a bad folder.
        if (!_licenseService.IsFeatureEnabled(ProductFeature.BatchFamilyProcessor))
        {
            throw new UnauthorizedAccessException(
                "Batch Family Shared-Parameter Processor requires an active RevitOps commercial license.");
        }

        if (string.IsNullOrWhiteSpace(request.FolderPath) || !Directory.Exists(request.FolderPath))
        {
            throw new DirectoryNotFoundException($"Family folder not found: '{request.FolderPath}'.");
        }

        if (string.IsNullOrWhiteSpace(request.SharedParameterFilePath) || !File.Exists(request.SharedParameterFilePath))
        {
            throw new FileNotFoundException("Shared parameter (.txt) file not found.", request.SharedParameterFilePath);
        }

        // A missing or empty mapping is rejected before any family is opened.
        if (request.LegacyToSharedNameMap is null || request.LegacyToSharedNameMap.Count == 0)
        {
            throw new ArgumentException("At least one legacy-to-shared parameter mapping is required.", nameof(request));
        }

        // The file list is built off the Revit thread, ignoring .bak.rfa copies and numbered
        // backups, and sorted case-insensitively so processing order is repeatable.
        SearchOption searchOption = request.IncludeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
        List<string> familyFiles = Directory
            .EnumerateFiles(request.FolderPath, "*.rfa", searchOption)
            .Where(path => !IsBackupFamilyFile(path))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With no candidate families the method returns an empty list without dispatching to
        // Revit.
        if (familyFiles.Count == 0)
        {
            return Array.Empty<FamilyBatchFileResult>();
        }

        return await _dispatcher.DispatchAsync(ctx =>
        {
            var revitCtx = (RevitExecutionContext)ctx;
            Autodesk.Revit.ApplicationServices.Application app = revitCtx.UiApplication.Application;

            // The host's current shared-parameter file path is remembered so the finally block can
            // put it back after this batch replaces it.
            string? previousSharedParamFile = app.SharedParametersFilename;
            var results = new List<FamilyBatchFileResult>(familyFiles.Count);

            try
            {
                app.SharedParametersFilename = request.SharedParameterFilePath;
                // Revit reads shared definitions from the application-wide shared-parameter file,
                // so the request's file must be set as current before opening.
                DefinitionFile definitionFile = app.OpenSharedParameterFile()
                    ?? throw new InvalidOperationException(
                        $"Unable to open Revit Shared Parameter file '{request.SharedParameterFilePath}'.");

                // The group is matched by name ignoring case; the first matching group wins.
                DefinitionGroup? definitionGroup = definitionFile.Groups
                    .FirstOrDefault(group => string.Equals(group.Name, request.SharedParameterGroupName, StringComparison.OrdinalIgnoreCase));

                if (definitionGroup is null)
                {
                    throw new InvalidOperationException(
                        $"Shared parameter group '{request.SharedParameterGroupName}' was not found in '{request.SharedParameterFilePath}'.");
                }

                // Definitions are keyed by name ignoring case; if two share a name, the later one
                // overwrites the earlier.
                var externalDefs = new Dictionary<string, ExternalDefinition>(StringComparer.OrdinalIgnoreCase);
                foreach (Definition definition in definitionGroup.Definitions)
                {
                    if (definition is ExternalDefinition ext)
                    {
                        externalDefs[ext.Name] = ext;
                    }
                }

                // "KeepExisting" leaves each parameter in its current group; any other key is
                // resolved once here for all files.
                bool keepExistingGroup = string.Equals(request.TargetGroupTypeIdKey, "KeepExisting", StringComparison.OrdinalIgnoreCase);
                ForgeTypeId? explicitGroupTypeId = keepExistingGroup
                    ? null
                    : ResolveGroupTypeId(request.TargetGroupTypeIdKey);

                foreach (string rfaPath in familyFiles)
                {
                    // Cancellation stops between files and returns the results gathered so far
                    // instead of throwing.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // Each file's failure is captured in its own result, so one bad family does
                    // not stop the batch.
                    FamilyBatchFileResult fileResult = ProcessSingleFamilyFile(
                        app,
                        rfaPath,
                        request,
                        externalDefs,
                        keepExistingGroup,
                        explicitGroupTypeId);

                    results.Add(fileResult);
                    // Progress is reported per file, in the same order as the results list.
                    progress?.Report(fileResult);
                }
            }
            finally
            {
                try
                {
                    // A null previous path is restored as an empty string; this runs whether the
                    // batch finished, stopped early or threw.
                    app.SharedParametersFilename = previousSharedParamFile ?? string.Empty;
                }
                catch
                {
                    // Best-effort restore of host shared parameter path.
                }
            }

            return (IReadOnlyList<FamilyBatchFileResult>)results;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Maps common UI/serialized keys to <see cref="GroupTypeId"/> forge type ids.
    /// </summary>
    public static ForgeTypeId ResolveGroupTypeId(string? groupKey)
    {
        // Blank keys map to IdentityData, the same fallback used for unrecognized keys.
        if (string.IsNullOrWhiteSpace(groupKey))
        {
            return GroupTypeId.IdentityData;
        }

        string key = groupKey.Trim();
        // Keys already in forge type id form pass through unchanged, apart from trimming.
        if (key.StartsWith("autodesk.parameter.group:", StringComparison.OrdinalIgnoreCase))
        {
            return new ForgeTypeId(key);
        }

        // Matching is case-insensitive; "Dimensions" and "Geometry" both map to
        // GroupTypeId.Geometry, and any other unlisted key, including "KeepExisting", falls to
        // IdentityData.
        return key.ToUpperInvariant() switch
        {
            "IDENTITYDATA" or "IDENTITY DATA" => GroupTypeId.IdentityData,
            "DATA" => GroupTypeId.Data,
            "DIMENSIONS" or "GEOMETRY" => GroupTypeId.Geometry,
            "MATERIALS" or "MATERIALS AND FINISHES" => GroupTypeId.Materials,
            "CONSTRUCTION" => GroupTypeId.Construction,
            "CONSTRAINTS" => GroupTypeId.Constraints,
            "TEXT" => GroupTypeId.Text,
            "GENERAL" => GroupTypeId.General,
            "GRAPHICS" => GroupTypeId.Graphics,
            "PHASING" => GroupTypeId.Phasing,
            "STRUCTURAL" => GroupTypeId.Structural,
            "MECHANICAL" => GroupTypeId.Mechanical,
            "ELECTRICAL" => GroupTypeId.Electrical,
            "PLUMBING" => GroupTypeId.Plumbing,
            "FIREPROTECTION" or "FIRE PROTECTION" => GroupTypeId.FireProtection,
            "IFC" => GroupTypeId.Ifc,
            _ => GroupTypeId.IdentityData,
        };
    }

    private async Task<WarningRuleset> ResolveRulesetAsync(string? rulesetId, CancellationToken cancellationToken)
    {
        try
        {
            // A blank id loads the preset named "default-warning-rules".
            string key = string.IsNullOrWhiteSpace(rulesetId) ? WarningClassifierEngine.DefaultRulesetId : rulesetId!;
            WarningRuleset? loaded = await _presetStore
                .LoadPresetAsync<WarningRuleset>(WarningRulesCategory, key, cancellationToken)
                .ConfigureAwait(false);

            // A missing preset and a storage exception are treated alike: both end in the built-in
            // default ruleset.
            if (loaded is not null)
            {
                return loaded;
            }
        }
        catch
        {
            // Fall through to built-in defaults when storage is unavailable.
        }

        return WarningClassifierEngine.CreateDefaultRuleset();
    }

    /// <summary>
    /// Must run inside an open transaction because it may create and rename a view.
    /// </summary>
    private static View3D? FindOrCreateQa3DView(Document doc)
    {
        // Reuses the first non-template 3D view whose name matches QaViewName ignoring case, so
        // repeated calls share one view.
        View3D? existing = new FilteredElementCollector(doc)
            .OfClass(typeof(View3D))
            .Cast<View3D>()
            .FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, QaViewName, StringComparison.OrdinalIgnoreCase));

        if (existing is not null)
        {
            return existing;
        }

        // Creation uses the first three-dimensional view family type found; if none exists the
        // caller gets null and rolls back.
        ViewFamilyType? vft = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .FirstOrDefault(static vft => vft.ViewFamily == ViewFamily.ThreeDimensional);

        if (vft is null)
        {
            return null;
        }

        View3D created = View3D.CreateIsometric(doc, vft.Id);
        created.Name = QaViewName;
        return created;
    }

    private static IReadOnlyList<OversizedFamilyInfo> DetectOversizedFamilies(Document doc, long thresholdBytes)
    {
        List<Family> families = new FilteredElementCollector(doc)
            .OfClass(typeof(Family))
            .Cast<Family>()
            .ToList();

        if (families.Count == 0)
        {
            return Array.Empty<OversizedFamilyInfo>();
        }

        // Despite the name, keys are family ids: instances of every type of a family are summed
        // under that family.
        var instanceCountBySymbol = new Dictionary<long, int>();
        foreach (FamilyInstance instance in new FilteredElementCollector(doc)
                     .OfClass(typeof(FamilyInstance))
                     .Cast<FamilyInstance>())
        {
            // Instances whose type or family cannot be resolved are left out of the counts.
            long? familyId = instance.Symbol?.Family?.Id.Value;
            if (familyId is not null)
            {
                instanceCountBySymbol[familyId.Value] = instanceCountBySymbol.TryGetValue(familyId.Value, out int c)
                    ? c + 1
                    : 1;
            }
        }

        // Fine detail with hidden objects excluded; these options feed every family's geometry
        // estimate.
        var geoOptions = new Options
        {
            DetailLevel = ViewDetailLevel.Fine,
            IncludeNonVisibleObjects = false,
            ComputeReferences = false,
        };

        var oversized = new List<OversizedFamilyInfo>();
        foreach (Family family in families)
        {
            long estimatedBytes = EstimateFamilyWeightBytes(doc, family, instanceCountBySymbol, geoOptions);
            // Families whose estimate equals the threshold are reported; only strictly smaller
            // ones are skipped.
            if (estimatedBytes < thresholdBytes)
            {
                continue;
            }

            oversized.Add(new OversizedFamilyInfo(
                FamilyId: family.Id.Value,
                FamilyName: family.Name,
                Category: family.FamilyCategory?.Name ?? "Uncategorized",
                EstimatedSizeBytes: estimatedBytes));
        }

        // Largest estimates come first in the returned list.
        return oversized
            .OrderByDescending(static f => f.EstimatedSizeBytes)
            .ToList();
    }

    private static long EstimateFamilyWeightBytes(
        Document doc,
        Family family,
        IReadOnlyDictionary<long, int> instanceCounts,
        Options geoOptions)
    {
        ISet<ElementId> symbolIds = family.GetFamilySymbolIds();
        // Starting estimate: 256 KiB plus 48 KiB per type; a family with 3 types starts at 262144
        // + 147456 = 409600 bytes.
        long bytes = 256 * 1024 + (symbolIds.Count * 48 * 1024);
        FamilySymbol? geoSymbol = null;

        // Types are walked until the first active one; each type visited adds 512 bytes per
        // parameter, so 3 inactive types with 20 parameters each add 30720 bytes.
        foreach (ElementId symbolId in symbolIds)
        {
            if (doc.GetElement(symbolId) is FamilySymbol symbol)
            {
                bytes += (long)symbol.Parameters.Size * 512;
                // Geometry comes from the first active type if one is reached, otherwise from the
                // first type found.
                if (geoSymbol is null || symbol.IsActive)
                {
                    geoSymbol = symbol;
                    if (symbol.IsActive)
                    {
                        break;
                    }
                }
            }
        }

        if (geoSymbol is not null)
        {
            // Any failure reading geometry leaves the estimate at its non-geometry total instead
            // of failing the scan.
            try
            {
                GeometryElement? geoElem = geoSymbol.get_Geometry(geoOptions);
                if (geoElem is not null)
                {
                    // visited is shared by reference through all recursion so the 2500-object cap
                    // applies to the whole family.
                    int visited = 0;
                    bytes += EstimateGeometryBytes(geoElem, 0, ref visited);
                }
            }
            catch
            {
                // Geometry may be inaccessible for some library/content families.
            }
        }

        // Only placements above 200 add weight: 250 instances add 50 × 1024 = 51200 bytes.
        if (instanceCounts.TryGetValue(family.Id.Value, out int placements) && placements > 200)
        {
            bytes += (placements - 200L) * 1024;
        }

        return bytes;
    }

    private static long EstimateGeometryBytes(GeometryElement geoElem, int depth, ref int visitedObjects)
    {
        // Nesting is followed to depth 4; deeper instances and any call after the cap is reached
        // contribute nothing.
        if (depth > 4 || visitedObjects >= 2500)
        {
            return 0;
        }

        long bytes = 0;
        foreach (GeometryObject geoObj in geoElem)
        {
            // The counter is raised before the check, so the 2500th object is still counted and
            // the 2501st stops the loop.
            visitedObjects++;
            if (visitedObjects > 2500)
            {
                break;
            }

            switch (geoObj)
            {
                case Solid solid when solid.Faces.Size > 0:
                    // Example: a solid with 6 faces and 12 edges adds 6 × 3584 + 12 × 768 = 30720
                    // bytes; solids without faces fall through and add nothing.
                    bytes += (solid.Faces.Size * 16 * 8 * 28L) + (solid.Edges.Size * 768L);
                    break;
                case Mesh mesh:
                    // Each mesh triangle adds 180 bytes.
                    bytes += mesh.NumTriangles * 60L * 3L;
                    break;
                case PolyLine polyLine:
                    bytes += polyLine.NumberOfCoordinates * 64L;
                    break;
                // Every curve adds a flat 256 bytes regardless of its length or type.
                case Curve _:
                    bytes += 256;
                    break;
                // Nested instances are measured through their symbol geometry at one level deeper;
                // other object kinds add nothing.
                case GeometryInstance instance:
                    GeometryElement? symbol = instance.GetSymbolGeometry();
                    if (symbol is not null)
                    {
                        bytes += EstimateGeometryBytes(symbol, depth + 1, ref visitedObjects);
                    }

                    break;
            }
        }

        return bytes;
    }

    private static FamilyBatchFileResult ProcessSingleFamilyFile(
        Autodesk.Revit.ApplicationServices.Application app,
        string rfaPath,
        FamilyParameterReplacementRequest request,
        IReadOnlyDictionary<string, ExternalDefinition> externalDefs,
        bool keepExistingGroup,
        ForgeTypeId? explicitGroupTypeId)
    {
        var warnings = new List<string>();
        Document? famDoc = null;

        try
        {
            // The backup is written before the family is opened and overwrites any earlier backup;
            // its .bak.rfa suffix keeps it out of later batch runs.
            if (request.CreateBackupCopies)
            {
                string directory = Path.GetDirectoryName(rfaPath) ?? string.Empty;
                string stem = Path.GetFileNameWithoutExtension(rfaPath);
                string backupPath = Path.Combine(directory, $"{stem}.bak.rfa");
                File.Copy(rfaPath, backupPath, overwrite: true);
                warnings.Add($"Backup created: {Path.GetFileName(backupPath)}");
            }

            famDoc = app.OpenDocumentFile(rfaPath);
            // A file that opens but is not a family is reported as failed; the finally block still
            // closes it.
            if (famDoc is null || !famDoc.IsFamilyDocument)
            {
                warnings.Add("File is not a valid Revit family document.");
                return new FamilyBatchFileResult(rfaPath, false, 0, warnings);
            }

            int replacedCount = 0;
            using (var tx = new Transaction(famDoc, "RevitOps: Replace Family Shared Parameters"))
            {
                tx.Start();
                FamilyManager fm = famDoc.FamilyManager;
                // The parameter list is captured once before any replacement, and every mapping
                // searches this same list.
                List<FamilyParameter> currentParameters = fm.Parameters.Cast<FamilyParameter>().ToList();

                foreach (KeyValuePair<string, string> mapping in request.LegacyToSharedNameMap)
                {
                    // Keys and values are trimmed; a mapping with either side blank is skipped
                    // silently, without a warning entry.
                    string legacyName = mapping.Key?.Trim() ?? string.Empty;
                    string sharedName = mapping.Value?.Trim() ?? string.Empty;

                    if (string.IsNullOrWhiteSpace(legacyName) || string.IsNullOrWhiteSpace(sharedName))
                    {
                        continue;
                    }

                    // The first parameter whose name matches ignoring case is taken.
                    FamilyParameter? target = currentParameters.FirstOrDefault(p =>
                        string.Equals(p.Definition?.Name, legacyName, StringComparison.OrdinalIgnoreCase));

                    if (target is null)
                    {
                        warnings.Add($"Skipped '{legacyName}': parameter not present in family.");
                        continue;
                    }

                    if (!externalDefs.TryGetValue(sharedName, out ExternalDefinition? sharedDef))
                    {
                        warnings.Add($"Skipped '{legacyName}' -> '{sharedName}': shared parameter not found in group '{request.SharedParameterGroupName}'.");
                        continue;
                    }

                    // A parameter already shared with the target GUID is skipped, so rerunning the
                    // batch does not replace it again.
                    if (target.IsShared && target.GUID == sharedDef.GUID)
                    {
                        warnings.Add($"Skipped '{legacyName}': already bound to target shared parameter GUID {sharedDef.GUID:D}.");
                        continue;
                    }

                    // The group is the parameter's current one, the resolved explicit group, or
                    // IdentityData if none was resolved.
                    ForgeTypeId groupTypeId = keepExistingGroup
                        ? target.Definition.GetGroupTypeId()
                        : (explicitGroupTypeId ?? GroupTypeId.IdentityData);

                    // The replacement keeps the legacy parameter's instance or type binding.
                    bool isInstance = target.IsInstance;
                    fm.ReplaceParameter(target, sharedDef, groupTypeId, isInstance);
                    replacedCount++;
                    warnings.Add($"Replaced '{legacyName}' -> '{sharedDef.Name}' (Instance={isInstance}).");
                }

                // With no replacements the transaction is rolled back, so an unchanged family is
                // neither modified nor saved.
                if (replacedCount > 0)
                {
                    tx.Commit();
                }
                else
                {
                    tx.RollBack();
                }
            }

            if (replacedCount > 0)
            {
                // Saving happens only after a committed change; the warnings list doubles as a
                // per-file activity log.
                famDoc.Save();
                warnings.Add($"Saved family with {replacedCount} replaced parameter(s).");
            }
            else
            {
                warnings.Add("No parameters required replacement; family left unmodified.");
            }

            return new FamilyBatchFileResult(rfaPath, true, replacedCount, warnings);
        }
        catch (Exception ex)
        {
            // Any exception, including a failed backup copy, yields a failed result with a
            // replaced count of 0.
            warnings.Add($"Error: {ex.Message}");
            return new FamilyBatchFileResult(rfaPath, false, 0, warnings);
        }
        finally
        {
            if (famDoc is not null)
            {
                try
                {
                    // The family is always closed without saving here; changes persist only
                    // through the Save call above.
                    famDoc.Close(false);
                }
                catch
                {
                    // Ignore close failures after transaction errors.
                }
            }
        }
    }

    private static bool IsBackupFamilyFile(string path)
    {
        string fileName = Path.GetFileName(path);
        // Catches both this class's own .bak.rfa copies and numbered backups such as
        // "Chair.0003.rfa".
        return fileName.EndsWith(".bak.rfa", StringComparison.OrdinalIgnoreCase) ||
               RevitAutoBackupRegex.IsMatch(fileName);
    }

    private static string SanitizeFileName(string? value)
    {
        // A blank title becomes "UntitledModel" so export names are never empty.
        if (string.IsNullOrWhiteSpace(value))
        {
            return "UntitledModel";
        }

        char[] invalid = Path.GetInvalidFileNameChars();
        // Surrounding whitespace is trimmed, then each invalid file-name character and each inner
        // whitespace character becomes '_', so the result contains no spaces.
        return new string(value.Trim().Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray());
    }

    private static async Task WriteTextFileAsync(
        string path,
        string content,
        Encoding encoding,
        CancellationToken cancellationToken)
    {
        // Writes synchronously and replaces any existing file at path.
        File.WriteAllText(path, content, encoding);
        await Task.CompletedTask.ConfigureAwait(false);
    }
}
