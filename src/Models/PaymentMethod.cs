/*
 * Ways a payment is made; zero, the default, means EFT.
 */
namespace Talnomex.Backend.Models
{
    public enum PaymentMethod
    {
        EFT = 0,
        Cash = 1,
        Cheque = 2,
        MobileMoney = 3
    }
}
