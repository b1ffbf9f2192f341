namespace RevitOps.Core.Models.Licensing;

/// <summary>
/// Runtime configuration for the add-in's licensing client.
/// </summary>
public sealed record LicenseClientConfig(
    string LicenseServerBaseUrl,
    string StoredLicenseKey,
    int OfflineGraceDays = 14,
    int HeartbeatIntervalMinutes = 15,
    string? AutodeskAppId = null,
    string? AutodeskUserId = null);
