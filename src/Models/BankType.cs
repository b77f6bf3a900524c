/*
 * Banks a connector can serve; zero, the default, means FNB.
 */
namespace Talnomex.Backend.Models
{
    public enum BankType
    {
        FNB = 0,
        ABSA = 1,
        StandardBank = 2,
        Nedbank = 3,
        Capitec = 4,
        Investec = 5,
        Discovery = 6
    }
}
