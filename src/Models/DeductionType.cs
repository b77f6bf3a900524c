/*
 * Deduction categories; an unset value reads as PensionFund, which is zero.
 */
namespace Talnomex.Backend.Models
{
    public enum DeductionType
    {
        PensionFund = 0,
        ProvidentFund = 1,
        MedicalAid = 2,
        GarnisheeOrder = 3,
        OtherDeduction = 4
    }
}
