/*
 * Builds general-ledger output from posted journal lines in a date range, either as one report per
 * leaf account with opening and closing balances or as a flat list that can be limited to one
 * account. Both methods load matching lines ordered by journal date and then creation time. Each
 * sums debit minus credit of earlier posted lines to get an opening balance, then walks the lines
 * and adds each signed amount to a running balance. Descriptions fall back in a fixed order: line
 * narration, journal description, the text of a linked bank transaction, journal reference, then a
 * fixed placeholder. The "CSV-IMPORT" marker counts as blank at every step.
 */
namespace Talnomex.Backend.Services.Accounting;

using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

public partial class GlReportingService
{
    /// <summary>
    /// Returns one report per non-group account that has either a nonzero opening balance or at
    /// least one line in the range.
    /// </summary>
    public async Task<List<GlLedgerReport>> GetGeneralLedgerAsync(DateTime start, DateTime end)
    {
        // Group accounts are never reported, and sorting by account number sets the order of the
        // returned list.
        var accounts = await _context.ChartOfAccounts.Where(a => !a.IsGroup).OrderBy(a => a.AccountNumber).ToListAsync();
        // A line counts only if it is posted, its journal date falls in [start, end], and its
        // financial period starts no later than end. Journals without a period are left out.
        var txns = await _context.JournalLines.Include(l => l.Journal).ThenInclude(j => j.FinancialPeriod)
            .Where(l => l.Journal.IsPosted && l.Journal.FinancialPeriod != null && l.Journal.FinancialPeriod.StartDate <= end && l.Journal.JournalDate >= start && l.Journal.JournalDate <= end)
            .OrderBy(l => l.Journal.JournalDate).ThenBy(l => l.Journal.CreatedAt).ToListAsync();

        // The opening balance is the sum of Debit minus Credit over posted lines dated before
        // start whose period began before start. For example, debits of 500 and a credit of 200
        // give 300. Accounts with no such lines are missing from the dictionary and fall back to
        // zero below.
        var openingData = await _context.JournalLines.Include(l => l.Journal).ThenInclude(j => j.FinancialPeriod)
            .Where(l => l.Journal.IsPosted && l.Journal.FinancialPeriod != null && l.Journal.FinancialPeriod.StartDate < start && l.Journal.JournalDate < start)
            .GroupBy(l => l.AccountId)
            .Select(g => new { AccountId = g.Key, Balance = g.Sum(l => l.Debit - l.Credit) })
            .ToDictionaryAsync(x => x.AccountId, x => x.Balance);

        // GroupBy keeps the source order, so each account's list stays sorted by date and then
        // creation time.
        var txnsByAccount = txns.GroupBy(l => l.AccountId).ToDictionary(g => g.Key, g => g.ToList());
        
        var reports = new List<GlLedgerReport>();
        
        foreach (var account in accounts)
        {
            var opening = 0m;
            if (openingData.TryGetValue(account.AccountId, out decimal openBal)) opening = openBal;

            bool hasTxns = txnsByAccount.TryGetValue(account.AccountId, out var accountTxns);
            // An opening balance that nets to exactly zero with no activity is skipped. A nonzero
            // opening with no lines still produces a report that holds only the opening row.
            if (opening == 0 && (!hasTxns || accountTxns!.Count == 0)) continue;
            
            var lines = new List<GlDetailLine>();
            decimal runningBalance = opening;
            
            // The opening row has no debit or credit, so later rows continue from its balance.
            lines.Add(new GlDetailLine
            {
                Date = start,
                Description = "Opening Balance",
                Balance = opening
            });

            if (hasTxns && accountTxns != null)
            {
                // This bank lookup runs once for each account that has lines, and only for that
                // account's journals.
                var journalIds = accountTxns.Select(l => l.JournalId).Distinct().ToList();
                // Builds a map from linked journal to bank text for this account's journals.
                // When several bank transactions link to the same journal, the first one's text is used.
                var bankDescs = (await _context.CashBankTransactions
                    .Where(t => t.LinkedJournalId != null && journalIds.Contains(t.LinkedJournalId.Value) &&
                                !string.IsNullOrEmpty(t.BankDescription) && t.BankDescription != "CSV-IMPORT")
                    .ToListAsync())
                    .GroupBy(t => t.LinkedJournalId!.Value)
                    .ToDictionary(g => g.Key, g => g.First().BankDescription!);

                foreach (var txn in accountTxns)
                {
                    // Balances are debit-positive. An opening of 300 followed by a debit of 100
                    // and then a credit of 250 gives 400, then 150.
                    runningBalance += (txn.Debit - txn.Credit);

                    string description = txn.Narration;
                    if (string.IsNullOrWhiteSpace(description) || description == "CSV-IMPORT")
                        description = txn.Journal?.Description;

                    if (string.IsNullOrWhiteSpace(description) || description == "CSV-IMPORT")
                    {
                        if (bankDescs.TryGetValue(txn.JournalId, out var foundDesc))
                            description = foundDesc;
                    }

                    // This is the last resort. A null reference becomes "No Description", but a
                    // blank reference is kept as it is.
                    if (string.IsNullOrWhiteSpace(description) || description == "CSV-IMPORT")
                        description = txn.Journal?.Reference ?? "No Description";

                    lines.Add(new GlDetailLine
                    {
                        Date = txn.Journal.JournalDate,
                        Reference = txn.Journal.Reference,
                        Description = description,
                        Debit = txn.Debit,
                        Credit = txn.Credit,
                        Balance = runningBalance
                    });
                }
            }
            
            // The closing balance equals the opening balance when the account had no lines in the
            // range.
            reports.Add(new GlLedgerReport
            {
                AccountId = account.AccountId,
                AccountNumber = account.AccountNumber,
                AccountName = account.AccountName,
                OpeningBalance = opening,
                Lines = lines,
                ClosingBalance = runningBalance
            });
        }
        
        return reports;
    }

    /// <summary>
    /// Without accountId, lines from all accounts are mixed. The running balance then starts at
    /// zero and is only a cumulative net of the listed lines, and no opening row is added in either
    /// case.
    /// </summary>
    public async Task<List<GlDetailLine>> GetDetailedTransactionsAndTotalsAsync(DateTime start, DateTime end, Guid? accountId)
    {
        var query = _context.JournalLines
            .Include(l => l.Journal)
            .ThenInclude(j => j.FinancialPeriod)
            .Where(l => l.Journal.IsPosted && l.Journal.FinancialPeriod != null && l.Journal.FinancialPeriod.StartDate <= end && l.Journal.JournalDate >= start && l.Journal.JournalDate <= end);

        if (accountId.HasValue)
        {
            query = query.Where(l => l.AccountId == accountId.Value);
        }

        var lines = await query.OrderBy(l => l.Journal.JournalDate).ThenBy(l => l.Journal.CreatedAt).ToListAsync();
        
        decimal runningBalance = 0m;

        // This uses the same opening rule as the ledger report and is applied only when a single
        // account is requested.
        if (accountId.HasValue)
        {
            // Calculate opening balance up to start date
            var openingBalance = await _context.JournalLines
                .Include(l => l.Journal)
                .ThenInclude(j => j.FinancialPeriod)
                .Where(l => l.Journal.IsPosted && l.Journal.FinancialPeriod != null && l.Journal.FinancialPeriod.StartDate < start && l.Journal.JournalDate < start && l.AccountId == accountId.Value)
                .SumAsync(l => l.Debit - l.Credit);
            
            runningBalance = openingBalance;
        }

        // Bank descriptions are fetched in one query for every journal in the result. When several
        // bank transactions share a journal, the first one's text wins.
        var journalIds = lines.Select(l => l.JournalId).Distinct().ToList();
        var bankTxns = (await _context.CashBankTransactions
            .Where(t => t.LinkedJournalId != null && journalIds.Contains(t.LinkedJournalId.Value) && !string.IsNullOrEmpty(t.BankDescription) && t.BankDescription != "CSV-IMPORT")
            .ToListAsync())
            .GroupBy(t => t.LinkedJournalId!.Value)
            .ToDictionary(g => g.Key, g => g.First().BankDescription!);

        var detailedLines = new List<GlDetailLine>();
        foreach (var l in lines)
        {
            runningBalance += (l.Debit - l.Credit);
            
            string description = l.Narration;
            if (string.IsNullOrWhiteSpace(description) || description == "CSV-IMPORT")
                description = l.Journal?.Description;

            if (string.IsNullOrWhiteSpace(description) || description == "CSV-IMPORT")
            {
                if (bankTxns.TryGetValue(l.JournalId, out var foundDesc))
                    description = foundDesc;
            }

            if (string.IsNullOrWhiteSpace(description) || description == "CSV-IMPORT")
                description = l.Journal?.Reference ?? "No Description";

            detailedLines.Add(new GlDetailLine
            {
                Date = l.Journal.JournalDate,
                Reference = l.Journal.Reference,
                Description = description,
                Debit = l.Debit,
                Credit = l.Credit,
                Balance = runningBalance
            });
        }
        
        // Each row's balance already includes that row's own debit and credit.
        return detailedLines;
    }
}
