/*
 * Hashes the machine name, processor count and OS platform with SHA-256, so the hash identifies
 * the workstation without sending any of those values.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace RevitOps.Licensing;

public sealed class MachineFingerprintProvider : IMachineFingerprintProvider
{
    public string GetMachineHash()
    {
        var identity = $"{Environment.MachineName}|{Environment.ProcessorCount}|{Environment.OSVersion.Platform}";
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(identity.ToUpperInvariant()));
        return BitConverter.ToString(hash).Replace("-", string.Empty);
    }
}
