/*
 * Vehicle and trailer classes; an unset value reads as LightDelivery, zero.
 */
namespace Talnomex.Backend.Models
{
    public enum LogisticsAssetType
    {
        LightDelivery = 0,
        HeavyDuty = 1,
        Haulage = 2,
        Trailer = 3,
        Specialized = 4
    }
}
