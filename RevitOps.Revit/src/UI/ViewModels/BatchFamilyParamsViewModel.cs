/*
 * Collects the settings for a batch family-parameter replacement, previews a shared parameter
 * file, and runs the batch through the model health service while showing live results.
 * LoadSharedParameterFileMetadata parses the file into _parsedGroupParams and fills the group
 * list. Choosing a group fills the parameter-name list through OnSharedParameterGroupNameChanged.
 * AddMapping builds the legacy-to-shared name pairs. RunBatchAsync checks the license and inputs,
 * then sends a request to the service and updates counters and Results from each progress report.
 * CancelBatch and Dispose stop a run through the shared _activeCts, which exists only while a
 * batch is running.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RevitOps.Core.Abstractions;
using RevitOps.Core.Models.ModelHealth;
using RevitOps.Revit.Modules.ModelHealth;

namespace RevitOps.Revit.UI.ViewModels
{
    public sealed partial class BatchFamilyParamsViewModel : ObservableObject, IDisposable
    {
        private readonly IModelHealthService _modelHealthService;
        private readonly ILicenseService _licenseService;
        private readonly IShellLauncher _shellLauncher;

        /// <summary>
        /// Created at the start of each run and disposed and nulled in its finally block, so a
        /// non-null value means a batch is in flight; CancelBatch and Dispose signal through it.
        /// </summary>
        private CancellationTokenSource? _activeCts;
        /// <summary>
        /// Maps each group name to the parameter names listed under it, ignoring case;
        /// LoadSharedParameterFileMetadata rebuilds it and OnSharedParameterGroupNameChanged reads
        /// it.
        /// </summary>
        private readonly Dictionary<string, List<string>> _parsedGroupParams = new(StringComparer.OrdinalIgnoreCase);

        public ObservableCollection<string> AvailableSharedParamGroups { get; } = new();
        public ObservableCollection<string> AvailableSharedParamNames { get; } = new();
        public ObservableCollection<ParameterMappingRow> ParameterMappings { get; } = new();
        public ObservableCollection<BatchFamilyResultItem> Results { get; } = new();

        /// <summary>
        /// The toolkit generates a public property for each field; a change to
        /// SharedParameterGroupName calls the partial OnSharedParameterGroupNameChanged at the
        /// bottom of the class.
        /// </summary>
        [ObservableProperty] private string _folderPath = string.Empty;
        [ObservableProperty] private bool _includeSubfolders = true;
        [ObservableProperty] private string _sharedParameterFilePath = string.Empty;
        [ObservableProperty] private string _sharedParameterGroupName = string.Empty;
        [ObservableProperty] private string _targetGroupTypeIdKey = "IdentityData";
        [ObservableProperty] private bool _createBackupCopies = true;

        [ObservableProperty] private string _newLegacyParamName = string.Empty;
        [ObservableProperty] private string _newSharedParamName = string.Empty;

        [ObservableProperty] private bool _isRunning;
        [ObservableProperty] private bool _isLicensed;
        [ObservableProperty] private string _licenseBannerText = string.Empty;
        [ObservableProperty] private int _processedCount;
        [ObservableProperty] private int _succeededCount;
        [ObservableProperty] private int _failedCount;
        [ObservableProperty] private int _totalReplacedCount;
        [ObservableProperty] private string _statusMessage = "Select an .rfa folder, Shared Parameter (.txt) file, and parameter mappings.";

        public BatchFamilyParamsViewModel(
            IModelHealthService modelHealthService,
            ILicenseService licenseService,
            IShellLauncher shellLauncher)
        {
            _modelHealthService = modelHealthService ?? throw new ArgumentNullException(nameof(modelHealthService));
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            _shellLauncher = shellLauncher ?? throw new ArgumentNullException(nameof(shellLauncher));

            // The keys the user can pick for TargetGroupTypeIdKey come from the service's static
            // list.
            AvailableGroupTypeIdKeys = RevitModelHealthService.SupportedGroupTypeIdKeys;
            RefreshLicenseState();
        }

        public IReadOnlyList<string> AvailableGroupTypeIdKeys { get; }

        /// <summary>
        /// Called from the constructor and again at the start of every run, so a license activated
        /// after the window opened is picked up before processing.
        /// </summary>
        public void RefreshLicenseState()
        {
            IsLicensed = _licenseService.IsFeatureEnabled(Core.Models.Licensing.ProductFeature.BatchFamilyProcessor);
            LicenseBannerText = IsLicensed
                ? "Licensed — Headless Background .rfa Processor Active"
                : "Read-Only Audit Mode — Activate a RevitOps license to run Batch Family Processor";
        }

        public void LoadSharedParameterFileMetadata(string filePath)
        {
            SharedParameterFilePath = filePath;
            // Cleared before the path check, so a missing or blank path leaves all lists empty;
            // SharedParameterGroupName itself is not reset here.
            _parsedGroupParams.Clear();
            AvailableSharedParamGroups.Clear();
            AvailableSharedParamNames.Clear();

            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return;
            }

            try
            {
                // GROUP lines give an id and a name, and PARAM lines refer to their group by id in
                // the sixth field. With "GROUP\t1\tWalls" followed by a PARAM line whose third
                // field is FireRating and sixth field is 1, Walls gets FireRating. A PARAM line
                // whose group id has not appeared earlier in the file is dropped.
                var groupIdLookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var rawLine in ReadLinesAutoEncoding(filePath))
                {
                    // Blank and '#' lines are skipped; any other line that is not GROUP or PARAM,
                    // or has too few fields, matches neither branch and is ignored.
                    if (string.IsNullOrWhiteSpace(rawLine) || rawLine.StartsWith("#", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    string[] parts = rawLine.Split('\t');
                    if (parts.Length >= 3 && string.Equals(parts[0], "GROUP", StringComparison.OrdinalIgnoreCase))
                    {
                        string groupId = parts[1].Trim();
                        string groupName = parts[2].Trim();
                        // A repeated id overwrites the earlier name. Two ids with the same name
                        // share one list, because the list is only created once per name.
                        groupIdLookup[groupId] = groupName;
                        if (!_parsedGroupParams.ContainsKey(groupName))
                        {
                            _parsedGroupParams[groupName] = new List<string>();
                        }
                    }
                    else if (parts.Length >= 6 && string.Equals(parts[0], "PARAM", StringComparison.OrdinalIgnoreCase))
                    {
                        string paramName = parts[2].Trim();
                        string groupRef = parts[5].Trim();
                        if (groupIdLookup.TryGetValue(groupRef, out string? resolvedGroupName))
                        {
                            // Names are appended without a duplicate check, so a name repeated in
                            // a group appears twice.
                            _parsedGroupParams[resolvedGroupName].Add(paramName);
                        }
                    }
                }

                // Groups are listed in case-insensitive alphabetical order, not in file order.
                foreach (string groupName in _parsedGroupParams.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
                {
                    AvailableSharedParamGroups.Add(groupName);
                }

                if (AvailableSharedParamGroups.Count > 0)
                {
                    // Selecting the first group refreshes AvailableSharedParamNames through the
                    // change hook, which runs only when the value differs, so the hook is called
                    // again for a group name equal to the current one.
                    SharedParameterGroupName = AvailableSharedParamGroups[0];
                    OnSharedParameterGroupNameChanged(SharedParameterGroupName);
                }

                StatusMessage = $"Loaded {AvailableSharedParamGroups.Count} shared parameter group(s) from '{Path.GetFileName(filePath)}'.";
            }
            catch (Exception ex)
            {
                // A read or parse error ends the load here; groups parsed before the error stay in
                // _parsedGroupParams, but AvailableSharedParamGroups is filled only if the error
                // comes after it is populated.
                StatusMessage = $"Could not parse shared parameter file preview: {ex.Message}";
            }
        }

        [RelayCommand]
        private void AddMapping()
        {
            string leg = (NewLegacyParamName ?? string.Empty).Trim();
            string shr = (NewSharedParamName ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(leg) || string.IsNullOrWhiteSpace(shr))
            {
                StatusMessage = "Enter both a Legacy Family Parameter Name and a target Shared Parameter Name.";
                return;
            }

            // Legacy names are matched ignoring case, so adding "MARK" when "Mark" exists updates
            // that row's shared name and keeps the original "Mark" spelling.
            ParameterMappingRow? existing = ParameterMappings.FirstOrDefault(m => string.Equals(m.LegacyParameterName, leg, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                existing.SharedParameterName = shr;
            }
            else
            {
                ParameterMappings.Add(new ParameterMappingRow { LegacyParameterName = leg, SharedParameterName = shr });
            }

            // Only the legacy box is cleared, so several legacy names can be mapped to the same
            // shared parameter in a row.
            NewLegacyParamName = string.Empty;
            StatusMessage = $"Added mapping '{leg}' -> '{shr}'.";
        }

        [RelayCommand]
        private void RemoveMapping(ParameterMappingRow row)
        {
            if (row is not null)
            {
                ParameterMappings.Remove(row);
            }
        }

        [RelayCommand]
        public async Task RunBatchAsync()
        {
            // Stops a second run from starting while one is active.
            if (IsRunning)
            {
                return;
            }

            RefreshLicenseState();
            if (!IsLicensed)
            {
                StatusMessage = "Batch Family Processor is locked. Activate a RevitOps license first.";
                return;
            }

            if (string.IsNullOrWhiteSpace(FolderPath) || !Directory.Exists(FolderPath))
            {
                StatusMessage = "Select an existing folder containing .rfa family files.";
                return;
            }

            if (string.IsNullOrWhiteSpace(SharedParameterFilePath) || !File.Exists(SharedParameterFilePath))
            {
                StatusMessage = "Select a valid Revit Shared Parameter (.txt) file.";
                return;
            }

            if (string.IsNullOrWhiteSpace(SharedParameterGroupName))
            {
                StatusMessage = "Select or enter a Shared Parameter Group name.";
                return;
            }

            // Built from the rows at this moment and ignoring case, so rows left blank after
            // editing are skipped, and for "Mark" then "MARK" the later row's target wins.
            var mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (ParameterMappingRow row in ParameterMappings)
            {
                string leg = row.LegacyParameterName?.Trim() ?? string.Empty;
                string shr = row.SharedParameterName?.Trim() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(leg) && !string.IsNullOrWhiteSpace(shr))
                {
                    mappings[leg] = shr;
                }
            }

            if (mappings.Count == 0)
            {
                StatusMessage = "Add at least one Legacy -> Shared parameter mapping before starting.";
                return;
            }

            // The counters start from zero so the progress handler below can increment them.
            Results.Clear();
            ProcessedCount = 0;
            SucceededCount = 0;
            FailedCount = 0;
            TotalReplacedCount = 0;
            IsRunning = true;
            StatusMessage = "Processing .rfa files in background memory...";

            // Disposes any source left over before replacing it.
            _activeCts?.Dispose();
            _activeCts = new CancellationTokenSource();
            // Progress posts each report to the synchronization context captured here, so when the
            // command runs on the UI thread, the collection and counter updates happen there.
            IProgress<FamilyBatchFileResult> progress = new Progress<FamilyBatchFileResult>(result =>
            {
                Results.Add(new BatchFamilyResultItem(result));
                ProcessedCount++;
                if (result.Succeeded)
                {
                    SucceededCount++;
                }
                else
                {
                    FailedCount++;
                }
                TotalReplacedCount += result.ParametersReplaced;
                StatusMessage = $"Processed {ProcessedCount} file(s): {SucceededCount} OK, {FailedCount} failed, {TotalReplacedCount} parameter(s) replaced.";
            });

            try
            {
                var request = new FamilyParameterReplacementRequest(
                    FolderPath,
                    IncludeSubfolders,
                    SharedParameterFilePath,
                    SharedParameterGroupName,
                    mappings,
                    TargetGroupTypeIdKey,
                    CreateBackupCopies);

                IReadOnlyList<FamilyBatchFileResult> results = await _modelHealthService
                    .ProcessFamilyFolderAsync(request, progress, _activeCts.Token);

                // An empty result list is taken to mean the folder held no .rfa files.
                if (results.Count == 0)
                {
                    StatusMessage = "No .rfa family files were found in the selected folder.";
                    return;
                }

                // The final totals are recomputed from the returned list rather than read from the
                // counters kept by the progress handler.
                StatusMessage = $"Batch complete: {results.Count} file(s) processed ({results.Count(r => r.Succeeded)} OK, {results.Count(r => !r.Succeeded)} failed, {results.Sum(r => r.ParametersReplaced)} parameter(s) replaced).";
            }
            catch (OperationCanceledException)
            {
                // The count comes from progress reports received so far.
                StatusMessage = $"Batch cancelled after processing {ProcessedCount} file(s).";
            }
            catch (Exception ex)
            {
                StatusMessage = $"Batch execution failed: {ex.Message}";
            }
            finally
            {
                // Runs on success, cancellation, failure and the early empty-folder return, so the
                // view model is always ready for another run.
                IsRunning = false;
                _activeCts?.Dispose();
                _activeCts = null;
            }
        }

        [RelayCommand]
        private void CancelBatch()
        {
            if (IsRunning)
            {
                // Only requests cancellation; the service observes the token, which is why the
                // message says the current family finishes first.
                _activeCts?.Cancel();
                StatusMessage = "Cancelling after current family finishes...";
            }
        }

        [RelayCommand]
        private void OpenFolder()
        {
            if (!string.IsNullOrWhiteSpace(FolderPath) && Directory.Exists(FolderPath))
            {
                _shellLauncher.OpenPath(FolderPath);
            }
        }

        [RelayCommand]
        private void ToggleTheme()
        {
            Themes.ThemeManager.ToggleTheme();
        }

        public void Dispose()
        {
            // Cancels a batch still running when the view model is disposed.
            _activeCts?.Cancel();
            _activeCts?.Dispose();
            _activeCts = null;
        }

        private static string[] ReadLinesAutoEncoding(string filePath)
        {
            // Defaults to UTF-8, but a byte order mark switches the decoder, so files saved as
            // UTF-16 with a BOM also read correctly.
            using var reader = new StreamReader(filePath, System.Text.Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            var lines = new List<string>();
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                lines.Add(line);
            }
            return lines.ToArray();
        }

        /// <summary>
        /// Rebuilds the name list for the chosen group in case-insensitive order; a name that is
        /// not in the parsed file, such as one typed by hand, leaves the list empty.
        /// </summary>
        partial void OnSharedParameterGroupNameChanged(string value)
        {
            AvailableSharedParamNames.Clear();
            if (!string.IsNullOrWhiteSpace(value) && _parsedGroupParams.TryGetValue(value, out List<string>? names))
            {
                foreach (string name in names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                {
                    AvailableSharedParamNames.Add(name);
                }
            }
        }
    }
}
