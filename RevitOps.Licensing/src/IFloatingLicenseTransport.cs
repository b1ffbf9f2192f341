using System.Threading;
using System.Threading.Tasks;

namespace RevitOps.Licensing;

/// <summary>Checks out, renews and returns floating seats on the licence server.</summary>
public interface IFloatingLicenseTransport
{
    Task<LeaseServerResponse> CheckoutAsync(LicenseLeaseRequest request, CancellationToken cancellationToken = default);

    Task<LeaseServerResponse> HeartbeatAsync(LicenseLeaseRequest request, CancellationToken cancellationToken = default);

    Task<bool> ReleaseAsync(LicenseLeaseRequest request, CancellationToken cancellationToken = default);
}
