/*
 * Defines the data shapes for importing bank statement PDFs: a preview result that holds parsed
 * statements, transaction rows and log lines and recomputes its counts and totals from them on
 * every read, and a commit request that carries chosen rows for one bank account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using UglyToad.PdfPig;

namespace Talnomex.Backend.Services.Accounting
{
    public class BankPdfPreviewResult
    {
        public List<string> Logs { get; set; } = new();
        public List<BankPdfStatementSummaryDto> Statements { get; set; } = new();
        public List<BankPdfTransactionPreviewDto> Transactions { get; set; } = new();

        /// <summary>
        /// Returns the first statement, or null when none were parsed.
        /// </summary>
        public BankPdfStatementSummaryDto? Summary => Statements.FirstOrDefault();
        public int TotalTransactions => Transactions.Count;
        public int DuplicateCount => Transactions.Count(t => t.IsDuplicate);
        public int NewTransactionsCount => Transactions.Count(t => !t.IsDuplicate);
        /// <summary>
        /// Zero amounts fall into neither total, so amounts 100, -40 and 0 give credits 100 and
        /// debits -40; debits stay zero or negative.
        /// </summary>
        public decimal TotalCredits => Transactions.Where(t => t.Amount > 0).Sum(t => t.Amount);
        public decimal TotalDebits => Transactions.Where(t => t.Amount < 0).Sum(t => t.Amount);
        /// <summary>
        /// Checks Any first because All alone would report true for an empty list.
        /// </summary>
        public bool AllStatementsReconciled => Statements.Any() && Statements.All(s => s.ReconciliationMatched);
    }

    public class BankPdfCommitRequest
    {
        public Guid BankAccountId { get; set; }
        public bool SkipDuplicates { get; set; } = true;
        public List<BankPdfCommitItemDto> Transactions { get; set; } = new();
    }

    public class BankPdfCommitItemDto
    {
        public DateTime TransactionDate { get; set; }
        public string? Reference { get; set; }
        public string? Description { get; set; }
        public decimal Amount { get; set; }
        public bool IsDuplicate { get; set; }
    }

}
