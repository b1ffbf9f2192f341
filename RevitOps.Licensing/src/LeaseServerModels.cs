/*
 * Records for the lease request sent to the licence server, its error body, and the parsed outcome
 * with an optional signed lease.
 */
using System.Net.Http;
using System.Security.Authentication;
using System.Text.Json;
using RevitOps.Core.Models.Licensing;

namespace RevitOps.Licensing;

public enum LeaseServerOutcome
{
    Success,
    SeatPoolExhausted,
    InvalidOrRevokedKey,
    ServerUnreachable,
    ServerError
}

public sealed record LicenseLeaseRequest(
    string LicenseKey,
    string MachineHash,
    string ProductVersion);

public sealed record LeaseServerErrorBody(string? Code, string? Message);

public sealed record LeaseServerResponse(
    LeaseServerOutcome Outcome,
    SignedLicenseLease? Lease,
    string? ErrorMessage = null);
