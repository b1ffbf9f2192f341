namespace RevitOps.Licensing;

/// <summary>Supplies the workstation hash that leases and trials are bound to.</summary>
public interface IMachineFingerprintProvider
{
    string GetMachineHash();
}
