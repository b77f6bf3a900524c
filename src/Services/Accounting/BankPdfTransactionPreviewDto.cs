/*
 * Holds one transaction row read from a bank PDF, with its source file and page, a duplicate flag
 * and an optional bank charge, as plain settable properties.
 */
using System;

namespace Talnomex.Backend.Services.Accounting
{
    public class BankPdfTransactionPreviewDto
    {
        public int RowNumber { get; set; }
        public DateTime TransactionDate { get; set; }
        public string Reference { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public decimal RunningBalance { get; set; }
        public int PageNumber { get; set; }
        public string FileName { get; set; } = string.Empty;
        public bool IsDuplicate { get; set; }
        public bool ExtractedFromImage { get; set; }
        /// <summary>
        /// Nullable, so a row without a charge keeps null instead of zero.
        /// </summary>
        public decimal? AccruedBankCharge { get; set; }
    }
}
