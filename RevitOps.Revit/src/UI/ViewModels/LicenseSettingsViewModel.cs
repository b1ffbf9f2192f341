/*
 * Backs the licence settings dialog. Its commands call the licence service to check out, renew or
 * release a seat, or to start a trial. Each resulting LicenseStatus goes through
 * ApplyLicenseStatus, which turns it into display strings and badge kinds for binding. Status and
 * theme events can arrive on other threads, so they are marshalled back through the
 * synchronization context captured at construction. IsBusy is shared by all four licence commands
 * to block overlapping calls. Dispose must be called to detach from the service and from the
 * static ThemeManager event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RevitOps.Core.Abstractions;
using RevitOps.Core.Models.Licensing;
using RevitOps.Revit.UI.Themes;
using RevitOps.Licensing;

namespace RevitOps.Revit.UI.ViewModels
{
    /// <summary>
    /// View model for the RevitOps License Settings dialog, managing licensing states, seat health, and machine identity.
    /// </summary>
    public sealed partial class LicenseSettingsViewModel : ObservableObject, IDisposable
    {
        private readonly ILicenseService _licenseService;
        /// <summary>
        /// Captured in the constructor so that event callbacks raised on background threads can be
        /// posted back to the thread that created the view model; it is null when that thread had
        /// no context.
        /// </summary>
        private readonly SynchronizationContext? _uiSyncContext;
        /// <summary>
        /// Set by Dispose and checked both before and inside posted callbacks, so a status or theme
        /// change that was queued before disposal does not update a closed dialog.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Any change to IsBusy re-queries CanExecute on the four service-calling commands, so all
        /// of them disable together while one call is in flight.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ActivateSeatCommand))]
        [NotifyCanExecuteChangedFor(nameof(RefreshHeartbeatCommand))]
        [NotifyCanExecuteChangedFor(nameof(ReleaseSeatCommand))]
        [NotifyCanExecuteChangedFor(nameof(StartTrialCommand))]
        private bool _isBusy;

        /// <summary>
        /// This property has no NotifyCanExecuteChangedFor attribute, so ApplyLicenseStatus raises
        /// StartTrialCommand's CanExecuteChanged by hand after setting it.
        /// </summary>
        [ObservableProperty]
        private bool _canStartTrial;

        [ObservableProperty]
        private LicenseMode _mode = LicenseMode.ReadOnlyAuditMode;

        [ObservableProperty]
        private string _modeBadgeText = "Read-Only Audit Mode";

        [ObservableProperty]
        private string _modeBadgeKind = "Info";

        [ObservableProperty]
        private string _seatTypeText = "Floating";

        [ObservableProperty]
        private string _statusMessage = "Loading license state...";

        [ObservableProperty]
        private string _leaseExpiryText = "No active lease";

        [ObservableProperty]
        private string _offlineGraceText = "Not in offline grace";

        [ObservableProperty]
        private bool _clockRollbackDetected;

        [ObservableProperty]
        private string _enabledFeaturesSummary = "Read-Only Audit (Parameter Export, Model Health Audit)";

        [ObservableProperty]
        private string _fullMachineHash = string.Empty;

        [ObservableProperty]
        private string _truncatedMachineHash = "Unavailable";

        [ObservableProperty]
        private string _licenseKeyInput = string.Empty;

        [ObservableProperty]
        private string _copyFeedback = string.Empty;

        [ObservableProperty]
        private bool _isDarkTheme;

        [ObservableProperty]
        private string _themeToggleLabel = "Dark Theme";

        /// <summary>
        /// Initializes a new instance of the <see cref="LicenseSettingsViewModel"/> class.
        /// </summary>
        public LicenseSettingsViewModel(ILicenseService licenseService, string? machineHash = null, string? initialLicenseKey = null)
        {
            // A null service is rejected here; every command and the event subscription below
            // dereference it without further checks.
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            _uiSyncContext = SynchronizationContext.Current;

            // An explicit argument wins after trimming; otherwise a public MachineHash string
            // property is read by reflection, and an empty string is the last resort, which shows
            // as "Unavailable".
            var resolvedHash = string.IsNullOrWhiteSpace(machineHash)
                ? TryReadStringProperty(licenseService, "MachineHash") ?? string.Empty
                : machineHash!.Trim();
            FullMachineHash = resolvedHash;
            TruncatedMachineHash = FormatTruncatedHash(resolvedHash);

            // Same fallback order for the key: the trimmed argument, then a reflected
            // ActiveLicenseKey property, then empty, which makes ActivateSeat refuse to run.
            var resolvedKey = string.IsNullOrWhiteSpace(initialLicenseKey)
                ? TryReadStringProperty(licenseService, "ActiveLicenseKey") ?? string.Empty
                : initialLicenseKey!.Trim();
            LicenseKeyInput = resolvedKey;

            // The current state is applied before subscribing, so the dialog shows data at once
            // rather than waiting for the first StatusChanged event.
            ApplyLicenseStatus(_licenseService.CurrentStatus);
            ApplyThemeState(ThemeManager.CurrentTheme);

            _licenseService.StatusChanged += OnLicenseStatusChanged;
            ThemeManager.ThemeChanged += OnThemeChanged;
        }

        /// <summary>
        /// Gets the Zero-PII privacy assurance text displayed on the dialog.
        /// </summary>
        public string PrivacyAssuranceText =>
            "Zero-PII Privacy Boundary: Only your license key, a one-way HMAC-SHA256 hardware hash, and the RevitOps version are sent to the license server. No Revit models, filenames, usernames, hostnames, IP/MAC addresses, or project metadata ever leave this workstation.";

        [RelayCommand(CanExecute = nameof(CanExecuteLicenseAction))]
        private async Task ActivateSeatAsync()
        {
            // A blank or whitespace key stops here with a message, before IsBusy is set, so the
            // commands are never disabled by a rejected input.
            if (string.IsNullOrWhiteSpace(LicenseKeyInput))
            {
                StatusMessage = "Enter a valid RevitOps license key before activating.";
                return;
            }

            IsBusy = true;
            CopyFeedback = string.Empty;
            try
            {
                // ConfigureAwait(true) resumes on the captured UI context, so ApplyLicenseStatus
                // and the IsBusy reset below update bound properties on the dispatcher thread.
                var status = await _licenseService.CheckoutSeatAsync(LicenseKeyInput.Trim()).ConfigureAwait(true);
                ApplyLicenseStatus(status);
            }
            finally
            {
                // Runs even if the service call throws, so the commands are re-enabled; the
                // exception itself still propagates out of the command.
                IsBusy = false;
            }
        }

        [RelayCommand(CanExecute = nameof(CanExecuteLicenseAction))]
        private async Task RefreshHeartbeatAsync()
        {
            IsBusy = true;
            CopyFeedback = string.Empty;
            try
            {
                var status = await _licenseService.HeartbeatAsync().ConfigureAwait(true);
                ApplyLicenseStatus(status);
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand(CanExecute = nameof(CanExecuteLicenseAction))]
        private async Task ReleaseSeatAsync()
        {
            IsBusy = true;
            CopyFeedback = string.Empty;
            try
            {
                // This call's result, if any, is not used; the display is refreshed from
                // CurrentStatus read after the release completes.
                await _licenseService.ReleaseSeatAsync().ConfigureAwait(true);
                ApplyLicenseStatus(_licenseService.CurrentStatus);
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private void CopyMachineHash()
        {
            // An empty hash, for example when neither the argument nor the reflected property
            // supplied one, gives feedback and skips the clipboard.
            if (string.IsNullOrWhiteSpace(FullMachineHash))
            {
                CopyFeedback = "Machine hash is not available yet.";
                return;
            }

            try
            {
                // Any exception from the clipboard call is caught below and shown as feedback
                // instead of escaping the command.
                Clipboard.SetText(FullMachineHash);
                CopyFeedback = "Copied full non-PII machine hash to clipboard.";
            }
            catch
            {
                CopyFeedback = "Unable to access Windows clipboard. Try again.";
            }
        }

        [RelayCommand]
        private void ToggleTheme()
        {
            ThemeManager.ToggleTheme();
        }

        [RelayCommand]
        private void SetLightTheme()
        {
            ThemeManager.SetTheme(AppTheme.Light);
        }

        [RelayCommand]
        private void SetDarkTheme()
        {
            ThemeManager.SetTheme(AppTheme.Dark);
        }

        [RelayCommand(CanExecute = nameof(CanExecuteStartTrial))]
        private async Task StartTrialAsync()
        {
            // Trials are only offered through the concrete LicenseService; with any other
            // implementation the command returns without changing state. CanStartTrial is false in
            // that case as well, so the command stays disabled.
            if (_licenseService is not LicenseService concreteService)
            {
                return;
            }

            IsBusy = true;
            CopyFeedback = string.Empty;
            try
            {
                // Asks for a 30-day trial, matching the "30-Day Trial" badge text built in
                // ApplyLicenseStatus.
                var status = await concreteService.StartTrialAsync(30).ConfigureAwait(true);
                ApplyLicenseStatus(status);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private bool CanExecuteStartTrial()
        {
            return !IsBusy && CanStartTrial;
        }

        private bool CanExecuteLicenseAction() => !IsBusy;

        private void OnLicenseStatusChanged(object? sender, LicenseStatus status)
        {
            // The service may raise StatusChanged from a non-UI thread, so the update is routed
            // through DispatchToUi.
            DispatchToUi(() => ApplyLicenseStatus(status));
        }

        private void OnThemeChanged(object? sender, AppTheme theme)
        {
            DispatchToUi(() => ApplyThemeState(theme));
        }

        private void ApplyLicenseStatus(LicenseStatus status)
        {
            Mode = status.Mode;
            SeatTypeText = status.SeatType.ToString();
            StatusMessage = status.StatusMessage;
            ClockRollbackDetected = status.ClockRollbackDetected;
            
            // The UTC lease end is shown in local time with its offset, for example "+02:00" in
            // the parentheses. InvariantCulture keeps the digits and separators the same on every
            // machine.
            LeaseExpiryText = status.LeaseExpiresAtUtc.HasValue
                ? status.LeaseExpiresAtUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm (zzz)", CultureInfo.InvariantCulture)
                : "No active lease";

            switch (status.Mode)
            {
                case LicenseMode.FullLicensed:
                    ModeBadgeText = "Full Licensed";
                    ModeBadgeKind = "Ok";
                    // Remaining grace is rounded up to whole days and floored at 1. For example,
                    // 2.3 days shows 3, and 0.2 days, zero or a negative span all show 1. When no
                    // value is given, the fixed 14-day text is used.
                    OfflineGraceText = status.OfflineGraceRemaining.HasValue
                        ? $"{Math.Max(1, (int)Math.Ceiling(status.OfflineGraceRemaining.Value.TotalDays))} days offline allowance ready"
                        : "14 days offline allowance ready";
                    break;
                case LicenseMode.Trial30Day:
                    // The trial reuses OfflineGraceRemaining as its countdown with the same
                    // rounding. A missing value shows the full 30, and exactly 1 drops the plural
                    // "s".
                    var trialDaysRemaining = status.OfflineGraceRemaining.HasValue
                        ? Math.Max(1, (int)Math.Ceiling(status.OfflineGraceRemaining.Value.TotalDays))
                        : 30;
                    ModeBadgeText = $"30-Day Trial ({trialDaysRemaining} day{(trialDaysRemaining == 1 ? string.Empty : "s")} left)";
                    ModeBadgeKind = "Ok";
                    OfflineGraceText = $"{trialDaysRemaining} day{(trialDaysRemaining == 1 ? string.Empty : "s")} remaining in full local trial";
                    break;
                case LicenseMode.OfflineGrace:
                    // Unlike the other modes, a missing grace value here shows 0 days; a present
                    // value is still rounded up with a minimum of 1.
                    var graceDaysRemaining = status.OfflineGraceRemaining.HasValue
                        ? Math.Max(1, (int)Math.Ceiling(status.OfflineGraceRemaining.Value.TotalDays))
                        : 0;
                    ModeBadgeText = $"Offline Grace ({graceDaysRemaining} day{(graceDaysRemaining == 1 ? string.Empty : "s")} left)";
                    ModeBadgeKind = "Warn";
                    OfflineGraceText = $"{graceDaysRemaining} day{(graceDaysRemaining == 1 ? string.Empty : "s")} remaining before Read-Only fallback";
                    break;
                case LicenseMode.ReadOnlyAuditMode:
                default:
                    // Any mode not matched above falls through to the read-only case. A detected
                    // clock rollback turns the badge kind from Info to Error and replaces the
                    // guidance text.
                    ModeBadgeText = status.ClockRollbackDetected
                        ? "Read-Only Audit Mode (Clock Tamper)"
                        : "Read-Only Audit Mode";
                    ModeBadgeKind = status.ClockRollbackDetected ? "Error" : "Info";
                    OfflineGraceText = status.ClockRollbackDetected
                        ? "Offline grace suspended due to system clock rollback"
                        : "Connect online or activate a seat for full write features";
                    break;
            }

            EnabledFeaturesSummary = FormatEnabledFeatures(status.EnabledFeatures);
            
            // Re-evaluated on every status update because trial eligibility can change after
            // activation, release or trial start.
            var currentConcreteService = _licenseService as LicenseService;
            CanStartTrial = currentConcreteService is not null && currentConcreteService.CanStartTrial;
            
            StartTrialCommand.NotifyCanExecuteChanged();
        }

        private void ApplyThemeState(AppTheme theme)
        {
            // Only Dark sets the flag; any other AppTheme value is shown as the light state.
            IsDarkTheme = theme == AppTheme.Dark;
            ThemeToggleLabel = IsDarkTheme ? "Dark Theme Active" : "Light Theme Active";
        }

        private void DispatchToUi(Action action)
        {
            if (_disposed)
            {
                return;
            }

            // Runs inline when no context was captured or when already on the captured context.
            // Otherwise the action is posted, which queues it asynchronously instead of blocking
            // the caller.
            if (_uiSyncContext is not null && !ReferenceEquals(SynchronizationContext.Current, _uiSyncContext))
            {
                _uiSyncContext.Post(_ =>
                {
                    // Disposal may happen between Post and execution, so the flag is checked again
                    // on the UI thread.
                    if (!_disposed)
                    {
                        action();
                    }
                }, null);
                return;
            }

            action();
        }

        private static string FormatTruncatedHash(string hash)
        {
            if (string.IsNullOrWhiteSpace(hash))
            {
                return "Unavailable";
            }

            // Hashes over 20 characters keep the first 12 and last 8 around "...". A 64-character
            // hash therefore becomes 23 characters, while 20 or fewer are shown whole.
            return hash.Length > 20
                ? $"{hash.Substring(0, 12)}...{hash.Substring(hash.Length - 8)}"
                : hash;
        }

        private static string FormatEnabledFeatures(ProductFeature features)
        {
            // Exact equality is used, so a value that holds only some of the AllFeatures bits
            // falls through to the per-flag listing.
            if (features == ProductFeature.All)
            {
                return "All Suite Modules (Parameter Sync, Deliverables, Model Health, Guardrails, Family Processor)";
            }

            // Matches only this exact pair; adding any other flag lists the features individually
            // instead.
            if (features == (ProductFeature.ParameterSyncExport | ProductFeature.ModelHealthAudit))
            {
                return "Read-Only Audit Mode (Parameter Export & Model Health Audit)";
            }

            // Parts are appended in a fixed order regardless of how the flags were combined. Bits
            // other than the six checked below are not listed, and a value with none of them
            // yields "None".
            var parts = new List<string>();
            if ((features & ProductFeature.ParameterSyncExport) != 0)
            {
                parts.Add("Parameter Export");
            }

            if ((features & ProductFeature.ParameterSyncCommit) != 0)
            {
                parts.Add("Parameter Commit");
            }

            if ((features & ProductFeature.BatchDeliverables) != 0)
            {
                parts.Add("Batch Deliverables");
            }

            if ((features & ProductFeature.ModelHealthAudit) != 0)
            {
                parts.Add("Model Health Audit");
            }

            if ((features & ProductFeature.GuardrailsLite) != 0)
            {
                parts.Add("Guardrails Lite");
            }

            if ((features & ProductFeature.BatchFamilyProcessor) != 0)
            {
                parts.Add("Family Processor");
            }

            return parts.Count > 0 ? string.Join(", ", parts) : "None";
        }

        private static string? TryReadStringProperty(object instance, string propertyName)
        {
            try
            {
                // Looks up a public instance property by name on the runtime type. The result is
                // null when the property is missing or not a string, and any reflection or getter
                // exception is caught below and also returns null.
                return instance.GetType().GetProperty(propertyName)?.GetValue(instance) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set before unsubscribing so that a second Dispose call returns early. It
            // also makes any already-posted callbacks become no-ops.
            _disposed = true;
            _licenseService.StatusChanged -= OnLicenseStatusChanged;
            // ThemeManager's event is static, so without this removal it would keep a reference to
            // this view model after the dialog closes.
            ThemeManager.ThemeChanged -= OnThemeChanged;
        }
    }
}
