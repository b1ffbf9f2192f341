using System;

namespace RevitOps.Licensing;

/// <summary>Wall-clock time and a monotonic uptime tick, read by the lease store's clock checks.</summary>
public interface IClockProvider
{
    DateTimeOffset UtcNow { get; }

    long MonotonicTick64Ms { get; }
}
