/*
 * Tells whether a license seat is named, floating or a local trial.
 */
namespace RevitOps.Core.Models.Licensing
{
    public enum SeatType
    {
        Named,
        Floating,
        Trial
    }
}
