/*
 * Builds general-ledger reports from EF Core reads through the injected context. The first report
 * is a trial balance for postable, non-control accounts across chosen periods. The second lists
 * stored closing balances for one account, and the third totals debits and credits for one
 * period's non-voided transactions. The trial balance asks a private helper for each account's
 * opening figure, and the helper prefers the prior period's stored closing balance over configured
 * openings.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

public partial class GlReportingService(ApplicationDbContext context)
{
    public async Task<List<TrialBalanceRow>> GetTrialBalanceAsync(Guid[] periodIds, bool suppressZero)
    {
        // Ordering by start date makes First() the earliest selected period; periodIds must match
        // at least one period or First() below has nothing to return.
        var periods = await context.FinancialPeriods
            .Where(p => periodIds.Contains(p.Id))
            .OrderBy(p => p.StartDate)
            .ToListAsync();
    
        var accounts = await context.ChartOfAccounts
            .Where(a => !a.IsControlAccount && a.AllowsPosting)
            .OrderBy(a => a.Code)
            .ToListAsync();
    
        var result = new List<TrialBalanceRow>();
    
        foreach (var acc in accounts)
        {
            // Opening is taken as of the earliest selected period's start, so it covers everything
            // before the whole range.
            decimal opening = await CalculateOpeningBalanceAsync(acc, periods.First().StartDate);
            // One balance query runs per account, with a row for each selected period that has a
            // stored balance.
            var balances = await context.AccountPeriodBalances
                .Where(b => b.AccountId == acc.Id && periodIds.Contains(b.PeriodId))
                .Select(b => new { Debit = b.PeriodDebit, Credit = b.PeriodCredit })
                .ToListAsync();
            var periodData = balances.Select(x => (x.Debit, x.Credit)).ToList();

            // Assets and expenses grow with debits, all other categories with credits: opening
            // 100, debits 50, credits 20 gives 130 for an asset but 70 for a liability.
            decimal closing = acc.SystemCategory == AccountSystemCategory.Assets || acc.SystemCategory == AccountSystemCategory.Expenses
                ? opening + periodData.Sum(x => x.Debit) - periodData.Sum(x => x.Credit)
                : opening + periodData.Sum(x => x.Credit) - periodData.Sum(x => x.Debit);

            // A row is dropped only when opening, every period figure and closing are all zero.
            if (suppressZero && opening == 0 && periodData.All(x => x.Debit == 0 && x.Credit == 0)
                && closing == 0) continue;

            result.Add(new TrialBalanceRow
            {
                AccountCode = acc.Code,
                AccountName = acc.Name,
                OpeningBalance = opening,
                PeriodData = periodData,
                ClosingBalance = closing
            });
        }

        return result;
    }

    /// <summary>
    /// Yields one stored closing balance per matching period row, in the order the database returns
    /// them.
    /// </summary>
    public Task<List<decimal>> GetAccountSparklineAsync(Guid accountId, Guid[] periodIds)
        => context.AccountPeriodBalances
            .Where(b => b.AccountId == accountId && periodIds.Contains(b.PeriodId))
            .Select(b => b.ClosingBalance)
            .ToListAsync();

    public async Task<TransactionTotalsReportDto> GetTransactionTotalsAsync(int fiscalYear, Guid periodId)
    {
        var txns = await context.LedgerTransactions
            .Include(t => t.Lines).ThenInclude(l => l.Account)
            .Where(t => t.FiscalYear == fiscalYear && t.PeriodId == periodId && t.Status != TransactionStatus.Voided)
            .ToListAsync();

        var lines = txns.SelectMany(t => t.Lines.Select(l => new {
            Txn = t,
            Line = l
        })).ToList();

        var dr = lines.Sum(x => x.Line.DebitAmount);
        var cr = lines.Sum(x => x.Line.CreditAmount);

        // Totals count as balanced when they differ by less than a cent, so 100.004 against 100.00
        // passes.
        return new TransactionTotalsReportDto(txns.Count, dr, cr, Math.Abs(dr - cr) < 0.01m);
    }

    /// <summary>
    /// Only assets, liabilities and equity carry a balance forward; every other category starts at
    /// zero.
    /// </summary>
    private async Task<decimal> CalculateOpeningBalanceAsync(ChartOfAccount account, DateOnly beforeDate)
    {
        // For balance sheet accounts (Assets, Liabilities, Equity)
        if (account.SystemCategory == AccountSystemCategory.Assets ||
            account.SystemCategory == AccountSystemCategory.Liabilities ||
            account.SystemCategory == AccountSystemCategory.Equity)
        {
            // Find prior closed period
            var priorPeriod = await context.FinancialPeriods
                .Where(p => p.EndDate < beforeDate)
                .OrderByDescending(p => p.EndDate)
                .FirstOrDefaultAsync();

            if (priorPeriod is not null)
            {
                var priorBalance = await context.AccountPeriodBalances
                    .FirstOrDefaultAsync(b => b.AccountId == account.Id && b.PeriodId == priorPeriod.Id);
                
                // With no earlier period or no stored balance for it, the configured opening is
                // used instead.
                if (priorBalance is not null)
                    return priorBalance.ClosingBalance;
            }

            // Otherwise use opening balance from config
            var config = await context.ChartOfAccountConfigs
                .Where(c => c.ChartOfAccountId == account.Id)
                .OrderByDescending(c => c.EffectiveDate)
                .FirstOrDefaultAsync();

            // The config with the latest effective date wins, and without one the account's own
            // opening applies. Assets keep the sign, while liabilities and equity are negated.
            decimal opening = config?.OpeningBalance ?? account.OpeningBalance;
            if (account.SystemCategory == AccountSystemCategory.Assets || account.SystemCategory == AccountSystemCategory.Expenses)
                return opening;
            else
                return -opening;
        }

        // For P&L accounts (Income, Expenses, etc.) - always start at 0 for a fresh year
        return 0m;
    }
}
