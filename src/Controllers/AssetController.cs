/*
 * Plain request-body containers for asset disposal and for interest and payment schedule changes;
 * they hold no logic or validation, so consumers must check the values.
 */
namespace Talnomex.Backend.Controllers;

public class AssetDisposalRequest
{
    public DateTime DisposalDate { get; set; }
    public decimal Proceeds { get; set; }
    public Guid? BankAccountId { get; set; }
}

public class InterestAdjustmentRequest
{
    public int EffectivePaymentNumber { get; set; }
    public decimal NewInterestRate { get; set; }
}

public class PaymentAmountAdjustmentRequest
{
    public int PaymentNumber { get; set; }
    public decimal NewTotalPayment { get; set; }
    public int? EndPaymentNumber { get; set; }
    /// <summary>
    /// Defaults to true, so a body that omits this field still asks for rebalancing.
    /// </summary>
    public bool RebalanceRemainingSchedule { get; set; } = true;
}
