/*
 * Trip stages numbered zero through seven in the order listed, ending with Cancelled.
 */
namespace Talnomex.Backend.Models
{
    public enum TripStatus
    {
        Planned = 0,
        Loading = 1,
        Loaded = 2,
        InTransit = 3,
        Offloading = 4,
        Offloaded = 5,
        Invoiced = 6,
        Cancelled = 7
    }
}
