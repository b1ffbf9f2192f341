/*
 * Drives a spreadsheet round trip for model parameters: the sync service lists sources, exports a
 * profile built from the current selection to a workbook, turns a re-imported workbook into a diff
 * report, and commits that report. Every preview wraps the report items in row view models held in
 * a full list, and a filtered copy of that list is what the screen shows. Approvals on rows feed
 * summary counters, and those counters gate the commit command. A busy flag blocks overlapping
 * async commands, and license status switches on a read-only mode that disables only commit. Call
 * InitializeAsync after construction and Dispose when done, so the license event subscription is
 * released.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using RevitOps.Core.Abstractions;
using RevitOps.Core.Models.Licensing;
using RevitOps.Core.Models.ParameterSync;
using RevitOps.Revit.Modules.ParameterSync;
using RevitOps.Revit.UI.Themes;

namespace RevitOps.Revit.UI.ViewModels;

public sealed partial class ParameterSyncViewModel : ObservableObject, IDisposable
{
    private readonly IParameterSyncService _parameterSyncService;
    private readonly ILicenseService _licenseService;
    private readonly IExportPresetStore _presetStore;
    private readonly IShellLauncher _shellLauncher;

    /// <summary>
    /// Report from the latest preview, replaced after each successful preview or post-commit
    /// refresh; commit is offered only while it is non-null, and it is the object handed to the
    /// commit call.
    /// </summary>
    private ParameterDiffReport? _currentDiffReport;
    /// <summary>
    /// Unfiltered rows for the current report; DiffRows is rebuilt from this list, and counters,
    /// approve-all and clear-all act on it, so rows hidden by the filter are still counted and
    /// approved.
    /// </summary>
    private readonly List<ParameterDiffRowViewModel> _allDiffRows = [];
    private bool _disposed;

    public ObservableCollection<SyncSourceDescriptor> AvailableSources { get; } = [];
    public ObservableCollection<PresetDescriptor> SavedProfiles { get; } = [];
    public ObservableCollection<ParameterDiffRowViewModel> DiffRows { get; } = [];

    [ObservableProperty]
    private int _selectedTabIndex;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportToExcelCommand))]
    private SyncSourceDescriptor? _selectedSource;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadSelectedProfileCommand))]
    private PresetDescriptor? _selectedProfile;

    [ObservableProperty]
    private string _profileName = string.Empty;

    [ObservableProperty]
    private bool _includeInstanceParameters = true;

    [ObservableProperty]
    private bool _includeTypeParameters = true;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExportToExcelCommand))]
    private string _exportXlsxPath = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(PreviewImportDiffCommand))]
    private string _importXlsxPath = string.Empty;

    [ObservableProperty]
    private string _auditOutputDirectory = string.Empty;

    [ObservableProperty]
    private bool _showUnchangedRows = false;

    [ObservableProperty]
    private string _searchFilter = string.Empty;

    [ObservableProperty]
    private int _totalRowCount;

    [ObservableProperty]
    private int _validChangeCount;

    [ObservableProperty]
    private int _blockedCount;

    [ObservableProperty]
    private int _unchangedCount;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CommitApprovedCommand))]
    private int _approvedCount;

    /// <summary>
    /// Disables only commit; export and preview stay available in this mode.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CommitApprovedCommand))]
    private bool _isReadOnlyAuditMode;

    [ObservableProperty]
    private string _licenseBannerMessage = string.Empty;

    /// <summary>
    /// Gates the five async commands; the open and reveal commands ignore it.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(LoadSelectedProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExportToExcelCommand))]
    [NotifyCanExecuteChangedFor(nameof(PreviewImportDiffCommand))]
    [NotifyCanExecuteChangedFor(nameof(CommitApprovedCommand))]
    [NotifyCanExecuteChangedFor(nameof(RefreshSourcesCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenLastExportedExcelCommand))]
    private string? _lastExportedXlsxPath;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenJsonAuditReportCommand))]
    [NotifyCanExecuteChangedFor(nameof(RevealAuditFolderCommand))]
    private string? _lastJsonAuditPath;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenCsvAuditReportCommand))]
    [NotifyCanExecuteChangedFor(nameof(RevealAuditFolderCommand))]
    private string? _lastCsvAuditPath;

    [ObservableProperty]
    private bool _hasAuditReport;

    public ParameterSyncViewModel(
        IParameterSyncService parameterSyncService,
        ILicenseService licenseService,
        IExportPresetStore presetStore,
        IShellLauncher shellLauncher)
    {
        _parameterSyncService = parameterSyncService ?? throw new ArgumentNullException(nameof(parameterSyncService));
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        _presetStore = presetStore ?? throw new ArgumentNullException(nameof(presetStore));
        _shellLauncher = shellLauncher ?? throw new ArgumentNullException(nameof(shellLauncher));

        // Export goes under the user's Documents folder and audit reports under local application
        // data; loading a profile can later replace the export path.
        var defaultDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RevitOps", "ParameterSync");
        // Backing fields are assigned directly, so no change notifications or partial change hooks
        // run during construction.
        _exportXlsxPath = Path.Combine(defaultDir, "RevitOps_Parameters.xlsx");
        _auditOutputDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RevitOps", "AuditReports");
        // This literal must match the one OnSelectedSourceChanged treats as replaceable, or
        // auto-naming stops working.
        _profileName = "Default Parameter Sync";
        _statusMessage = "Ready. Select a schedule or category to export, or import a modified Excel workbook.";

        // Subscribes first, then applies the current status once so read-only mode is right from
        // the start; Dispose removes the handler.
        _licenseService.StatusChanged += OnLicenseStatusChanged;
        ApplyLicenseStatus(_licenseService.CurrentStatus);
    }

    public async Task InitializeAsync()
    {
        // Sources are not loaded in the constructor, so the screen stays empty until this is
        // awaited.
        await RefreshSourcesAsync();
    }

    [RelayCommand(CanExecute = nameof(CanRunAsyncOperation))]
    private async Task RefreshSourcesAsync()
    {
        IsBusy = true;
        StatusMessage = "Loading schedules, categories, and saved link profiles...";
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the bound collections below
            // are changed on the UI thread.
            var sources = await _parameterSyncService.ListAvailableSourcesAsync().ConfigureAwait(true);
            AvailableSources.Clear();
            foreach (var src in sources)
            {
                AvailableSources.Add(src);
            }

            // An existing selection is kept across refreshes; the first source is picked only when
            // nothing is selected.
            if (SelectedSource is null && AvailableSources.Count > 0)
            {
                SelectedSource = AvailableSources[0];
            }

            // Runs inside the same busy window; if it throws, the status reports a load failure
            // even though sources were already filled.
            await ReloadSavedProfilesAsync().ConfigureAwait(true);
            StatusMessage = $"Loaded {AvailableSources.Count} export sources and {SavedProfiles.Count} saved profiles.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Failed to load Revit sources: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanLoadSelectedProfile))]
    private async Task LoadSelectedProfileAsync()
    {
        if (SelectedProfile is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The store key must match the one used in ReloadSavedProfilesAsync.
            var profile = await _presetStore.LoadPresetAsync<SyncLinkProfile>(RevitParameterSyncService.PresetCategory, SelectedProfile.Id).ConfigureAwait(true);
            if (profile is null)
            {
                StatusMessage = $"Profile '{SelectedProfile.Name}' could not be loaded.";
                return;
            }

            // ProfileName is set before SelectedSource because OnSelectedSourceChanged overwrites
            // it only when it is blank or the default, so a loaded name survives the source
            // change.
            ProfileName = profile.Name;
            IncludeInstanceParameters = profile.IncludeInstanceParameters;
            IncludeTypeParameters = profile.IncludeTypeParameters;

            // Sources match on kind plus a case-insensitive id; with no match the previous
            // selection stays in place.
            var matchingSource = AvailableSources.FirstOrDefault(s =>
                s.Kind == profile.SourceKind && string.Equals(s.Id, profile.SourceId, StringComparison.OrdinalIgnoreCase));
            if (matchingSource is not null)
            {
                SelectedSource = matchingSource;
            }

            // One stored path feeds both export and import, and LastExportedXlsxPath becomes null
            // when the file is gone, which disables the open command.
            if (!string.IsNullOrWhiteSpace(profile.LastExcelPath))
            {
                ExportXlsxPath = profile.LastExcelPath;
                ImportXlsxPath = profile.LastExcelPath;
                LastExportedXlsxPath = File.Exists(profile.LastExcelPath) ? profile.LastExcelPath : null;
            }

            StatusMessage = $"Loaded saved link profile '{profile.Name}'.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Failed to load profile: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanExportToExcel))]
    private async Task ExportToExcelAsync()
    {
        // Same condition as CanExportToExcel, repeated for direct calls.
        if (SelectedSource is null || string.IsNullOrWhiteSpace(ExportXlsxPath))
        {
            return;
        }

        // Rejected before IsBusy is set, so no busy cycle or service call happens.
        if (!IncludeInstanceParameters && !IncludeTypeParameters)
        {
            StatusMessage = "Select at least one parameter scope (Instance or Type) before exporting.";
            return;
        }

        IsBusy = true;
        StatusMessage = $"Exporting '{SelectedSource.DisplayName}' to Excel...";
        try
        {
            var profile = BuildCurrentProfile();
            // The service returns the path it actually wrote, and the import path uses that value
            // rather than ExportXlsxPath.
            var savedPath = await _parameterSyncService.ExportToExcelAsync(profile, ExportXlsxPath).ConfigureAwait(true);
            LastExportedXlsxPath = savedPath;
            ImportXlsxPath = savedPath;

            // The saved-profile list is read again from the store after the export call.
            await ReloadSavedProfilesAsync().ConfigureAwait(true);
            StatusMessage = $"Exported snapshot successfully to '{savedPath}'. Metadata & read-only columns are locked.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Export failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanPreviewImportDiff))]
    private async Task PreviewImportDiffAsync()
    {
        if (string.IsNullOrWhiteSpace(ImportXlsxPath))
        {
            return;
        }

        IsBusy = true;
        StatusMessage = $"Reading '{Path.GetFileName(ImportXlsxPath)}' and computing pre-commit diff against Revit...";
        try
        {
            var report = await _parameterSyncService.PreviewImportDiffAsync(ImportXlsxPath).ConfigureAwait(true);
            // The report and rows are replaced only after the read succeeds; on an exception the
            // previous diff stays shown.
            _currentDiffReport = report;

            _allDiffRows.Clear();
            foreach (var item in report.Items)
            {
                // Each row gets the recount method as a callback so it can refresh the summary
                // counters.
                _allDiffRows.Add(new ParameterDiffRowViewModel(item, RecalculateSummaryCounters));
            }

            // Counters come before the filter and the status text, because the message below reads
            // ValidChangeCount, BlockedCount and UnchangedCount.
            RecalculateSummaryCounters();
            ApplyDiffFilter();

            SelectedTabIndex = 1; // Switch to Pre-Commit Diff tab automatically

            StatusMessage = $"Diff ready for '{report.DocumentTitle}': {ValidChangeCount} valid change(s), {BlockedCount} blocked error(s), {UnchangedCount} unchanged.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Failed to preview Excel diff: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ApproveAllValid()
    {
        // Only rows reporting CanApprove are approved, including rows hidden by the current
        // filter.
        foreach (var row in _allDiffRows)
        {
            if (row.CanApprove)
            {
                row.IsApproved = true;
            }
        }

        RecalculateSummaryCounters();
    }

    [RelayCommand]
    private void ClearAllApprovals()
    {
        // Clears every row, visible or filtered out, then recounts once.
        foreach (var row in _allDiffRows)
        {
            if (row.IsApproved)
            {
                row.IsApproved = false;
            }
        }

        RecalculateSummaryCounters();
    }

    [RelayCommand(CanExecute = nameof(CanCommitApproved))]
    private async Task CommitApprovedAsync()
    {
        if (_currentDiffReport is null)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = $"Committing {ApprovedCount} approved edit(s) inside a single Revit Transaction...";
        try
        {
            // The whole current report goes to the service with the audit directory, and the
            // returned summary supplies the audit file paths and the counts.
            var commitReport = await _parameterSyncService.CommitApprovedDiffsAsync(_currentDiffReport, AuditOutputDirectory).ConfigureAwait(true);

            LastJsonAuditPath = commitReport.JsonAuditPath;
            LastCsvAuditPath = commitReport.CsvAuditPath;
            // True when at least one of the two audit paths is non-blank.
            HasAuditReport = !string.IsNullOrWhiteSpace(LastJsonAuditPath) || !string.IsNullOrWhiteSpace(LastCsvAuditPath);

            StatusMessage = $"Commit finished ({commitReport.TransactionName}): {commitReport.TotalApplied}/{commitReport.TotalAttempted} applied, {commitReport.TotalFailed} failed. Audit report saved.";

            // Re-load diff table to show updated data
            if (!string.IsNullOrWhiteSpace(ImportXlsxPath) && File.Exists(ImportXlsxPath))
            {
                // Runs only if the import file still exists; otherwise the previous rows and
                // report stay. This mirrors the rebuild in PreviewImportDiffAsync, and an
                // exception here lands in the catch below and replaces the commit summary in the
                // status.
                var refreshedReport = await _parameterSyncService.PreviewImportDiffAsync(ImportXlsxPath).ConfigureAwait(true);
                _currentDiffReport = refreshedReport;

                _allDiffRows.Clear();
                foreach (var item in refreshedReport.Items)
                {
                    _allDiffRows.Add(new ParameterDiffRowViewModel(item, RecalculateSummaryCounters));
                }

                RecalculateSummaryCounters();
                ApplyDiffFilter();
            }
        }
        catch (Exception ex)
        {
            StatusMessage = "Commit failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenLastExportedExcel))]
    private void OpenLastExportedExcel()
    {
        // CanExecute also requires the file to exist; here only a non-blank path is checked again.
        if (!string.IsNullOrWhiteSpace(LastExportedXlsxPath))
        {
            _shellLauncher.OpenPath(LastExportedXlsxPath);
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenJsonAuditReport))]
    private void OpenJsonAuditReport()
    {
        if (!string.IsNullOrWhiteSpace(LastJsonAuditPath))
        {
            _shellLauncher.OpenPath(LastJsonAuditPath);
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenCsvAuditReport))]
    private void OpenCsvAuditReport()
    {
        if (!string.IsNullOrWhiteSpace(LastCsvAuditPath))
        {
            _shellLauncher.OpenPath(LastCsvAuditPath);
        }
    }

    [RelayCommand(CanExecute = nameof(CanRevealAuditFolder))]
    private void RevealAuditFolder()
    {
        // Prefers the CSV report when its file exists and passes the file path itself, not its folder.
        var path = !string.IsNullOrWhiteSpace(LastCsvAuditPath) && File.Exists(LastCsvAuditPath) ? LastCsvAuditPath : LastJsonAuditPath;
        if (!string.IsNullOrWhiteSpace(path))
        {
            _shellLauncher.RevealInExplorer(path);
        }
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        ThemeManager.ToggleTheme();
    }

    /// <summary>
    /// Each predicate is re-evaluated only when a property carrying NotifyCanExecuteChangedFor
    /// changes. _currentDiffReport is a plain field, so commit availability picks it up on the next
    /// change to IsBusy or ApprovedCount.
    /// </summary>
    private bool CanRunAsyncOperation() => !IsBusy;
    private bool CanLoadSelectedProfile() => !IsBusy && SelectedProfile is not null;
    private bool CanExportToExcel() => !IsBusy && SelectedSource is not null && !string.IsNullOrWhiteSpace(ExportXlsxPath);
    private bool CanPreviewImportDiff() => !IsBusy && !string.IsNullOrWhiteSpace(ImportXlsxPath);
    private bool CanCommitApproved() => !IsBusy && !IsReadOnlyAuditMode && _currentDiffReport is not null && ApprovedCount > 0;
    /// <summary>
    /// File.Exists is checked at evaluation time, so a deleted file disables the command only after
    /// the path property is set again.
    /// </summary>
    private bool CanOpenLastExportedExcel() => !string.IsNullOrWhiteSpace(LastExportedXlsxPath) && File.Exists(LastExportedXlsxPath);
    private bool CanOpenJsonAuditReport() => !string.IsNullOrWhiteSpace(LastJsonAuditPath) && File.Exists(LastJsonAuditPath);
    private bool CanOpenCsvAuditReport() => !string.IsNullOrWhiteSpace(LastCsvAuditPath) && File.Exists(LastCsvAuditPath);
    private bool CanRevealAuditFolder() =>
        (!string.IsNullOrWhiteSpace(LastCsvAuditPath) && File.Exists(LastCsvAuditPath)) ||
        (!string.IsNullOrWhiteSpace(LastJsonAuditPath) && File.Exists(LastJsonAuditPath));

    /// <summary>
    /// Requires SelectedSource to be non-null, which the export guard ensures. The name is the
    /// trimmed ProfileName or else the display name. The id joins kind and name, so a kind
    /// formatted as Schedule with the name "Door List" gives "Schedule_Door_List".
    /// IncludedParameterNames is always empty here, which includes every parameter.
    /// </summary>
    private SyncLinkProfile BuildCurrentProfile()
    {
        var src = SelectedSource!;
        var name = string.IsNullOrWhiteSpace(ProfileName) ? src.DisplayName : ProfileName.Trim();
        var id = SanitizeProfileId($"{src.Kind}_{name}");

        return new SyncLinkProfile(
            ProfileId: id,
            Name: name,
            SourceKind: src.Kind,
            SourceId: src.Id,
            SourceDisplayName: src.DisplayName,
            IncludeTypeParameters: IncludeTypeParameters,
            IncludeInstanceParameters: IncludeInstanceParameters,
            IncludedParameterNames: [],
            LastExcelPath: ExportXlsxPath);
    }

    private async Task ReloadSavedProfilesAsync()
    {
        // Replaces the whole list with the store's current contents for the profile key.
        var profiles = await _presetStore.ListPresetsAsync(RevitParameterSyncService.PresetCategory).ConfigureAwait(true);
        SavedProfiles.Clear();
        foreach (var p in profiles)
        {
            SavedProfiles.Add(p);
        }
    }

    /// <summary>
    /// Valid and unchanged counts come from ValidationStatus, blocked from IsBlocked, so the counts
    /// need not add up to the total. Setting ApprovedCount re-evaluates the commit command.
    /// </summary>
    private void RecalculateSummaryCounters()
    {
        TotalRowCount = _allDiffRows.Count;
        ValidChangeCount = _allDiffRows.Count(r => r.ValidationStatus == DiffValidationStatus.Ok);
        BlockedCount = _allDiffRows.Count(r => r.IsBlocked);
        UnchangedCount = _allDiffRows.Count(r => r.ValidationStatus == DiffValidationStatus.Unchanged);
        ApprovedCount = _allDiffRows.Count(r => r.IsApproved);
    }

    /// <summary>
    /// Rebuilds the visible rows from scratch. Unchanged rows are dropped unless ShowUnchangedRows
    /// is set, and a null or blank search after trimming matches every remaining row.
    /// </summary>
    private void ApplyDiffFilter()
    {
        var query = SearchFilter?.Trim() ?? string.Empty;

        DiffRows.Clear();
        foreach (var row in _allDiffRows)
        {
            var matchesUnchangedFilter = ShowUnchangedRows || row.ValidationStatus != DiffValidationStatus.Unchanged;
            if (!matchesUnchangedFilter)
            {
                continue;
            }

            var matchesSearch = string.IsNullOrEmpty(query) ||
                                MatchesSearch(row, query);

            if (matchesSearch)
            {
                DiffRows.Add(row);
            }
        }
    }

    /// <summary>
    /// Case-insensitive substring test over several fields, with the element id formatted in
    /// invariant culture, so the query "12" matches id 3125. A null old or new value makes its
    /// lifted comparison false and counts as no match.
    /// </summary>
    private static bool MatchesSearch(ParameterDiffRowViewModel row, string query)
    {
        return row.ParameterName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
               row.Category.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
               row.FamilyAndType.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
               row.ElementId.ToString(CultureInfo.InvariantCulture).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0 ||
               (row.OldValue?.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
               (row.NewValue?.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0) ||
               row.ValidationStatus.ToString().IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Auto-names the profile only while the name is blank or the default. Both prefixes are
    /// removed wherever they occur, so "[Schedule] Door List" becomes "Door List".
    /// </summary>
    partial void OnSelectedSourceChanged(SyncSourceDescriptor? value)
    {
        if (value is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(ProfileName) || ProfileName == "Default Parameter Sync")
        {
            ProfileName = value.DisplayName.Replace("[Schedule] ", string.Empty).Replace("[Category] ", string.Empty);
        }
    }

    /// <summary>
    /// Both filter inputs rebuild the visible rows from the full list when they change.
    /// </summary>
    partial void OnShowUnchangedRowsChanged(bool value)
    {
        ApplyDiffFilter();
    }

    partial void OnSearchFilterChanged(string value)
    {
        ApplyDiffFilter();
    }

    /// <summary>
    /// The event may be raised off the UI thread. It is then queued asynchronously on the
    /// application dispatcher; with no application dispatcher it is applied on the calling thread.
    /// </summary>
    private void OnLicenseStatusChanged(object? sender, LicenseStatus status)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => ApplyLicenseStatus(status));
            return;
        }

        ApplyLicenseStatus(status);
    }

    /// <summary>
    /// Licensing is decided by the service's feature check, not by the passed status, which only
    /// supplies the banner text.
    /// </summary>
    private void ApplyLicenseStatus(LicenseStatus status)
    {
        var isLicensed = _licenseService.IsFeatureEnabled(ProductFeature.ParameterSyncCommit);
        IsReadOnlyAuditMode = !isLicensed;
        LicenseBannerMessage = isLicensed
            ? string.Empty
            : $"Read-Only Audit Mode ({status.StatusMessage}). Export and Pre-Commit Diff preview remain available; activate a license to commit edits back to Revit.";
    }

    /// <summary>
    /// Trims the text, then replaces every invalid file-name character and every whitespace
    /// character with an underscore, so "Doors / Wing A" becomes "Doors___Wing_A".
    /// </summary>
    private static string SanitizeProfileId(string raw)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(raw.Trim().Select(c => invalid.Contains(c) || char.IsWhiteSpace(c) ? '_' : c).ToArray());
    }

    /// <summary>
    /// Repeat calls do nothing; the only cleanup is removing the license event handler.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _licenseService.StatusChanged -= OnLicenseStatusChanged;
    }
}
