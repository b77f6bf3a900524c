/*
 * Benefit categories; an unset value reads as Allowance, which is zero.
 */
namespace Talnomex.Backend.Models
{
    public enum BenefitType
    {
        Allowance = 0,
        FringeBenefit = 1,
        OtherIncome = 2
    }
}
