/*
 * Keeps four JSON documents (lease, clock watermark, client config and trial state) in one
 * directory, each encrypted with DPAPI for the current Windows user plus an entropy value and
 * written through a temporary file. Reads report Found, Missing or Corrupted instead of throwing.
 * The watermark holds a high-water UTC time, a monotonic tick and the time it was last updated.
 * Saving a lease or trial anchors the watermark, and validation compares the current clocks
 * against it before moving it forward. A lease or trial therefore has to be saved and anchored
 * before it is validated, because a missing watermark fails validation.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RevitOps.Core.Models.Licensing;
using RevitOps.Core.Serialization;

namespace RevitOps.Licensing;

public sealed class DpapiLeaseStore
{
    /// <summary>
    /// Slack used by the backward-clock, issuance and monotonic checks when callers pass no
    /// tolerance; the expiry check uses none.
    /// </summary>
    public static readonly TimeSpan DefaultSkewTolerance = TimeSpan.FromMinutes(5);
    /// <summary>
    /// DPAPI only unprotects data with the same entropy it was protected with, so changing this
    /// value makes every existing file read as Corrupted.
    /// </summary>
    private static readonly byte[] DefaultEntropy = Encoding.UTF8.GetBytes("RevitOps.Licensing.DpapiStore.v1");

    private readonly string _storageDirectory;
    private readonly byte[] _entropy;

    public DpapiLeaseStore(string? storageDirectory = null, byte[]? additionalEntropy = null)
    {
        // A null, empty or whitespace directory falls back to a per-user folder under local
        // application data.
        _storageDirectory = string.IsNullOrWhiteSpace(storageDirectory)
            ? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "RevitOps",
                "Licensing")
            : storageDirectory;

        // Cloning keeps later changes to the caller's array from changing the key; a null or empty
        // array falls back to the default entropy.
        _entropy = additionalEntropy is { Length: > 0 }
            ? (byte[])additionalEntropy.Clone()
            : DefaultEntropy;
    }

    public string StorageDirectory => _storageDirectory;

    public string LeaseFilePath => Path.Combine(_storageDirectory, "lease.dat");
    public string ClockWatermarkFilePath => Path.Combine(_storageDirectory, "clock.dat");
    public string ConfigFilePath => Path.Combine(_storageDirectory, "config.dat");
    public string TrialFilePath => Path.Combine(_storageDirectory, "trial.dat");

    public void SaveLease(SignedLicenseLease lease)
    {
        if (lease is null) throw new ArgumentNullException(nameof(lease));
        WriteProtectedJson(LeaseFilePath, lease, RevitOpsJsonContext.Default.SignedLicenseLease);
    }

    public StoreLoadStatus TryLoadLease(out SignedLicenseLease? lease) =>
        ReadProtectedJson(LeaseFilePath, RevitOpsJsonContext.Default.SignedLicenseLease, out lease);

    public void SaveClockWatermark(ClockWatermarkState watermark)
    {
        if (watermark is null) throw new ArgumentNullException(nameof(watermark));
        WriteProtectedJson(ClockWatermarkFilePath, watermark, RevitOpsJsonContext.Default.ClockWatermarkState);
    }

    public StoreLoadStatus TryLoadClockWatermark(out ClockWatermarkState? watermark) =>
        ReadProtectedJson(ClockWatermarkFilePath, RevitOpsJsonContext.Default.ClockWatermarkState, out watermark);

    public void SaveConfig(LicenseClientConfig config)
    {
        if (config is null) throw new ArgumentNullException(nameof(config));
        WriteProtectedJson(ConfigFilePath, config, RevitOpsJsonContext.Default.LicenseClientConfig);
    }

    public StoreLoadStatus TryLoadConfig(out LicenseClientConfig? config) =>
        ReadProtectedJson(ConfigFilePath, RevitOpsJsonContext.Default.LicenseClientConfig, out config);

    public void SaveTrialState(TrialState trialState)
    {
        if (trialState is null) throw new ArgumentNullException(nameof(trialState));
        WriteProtectedJson(TrialFilePath, trialState, RevitOpsJsonContext.Default.TrialState);
    }

    public StoreLoadStatus TryLoadTrialState(out TrialState? trialState) =>
        ReadProtectedJson(TrialFilePath, RevitOpsJsonContext.Default.TrialState, out trialState);

    /// <summary>
    /// Saves the trial first, then anchors the watermark without ever lowering an existing
    /// high-water mark.
    /// </summary>
    public ClockWatermarkState SaveTrialAndAnchorWatermark(TrialState trialState, IClockProvider clock)
    {
        if (trialState is null) throw new ArgumentNullException(nameof(trialState));
        if (clock is null) throw new ArgumentNullException(nameof(clock));

        SaveTrialState(trialState);

        var nowUtc = clock.UtcNow;
        // With no readable watermark the high-water mark starts at now; a Corrupted file is
        // treated the same as a Missing one.
        var highWater = TryLoadClockWatermark(out var existing) == StoreLoadStatus.Found && existing is not null
            ? existing.HighWaterUtc
            : nowUtc;

        // For example, a stored high-water mark of 12:00 and a clock reading 11:50 keeps 12:00, so
        // setting the clock back cannot reset the mark.
        var anchoredHighWater = nowUtc > highWater ? nowUtc : highWater;
        var watermark = new ClockWatermarkState(anchoredHighWater, clock.MonotonicTick64Ms, nowUtc);
        SaveClockWatermark(watermark);
        return watermark;
    }

    /// <summary>
    /// Builds a synthetic lease payload from the trial so that the lease rules apply: issuance is
    /// the trial start and expiry is the trial end.
    /// </summary>
    public ClockValidationResult ValidateTrialClock(
        TrialState trialState,
        IClockProvider clock,
        TimeSpan? skewTolerance = null)
    {
        if (trialState is null) throw new ArgumentNullException(nameof(trialState));

        var trialPayload = new LicenseLeasePayload(
            LeaseId: "trial-30d",
            TenantId: "local-trial",
            LicenseKeyMasked: "TRIAL-30D",
            MachineHash: trialState.MachineHash,
            SeatType: SeatType.Floating,
            IssuedAtUtc: trialState.StartedAtUtc,
            ExpiresAtUtc: trialState.ExpiresAtUtc,
            ServerUtcNow: trialState.StartedAtUtc,
            KeyId: "local-trial",
            Entitlements: new[] { "All" });

        return ValidateAndAdvanceClock(trialPayload, clock, skewTolerance);
    }

    /// <summary>
    /// Unlike the trial path, this ignores any stored watermark and sets the high-water mark to the
    /// later of server time and local time.
    /// </summary>
    public ClockWatermarkState SaveLeaseAndAnchorWatermark(
        SignedLicenseLease signedLease,
        LicenseLeasePayload verifiedPayload,
        IClockProvider clock)
    {
        if (signedLease is null) throw new ArgumentNullException(nameof(signedLease));
        if (verifiedPayload is null) throw new ArgumentNullException(nameof(verifiedPayload));
        if (clock is null) throw new ArgumentNullException(nameof(clock));

        SaveLease(signedLease);

        // High-water = max(verifiedPayload.ServerUtcNow, local UTC now)
        var localNow = clock.UtcNow;
        var serverNow = verifiedPayload.ServerUtcNow;
        // For example, server 10:05 and local 10:00 give 10:05, so a later local reading of 10:01
        // passes rule 1 only because of the 5-minute tolerance.
        var newHighWater = serverNow > localNow ? serverNow : localNow;

        var watermark = new ClockWatermarkState(newHighWater, clock.MonotonicTick64Ms, localNow);
        SaveClockWatermark(watermark);
        return watermark;
    }

    public void ClearLease() => TryDeleteFile(LeaseFilePath);

    /// <summary>
    /// Each delete is best effort, so a locked file can survive this call.
    /// </summary>
    public void ClearAll()
    {
        TryDeleteFile(LeaseFilePath);
        TryDeleteFile(ClockWatermarkFilePath);
        TryDeleteFile(ConfigFilePath);
        TryDeleteFile(TrialFilePath);
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure returns. Clock faults set the second
    /// result flag, expiry sets the third, and only success sets the first flag and returns the new
    /// watermark.
    /// </summary>
    public ClockValidationResult ValidateAndAdvanceClock(
        LicenseLeasePayload leasePayload,
        IClockProvider clock,
        TimeSpan? skewTolerance = null)
    {
        if (leasePayload is null) throw new ArgumentNullException(nameof(leasePayload));
        if (clock is null) throw new ArgumentNullException(nameof(clock));

        var tolerance = skewTolerance ?? DefaultSkewTolerance;
        var toleranceMs = tolerance.TotalMilliseconds;

        var nowUtc = clock.UtcNow;
        var nowMono = clock.MonotonicTick64Ms;

        var loadStatus = TryLoadClockWatermark(out var watermark);
        if (loadStatus != StoreLoadStatus.Found || watermark is null)
        {
            // Missing and Corrupted get different reasons, but both deny access.
            var reason = loadStatus == StoreLoadStatus.Missing
                ? "Clock watermark file is missing while an offline lease is present."
                : "Clock watermark file is corrupted or tampered.";
            return new ClockValidationResult(false, true, false, reason, null);
        }

        // Rule 1: UTC clock must not move backwards more than skew tolerance.
        if (nowUtc + tolerance < watermark.HighWaterUtc)
        {
            // For example, a high-water mark of 12:00 with a 5-minute tolerance rejects 11:54 and
            // accepts 11:56.
            return new ClockValidationResult(
                false, true, false,
                "System clock moved backward past the persisted high-water mark.", null);
        }

        // Rule 2: Lease payload issuance check.
        if (nowUtc < leasePayload.IssuedAtUtc - tolerance)
        {
            // The tolerance lets a clock up to 5 minutes before issuance pass, for example when
            // local time lags the server.
            return new ClockValidationResult(
                false, true, false,
                "System clock is earlier than the license lease issuance timestamp.", null);
        }

        // Rule 3: Monotonic boot-uptime divergence detection.
        // The monotonic counter equals the time since system boot, so its delta
        // must track the UTC wall-clock delta. A counter below the stored tick
        // (after a reboot) skips this check.
        if (nowMono >= watermark.LastBootTick64)
        {
            // For example, a stored tick of 1,000,000 and a current tick of 4,600,000 give a
            // 3,600,000 ms delta. If UTC moved only 3,000,000 ms, that is below 3,600,000 −
            // 300,000 and the check fails.
            long monoDeltaMs = nowMono - watermark.LastBootTick64;
            double utcDeltaMs = (nowUtc - watermark.LastUpdatedUtc).TotalMilliseconds;
            // Only a wall clock falling behind uptime fails here; a wall clock running ahead is
            // not checked.
            if (utcDeltaMs < monoDeltaMs - toleranceMs)
            {
                return new ClockValidationResult(
                    false, true, false,
                    "System wall clock diverged backward relative to monotonic boot uptime.", null);
            }
        }

        // Rule 4: Lease expiration.
        if (nowUtc > leasePayload.ExpiresAtUtc)
        {
            // Reached only after all clock checks pass, so an expired lease on a set-back clock
            // reports the clock fault instead.
            return new ClockValidationResult(
                false, false, true,
                "Cached license lease has expired.", null);
        }

        // All rules passed. Commit the new high-water state.
        var newHighWaterUtc = nowUtc > watermark.HighWaterUtc ? nowUtc : watermark.HighWaterUtc;
        // The current tick and time become the baseline for the next rule-3 delta.
        var newState = new ClockWatermarkState(newHighWaterUtc, nowMono, nowUtc);
        // If saving fails, the next call compares against the older watermark.
        try
        {
            SaveClockWatermark(newState);
        }
        catch
        {
            // Validation itself passed; persistence failure should not deny access.
        }
        return new ClockValidationResult(true, false, false, "Clock watermark verified.", newState);
    }

    private void WriteProtectedJson<T>(string filePath, T value, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> jsonTypeInfo)
    {
        // Created on every write so that the first save, or a save after the directory is removed,
        // succeeds.
        Directory.CreateDirectory(_storageDirectory);

        var plain = JsonSerializer.SerializeToUtf8Bytes(value, jsonTypeInfo);
        var protectedBytes = ProtectedData.Protect(plain, _entropy, DataProtectionScope.CurrentUser);

        // A unique temporary name per write keeps concurrent writers from sharing a temporary
        // file.
        var tempPath = filePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(tempPath, protectedBytes);

            // If Replace throws, the fallback deletes the target and then moves the temporary file
            // into place.
            if (File.Exists(filePath))
            {
                try
                {
                    File.Replace(tempPath, filePath, destinationBackupFileName: null);
                }
                catch
                {
                    File.Delete(filePath);
                    File.Move(tempPath, filePath);
                }
            }
            else
            {
                File.Move(tempPath, filePath);
            }
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only clears leftovers;
            // exceptions from writing still reach the caller.
            TryDeleteFile(tempPath);
        }
    }

    /// <summary>
    /// Any read, decryption or JSON error, including bytes protected for another user or with other
    /// entropy, returns Corrupted, and the out value stays null.
    /// </summary>
    private StoreLoadStatus ReadProtectedJson<T>(string filePath, System.Text.Json.Serialization.Metadata.JsonTypeInfo<T> jsonTypeInfo, out T? value) where T : class
    {
        value = null;

        if (!File.Exists(filePath))
        {
            return StoreLoadStatus.Missing;
        }

        try
        {
            var bytes = File.ReadAllBytes(filePath);
            if (bytes.Length == 0)
            {
                return StoreLoadStatus.Corrupted;
            }

            var plain = ProtectedData.Unprotect(bytes, _entropy, DataProtectionScope.CurrentUser);
            var deserialized = JsonSerializer.Deserialize(plain, jsonTypeInfo);
            // A stored JSON literal null deserializes to null and counts as Corrupted.
            if (deserialized is null)
            {
                return StoreLoadStatus.Corrupted;
            }

            value = deserialized;
            return StoreLoadStatus.Found;
        }
        catch
        {
            return StoreLoadStatus.Corrupted;
        }
    }

    /// <summary>
    /// Swallows every exception, so callers cannot tell whether a delete succeeded.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Best-effort cache cleanup only.
        }
    }
}
