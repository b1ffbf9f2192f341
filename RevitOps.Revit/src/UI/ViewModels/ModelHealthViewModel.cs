/*
 * Drives a model-quality panel. RefreshAuditAsync reloads the guardrail policy, asks the health
 * service for a snapshot, and hands it to ApplySnapshot. ApplySnapshot copies the counts into
 * bindable properties and rebuilds a severity-sorted master list of warning rows. ApplyFilters
 * rebuilds FilteredWarnings from that list whenever the severity filter or search text changes.
 * Isolation and export act on the chosen row or the current snapshot through the service.
 * Guardrail fields mirror the manager's policy via SyncFromPolicy and are saved back as a modified
 * copy, and failures are reported only through StatusMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RevitOps.Core.Abstractions;
using RevitOps.Core.Engines;
using RevitOps.Core.Models.ModelHealth;
using RevitOps.Revit.Modules.ModelHealth;
using RevitOps.Revit.UI.Themes;

namespace RevitOps.Revit.UI.ViewModels;

public sealed partial class ModelHealthViewModel : ObservableObject
{
    /// <summary>
    /// Performs the audit, 3D isolation and snapshot export; this class only passes its results on
    /// to the UI.
    /// </summary>
    private readonly IModelHealthService _modelHealthService;
    private readonly CadGuardrailsManager _guardrailsManager;
    private readonly IShellLauncher _shellLauncher;

    /// <summary>
    /// Set by the audit, isolation, export and save commands while they run, but only
    /// RefreshAuditAsync checks it to skip a second concurrent run.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = "Ready. Click 'Run Audit' to analyze the active Revit document.";

    [ObservableProperty]
    private string _documentTitle = "No audit captured yet";

    [ObservableProperty]
    private string _lastCapturedSummary = string.Empty;

    [ObservableProperty]
    private int _totalWarnings;

    [ObservableProperty]
    private int _criticalWarnings;

    [ObservableProperty]
    private int _moderateWarnings;

    [ObservableProperty]
    private int _benignWarnings;

    [ObservableProperty]
    private int _importedCadCount;

    [ObservableProperty]
    private int _linkedCadCount;

    [ObservableProperty]
    private int _unplacedRoomCount;

    [ObservableProperty]
    private int _oversizedFamilyCount;

    /// <summary>
    /// Shown until the first audit, after which ApplySnapshot overwrites it with the snapshot's
    /// byte threshold converted to megabytes.
    /// </summary>
    [ObservableProperty]
    private double _oversizedThresholdMb = 5.0;

    /// <summary>
    /// "All" lets every row through; any other value is compared case-insensitively with each row's
    /// SeverityLabel, and every change re-runs ApplyFilters through the generated change hook.
    /// </summary>
    [ObservableProperty]
    private string _selectedSeverityFilter = "All";

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private WarningRowItem? _selectedWarning;

    [ObservableProperty]
    private ModelHealthSnapshot? _currentSnapshot;

    [ObservableProperty]
    private string? _lastExportedReportPath;

    [ObservableProperty]
    private bool _guardrailsEnabled;

    /// <summary>
    /// Starts at the enum default but is overwritten by SyncFromPolicy in the constructor, as are
    /// the other guardrail fields.
    /// </summary>
    [ObservableProperty]
    private GuardrailAction _selectedExplodeAction;

    [ObservableProperty]
    private GuardrailAction _selectedDuplicateCadAction;

    [ObservableProperty]
    private GuardrailAction _selectedFamilyLoadAction = GuardrailAction.Warn;

    /// <summary>
    /// The same pattern is the fallback in SyncFromPolicy when the policy has no regex, so the two
    /// literals must stay identical.
    /// </summary>
    [ObservableProperty]
    private string _familyNameAllowedRegex = FamilyLoadPolicyEvaluator.DefaultAllowedNameRegex;

    /// <summary>
    /// Copied from the policy as-is, but raised to at least 10 when the policy is saved.
    /// </summary>
    [ObservableProperty]
    private int _explodeBurstThreshold = 250;

    [ObservableProperty]
    private bool _logGuardrailViolationsLocally = true;

    /// <summary>
    /// Holds every row of the current snapshot in display order; FilteredWarnings is rebuilt from
    /// it and never edited directly.
    /// </summary>
    private readonly List<WarningRowItem> _allWarnings = [];

    public ObservableCollection<WarningRowItem> FilteredWarnings { get; } = [];

    public ObservableCollection<OversizedFamilyInfo> OversizedFamilies { get; } = [];

    public IReadOnlyList<GuardrailAction> AvailableGuardrailActions { get; } =
    [
        GuardrailAction.Allow,
        GuardrailAction.Warn,
        GuardrailAction.Block
    ];

    /// <summary>
    /// Not a stored property, so its change notification is raised by OnCurrentSnapshotChanged.
    /// </summary>
    public bool HasSnapshot => CurrentSnapshot is not null;

    public bool HasLastExport => !string.IsNullOrWhiteSpace(LastExportedReportPath);

    public ModelHealthViewModel(
        IModelHealthService modelHealthService,
        CadGuardrailsManager guardrailsManager,
        IShellLauncher shellLauncher)
    {
        _modelHealthService = modelHealthService ?? throw new ArgumentNullException(nameof(modelHealthService));
        _guardrailsManager = guardrailsManager ?? throw new ArgumentNullException(nameof(guardrailsManager));
        _shellLauncher = shellLauncher ?? throw new ArgumentNullException(nameof(shellLauncher));

        // Seeds the editor from the policy the manager holds in memory; the stored policy is only
        // reloaded at the start of each audit.
        SyncFromPolicy(_guardrailsManager.CurrentPolicy);
    }

    [RelayCommand]
    public async Task RefreshAuditAsync()
    {
        // Returns silently so a double click cannot start two audits.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = "Auditing active Revit model (warnings, CAD imports, rooms, families)...";

        try
        {
            // A load failure jumps to the catch block, so no analysis runs and the previous
            // snapshot stays on screen.
            var loadedPolicy = await _guardrailsManager.LoadPolicyAsync();
            SyncFromPolicy(loadedPolicy);

            var snapshot = await _modelHealthService.AnalyzeActiveDocumentAsync();
            ApplySnapshot(snapshot);

            StatusMessage =
                $"Audit complete: {snapshot.TotalWarnings} warnings ({snapshot.CriticalWarnings} critical), " +
                $"{snapshot.ImportedCadCount} imported CAD, {snapshot.UnplacedRoomCount} unplaced rooms.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Audit failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void SetSeverityFilter(string severity)
    {
        // A null or blank command parameter resets the filter rather than leaving an empty value
        // that no row label would match.
        SelectedSeverityFilter = string.IsNullOrWhiteSpace(severity) ? "All" : severity;
    }

    [RelayCommand]
    public async Task IsolateSelectedWarningAsync(WarningRowItem? targetRow = null)
    {
        // A row passed as the command parameter wins over the grid selection.
        var row = targetRow ?? SelectedWarning;
        if (row is null)
        {
            StatusMessage = "Select a warning row first to isolate its elements in the 3D QA view.";
            return;
        }

        if (row.AllElementIds.Count == 0)
        {
            StatusMessage = "This warning does not reference any model elements to isolate.";
            return;
        }

        IsBusy = true;
        StatusMessage = $"Isolating {row.AllElementIds.Count} element(s) in RevitOps_3D_QA...";

        try
        {
            var isolated = await _modelHealthService.IsolateElementsInQaViewAsync(row.AllElementIds, 2.0);
            // A false result from the service still counts as a completed call and only changes
            // the message.
            StatusMessage = isolated
                ? $"Isolated {row.AllElementIds.Count} element(s) in 'RevitOps_3D_QA'."
                : "No matching model elements could be isolated in the active document.";
        }
        catch (Exception ex)
        {
            StatusMessage = "3D QA isolation failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    public async Task ExportSnapshotAsync(string? outputDirectory = null)
    {
        if (CurrentSnapshot is null)
        {
            StatusMessage = "Run a Model Health audit before exporting a snapshot.";
            return;
        }

        // Without a directory argument the export goes to a RevitOps\HealthSnapshots folder under
        // the user's Documents folder.
        var directory = string.IsNullOrWhiteSpace(outputDirectory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "RevitOps", "HealthSnapshots")
            : outputDirectory;

        IsBusy = true;
        StatusMessage = "Exporting local HTML + JSON snapshot to '" + directory + "'...";

        try
        {
            var exported = await _modelHealthService.ExportHealthSnapshotAsync(CurrentSnapshot, directory, true, true);
            // Stored so OpenLastExport can reopen the file; setting it raises HasLastExport
            // through its change hook.
            LastExportedReportPath = exported;
            StatusMessage = "Snapshot exported: " + exported;
        }
        catch (Exception ex)
        {
            StatusMessage = "Snapshot export failed: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenLastExport()
    {
        // Does nothing when nothing has been exported yet or the file has since been removed.
        if (!string.IsNullOrWhiteSpace(LastExportedReportPath) && File.Exists(LastExportedReportPath))
        {
            _shellLauncher.OpenPath(LastExportedReportPath);
        }
    }

    [RelayCommand]
    public async Task SaveGuardrailPolicyAsync()
    {
        IsBusy = true;

        try
        {
            var current = _guardrailsManager.CurrentPolicy;
            // The with expression copies the manager's current policy, so any policy properties
            // not edited here keep their values. A blank regex is stored as null and others are
            // trimmed. The threshold clamp turns 5 into 10 and leaves 250 unchanged.
            var updated = current with
            {
                Enabled = GuardrailsEnabled,
                OnCadFullExplode = SelectedExplodeAction,
                OnDuplicateCadImport = SelectedDuplicateCadAction,
                OnNonStandardFamilyLoad = SelectedFamilyLoadAction,
                FamilyNameAllowedRegex = string.IsNullOrWhiteSpace(FamilyNameAllowedRegex) ? null : FamilyNameAllowedRegex.Trim(),
                ExplodeBurstElementThreshold = Math.Max(10, ExplodeBurstThreshold),
                LogViolationsLocally = LogGuardrailViolationsLocally
            };

            await _guardrailsManager.UpdatePolicyAsync(updated);
            // Re-reading from the manager makes the editor show the saved values, such as the
            // clamped threshold of 10 instead of the typed 5.
            SyncFromPolicy(_guardrailsManager.CurrentPolicy);

            // The message is built from the locally built policy, not from what the manager
            // returned.
            StatusMessage = updated.Enabled
                ? $"Guardrails Lite saved: Explode={updated.OnCadFullExplode}, DuplicateCAD={updated.OnDuplicateCadImport}."
                : "Guardrails Lite disabled and saved locally.";
        }
        catch (Exception ex)
        {
            StatusMessage = "Failed to update guardrail policy: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void EditWarningRulesetJson()
    {
        try
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var presetDir = Path.Combine(appData, "RevitOps", "Presets", RevitModelHealthService.WarningRulesCategory);
            // Creates the folder tree when missing and does nothing when it already exists.
            Directory.CreateDirectory(presetDir);
            var rulesetPath = Path.Combine(presetDir, "default-warning-rules.json");

            // The default ruleset is written only when no file exists, so a user's edits are never
            // overwritten.
            if (!File.Exists(rulesetPath))
            {
                var ruleset = WarningClassifierEngine.CreateDefaultRuleset();
                var json = JsonSerializer.Serialize(ruleset, RevitOps.Core.Serialization.RevitOpsJsonContext.Default.WarningRuleset);
                File.WriteAllText(rulesetPath, json);
            }

            // Opens the file with whatever handler the shell assigns to .json files; rules are not
            // reloaded here.
            _shellLauncher.OpenPath(rulesetPath);
            StatusMessage = "Opened warning ruleset JSON: " + rulesetPath;
        }
        catch (Exception ex)
        {
            StatusMessage = "Could not open warning ruleset JSON: " + ex.Message;
        }
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        ThemeManager.ToggleTheme();
    }

    private void ApplySnapshot(ModelHealthSnapshot snapshot)
    {
        CurrentSnapshot = snapshot;
        DocumentTitle = snapshot.DocumentTitle;
        // The capture time is stored in UTC and shown in the machine's local time zone.
        LastCapturedSummary = $"Revit {snapshot.RevitVersion} • Captured {snapshot.CapturedAtUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}";
        TotalWarnings = snapshot.TotalWarnings;
        CriticalWarnings = snapshot.CriticalWarnings;
        ModerateWarnings = snapshot.ModerateWarnings;
        BenignWarnings = snapshot.BenignWarnings;
        ImportedCadCount = snapshot.ImportedCadCount;
        LinkedCadCount = snapshot.LinkedCadCount;
        UnplacedRoomCount = snapshot.UnplacedRoomCount;
        OversizedFamilyCount = snapshot.OversizedFamilyCount;
        // Converts bytes to megabytes at one decimal: 5,242,880 bytes gives 5.0 and 7,864,320
        // bytes gives 7.5.
        OversizedThresholdMb = Math.Round(snapshot.OversizedFamilyThresholdBytes / (1024.0 * 1024.0), 1);

        _allWarnings.Clear();
        // Higher Severity values come first; within a severity, rows sort by description ignoring
        // case, so the master list order is stable across filters.
        foreach (var warning in snapshot.Warnings
                     .OrderByDescending(w => w.Severity)
                     .ThenBy(w => w.Description, StringComparer.OrdinalIgnoreCase))
        {
            _allWarnings.Add(new WarningRowItem(warning));
        }

        // Cleared and refilled in place because the view binds to this same collection instance.
        OversizedFamilies.Clear();
        foreach (var family in snapshot.OversizedFamilies)
        {
            OversizedFamilies.Add(family);
        }

        // Re-applies the current filter and search to the new rows so a refresh keeps the user's
        // view.
        ApplyFilters();
    }

    private void ApplyFilters()
    {
        FilteredWarnings.Clear();
        // A null search is treated as empty, and surrounding spaces are ignored.
        var search = (SearchText ?? string.Empty).Trim();

        for (var i = 0; i < _allWarnings.Count; i++)
        {
            var row = _allWarnings[i];
            // For example, with filter "critical" a row labelled "Critical" passes, because both
            // comparisons ignore case.
            var passesSeverity = string.Equals(SelectedSeverityFilter, "All", StringComparison.OrdinalIgnoreCase)
                || string.Equals(row.SeverityLabel, SelectedSeverityFilter, StringComparison.OrdinalIgnoreCase);

            if (!passesSeverity)
            {
                continue;
            }

            // A row is kept when the search text occurs anywhere in any of the four fields. For
            // example, "4512" matches a row whose element id list shows 34512.
            var passesSearch = search.Length == 0
                || row.Description.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || row.MatchedRuleName.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || row.WarningGuid.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                || row.ElementIdsDisplay.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;

            if (passesSearch)
            {
                FilteredWarnings.Add(row);
            }
        }
    }

    private void SyncFromPolicy(GuardrailPolicy policy)
    {
        GuardrailsEnabled = policy.Enabled;
        SelectedExplodeAction = policy.OnCadFullExplode;
        SelectedDuplicateCadAction = policy.OnDuplicateCadImport;
        SelectedFamilyLoadAction = policy.OnNonStandardFamilyLoad;
        // A blank stored regex shows the built-in pattern, which saving then writes back as a real
        // value.
        FamilyNameAllowedRegex = string.IsNullOrWhiteSpace(policy.FamilyNameAllowedRegex)
            ? FamilyLoadPolicyEvaluator.DefaultAllowedNameRegex
            : policy.FamilyNameAllowedRegex;
        ExplodeBurstThreshold = policy.ExplodeBurstElementThreshold;
        LogGuardrailViolationsLocally = policy.LogViolationsLocally;
    }

    /// <summary>
    /// Runs after the generated setter stores the new value, so ApplyFilters reads the updated
    /// filter.
    /// </summary>
    partial void OnSelectedSeverityFilterChanged(string value)
    {
        ApplyFilters();
    }

    partial void OnSearchTextChanged(string value)
    {
        ApplyFilters();
    }

    /// <summary>
    /// Keeps HasSnapshot bindings in step with CurrentSnapshot.
    /// </summary>
    partial void OnCurrentSnapshotChanged(ModelHealthSnapshot? value)
    {
        OnPropertyChanged(nameof(HasSnapshot));
    }

    /// <summary>
    /// Keeps HasLastExport bindings in step with the stored report path.
    /// </summary>
    partial void OnLastExportedReportPathChanged(string? value)
    {
        OnPropertyChanged(nameof(HasLastExport));
    }
}
