/*
 * Remittance states, numbered implicitly from zero, with Draft as the default.
 */
namespace Talnomex.Backend.Models
{
    public enum SupplierPaymentRemittanceStatus
    {
        Draft,
        TransferredForPayment,
        Released,
        Cancelled
    }
}
