/*
 * Drives a batch export screen: it lists saved presets, sheet sets and sheets through the injected
 * services, keeps naming-template validation and per-sheet filename previews in step with the
 * template, and runs the export while reporting each finished item. The constructor seeds the
 * output folder, license state and template check, and InitializeAsync must then be awaited to
 * fill the lists. IsBusy is the shared guard: it disables Refresh and Export and makes
 * selection-triggered sheet reloads return early. Each run owns a fresh CancellationTokenSource,
 * which Cancel and Dispose signal. A nightly job can also be written from the current settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RevitOps.Core.Abstractions;
using RevitOps.Core.Engines;
using RevitOps.Core.Models.Deliverables;
using RevitOps.Core.Models.Licensing;
using RevitOps.Revit.Modules.Deliverables;

namespace RevitOps.Revit.UI.ViewModels;

public sealed partial class DeliverablesExportViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Category key passed to every preset store call, so listing, loading, saving and deleting all
    /// address the same preset group.
    /// </summary>
    public const string PresetCategory = "deliverables";

    private readonly IDeliverablesExportService _exportService;
    private readonly IExportPresetStore _presetStore;
    private readonly IShellLauncher _shellLauncher;
    private readonly ILicenseService? _licenseService;
    /// <summary>
    /// Exists only while a batch runs: created in RunBatchExportAsync, signalled by CancelExport or
    /// Dispose, and disposed and nulled in that run's finally block.
    /// </summary>
    private CancellationTokenSource? _exportCts;
    /// <summary>
    /// Set while RefreshSheetSetsAndSheetsAsync rebuilds SheetSets, so assigning SelectedSheetSet
    /// there does not start a second sheet load through OnSelectedSheetSetChanged.
    /// </summary>
    private bool _suppressSheetSetReload;

    [ObservableProperty]
    private SheetSetDescriptor? _selectedSheetSet;

    [ObservableProperty]
    private PresetDescriptor? _selectedPreset;

    [ObservableProperty]
    private string _presetName = "ISO 19650 Standard Issue";

    [ObservableProperty]
    private string _outputDirectory;

    [ObservableProperty]
    private string _namingTemplate =
        "{ProjectNumber}-{Originator}-{SheetNumber}-{Revision|P01}-{SheetName}";

    [ObservableProperty]
    private string _templateValidationMessage = "Template valid.";

    [ObservableProperty]
    private bool _hasTemplateErrors;

    [ObservableProperty]
    private bool _hasTemplateWarnings;

    [ObservableProperty]
    private bool _exportPdf = true;

    [ObservableProperty]
    private bool _exportDwg;

    [ObservableProperty]
    private bool _exportIfc;

    [ObservableProperty]
    private bool _autoDetectPaperSize = true;

    [ObservableProperty]
    private bool _combinePdf;

    [ObservableProperty]
    private bool _exportPdfInBackground;

    [ObservableProperty]
    private bool _verifyRevisionStamp = true;

    [ObservableProperty]
    private bool _stampRevisionOnExport;

    [ObservableProperty]
    private string _revisionStampDescription = "Issued for Coordination";

    /// <summary>
    /// Passed through ScheduledExportManager.NormalizeDailyTime before it is stored in a scheduled
    /// job.
    /// </summary>
    [ObservableProperty]
    private string _scheduledDailyTime = "02:00";

    [ObservableProperty]
    private bool _suppressNonFatalWarnings = true;

    [ObservableProperty]
    private int _pdfDpi = 300;

    /// <summary>
    /// An empty or whitespace value is sent to the export as null.
    /// </summary>
    [ObservableProperty]
    private string _dwgSetupName = string.Empty;

    /// <summary>
    /// "Default" and blank values become null in BuildCurrentPreset, and ApplyPreset maps a null
    /// back to "Default".
    /// </summary>
    [ObservableProperty]
    private string _ifcVersion = "IFC4RV";

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isExporting;

    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private string _statusMessage = "Ready. Select sheets and click Export Batch.";

    [ObservableProperty]
    private int _selectedSheetCount;

    [ObservableProperty]
    private int _succeededCount;

    [ObservableProperty]
    private int _failedCount;

    [ObservableProperty]
    private bool _isLicenseEntitled = true;

    [ObservableProperty]
    private string _licenseBannerMessage = string.Empty;

    public ObservableCollection<SheetSetDescriptor> SheetSets { get; } = new();
    public ObservableCollection<SelectableSheetItem> Sheets { get; } = new();
    public ObservableCollection<PresetDescriptor> Presets { get; } = new();
    public ObservableCollection<DeliverableResultRow> Results { get; } = new();

    /// <summary>
    /// Values offered for PdfDpi; a loaded preset with zero or negative DPI is reset to 300 rather
    /// than checked against this list.
    /// </summary>
    public IReadOnlyList<int> AvailableDpis { get; } = new[] { 72, 150, 300, 600, 1200 };
    public IReadOnlyList<string> AvailableIfcVersions { get; } = new[]
    {
        "Default", "IFC2x3", "IFC2x3CV2", "IFC4", "IFC4RV", "IFC4DTV"
    };

    /// <summary>
    /// Strings appended to the template by InsertToken.
    /// </summary>
    public IReadOnlyList<string> QuickTokenButtons { get; } = new[]
    {
        "{ProjectNumber}",
        "{Originator}",
        "{SheetNumber}",
        "{Revision|P01}",
        "{SheetName}",
        "{SheetName:upper}",
        "{PaperSize}",
        "{Date}"
    };

    public DeliverablesExportViewModel(
        IDeliverablesExportService exportService,
        IExportPresetStore presetStore,
        IShellLauncher shellLauncher,
        ILicenseService? licenseService = null)
    {
        _exportService = exportService ?? throw new ArgumentNullException(nameof(exportService));
        _presetStore = presetStore ?? throw new ArgumentNullException(nameof(presetStore));
        _shellLauncher = shellLauncher ?? throw new ArgumentNullException(nameof(shellLauncher));
        _licenseService = licenseService;
        // Default target is a "RevitOps Exports" folder under the user's Personal (Documents)
        // folder; it is only created when OpenOutputFolder runs.
        _outputDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
            "RevitOps Exports");

        // At this point Sheets is empty, so template validation sees no custom tokens from sheet
        // metadata.
        UpdateLicenseState();
        ValidateNamingTemplate();
    }

    /// <summary>
    /// Cancels a batch that is still running before releasing its token source.
    /// </summary>
    public void Dispose()
    {
        _exportCts?.Cancel();
        _exportCts?.Dispose();
        _exportCts = null;
    }

    /// <summary>
    /// Presets load before sheet sets; the token applies only to the listing calls, not to later
    /// sheet-set selection reloads.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        UpdateLicenseState();
        await RefreshPresetsAsync(cancellationToken);
        await RefreshSheetSetsAndSheetsAsync(cancellationToken);
    }

    /// <summary>
    /// Disabled while IsBusy is true; OnIsBusyChanged re-evaluates it.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private async Task RefreshAsync()
    {
        UpdateLicenseState();
        await RefreshPresetsAsync();
        await RefreshSheetSetsAndSheetsAsync();
    }

    private bool CanRefresh() => !IsBusy;

    [RelayCommand]
    private void SelectAllSheets()
    {
        foreach (var item in Sheets)
            item.IsSelected = true;

        UpdateSelectionCount();
    }

    [RelayCommand]
    private void ClearSheetSelection()
    {
        foreach (var item in Sheets)
            item.IsSelected = false;

        UpdateSelectionCount();
    }

    [RelayCommand]
    private void InsertToken(string token)
    {
        // Whitespace-only tokens are ignored.
        if (string.IsNullOrWhiteSpace(token)) return;

        // Adds a "-" separator unless the template already ends in "-" or "_": "A-B" plus "{Date}"
        // gives "A-B-{Date}", while "A_" gives "A_{Date}". Setting NamingTemplate re-runs
        // validation and previews through OnNamingTemplateChanged.
        NamingTemplate = string.IsNullOrEmpty(NamingTemplate)
            ? token
            : NamingTemplate.EndsWith("-", StringComparison.Ordinal) ||
              NamingTemplate.EndsWith("_", StringComparison.Ordinal)
                ? NamingTemplate + token
                : NamingTemplate + "-" + token;
    }

    [RelayCommand]
    private async Task LoadPresetAsync()
    {
        if (SelectedPreset == null)
        {
            StatusMessage = "Select a preset to load.";
            return;
        }

        try
        {
            var preset = await _presetStore.LoadPresetAsync<DeliverablesExportPreset>(
                PresetCategory,
                SelectedPreset.Id);

            // The store may return null for an id that no longer exists, reported here instead of
            // being applied.
            if (preset == null)
            {
                StatusMessage = $"Preset '{SelectedPreset.Name}' could not be found.";
                return;
            }

            ApplyPreset(preset);
            StatusMessage = $"Loaded preset '{preset.Name}'.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to load preset: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task SavePresetAsync()
    {
        // A blank name falls back to a fixed label, so a nameless save still produces a usable id.
        var name = string.IsNullOrWhiteSpace(PresetName) ? "Custom Deliverables Preset" : PresetName.Trim();
        var presetId = Iso19650NamingEngine.SanitizeFileName(name, 80);

        try
        {
            var preset = BuildCurrentPreset(presetId, name);
            await _presetStore.SavePresetAsync(PresetCategory, presetId, preset);
            await RefreshPresetsAsync();

            // The list was just rebuilt, so the saved preset is found again by its sanitized id,
            // compared case-insensitively.
            SelectedPreset = Presets.FirstOrDefault(p =>
                string.Equals(p.Id, presetId, StringComparison.OrdinalIgnoreCase));

            StatusMessage = $"Saved preset '{name}'.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to save preset: {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task DeletePresetAsync()
    {
        if (SelectedPreset == null) return;

        // Firm-managed presets are refused here, before the store is asked to delete anything.
        if (SelectedPreset.IsFirmManaged)
        {
            StatusMessage = "Firm-managed presets in ProgramData are read-only and cannot be deleted.";
            return;
        }

        try
        {
            // Nothing is reported when the store returns false.
            if (await _presetStore.DeletePresetAsync(PresetCategory, SelectedPreset.Id))
            {
                // Read before the refresh rebuilds Presets, so the message does not depend on
                // SelectedPreset afterwards.
                var deletedName = SelectedPreset.Name;
                await RefreshPresetsAsync();
                StatusMessage = $"Deleted preset '{deletedName}'.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to delete preset: {ex.Message}";
        }
    }

    /// <summary>
    /// An imported preset is only applied to the screen; it is not written to the preset store.
    /// </summary>
    public async Task ImportPresetFromFileAsync(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;

        try
        {
            var preset = await _presetStore.ImportFromFileAsync<DeliverablesExportPreset>(filePath);
            ApplyPreset(preset);
            StatusMessage = $"Imported preset '{preset.Name}' from '{Path.GetFileName(filePath)}'.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Preset import failed: {ex.Message}";
        }
    }

    public async Task ExportPresetToFileAsync(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return;

        try
        {
            // Builds the id and preset the same way SavePresetAsync does, with a different
            // fallback name.
            var name = string.IsNullOrWhiteSpace(PresetName) ? "Deliverables Preset" : PresetName.Trim();
            var presetId = Iso19650NamingEngine.SanitizeFileName(name, 80);
            var preset = BuildCurrentPreset(presetId, name);
            await _presetStore.ExportToFileAsync(preset, filePath);
            StatusMessage = $"Exported preset '{name}' to '{Path.GetFileName(filePath)}'.";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Preset export failed: {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(CanRunBatchExport))]
    private async Task RunBatchExportAsync()
    {
        // License state is re-read at run time, since the seat may have changed since the screen
        // opened.
        UpdateLicenseState();
        if (!IsLicenseEntitled)
        {
            StatusMessage = LicenseBannerMessage;
            return;
        }

        var selectedIds = Sheets
            .Where(s => s.IsSelected)
            .Select(s => s.SheetId)
            .ToList();

        // An IFC-only run may proceed with no sheets selected; PDF or DWG need at least one sheet.
        if (ExportPdf || ExportDwg)
        {
            if (selectedIds.Count == 0)
            {
                StatusMessage = "Select at least one sheet for PDF/DWG export.";
                return;
            }
        }

        // Results and counters are reset only after validation passes, so a rejected run keeps the
        // previous run's results.
        Results.Clear();
        SucceededCount = 0;
        FailedCount = 0;
        ProgressPercent = 0;

        var totalExpectedItems = CalculateExpectedItemCount(selectedIds.Count);
        var completedItems = 0;

        // Releases any leftover source before creating the one this run cancels through.
        _exportCts?.Dispose();
        _exportCts = new CancellationTokenSource();

        IsBusy = true;
        IsExporting = true;
        StatusMessage = $"Exporting {totalExpectedItems} deliverable(s) to '{OutputDirectory}'...";

        try
        {
            // Captured into a preset so the service works from one snapshot of the settings, not
            // the live properties.
            var preset = BuildCurrentPreset(
                Iso19650NamingEngine.SanitizeFileName(PresetName, 80),
                string.IsNullOrWhiteSpace(PresetName) ? "Batch Run" : PresetName.Trim());

            // Progress<T> raises this callback on the context that created it, which lets the
            // handler update Results and bound properties directly.
            var progress = new Progress<DeliverableItemResult>(item =>
            {
                completedItems++;
                Results.Add(new DeliverableResultRow(item));

                if (item.Succeeded)
                    SucceededCount++;
                else
                    FailedCount++;

                // Capped at 100 in case more items are reported than estimated; for example 3 of 4
                // items shows 75, and 5 of 4 still shows 100.
                ProgressPercent = totalExpectedItems > 0
                    ? Math.Min(100, completedItems * 100.0 / totalExpectedItems)
                    : 100;

                StatusMessage = $"[{completedItems}/{totalExpectedItems}] {item.Format}: {item.SheetNumber} — {item.Message}";
            });

            var summary = await _exportService.ExecuteBatchExportAsync(
                preset,
                selectedIds,
                progress,
                _exportCts.Token);

            // The summary's totals replace the counts gathered by the progress callback as the
            // final figures.
            ProgressPercent = 100;
            SucceededCount = summary.TotalSucceeded;
            FailedCount = summary.TotalFailed;

            var elapsedDuration = summary.CompletedAtUtc - summary.StartedAtUtc;
            var elapsed = elapsedDuration.TotalSeconds;
            StatusMessage = $"Batch complete in {elapsed:0.0}s — {summary.TotalSucceeded} succeeded, {summary.TotalFailed} failed.";
        }
        catch (OperationCanceledException)
        {
            // Cancellation keeps the counts accumulated by the progress callback up to that point.
            StatusMessage = $"Batch export cancelled ({SucceededCount} succeeded, {FailedCount} failed before cancellation).";
        }
        catch (Exception ex)
        {
            StatusMessage = "Batch export failed: " + ex.Message;
        }
        finally
        {
            // Runs on every outcome, so the buttons are re-enabled and the token source is
            // released even after a failure.
            IsExporting = false;
            IsBusy = false;
            _exportCts?.Dispose();
            _exportCts = null;
        }
    }

    private bool CanRunBatchExport()
    {
        // Sheet selection is not part of this check; RunBatchExportAsync tests it itself, because
        // an IFC-only run needs no sheets.
        return !IsBusy &&
               !IsExporting &&
               IsLicenseEntitled &&
               !HasTemplateErrors &&
               !string.IsNullOrWhiteSpace(OutputDirectory) &&
               (ExportPdf || ExportDwg || ExportIfc);
    }

    [RelayCommand(CanExecute = nameof(CanCancelExport))]
    private void CancelExport()
    {
        // Only signals the token; how soon work stops depends on the export service observing it.
        _exportCts?.Cancel();
        StatusMessage = "Cancelling after current file finishes...";
    }

    private bool CanCancelExport() => IsExporting;

    [RelayCommand]
    private void OpenOutputFolder()
    {
        if (string.IsNullOrWhiteSpace(OutputDirectory)) return;

        try
        {
            // Created first so the shell is never asked to open a folder that does not yet exist.
            Directory.CreateDirectory(OutputDirectory);
            _shellLauncher.OpenPath(OutputDirectory);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Unable to open output folder: {ex.Message}";
        }
    }

    [RelayCommand]
    private void OpenResultFile(DeliverableResultRow? row)
    {
        // Rows without an output path, such as failed items, are ignored.
        if (row == null || string.IsNullOrWhiteSpace(row.OutputFilePath)) return;

        try
        {
            _shellLauncher.OpenPath(row.OutputFilePath);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Unable to open file: {ex.Message}";
        }
    }

    [RelayCommand]
    private void RevealResultFile(DeliverableResultRow? row)
    {
        if (row == null || string.IsNullOrWhiteSpace(row.OutputFilePath)) return;

        try
        {
            _shellLauncher.RevealInExplorer(row.OutputFilePath);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Unable to reveal file in Explorer: {ex.Message}";
        }
    }

    /// <summary>
    /// Public entry point for views that change sheet selection without going through a
    /// SelectableSheetItem property change.
    /// </summary>
    public void NotifySheetSelectionChanged() => UpdateSelectionCount();

    private async Task RefreshPresetsAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // The list is cleared only after the store answers, so a failing call leaves the
            // existing Presets untouched.
            var presets = await _presetStore.ListPresetsAsync(PresetCategory, cancellationToken);
            Presets.Clear();
            foreach (var preset in presets)
                Presets.Add(preset);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Unable to list saved presets: {ex.Message}";
        }
    }

    private async Task RefreshSheetSetsAndSheetsAsync(CancellationToken cancellationToken = default)
    {
        // Busy for the whole refresh, which makes selection-triggered reloads return early and
        // disables Export and Refresh.
        IsBusy = true;
        try
        {
            IReadOnlyList<SheetSetDescriptor> sets;
            try
            {
                sets = await _exportService.ListSheetSetsAsync(cancellationToken);

                // The previous selection is remembered by name because the descriptor objects are
                // replaced.
                var previousSelectionName = SelectedSheetSet?.Name;

                _suppressSheetSetReload = true;
                try
                {
                    SheetSets.Clear();
                    foreach (var set in sets)
                        SheetSets.Add(set);

                    // Reselects the set with the same name, else the first set, and null when the
                    // list is empty.
                    SelectedSheetSet = SheetSets.FirstOrDefault(s =>
                            string.Equals(s.Name, previousSelectionName, StringComparison.OrdinalIgnoreCase))
                        ?? SheetSets.FirstOrDefault();
                }
                finally
                {
                    _suppressSheetSetReload = false;
                }

                // Sheets load once here, explicitly, because the reload handler was suppressed
                // above.
                await LoadSheetsForSelectedSetCoreAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                StatusMessage = $"Unable to inspect active Revit document sheets: {ex.Message}";
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadSheetsForSelectedSetAsync()
    {
        // A selection change during another load or an export is ignored rather than queued.
        if (IsBusy) return;

        IsBusy = true;
        try
        {
            await LoadSheetsForSelectedSetCoreAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to load sheets: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task LoadSheetsForSelectedSetCoreAsync(CancellationToken cancellationToken = default)
    {
        // Null is passed when no set is selected; the status line then shows "<All Sheets>".
        var sheetSetName = SelectedSheetSet?.Name;

        var sheets = await _exportService.ListSheetsAsync(sheetSetName, cancellationToken);

        Sheets.Clear();
        foreach (var sheet in sheets)
        {
            var item = new SelectableSheetItem(sheet);
            // Keeps SelectedSheetCount and the export button state in step with each checkbox
            // change.
            item.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(SelectableSheetItem.IsSelected))
                    UpdateSelectionCount();
            };
            Sheets.Add(item);
        }

        RefreshFilenamePreviews();
        // The loaded sheets bring their custom tokens, which the template may use.
        ValidateNamingTemplate();
        UpdateSelectionCount();
        StatusMessage = $"Loaded {Sheets.Count} sheet(s) from '{sheetSetName ?? RevitDeliverablesExportService.AllSheetsSetName}'.";
    }

    private void RefreshFilenamePreviews()
    {
        // Nothing to compute when no sheets are loaded.
        if (Sheets.Count == 0) return;

        // One name set and one timestamp are shared by every sheet, so duplicates are made unique
        // across the whole list and all previews show the same date.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var previewDate = DateTimeOffset.UtcNow;

        foreach (var item in Sheets)
        {
            var baseName = Iso19650NamingEngine.FormatUniqueFileName(
                NamingTemplate,
                item.Metadata,
                usedNames,
                previewDate: previewDate);

            // The extension follows the first enabled format in PDF, DWG, IFC order; with no
            // format enabled the preview still ends in ".ifc".
            var ext = ExportPdf ? ".pdf" : (ExportDwg ? ".dwg" : ".ifc");
            item.PreviewFileName = baseName + ext;
        }
    }

    private void ValidateNamingTemplate()
    {
        // Custom token names are gathered from every loaded sheet's metadata, without duplicates
        // regardless of case.
        var customTokens = Sheets
            .SelectMany(s => s.Metadata.CustomTokens.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase);

        var validation = Iso19650NamingEngine.ValidateTemplate(NamingTemplate, customTokens);
        HasTemplateErrors = !validation.IsValid;
        HasTemplateWarnings = validation.Warnings.Count > 0;

        // Errors take priority over warnings in the message; warnings only show when the template
        // is valid.
        if (!validation.IsValid)
        {
            TemplateValidationMessage = string.Join(" | ", validation.Errors);
        }
        else if (validation.Warnings.Count > 0)
        {
            TemplateValidationMessage = string.Join(" | ", validation.Warnings);
        }
        else
        {
            TemplateValidationMessage =
                $"Valid ISO 19650 template ({validation.ReferencedTokens.Count} token(s)).";
        }

        // A change in HasTemplateErrors can enable or disable Export.
        RunBatchExportCommand.NotifyCanExecuteChanged();
    }

    private void UpdateSelectionCount()
    {
        // Re-counted from the items each time rather than adjusted by increments.
        SelectedSheetCount = Sheets.Count(s => s.IsSelected);
        RunBatchExportCommand.NotifyCanExecuteChanged();
    }

    private void UpdateLicenseState()
    {
        // With no license service supplied, the feature is treated as entitled.
        if (_licenseService == null)
        {
            IsLicenseEntitled = true;
            LicenseBannerMessage = string.Empty;
            return;
        }

        IsLicenseEntitled = _licenseService.IsFeatureEnabled(ProductFeature.BatchDeliverables);
        LicenseBannerMessage = IsLicenseEntitled
            ? string.Empty
            : "Read-Only Audit Mode: Batch Deliverables Export requires an active licensed seat.";

        RunBatchExportCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void ScheduleNightlyExport()
    {
        try
        {
            var manager = new Modules.Deliverables.ScheduledExportManager();
            var presetId = string.IsNullOrWhiteSpace(PresetName) ? "nightly_issue" : PresetName.Trim();
            var presetName = string.IsNullOrWhiteSpace(PresetName) ? "Nightly Issue" : PresetName.Trim();
            var preset = BuildCurrentPreset(presetId, presetName);
            // A model path is only available when the service is the Revit implementation;
            // otherwise it is empty and the status text asks for it to be set in the launcher.
            var modelPath = (_exportService as Revit.Modules.Deliverables.RevitDeliverablesExportService)?.LastActiveDocumentPath ?? string.Empty;
            // The "<All Sheets>" entry is stored as null rather than as a set name.
            var requestedSheetSet = SelectedSheetSet?.Name == RevitDeliverablesExportService.AllSheetsSetName ? null : SelectedSheetSet?.Name;
            var job = new ScheduledExportJob(
                presetId,
                presetName,
                modelPath,
                requestedSheetSet,
                preset,
                Modules.Deliverables.ScheduledExportManager.NormalizeDailyTime(ScheduledDailyTime),
                false);

            var (batPath, psPath, _) = manager.CreateScheduledExportArtifacts(job);
            // When registration fails, the status still reports where the job files were written.
            var registered = manager.TryRegisterWindowsTask(job.JobId);

            StatusMessage = registered
                ? string.IsNullOrWhiteSpace(modelPath)
                    ? $"Scheduled daily unattended export at {job.DailyTimeLocal} ({Path.GetFileName(psPath)}). Save model or set RevitModelPath in {Path.GetFileName(batPath)}."
                    : $"Scheduled daily unattended export at {job.DailyTimeLocal} for {Path.GetFileName(modelPath)} ({Path.GetFileName(psPath)})."
                : $"Saved unattended export job & launcher at {manager.JobsDirectory}.";
            // The jobs folder is opened in both cases.
            _shellLauncher.OpenPath(manager.JobsDirectory);
        }
        catch (Exception ex)
        {
            StatusMessage = "Failed to create scheduled export job: " + ex.Message;
        }
    }

    /// <summary>
    /// Normalizes optional values: blank DWG setup and revision text become null, and "Default" or
    /// blank IFC version becomes null.
    /// </summary>
    private DeliverablesExportPreset BuildCurrentPreset(string presetId, string name)
    {
        return new DeliverablesExportPreset(
            presetId,
            name,
            OutputDirectory,
            NamingTemplate,
            ExportPdf,
            ExportDwg,
            ExportIfc,
            AutoDetectPaperSize,
            CombinePdf,
            ExportPdfInBackground,
            VerifyRevisionStamp,
            string.IsNullOrWhiteSpace(DwgSetupName) ? null : DwgSetupName.Trim(),
            string.IsNullOrWhiteSpace(IfcVersion) || IfcVersion == "Default" ? null : IfcVersion,
            PdfDpi,
            SuppressNonFatalWarnings,
            StampRevisionOnExport,
            string.IsNullOrWhiteSpace(RevisionStampDescription) ? null : RevisionStampDescription.Trim());
    }

    /// <summary>
    /// Every setter below fires its change handler; assigning NamingTemplate re-validates and
    /// refreshes previews, but format toggles do not, hence the final refresh.
    /// </summary>
    private void ApplyPreset(DeliverablesExportPreset preset)
    {
        PresetName = preset.Name;

        // A preset without an output folder keeps the current one.
        if (!string.IsNullOrWhiteSpace(preset.OutputDirectory))
            OutputDirectory = preset.OutputDirectory;

        NamingTemplate = string.IsNullOrWhiteSpace(preset.NamingTemplate)
            ? "{ProjectNumber}-{Originator}-{SheetNumber}-{Revision|P01}-{SheetName}"
            : preset.NamingTemplate;

        ExportPdf = preset.ExportPdf;
        ExportDwg = preset.ExportDwg;
        ExportIfc = preset.ExportIfc;
        AutoDetectPaperSize = preset.AutoDetectPaperSize;
        CombinePdf = preset.CombinePdf;
        ExportPdfInBackground = preset.ExportPdfInBackground;
        VerifyRevisionStamp = preset.VerifyRevisionStamp;
        StampRevisionOnExport = preset.StampRevisionOnExport;
        RevisionStampDescription = string.IsNullOrWhiteSpace(preset.RevisionStampDescription)
            ? "Issued for Coordination"
            : preset.RevisionStampDescription;

        DwgSetupName = preset.DwgSetupName ?? string.Empty;
        IfcVersion = string.IsNullOrWhiteSpace(preset.IfcVersion) ? "Default" : preset.IfcVersion;
        PdfDpi = preset.PdfDpi > 0 ? preset.PdfDpi : 300;
        SuppressNonFatalWarnings = preset.SuppressNonFatalWarnings;

        RefreshFilenamePreviews();
    }

    /// <summary>
    /// Estimates how many results the progress bar should expect; with 5 sheets, PDF, DWG and IFC
    /// give 5 + 5 + 1 = 11, or 1 + 5 + 1 = 7 when PDFs are combined.
    /// </summary>
    private int CalculateExpectedItemCount(int selectedSheetCount)
    {
        var count = 0;

        if (ExportPdf && selectedSheetCount > 0)
            count += CombinePdf ? 1 : selectedSheetCount;

        if (ExportDwg && selectedSheetCount > 0)
            count += selectedSheetCount;

        if (ExportIfc)
            count += 1;

        // Never returns zero, so the status text and progress arithmetic always have a positive
        // total.
        return Math.Max(1, count);
    }

    partial void OnSelectedSheetSetChanged(SheetSetDescriptor? value)
    {
        // Ignores programmatic changes made during a refresh and a cleared selection.
        if (_suppressSheetSetReload || value is null)
            return;

        // Not awaited; LoadSheetsForSelectedSetAsync catches its own errors and reports them in
        // StatusMessage.
        _ = LoadSheetsForSelectedSetAsync();
    }

    /// <summary>
    /// Each Export precondition gets a handler like this one, so the button state is refreshed when
    /// that value changes.
    /// </summary>
    partial void OnOutputDirectoryChanged(string value) =>
        RunBatchExportCommand.NotifyCanExecuteChanged();

    partial void OnNamingTemplateChanged(string value)
    {
        ValidateNamingTemplate();
        RefreshFilenamePreviews();
    }

    partial void OnExportPdfChanged(bool value) =>
        RunBatchExportCommand.NotifyCanExecuteChanged();

    partial void OnExportDwgChanged(bool value) =>
        RunBatchExportCommand.NotifyCanExecuteChanged();

    partial void OnExportIfcChanged(bool value) =>
        RunBatchExportCommand.NotifyCanExecuteChanged();

    /// <summary>
    /// IsBusy gates both Export and Refresh.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        RunBatchExportCommand.NotifyCanExecuteChanged();
        RefreshCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Exporting enables Cancel and disables Export, and both flip back when the run ends.
    /// </summary>
    partial void OnIsExportingChanged(bool value)
    {
        RunBatchExportCommand.NotifyCanExecuteChanged();
        CancelExportCommand.NotifyCanExecuteChanged();
    }
}
