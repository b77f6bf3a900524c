/*
 * Keeps bank reconciliation sessions, one per bank account and financial period, on top of posted
 * journal lines in the company database context. A session's items are the account's posted
 * journal lines up to the period end, minus lines cleared in earlier sessions. Each item is marked
 * cleared from this session's own reconciliation lines. Clearing is stored as reconciliation-line
 * rows created or updated by ToggleClearedAsync, which AutoMatchAsync calls for each match it
 * finds against posted cash/bank transactions. GetSummaryAsync combines the opening balance, the
 * item list and a cumulative book balance into an adjusted bank balance and a difference.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Accounting
{
    public class BankReconciliationService
    {
        /// <summary>
        /// Shared by every method, so entities loaded by one call stay tracked and are saved by the
        /// next SaveChangesAsync.
        /// </summary>
        private readonly CompanyDbContext _context;

        public BankReconciliationService(CompanyDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Returns the session for the account and period with its lines loaded. When there is
        /// none, it creates an Open session and saves it at once, so the next call finds that
        /// session instead of making a second one.
        /// </summary>
        public async Task<BankReconciliation> GetOrCreateReconciliationAsync(Guid accountId, Guid periodId)
        {
            var recon = await _context.BankReconciliations
                .Include(r => r.Lines)
                .FirstOrDefaultAsync(r => r.BankAccountId == accountId && r.FinancialPeriodId == periodId);

            if (recon == null)
            {
                var period = await _context.FinancialPeriods.FindAsync(periodId);
                recon = new BankReconciliation
                {
                    BankAccountId = accountId,
                    FinancialPeriodId = periodId,
                    StatementEndingDate = period?.EndDate ?? DateTime.UtcNow,
                    Status = ReconciliationStatus.Open
                };
                _context.BankReconciliations.Add(recon);
                await _context.SaveChangesAsync();
            }

            return recon;
        }

        public async Task<decimal> GetOpeningBookBalanceAsync(Guid accountId, Guid periodId)
        {
            // Opening balance = Sum of all POSTED journal lines for this account 
            // whose journal's financial period starts before the current period starts.
            // We account for lines without a FinancialPeriodId by checking their journal date.
            
            var period = await _context.FinancialPeriods.FindAsync(periodId);
            // An unknown period yields a zero opening balance rather than an error.
            if (period == null) return 0;

            // The sign is debit minus credit, so a posted debit of 500 and credit of 200
            // contribute 300. A journal whose period starts on the same date as this period counts
            // as current, not opening, because the comparison is strict.
            var balance = await _context.JournalLines
                .Include(l => l.Journal)
                    .ThenInclude(j => j.FinancialPeriod)
                .Where(l => l.AccountId == accountId 
                    && l.Journal.IsPosted
                    && ((l.Journal.FinancialPeriod != null && l.Journal.FinancialPeriod.StartDate < period.StartDate)
                        || (l.Journal.FinancialPeriod == null && l.Journal.JournalDate < period.StartDate)))
                .SumAsync(l => l.Debit - l.Credit);

            return balance;
        }

        /// <summary>
        /// Returns an empty list for an unknown session id, otherwise one row per qualifying
        /// journal line, ordered by journal date.
        /// </summary>
        public async Task<List<ReconLineViewModel>> GetReconciliationItemsAsync(Guid reconciliationId)
        {
            var recon = await _context.BankReconciliations
                .Include(r => r.FinancialPeriod)
                .FirstOrDefaultAsync(r => r.ReconciliationId == reconciliationId);

            if (recon == null) return new List<ReconLineViewModel>();

            var accountId = recon.BankAccountId;
            var currentPeriod = recon.FinancialPeriod;
            // This end date bounds the journal query below. It keeps lines from the current period
            // or any period ending on or before this date, and lines without a period dated up to
            // it. Uncleared lines from earlier periods therefore carry forward into this session.
            var periodEndDate = currentPeriod.EndDate;

            // 1. Find journal lines already cleared in PREVIOUS reconciliations for this account
            var reconciledJournalLineIds = await _context.BankReconciliationLines
                .Include(l => l.Reconciliation)
                    .ThenInclude(r => r.FinancialPeriod)
                .Where(l => l.IsCleared 
                    && l.Reconciliation.BankAccountId == accountId 
                    && l.ReconciliationId != reconciliationId
                    && l.Reconciliation.FinancialPeriod.EndDate < currentPeriod.StartDate)
                .Select(l => l.JournalLineId)
                .ToListAsync();

            // 2. Get all POSTED journal lines for this account, not already cleared
            var journalLines = await _context.JournalLines
                .Include(l => l.Journal)
                    .ThenInclude(j => j.FinancialPeriod)
                .Where(l => l.AccountId == accountId 
                    && l.Journal.IsPosted
                    && ((l.Journal.FinancialPeriod != null && (l.Journal.FinancialPeriodId == recon.FinancialPeriodId || l.Journal.FinancialPeriod.EndDate <= periodEndDate))
                        || (l.Journal.FinancialPeriod == null && l.Journal.JournalDate <= periodEndDate))
                    && !reconciledJournalLineIds.Contains(l.JournalLineId))
                .OrderBy(l => l.Journal.JournalDate)
                .ToListAsync();

            // 3. Existing reconciliation lines for this session
            var currentLines = await _context.BankReconciliationLines
                .Where(l => l.ReconciliationId == reconciliationId)
                .ToListAsync();

            // The description prefers the line narration, then the journal description, skipping
            // either when blank or equal to the CSV-IMPORT marker, and finally uses the reference.
            // An item counts as cleared only if this session has a row for it with IsCleared set.
            // Amount is positive for a net debit and negative for a net credit.
            var viewModel = journalLines.Select(jl => new ReconLineViewModel
            {
                JournalLineId = jl.JournalLineId,
                Date = jl.Journal.JournalDate,
                Reference = jl.Journal.Reference,
                Description = !string.IsNullOrWhiteSpace(jl.Narration) && jl.Narration != "CSV-IMPORT"
                              ? jl.Narration
                              : (!string.IsNullOrWhiteSpace(jl.Journal.Description) && jl.Journal.Description != "CSV-IMPORT"
                                 ? jl.Journal.Description
                                 : jl.Journal.Reference),
                Debit = jl.Debit,
                Credit = jl.Credit,
                Amount = jl.Debit - jl.Credit,
                IsCleared = currentLines.Any(cl => cl.JournalLineId == jl.JournalLineId && cl.IsCleared)
            }).ToList();

            return viewModel;
        }

        /// <summary>
        /// Clears items in this session that match posted bank transactions and returns how many it
        /// cleared. It returns 0 for an unknown or closed session.
        /// </summary>
        public async Task<int> AutoMatchAsync(Guid reconciliationId)
        {
            var recon = await _context.BankReconciliations
                .Include(r => r.FinancialPeriod)
                .FirstOrDefaultAsync(r => r.ReconciliationId == reconciliationId);
            
            if (recon == null || recon.IsClosed) return 0;

            // Get unmatched lines from this bank account
            var items = await GetReconciliationItemsAsync(reconciliationId);
            // Items already cleared are left as they are and not counted.
            var unclearedItems = items.Where(i => !i.IsCleared).ToList();
            
            int matchedCount = 0;

            // Get actual bank transactions (CashBankTransactions) for this account
            // and try to match by linked journal, then by Amount and Date
            var bankLines = await _context.CashBankTransactions
                .Where(t => t.BankAccountId == recon.BankAccountId && t.IsPosted)
                .ToListAsync();
            // A bank line whose own journal is among these items is cleared through that journal only.
            var itemLineIds = items.Select(i => i.JournalLineId).ToList();
            // Journal ids are collected for all items, cleared ones included.
            var itemJournalIds = await _context.JournalLines.Where(jl => itemLineIds.Contains(jl.JournalLineId)).Select(jl => jl.JournalId).ToListAsync();
            // Bank lines linked to any of these journals are kept out of amount matching. This
            // stops them from being consumed by a different item that happens to share the amount.
            var availableBankLines = bankLines.Where(bl => bl.LinkedJournalId == null || !itemJournalIds.Contains(bl.LinkedJournalId.Value)).ToList();

            // The linked-journal test scans all posted bank lines, including ones already taken by
            // an earlier amount match in this loop.
            foreach (var item in unclearedItems)
            {
                // Match by linked journal first, otherwise by same amount within 3 days
                var match = bankLines.Any(bl => 
                    bl.LinkedJournalId == _context.JournalLines.Find(item.JournalLineId)?.JournalId);
                
                var debitCreditMatch = false;
                if (!match)
                {
                    // Amounts are compared as absolute values and dates within three days either
                    // way. A bank line of 250 on the 5th matches an item of -250 dated the 8th,
                    // but not one dated the 9th.
                    var bankMatch = availableBankLines.FirstOrDefault(bl => 
                        Math.Abs(bl.TotalAmount) == Math.Abs(item.Amount) && 
                        Math.Abs((bl.TransactionDate - item.Date).TotalDays) <= 3);
                    debitCreditMatch = bankMatch != null;
                    // Removing the matched line lets each bank line clear at most one item by
                    // amount.
                    if (debitCreditMatch) availableBankLines.Remove(bankMatch);
                }

                if (match || debitCreditMatch)
                {
                    // Each match is saved separately through ToggleClearedAsync, so matches made
                    // before a failure remain stored.
                    await ToggleClearedAsync(reconciliationId, item.JournalLineId, true);
                    matchedCount++;
                }
            }

            return matchedCount;
        }

        /// <summary>
        /// Updates the session's row for the journal line or inserts one if absent, so at most one
        /// row per pair is created here. ClearedDate is set to the current UTC time when clearing
        /// and null when unclearing. It does not check whether the session is closed.
        /// </summary>
        public async Task ToggleClearedAsync(Guid reconciliationId, Guid journalLineId, bool isCleared)
        {
            var line = await _context.BankReconciliationLines
                .FirstOrDefaultAsync(l => l.ReconciliationId == reconciliationId && l.JournalLineId == journalLineId);

            if (line == null)
            {
                line = new BankReconciliationLine
                {
                    ReconciliationId = reconciliationId,
                    JournalLineId = journalLineId,
                    IsCleared = isCleared,
                    ClearedDate = isCleared ? DateTime.UtcNow : null
                };
                _context.BankReconciliationLines.Add(line);
            }
            else
            {
                line.IsCleared = isCleared;
                line.ClearedDate = isCleared ? DateTime.UtcNow : null;
            }

            await _context.SaveChangesAsync();
        }

        /// <summary>
        /// Returns an empty summary for an unknown session id.
        /// </summary>
        public async Task<ReconSummaryViewModel> GetSummaryAsync(Guid reconciliationId)
        {
            var recon = await _context.BankReconciliations
                .Include(r => r.FinancialPeriod)
                .FirstOrDefaultAsync(r => r.ReconciliationId == reconciliationId);

            if (recon == null) return new ReconSummaryViewModel();

            var opening = await GetOpeningBookBalanceAsync(recon.BankAccountId, recon.FinancialPeriodId);
            var items = await GetReconciliationItemsAsync(reconciliationId);

            // Receipt and payment sums stay signed here. Payment sums are negative and are turned
            // positive only in the returned summary.
            var clearedReceipts = items.Where(i => i.IsCleared && i.Amount > 0).Sum(i => i.Amount);
            var clearedPayments = items.Where(i => i.IsCleared && i.Amount < 0).Sum(i => i.Amount);

            var outstandingReceipts = items.Where(i => !i.IsCleared && i.Amount > 0).Sum(i => i.Amount);
            // The book balance computed next includes every posted line up to and including this
            // period. Lines without a period are included up to the period end date.
            var outstandingPayments = items.Where(i => !i.IsCleared && i.Amount < 0).Sum(i => i.Amount);

            // Ending Book Balance as of statement date
            // (from the beginning of time up to the period end)
            var bookBalance = await _context.JournalLines
                .Include(l => l.Journal)
                    .ThenInclude(j => j.FinancialPeriod)
                .Where(l => l.AccountId == recon.BankAccountId
                    && l.Journal.IsPosted
                    && ((l.Journal.FinancialPeriod != null && l.Journal.FinancialPeriod.StartDate <= recon.FinancialPeriod.StartDate)
                        || (l.Journal.FinancialPeriod == null && l.Journal.JournalDate <= recon.FinancialPeriod.EndDate)))
                .SumAsync(l => l.Debit - l.Credit);

            // Adjusted Bank Balance = Statement Balance + Outstanding Receipts - Outstanding Payments
            var adjustedBankBalance = recon.StatementEndingBalance + outstandingReceipts + outstandingPayments;

            // The adjusted balance adds the negative outstanding-payment sum, which subtracts the
            // payments. With a statement balance of 1000, outstanding items of +50 and -80 give
            // 970. A book balance of 970 then leaves a difference of 0.
            return new ReconSummaryViewModel
            {
                OpeningBookBalance = opening,
                ClearedReceipts = clearedReceipts,
                ClearedPayments = Math.Abs(clearedPayments),
                OutstandingReceipts = outstandingReceipts,
                OutstandingPayments = Math.Abs(outstandingPayments),
                StatementEndingBalance = recon.StatementEndingBalance,
                BookBalance = bookBalance,
                AdjustedBankBalance = adjustedBankBalance,
                Difference = adjustedBankBalance - bookBalance
            };
        }

        /// <summary>
        /// Marks every row of the session as uncleared and clears its date, keeping the rows
        /// themselves. It does nothing for an unknown or closed session.
        /// </summary>
        public async Task UnreconAllAsync(Guid reconciliationId)
        {
            var recon = await _context.BankReconciliations.FindAsync(reconciliationId);
            if (recon == null || recon.IsClosed) return;

            var lines = await _context.BankReconciliationLines
                .Where(l => l.ReconciliationId == reconciliationId)
                .ToListAsync();

            foreach (var line in lines)
            {
                line.IsCleared = false;
                line.ClearedDate = null;
            }

            // All resets are written in a single save.
            await _context.SaveChangesAsync();
        }
    }
}
