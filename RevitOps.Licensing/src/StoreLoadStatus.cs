namespace RevitOps.Licensing;

/// <summary>Outcome of reading one protected file of the lease store.</summary>
public enum StoreLoadStatus
{
    Missing,
    Found,
    Corrupted
}
