/*
 * Asset lifecycle states numbered from one, so the default zero matches no member.
 */
namespace Talnomex.Backend.Models
{
    public enum AssetStatus
    {
        Active = 1,
        Disposed = 2,
        Scrapped = 3
    }
}
