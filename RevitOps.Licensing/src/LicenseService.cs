/*
 * Picks one licensing status for the add-in session and publishes it: a verified server lease, a
 * signed cached lease in offline grace, a marketplace entitlement, a local trial, or read-only
 * audit mode. Each public async operation first takes a single-slot semaphore. It then works
 * through shared helpers that verify leases, match the machine hash, check the clock and map
 * entitlements to feature flags. Every outcome goes through PublishStatus, which stores the
 * status, starts or stops a periodic heartbeat timer and raises StatusChanged. The timer calls
 * HeartbeatAsync, which renews the seat and falls back to the cached lease when the server gives
 * no usable answer. Until an operation publishes a status, CurrentStatus holds the read-only
 * placeholder set by the constructor.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using RevitOps.Core.Abstractions;
using RevitOps.Core.Models.Licensing;

namespace RevitOps.Licensing;

public sealed class LicenseService : ILicenseService, IDisposable
{
    /// <summary>
    /// Because this constant is null, a blank environment value leaves no app id. Marketplace
    /// entitlement checks are then skipped unless an injected config supplies one.
    /// </summary>
    public const string DefaultAutodeskAppId = null;
    private readonly IFloatingLicenseTransport _transport;
    private readonly IAutodeskEntitlementClient _entitlementClient;
    private readonly DpapiLeaseStore _store;
    private readonly LeaseSignatureVerifier _verifier;
    private readonly IMachineFingerprintProvider _fingerprintProvider;
    private readonly IClockProvider _clock;
    private readonly string _productVersion;
    private readonly TimeSpan _heartbeatInterval;

    /// <summary>
    /// Not readonly: it is replaced through with-expressions when a stored key, saved settings or a
    /// marketplace user id arrive. SyncHeartbeatTimer reads its key to decide whether the timer
    /// keeps running.
    /// </summary>
    private LicenseClientConfig _config;
    /// <summary>
    /// Serializes InitializeAsync, StartTrialAsync, CheckoutSeatAsync, HeartbeatAsync and
    /// ReleaseSeatAsync. The private helpers assume it is already held, so calling a public method
    /// from inside one would wait on a count that is never released.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards creation and disposal of _heartbeatTimer, which PublishStatus and Dispose can reach
    /// from different threads.
    /// </summary>
    private readonly object _timerSync = new();
    /// <summary>
    /// Read and written with Volatile so CurrentStatus can be read from any thread without taking
    /// _gate.
    /// </summary>
    private LicenseStatus _currentStatus;
    /// <summary>
    /// Last decoded lease payload. It can stay set while the status is read-only, for example after
    /// a clock rollback or expiry of the cached lease.
    /// </summary>
    private LicenseLeasePayload? _currentLeasePayload;
    private Timer? _heartbeatTimer;
    /// <summary>
    /// Set to 1 while a timer-started heartbeat runs and 0 otherwise; it is swapped with
    /// Interlocked so ticks never overlap.
    /// </summary>
    private int _heartbeatInFlight;
    private bool _disposed;

    public LicenseService(
        LicenseClientConfig? config = null,
        IFloatingLicenseTransport? transport = null,
        DpapiLeaseStore? store = null,
        LeaseSignatureVerifier? verifier = null,
        IMachineFingerprintProvider? fingerprintProvider = null,
        IClockProvider? clock = null,
        string? productVersion = null,
        IAutodeskEntitlementClient? entitlementClient = null,
        TimeSpan? heartbeatIntervalOverride = null)
    {
        // The second variable is consulted only when the first is unset, and a blank result falls
        // back to the built-in server address.
        var runtimeBaseUrl = Environment.GetEnvironmentVariable("MINONOR_LICENSE_URL")
                             ?? Environment.GetEnvironmentVariable("REVITOPS_LICENSE_URL");
        if (string.IsNullOrWhiteSpace(runtimeBaseUrl))
        {
            runtimeBaseUrl = "https://license-server.example";
        }

        // The marketplace entitlement endpoint; unset or blank keeps the client's built-in one.
        var entitlementUrl = Environment.GetEnvironmentVariable("REVITOPS_ENTITLEMENT_URL");

        // Same precedence for the app id; a blank value falls back to DefaultAutodeskAppId.
        var envAutodeskAppId = Environment.GetEnvironmentVariable("MINONOR_AUTODESK_APP_ID")
                               ?? Environment.GetEnvironmentVariable("REVITOPS_AUTODESK_APP_ID");
        var autodeskAppId = string.IsNullOrWhiteSpace(envAutodeskAppId) ? DefaultAutodeskAppId : envAutodeskAppId;

        // An injected config is used as given, apart from the app id. The server address resolved
        // above applies only when no config is passed.
        _config = config ?? new LicenseClientConfig(
            runtimeBaseUrl,
            null,
            AutodeskAppId: string.IsNullOrWhiteSpace(autodeskAppId) ? null : autodeskAppId);
        // Fills the environment app id into an injected config that lacks one, so entitlement
        // checks can still run.
        if (string.IsNullOrWhiteSpace(_config.AutodeskAppId) && !string.IsNullOrWhiteSpace(autodeskAppId))
        {
            _config = _config with { AutodeskAppId = autodeskAppId };
        }
        // The default transport is bound to the address known here; a saved address merged later
        // in InitializeAsync does not change it.
        _transport = transport ?? new FloatingLicenseClient(_config.LicenseServerBaseUrl);
        _entitlementClient = entitlementClient ?? new AutodeskEntitlementClient(new System.Net.Http.HttpClient(), ownsHttpClient: true, entitlementUrl);
        _store = store ?? new DpapiLeaseStore();
        _verifier = verifier ?? new LeaseSignatureVerifier();
        _fingerprintProvider = fingerprintProvider ?? new MachineFingerprintProvider();
        _clock = clock ?? new SystemClockProvider();
        _productVersion = string.IsNullOrWhiteSpace(productVersion)
            ? Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0"
            : productVersion;
        // A null or non-positive override compares false, so the config interval is used with a
        // one-minute floor: HeartbeatIntervalMinutes of 0 gives a 1-minute timer.
        _heartbeatInterval = heartbeatIntervalOverride > TimeSpan.Zero
            ? heartbeatIntervalOverride.Value
            : TimeSpan.FromMinutes(Math.Max(1, _config.HeartbeatIntervalMinutes));

        // Placeholder status that bypasses PublishStatus, so no event fires and no timer starts
        // until a real status is published.
        _currentStatus = CreateReadOnlyStatus("License not yet initialized.", SeatType.Floating, false);
    }

    /// <summary>
    /// A trial is offered only from read-only mode and only when no trial record exists. A
    /// corrupted or expired record both count as existing, so neither allows a restart.
    /// </summary>
    public bool CanStartTrial
    {
        get
        {
            if (CurrentStatus.Mode != LicenseMode.ReadOnlyAuditMode)
            {
                return false;
            }

            return _store.TryLoadTrialState(out _) == StoreLoadStatus.Missing;
        }
    }

    public LicenseStatus CurrentStatus => Volatile.Read(ref _currentStatus);

    public string MachineHash => _fingerprintProvider.GetMachineHash();

    public string? ActiveLicenseKey => _config.StoredLicenseKey;

    public LicenseLeasePayload? CurrentLeasePayload => _currentLeasePayload;

    public event EventHandler<LicenseStatus>? StatusChanged;

    /// <summary>
    /// Every bit of the requested value must be enabled. Asking for ParameterSyncExport |
    /// BatchDeliverables while only ParameterSyncExport is enabled returns false, and None always passes.
    /// </summary>
    public bool IsFeatureEnabled(ProductFeature feature)
    {
        if (feature == ProductFeature.None)
        {
            return true;
        }

        var enabled = CurrentStatus.EnabledFeatures;
        return (enabled & feature) == feature;
    }

    /// <summary>
    /// Picks the startup status in a fixed priority: a cached lease (renewed online when a key is
    /// stored), checkout with the stored key, marketplace entitlement, local trial, then read-only.
    /// Cancellation while waiting for the gate reaches the caller. Any exception inside the try,
    /// cancellation included, becomes a published read-only status instead.
    /// </summary>
    public async Task<LicenseStatus> InitializeAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Saved settings merge only when no key is configured. A non-blank current server
            // address and a positive current grace period win over the saved values.
            if (string.IsNullOrWhiteSpace(_config.StoredLicenseKey)
                && _store.TryLoadConfig(out var savedConfig) == StoreLoadStatus.Found
                && savedConfig is not null)
            {
                _config = _config with
                {
                    StoredLicenseKey = savedConfig.StoredLicenseKey,
                    LicenseServerBaseUrl = string.IsNullOrWhiteSpace(_config.LicenseServerBaseUrl)
                        ? savedConfig.LicenseServerBaseUrl
                        : _config.LicenseServerBaseUrl,
                    OfflineGraceDays = _config.OfflineGraceDays > 0
                        ? _config.OfflineGraceDays
                        : savedConfig.OfflineGraceDays
                };
            }

            var leaseLoadStatus = _store.TryLoadLease(out var cachedLease);
            if (leaseLoadStatus == StoreLoadStatus.Found && cachedLease is not null)
            {
                // Evaluating the cached lease before the network call lets an offline machine stay
                // in grace mode if the server call fails.
                var localEvaluation = EvaluateLocalCachedLease(cachedLease);
                // A detected rollback stops here without contacting the server, and the suspended
                // status is published as is.
                if (localEvaluation.Status.ClockRollbackDetected)
                {
                    return PublishStatus(localEvaluation.Status);
                }

                if (!string.IsNullOrWhiteSpace(_config.StoredLicenseKey))
                {
                    var request = BuildPrivacySafeRequest(_config.StoredLicenseKey!);
                    var response = await SafeHeartbeatCallAsync(request, cancellationToken).ConfigureAwait(false);
                    if (response.Outcome == LeaseServerOutcome.Success && response.Lease is not null)
                    {
                        return PublishStatus(ProcessOnlineLeaseResponse(response.Lease, _config.StoredLicenseKey!));
                    }

                    // Keeps the cached lease's seat type in the read-only status when a payload
                    // was decoded.
                    if (response.Outcome == LeaseServerOutcome.SeatPoolExhausted)
                    {
                        return PublishStatus(CreateReadOnlyStatus(
                            response.ErrorMessage ?? "All floating seats are currently in use. Running in Read-Only Audit Mode.",
                            localEvaluation.Payload?.SeatType ?? SeatType.Floating,
                            false));
                    }

                    if (response.Outcome == LeaseServerOutcome.InvalidOrRevokedKey)
                    {
                        // A rejected key wipes the cached lease so it cannot later grant grace
                        // mode.
                        _store.ClearLease();
                        _currentLeasePayload = null;
                        return PublishStatus(CreateReadOnlyStatus(
                            response.ErrorMessage ?? "License key is invalid or revoked. Running in Read-Only Audit Mode.",
                            SeatType.Floating,
                            false));
                    }

                    // Any other outcome, such as ServerUnreachable or a success without a lease,
                    // falls back to the local evaluation, which may be Grace or read-only.
                    return PublishStatus(localEvaluation.Status);
                }

                return PublishStatus(localEvaluation.Status);
            }

            // A corrupted cache short-circuits even when a key is stored, so no checkout is
            // attempted on this path.
            if (leaseLoadStatus == StoreLoadStatus.Corrupted)
            {
                _currentLeasePayload = null;
                return PublishStatus(CreateReadOnlyStatus(
                    "Local cached license file is corrupted. Re-activate online or continue in Read-Only Audit Mode.",
                    SeatType.Floating,
                    false));
            }

            // Reached when no lease loaded. CheckoutSeatInternalAsync publishes its own status and
            // relies on the gate held here.
            if (!string.IsNullOrWhiteSpace(_config.StoredLicenseKey))
            {
                return await CheckoutSeatInternalAsync(_config.StoredLicenseKey!, cancellationToken).ConfigureAwait(false);
            }

            // Tried only with no stored key and no cached lease. An exception from the entitlement
            // client skips the trial check and lands in the catch below.
            var autodeskStatus = await TryEvaluateAutodeskEntitlementAsync(cancellationToken).ConfigureAwait(false);
            if (autodeskStatus is not null)
            {
                return PublishStatus(autodeskStatus);
            }

            var trialStatus = TryEvaluateLocalTrial();
            if (trialStatus is not null)
            {
                return PublishStatus(trialStatus);
            }

            return PublishStatus(CreateReadOnlyStatus(
                "No license configured. Start a 30-day full trial or activate a license key.",
                SeatType.Floating,
                false));
        }
        catch (Exception ex)
        {
            return PublishStatus(CreateReadOnlyStatus(
                $"License initialization fallback ({ex.Message}). Running in Read-Only Audit Mode.",
                SeatType.Floating,
                false));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Updates the user id outside the gate, then reruns the full InitializeAsync selection. A
    /// blank id leaves any earlier id in place.
    /// </summary>
    public Task<LicenseStatus> SetAutodeskUserIdAndEvaluateAsync(string? autodeskUserId, CancellationToken cancellationToken = default)
    {
        if (!string.IsNullOrWhiteSpace(autodeskUserId))
        {
            _config = _config with { AutodeskUserId = autodeskUserId.Trim() };
        }

        return InitializeAsync(cancellationToken);
    }

    /// <summary>
    /// An existing valid record is re-evaluated rather than restarted, so calling this again cannot
    /// extend the period.
    /// </summary>
    public async Task<LicenseStatus> StartTrialAsync(int trialDays = 30, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var existingStatus = _store.TryLoadTrialState(out var existingTrial);
            if (existingStatus == StoreLoadStatus.Found && existingTrial is not null)
            {
                var evaluated = EvaluateTrialState(existingTrial);
                return PublishStatus(evaluated);
            }

            // A corrupted record blocks a fresh trial and is reported with the rollback flag set.
            if (existingStatus == StoreLoadStatus.Corrupted)
            {
                return PublishStatus(CreateReadOnlyStatus(
                    "Local trial record is corrupted. Activate a paid license key to unlock full features.",
                    SeatType.Trial,
                    true));
            }

            // Clamps the requested length to 1–30 days: 45 becomes 30, and 0 or -5 becomes 1.
            var days = Math.Max(1, Math.Min(30, trialDays));
            var now = _clock.UtcNow;
            var state = new TrialState(now, now.AddDays(days), MachineHash, days);
            // The record is saved before publishing, so a save failure lands in the catch and no
            // trial status is shown.
            _store.SaveTrialAndAnchorWatermark(state, _clock);

            // Remaining time equals the clamped length, for example 7 days for trialDays 7, while
            // the message still names the 30-day trial.
            return PublishStatus(new LicenseStatus(
                LicenseMode.Trial30Day,
                SeatType.Trial,
                ProductFeature.All,
                state.ExpiresAtUtc,
                state.ExpiresAtUtc - now,
                false,
                $"30-Day Full Trial activated ({days} days remaining). All RevitOps modules unlocked."));
        }
        catch (Exception ex)
        {
            return PublishStatus(CreateReadOnlyStatus(
                $"Unable to start local trial ({ex.Message}). Running in Read-Only Audit Mode.",
                SeatType.Trial,
                false));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns null when either id is missing or the user is not entitled, which lets
    /// InitializeAsync continue to the trial check.
    /// </summary>
    private async Task<LicenseStatus?> TryEvaluateAutodeskEntitlementAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(_config.AutodeskAppId) || string.IsNullOrWhiteSpace(_config.AutodeskUserId))
        {
            return null;
        }

        var result = await _entitlementClient.CheckEntitlementAsync(
            _config.AutodeskUserId!,
            _config.AutodeskAppId!,
            cancellationToken).ConfigureAwait(false);
        if (!result.IsEntitled)
        {
            return null;
        }

        // An entitled user gets Pro mode and the full feature set with seat type Trial. Expiry is
        // one day from now, and remaining time equals the grace days, or 14 when that value is not
        // positive.
        return new LicenseStatus(
            LicenseMode.FullLicensed,
            SeatType.Trial,
            ProductFeature.All,
            _clock.UtcNow.AddDays(1),
            TimeSpan.FromDays(_config.OfflineGraceDays > 0 ? _config.OfflineGraceDays : 14),
            false,
            result.Message);
    }

    /// <summary>
    /// Null means no trial record exists. A corrupted record returns read-only with the rollback
    /// flag set instead of null, so InitializeAsync stops there rather than showing the no-license
    /// message.
    /// </summary>
    private LicenseStatus? TryEvaluateLocalTrial()
    {
        var loadStatus = _store.TryLoadTrialState(out var trial);
        if (loadStatus == StoreLoadStatus.Missing)
        {
            return null;
        }

        if (loadStatus == StoreLoadStatus.Corrupted || trial is null)
        {
            return CreateReadOnlyStatus(
                "Local trial record is corrupted. Activate a license key or continue in Read-Only Audit Mode.",
                SeatType.Trial,
                true);
        }

        return EvaluateTrialState(trial);
    }

    /// <summary>
    /// Checks run in order: workstation match, clock rollback through the store, then expiry. Only
    /// a record passing all three unlocks the full feature set.
    /// </summary>
    private LicenseStatus EvaluateTrialState(TrialState trial)
    {
        if (!string.Equals(trial.MachineHash, MachineHash, StringComparison.OrdinalIgnoreCase))
        {
            return CreateReadOnlyStatus(
                "Local trial record belongs to a different workstation. Running in Read-Only Audit Mode.",
                SeatType.Trial,
                false);
        }

        var validation = _store.ValidateTrialClock(trial, _clock);
        if (validation.RollbackDetected)
        {
            return CreateReadOnlyStatus(
                $"System clock rollback detected ({validation.Reason}). Trial suspended — activate online.",
                SeatType.Trial,
                true);
        }

        var remaining = trial.ExpiresAtUtc - _clock.UtcNow;
        // Expiry is reported either by the store's validation or by the raw remaining time
        // reaching zero.
        if (validation.LeaseExpired || remaining <= TimeSpan.Zero)
        {
            return CreateReadOnlyStatus(
                "30-Day Full Trial has expired. Continuing in free Read-Only Audit Mode — activate a license key for full write access.",
                SeatType.Trial,
                false);
        }

        // Partial days round up with a floor of one: 2.1 days shows 3, and 0.2 days shows 1.
        var remainingDays = Math.Max(1, (int)Math.Ceiling(remaining.TotalDays));
        return new LicenseStatus(
            LicenseMode.Trial30Day,
            SeatType.Trial,
            ProductFeature.All,
            trial.ExpiresAtUtc,
            remaining,
            false,
            $"30-Day Full Trial active ({remainingDays} day{(remainingDays == 1 ? string.Empty : "s")} remaining).");
    }

    /// <summary>
    /// Public entry point that takes the gate. Unexpected exceptions become a published read-only
    /// status.
    /// </summary>
    public async Task<LicenseStatus> CheckoutSeatAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await CheckoutSeatInternalAsync(licenseKey, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return PublishStatus(CreateReadOnlyStatus(
                $"Seat checkout failed ({ex.Message}). Running in Read-Only Audit Mode.",
                SeatType.Floating,
                false));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Loads the cached lease before the server call, so its fallback status and seat type are
    /// ready whatever the server answers.
    /// </summary>
    public async Task<LicenseStatus> HeartbeatAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            LocalLeaseEvaluation? localEval = null;
            if (_store.TryLoadLease(out var cachedLease) == StoreLoadStatus.Found && cachedLease is not null)
            {
                localEval = EvaluateLocalCachedLease(cachedLease);
            }

            // With no stored key no server call is made, and a cached lease that loads still
            // decides the status.
            if (string.IsNullOrWhiteSpace(_config.StoredLicenseKey))
            {
                return PublishStatus(localEval?.Status ?? CreateReadOnlyStatus(
                    "No license key active. Running in Read-Only Audit Mode.",
                    SeatType.Floating,
                    false));
            }

            var request = BuildPrivacySafeRequest(_config.StoredLicenseKey!);
            var response = await SafeHeartbeatCallAsync(request, cancellationToken).ConfigureAwait(false);

            switch (response.Outcome)
            {
                case LeaseServerOutcome.Success when response.Lease is not null:
                    return PublishStatus(ProcessOnlineLeaseResponse(response.Lease, _config.StoredLicenseKey!));

                case LeaseServerOutcome.SeatPoolExhausted:
                    return PublishStatus(CreateReadOnlyStatus(
                        response.ErrorMessage ?? "Floating seat pool is exhausted. Running in Read-Only Audit Mode.",
                        localEval?.Payload?.SeatType ?? SeatType.Floating,
                        false));

                case LeaseServerOutcome.InvalidOrRevokedKey:
                    _store.ClearLease();
                    _currentLeasePayload = null;
                    return PublishStatus(CreateReadOnlyStatus(
                        response.ErrorMessage ?? "License key was revoked. Running in Read-Only Audit Mode.",
                        SeatType.Floating,
                        false));
            }

            // An unreachable server, or a success without a lease, ends here. The cached
            // evaluation is published even when it is itself read-only.
            if (localEval is not null)
            {
                return PublishStatus(localEval.Status);
            }

            return PublishStatus(CreateReadOnlyStatus(
                response.ErrorMessage ?? "License server unreachable and no valid offline lease cached.",
                SeatType.Floating,
                false));
        }
        catch (Exception ex)
        {
            return PublishStatus(CreateReadOnlyStatus(
                $"Heartbeat error ({ex.Message}). Running in Read-Only Audit Mode.",
                SeatType.Floating,
                false));
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Tries to return the seat to the server, but always clears the cached lease and publishes
    /// read-only, which also stops the heartbeat timer. The stored key in _config is kept, so a
    /// later InitializeAsync checks out a seat again. Exceptions from the store are swallowed by
    /// the outer catch.
    /// </summary>
    public async Task ReleaseSeatAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!string.IsNullOrWhiteSpace(_config.StoredLicenseKey))
            {
                try
                {
                    var request = BuildPrivacySafeRequest(_config.StoredLicenseKey!);
                    await _transport.ReleaseAsync(request, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    // Best-effort — clear local state regardless.
                }
            }

            _store.ClearLease();
            _currentLeasePayload = null;
            PublishStatus(CreateReadOnlyStatus(
                "License seat released. Running in Read-Only Audit Mode.",
                SeatType.Floating,
                false));
        }
        catch
        {
            // Best-effort release.
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs under the caller's gate. Transport exceptions become ServerUnreachable so the offline
    /// fallback below applies, and the key reaches config only through ProcessOnlineLeaseResponse
    /// after a verified lease.
    /// </summary>
    private async Task<LicenseStatus> CheckoutSeatInternalAsync(string licenseKey, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return PublishStatus(CreateReadOnlyStatus(
                "License key is empty. Running in Read-Only Audit Mode.",
                SeatType.Floating,
                false));
        }

        // The trimmed key is the one sent and, on success, the one persisted.
        var trimmedKey = licenseKey.Trim();
        var request = BuildPrivacySafeRequest(trimmedKey);

        LeaseServerResponse response;
        try
        {
            response = await _transport.CheckoutAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            response = new LeaseServerResponse(LeaseServerOutcome.ServerUnreachable, null, ex.Message);
        }

        switch (response.Outcome)
        {
            case LeaseServerOutcome.Success when response.Lease is not null:
                return PublishStatus(ProcessOnlineLeaseResponse(response.Lease, trimmedKey));

            case LeaseServerOutcome.SeatPoolExhausted:
                return PublishStatus(CreateReadOnlyStatus(
                    response.ErrorMessage ?? "All floating seats in the pool are currently checked out. Running in Read-Only Audit Mode.",
                    SeatType.Floating,
                    false));

            case LeaseServerOutcome.InvalidOrRevokedKey:
                _store.ClearLease();
                _currentLeasePayload = null;
                return PublishStatus(CreateReadOnlyStatus(
                    response.ErrorMessage ?? "License key is invalid or has been revoked.",
                    SeatType.Floating,
                    false));
        }

        // Only a cached lease still in Grace mode overrides the server failure. A cached lease
        // that evaluates read-only is ignored in favour of the server's error text.
        if (_store.TryLoadLease(out var cachedLease) == StoreLoadStatus.Found && cachedLease is not null)
        {
            var localEval = EvaluateLocalCachedLease(cachedLease);
            if (localEval.Status.Mode == LicenseMode.OfflineGrace)
            {
                return PublishStatus(localEval.Status);
            }
        }

        return PublishStatus(CreateReadOnlyStatus(
            response.ErrorMessage ?? "License server is unreachable. Running in Read-Only Audit Mode.",
            SeatType.Floating,
            false));
    }

    /// <summary>
    /// Validates a server lease in order: signature, workstation hash, clock not behind the issue
    /// time, not expired. Any failure returns read-only without saving anything or touching
    /// _currentLeasePayload.
    /// </summary>
    private LicenseStatus ProcessOnlineLeaseResponse(SignedLicenseLease signedLease, string persistKey)
    {
        if (!_verifier.TryVerifyAndDecode(signedLease, out var payload, out var verificationError) || payload is null)
        {
            return CreateReadOnlyStatus(
                verificationError ?? "Server returned a lease with an invalid cryptographic signature.",
                SeatType.Floating,
                false);
        }

        var expectedMachine = MachineHash;
        if (!string.Equals(payload.MachineHash, expectedMachine, StringComparison.OrdinalIgnoreCase))
        {
            return CreateReadOnlyStatus(
                "Received license lease is bound to a different workstation hash.",
                payload.SeatType);
        }

        var now = _clock.UtcNow;
        // Allows the store's skew tolerance before the issue time. A clock further behind than
        // that is flagged as rollback.
        if (now < payload.IssuedAtUtc - DpapiLeaseStore.DefaultSkewTolerance)
        {
            return CreateReadOnlyStatus(
                "System clock is behind server lease issue time. Synchronize Windows time to enable full licensing.",
                payload.SeatType,
                true);
        }

        if (now > payload.ExpiresAtUtc)
        {
            return CreateReadOnlyStatus(
                "Received license lease is already expired.",
                payload.SeatType);
        }

        // The lease is saved before the config, so a valid lease stays cached even if the config
        // save below fails.
        _store.SaveLeaseAndAnchorWatermark(signedLease, payload, _clock);
        _currentLeasePayload = payload;

        if (!string.IsNullOrWhiteSpace(persistKey))
        {
            _config = _config with { StoredLicenseKey = persistKey };
            try
            {
                _store.SaveConfig(_config);
            }
            catch
            {
                // Best-effort config persistence.
            }
        }

        // Mode is Pro, with remaining time capped by the offline grace window.
        var enabled = MapEntitlements(payload.Entitlements);
        var remaining = ComputeOfflineGraceRemaining(payload, now);
        return new LicenseStatus(
            LicenseMode.FullLicensed,
            payload.SeatType,
            enabled,
            payload.ExpiresAtUtc,
            remaining,
            false,
            $"Active {payload.SeatType} seat ({payload.LicenseKeyMasked}).");
    }

    /// <summary>
    /// Turns a cached lease into a status without contacting the server. Payload is null only on a
    /// signature failure. On a workstation mismatch the payload is returned but
    /// _currentLeasePayload is cleared; on rollback or expiry both keep it.
    /// </summary>
    private LocalLeaseEvaluation EvaluateLocalCachedLease(SignedLicenseLease signedLease)
    {
        if (!_verifier.TryVerifyAndDecode(signedLease, out var payload, out var verificationError) || payload is null)
        {
            _currentLeasePayload = null;
            return new LocalLeaseEvaluation(null,
                CreateReadOnlyStatus(verificationError ?? "Cached license signature verification failed.", SeatType.Floating, false));
        }

        var expectedMachine = MachineHash;
        if (!string.Equals(payload.MachineHash, expectedMachine, StringComparison.OrdinalIgnoreCase))
        {
            _currentLeasePayload = null;
            return new LocalLeaseEvaluation(payload, CreateReadOnlyStatus(
                "Cached license is bound to a different workstation hardware hash.",
                payload.SeatType));
        }

        // Runs before the grace computation, which trusts the current clock; a clock set back
        // would otherwise show more grace time remaining.
        var clockValidation = _store.ValidateAndAdvanceClock(payload, _clock);
        if (clockValidation.RollbackDetected)
        {
            _currentLeasePayload = payload;
            return new LocalLeaseEvaluation(payload, CreateReadOnlyStatus(
                $"Clock rollback detected: {clockValidation.Reason} Connect online to re-verify license.",
                payload.SeatType,
                true));
        }

        if (!clockValidation.IsValid || clockValidation.LeaseExpired)
        {
            _currentLeasePayload = payload;
            return new LocalLeaseEvaluation(payload, CreateReadOnlyStatus(
                "Offline license lease has expired. Connect to license server to renew.",
                payload.SeatType));
        }

        var now = _clock.UtcNow;
        var graceRemaining = ComputeOfflineGraceRemaining(payload, now);
        if (graceRemaining <= TimeSpan.Zero)
        {
            _currentLeasePayload = payload;
            return new LocalLeaseEvaluation(payload, CreateReadOnlyStatus(
                $"The {_config.OfflineGraceDays}-day offline grace period has expired. Connect online to renew.",
                payload.SeatType));
        }

        _currentLeasePayload = payload;
        // Uses the same rounding as trials: 13.2 days of grace shows 14.
        var remainingDays = Math.Max(1, (int)Math.Ceiling(graceRemaining.TotalDays));
        var enabled = MapEntitlements(payload.Entitlements);
        return new LocalLeaseEvaluation(
            payload,
            new LicenseStatus(
                LicenseMode.OfflineGrace,
                payload.SeatType,
                enabled,
                payload.ExpiresAtUtc,
                graceRemaining,
                false,
                $"Offline Grace Mode ({remainingDays} day{(remainingDays == 1 ? string.Empty : "s")} remaining)."));
    }

    /// <summary>
    /// Grace ends at whichever comes first: lease expiry, or issue time plus the grace days (14
    /// when the setting is not positive). Example with issue at day 0, expiry at day 30 and 14
    /// grace days: the cutoff is day 14, so day 10 leaves 4 days. If the lease expires at day 7,
    /// day 10 clamps to zero.
    /// </summary>
    private TimeSpan ComputeOfflineGraceRemaining(LicenseLeasePayload payload, DateTimeOffset now)
    {
        var graceDays = _config.OfflineGraceDays > 0 ? _config.OfflineGraceDays : 14;
        var graceCutoff = payload.IssuedAtUtc.AddDays(graceDays);
        var hardExpiry = payload.ExpiresAtUtc < graceCutoff ? payload.ExpiresAtUtc : graceCutoff;
        var remaining = hardExpiry - now;
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    /// <summary>
    /// Turns any exception, cancellation included, into ServerUnreachable. Callers then take their
    /// offline fallback rather than their catch-all read-only path.
    /// </summary>
    private async Task<LeaseServerResponse> SafeHeartbeatCallAsync(
        LicenseLeaseRequest request,
        CancellationToken cancellationToken)
    {
        try
        {
            return await _transport.HeartbeatAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return new LeaseServerResponse(LeaseServerOutcome.ServerUnreachable, null, ex.Message);
        }
    }

    /// <summary>
    /// The request carries only the key, the machine hash and the product version.
    /// </summary>
    private LicenseLeaseRequest BuildPrivacySafeRequest(string licenseKey) =>
        new(licenseKey, MachineHash, _productVersion);

    /// <summary>
    /// A null or empty list grants the full feature set. Otherwise the read-only features are
    /// always granted and each recognized name adds its flag. Example: BatchDeliverables plus an
    /// unknown name gives the read-only features plus BatchDeliverables, while a list of blanks gives
    /// only the read-only features.
    /// </summary>
    private static ProductFeature MapEntitlements(System.Collections.Generic.IReadOnlyList<string>? entitlements)
    {
        if (entitlements is null || entitlements.Count == 0)
        {
            return ProductFeature.All;
        }

        var features = ProductFeature.AllReadOnly;
        foreach (var entitlement in entitlements)
        {
            if (string.IsNullOrWhiteSpace(entitlement))
            {
                continue;
            }

            // A wildcard anywhere in the list returns the full set at once, ignoring later
            // entries.
            if (string.Equals(entitlement, "*", StringComparison.Ordinal)
                || string.Equals(entitlement, "All", StringComparison.OrdinalIgnoreCase))
            {
                return ProductFeature.All;
            }

            // Enum.TryParse matches names case-insensitively and also accepts comma-separated
            // names and numeric strings. Names it cannot parse are skipped.
            if (Enum.TryParse<ProductFeature>(entitlement, ignoreCase: true, out var mapped))
            {
                features |= mapped;
            }
        }

        return features;
    }

    /// <summary>
    /// Read-only still carries the AllReadOnly features (export and audit), with no expiry
    /// and no remaining time.
    /// </summary>
    private static LicenseStatus CreateReadOnlyStatus(string message, SeatType seatType, bool clockRollbackDetected = false) =>
        new(
            LicenseMode.ReadOnlyAuditMode,
            seatType,
            ProductFeature.AllReadOnly,
            null,
            null,
            clockRollbackDetected,
            message);

    /// <summary>
    /// Stores the status, then syncs the timer, then raises the event, so handlers already see the
    /// new CurrentStatus. Handlers run on the caller's thread, which for timer heartbeats is a
    /// thread-pool thread.
    /// </summary>
    private LicenseStatus PublishStatus(LicenseStatus status)
    {
        Volatile.Write(ref _currentStatus, status);
        SyncHeartbeatTimer(status);

        try
        {
            StatusChanged?.Invoke(this, status);
        }
        catch
        {
            // Subscriber errors must never break licensing state.
        }

        return status;
    }

    /// <summary>
    /// The timer runs only for Pro or Grace with a stored key, so a marketplace Pro status with no
    /// key leaves it stopped.
    /// </summary>
    private void SyncHeartbeatTimer(LicenseStatus status)
    {
        var shouldRun = !_disposed
                        && !string.IsNullOrWhiteSpace(_config.StoredLicenseKey)
                        && status.Mode is LicenseMode.FullLicensed or LicenseMode.OfflineGrace;

        lock (_timerSync)
        {
            if (shouldRun)
            {
                // An existing timer is kept, so repeated publishes do not reset its schedule. The
                // first tick comes one full interval after creation.
                _heartbeatTimer ??= new Timer(OnHeartbeatTimerTick, null, _heartbeatInterval, _heartbeatInterval);
                return;
            }

            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
        }
    }

    /// <summary>
    /// Skips a tick while a previous heartbeat is still running and moves the work off the timer
    /// thread.
    /// </summary>
    private void OnHeartbeatTimerTick(object? state)
    {
        if (_disposed || Interlocked.CompareExchange(ref _heartbeatInFlight, 1, 0) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                if (!_disposed)
                {
                    // Runs without a cancellation token. If Dispose has already freed the gate,
                    // the resulting exception is caught below.
                    await HeartbeatAsync().ConfigureAwait(false);
                }
            }
            catch
            {
                // Heartbeat failures must never crash host UI threads.
            }
            finally
            {
                // Cleared in finally so a failed heartbeat does not block later ticks.
                Interlocked.Exchange(ref _heartbeatInFlight, 0);
            }
        });
    }

    /// <summary>
    /// Repeated calls do nothing. The timer is disposed under its lock so it cannot race
    /// SyncHeartbeatTimer; then the gate and the transport are disposed, including a transport
    /// passed in by the caller.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        lock (_timerSync)
        {
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
        }

        _gate.Dispose();
        if (_transport is IDisposable disposableTransport)
        {
            disposableTransport.Dispose();
        }
    }

    /// <summary>
    /// Pairs the decoded payload, if any, with the chosen status. Callers reuse Payload's seat type
    /// even when Status is read-only.
    /// </summary>
    private sealed record LocalLeaseEvaluation(LicenseLeasePayload? Payload, LicenseStatus Status);
}
