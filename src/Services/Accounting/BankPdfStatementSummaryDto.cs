/*
 * Holds the summary of one parsed bank PDF statement as plain settable properties with no logic:
 * header details, opening and closing balances, and expected against actual credit and debit
 * counts and totals.
 */
using System;

namespace Talnomex.Backend.Services.Accounting
{
    public class BankPdfStatementSummaryDto
    {
        public string FileName { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to "FNB_BUSINESS" when no other format is assigned.
        /// </summary>
        public string BankFormat { get; set; } = "FNB_BUSINESS";
        public string AccountNumber { get; set; } = string.Empty;
        public string AccountType { get; set; } = string.Empty;
        public string StatementNumber { get; set; } = string.Empty;
        public DateTime? StatementStartDate { get; set; }
        public DateTime? StatementEndDate { get; set; }
        public DateTime? StatementDate { get; set; }
        public decimal OpeningBalance { get; set; }
        public decimal ClosingBalance { get; set; }
        /// <summary>
        /// Stored beside ClosingBalance so the two can be compared, with the outcome held in
        /// ReconciliationMatched.
        /// </summary>
        public decimal CalculatedClosingBalance { get; set; }
        public int ExpectedCreditCount { get; set; }
        public decimal ExpectedCreditTotal { get; set; }
        public int ActualCreditCount { get; set; }
        public decimal ActualCreditTotal { get; set; }
        public int ExpectedDebitCount { get; set; }
        public decimal ExpectedDebitTotal { get; set; }
        public int ActualDebitCount { get; set; }
        public decimal ActualDebitTotal { get; set; }
        public bool ReconciliationMatched { get; set; }
    }
}
