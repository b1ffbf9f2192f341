/*
 * Declares seat licensing: a current status readable at any time, an event carrying a status, and
 * asynchronous calls to initialize, check out a seat by key, send heartbeats and release the seat.
 * It also has a synchronous check of whether a feature flag is enabled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using RevitOps.Core.Models.Licensing;

namespace RevitOps.Core.Abstractions
{
    /// <summary>
    /// Manages license seat checkout, heartbeats and release.
    /// </summary>
    public interface ILicenseService
    {
        LicenseStatus CurrentStatus { get; }

        /// <summary>
        /// Handlers receive a LicenseStatus as the event argument.
        /// </summary>
        event EventHandler<LicenseStatus> StatusChanged;

        Task<LicenseStatus> InitializeAsync(CancellationToken cancellationToken = default);
        Task<LicenseStatus> CheckoutSeatAsync(string licenseKey, CancellationToken cancellationToken = default);
        Task<LicenseStatus> HeartbeatAsync(CancellationToken cancellationToken = default);
        Task ReleaseSeatAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Checks if a product feature is unlocked under the active license.
        /// </summary>
        bool IsFeatureEnabled(ProductFeature feature);
    }
}
