using System;

namespace Talnomex.Backend.Models.Dtos
{
    /// <summary>
    /// One journal line on a customer or supplier statement. The Foreign* amounts are in the
    /// line's own currency; the others in the home currency.
    /// </summary>
    public class StatementLine
    {
        public Guid JournalLineId { get; set; }
        public DateTime Date { get; set; }
        public string Reference { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        public decimal UnallocatedAmount { get; set; }
        public decimal RunningBalance { get; set; }
        public string CurrencyCode { get; set; } = "ZAR";
        public string CurrencySymbol { get; set; } = "R";
        public decimal ExchangeRate { get; set; } = 1m;
        public decimal ForeignDebit { get; set; }
        public decimal ForeignCredit { get; set; }
        public decimal ForeignUnallocatedAmount { get; set; }
        public bool IsFxAdjustment { get; set; }
        public string PeriodName { get; set; } = string.Empty;
        public Guid? DocumentId { get; set; }
        public string DocumentType { get; set; }
    }
}
