using System;

namespace Talnomex.Backend.Services.Accounting
{
    /// <summary>
    /// One bank journal line as shown on a reconciliation.
    /// </summary>
    public class ReconLineViewModel
    {
        public Guid JournalLineId { get; set; }
        public DateTime Date { get; set; }
        public string Reference { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public decimal Amount { get; set; }
        public bool IsCleared { get; set; }
    }

    /// <summary>
    /// Totals of a reconciliation: cleared and outstanding items against the statement balance.
    /// </summary>
    public class ReconSummaryViewModel
    {
        public decimal OpeningBookBalance { get; set; }
        public decimal ClearedReceipts { get; set; }
        public decimal ClearedPayments { get; set; }
        public decimal OutstandingReceipts { get; set; }
        public decimal OutstandingPayments { get; set; }
        public decimal StatementEndingBalance { get; set; }
        public decimal BookBalance { get; set; }
        public decimal AdjustedBankBalance { get; set; }
        public decimal Difference { get; set; }
    }
}
