/*
 * Two immutable records describe a seat lease: one holds its fields, the other a transport form
 * with payload and signature as Base64 text plus a key identifier.
 */
using System;
using System.Collections.Generic;

namespace RevitOps.Core.Models.Licensing
{
    public sealed record LicenseLeasePayload(
        string LeaseId,
        string TenantId,
        string LicenseKeyMasked,
        string MachineHash,
        SeatType SeatType,
        DateTimeOffset IssuedAtUtc,
        DateTimeOffset ExpiresAtUtc,
        DateTimeOffset ServerUtcNow,
        string KeyId,
        IReadOnlyList<string> Entitlements);

    /// <summary>
    /// KeyId appears here and inside the payload record, and no shown code makes them match.
    /// </summary>
    public sealed record SignedLicenseLease(
        string PayloadBase64,
        string SignatureBase64,
        string KeyId);
}
