/*
 * Supplies UTC wall-clock time and Windows uptime in milliseconds from GetTickCount64, which keeps
 * counting forward when the wall clock is changed.
 */
using System;
using System.Runtime.InteropServices;

namespace RevitOps.Licensing;

/// <summary>Default clock source based on system time and kernel uptime in milliseconds.</summary>
public sealed class SystemClockProvider : IClockProvider
{
    /// <inheritdoc />
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    /// <inheritdoc />
    public long MonotonicTick64Ms => unchecked((long)GetTickCount64());

    [DllImport("kernel32.dll")]
    private static extern ulong GetTickCount64();
}
