/*
 * An immutable record of a trial's start, expiry and machine hash, where TrialDays is 30 unless
 * given.
 */
using System;

namespace RevitOps.Core.Models.Licensing
{
    public sealed record TrialState(
        DateTimeOffset StartedAtUtc,
        DateTimeOffset ExpiresAtUtc,
        string MachineHash,
        int TrialDays = 30);
}
