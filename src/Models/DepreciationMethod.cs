/*
 * Depreciation methods numbered from one, so zero matches no member.
 */
namespace Talnomex.Backend.Models
{
    public enum DepreciationMethod
    {
        StraightLine = 1,
        ReducingBalance = 2
    }
}
