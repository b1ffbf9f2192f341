/*
 * Tells whether a license seat is named or floating.
 */
namespace RevitOps.Core.Models.Licensing
{
    public enum SeatType
    {
        Named,
        Floating
    }
}
