/*
 * An immutable record holding a saved high-water time, a 64-bit tick count and a last-update time.
 */
using System;

namespace RevitOps.Core.Models.Licensing
{
    public sealed record ClockWatermarkState(
        DateTimeOffset HighWaterUtc,
        long LastBootTick64,
        DateTimeOffset LastUpdatedUtc);
}
