/*
 * Immutable snapshot of licence state; lease expiry and remaining grace are nullable, so callers
 * must handle either being unset.
 */
namespace RevitOps.Core.Models.Licensing;

using System;

public sealed record LicenseStatus(
    LicenseMode Mode,
    SeatType SeatType,
    ProductFeature EnabledFeatures,
    DateTimeOffset? LeaseExpiresAtUtc,
    TimeSpan? OfflineGraceRemaining,
    bool ClockRollbackDetected,
    string StatusMessage);
