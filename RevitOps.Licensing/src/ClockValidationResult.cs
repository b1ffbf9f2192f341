using RevitOps.Core.Models.Licensing;

namespace RevitOps.Licensing;

/// <summary>Result of evaluating wall-clock rollback against the persisted watermark.</summary>
/// <param name="IsValid">True when no blocking clock condition was detected.</param>
/// <param name="RollbackDetected">True when last-seen time moved backward by more than the configured skew.</param>
/// <param name="LeaseExpired">True when monotonic uptime indicates the Autodesk lease window has elapsed.</param>
/// <param name="Reason">Optional explanation for UI and audit; null when <paramref name="IsValid"/> without rollback noise.</param>
/// <param name="UpdatedWatermark">Watermark state after this evaluation, suitable for persistence via the store.</param>
public sealed record ClockValidationResult(
    bool IsValid,
    bool RollbackDetected,
    bool LeaseExpired,
    string? Reason,
    ClockWatermarkState UpdatedWatermark);
