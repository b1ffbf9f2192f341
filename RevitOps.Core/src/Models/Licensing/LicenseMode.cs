/*
 * Lists the four license modes: full, 30-day trial, offline grace and read-only audit.
 */
namespace RevitOps.Core.Models.Licensing
{
    public enum LicenseMode
    {
        FullLicensed,
        Trial30Day,
        OfflineGrace,
        ReadOnlyAuditMode
    }
}
