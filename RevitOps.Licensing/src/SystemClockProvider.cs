/*
 * Supplies UTC wall-clock time and Windows uptime in milliseconds from GetTickCount64, which keeps
 * counting forward when the wall clock is changed. Where kernel32 is absent (Mono on Linux) the
 * uptime comes from the Stopwatch's monotonic clock instead.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace RevitOps.Licensing;

/// <summary>Default clock source based on system time and kernel uptime in milliseconds.</summary>
public sealed class SystemClockProvider : IClockProvider
{
    /// <inheritdoc />
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    /// <inheritdoc />
    public long MonotonicTick64Ms => Environment.OSVersion.Platform == PlatformID.Win32NT
        ? unchecked((long)GetTickCount64())
        : Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);

    [DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();
}
