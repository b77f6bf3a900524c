namespace Talnomex.Backend.Models
{
    /// <summary>
    /// Selects which lines a sub-ledger reconciliation covers; All is the only mode named so far.
    /// </summary>
    public enum SubLedgerReconciliationMode
    {
        All = 0
    }
}
