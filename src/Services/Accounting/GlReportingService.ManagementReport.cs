/*
 * Builds a management report for one financial period that compares posted journal actuals against
 * budgets for income and expense accounts, both for the period and year to date. It walks the
 * non-balance-sheet categories in CategoryId order, loads each category's non-group accounts, and
 * runs four sum queries per account. It then flips the sign of actuals for revenue and category
 * 603, works out variances, and adds category totals.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

public partial class GlReportingService
{
    public async Task<List<ManagementReportRow>> GetManagementReportAsync(Guid periodId)
    {
        var period = await _context.FinancialPeriods
            .Include(p => p.FinancialYear)
            .FirstOrDefaultAsync(p => p.FinancialPeriodId == periodId);
        // An unknown period id gives an empty report instead of an error.
        if (period == null) return new();

        var yearStart = period.FinancialYear.StartDate;
        var periodEnd = period.EndDate;

        // Load all income/expense categories sorted by CategoryId
        var categories = await _context.AccountCategories
            .Where(c => !c.IsBalanceSheet)
            .OrderBy(c => c.CategoryId)
            .ToListAsync();

        var report = new List<ManagementReportRow>();

        // A category with no leaf accounts still gets a row, with all totals zero.
        foreach (var cat in categories)
        {
            var row = new ManagementReportRow { CategoryName = cat.CategoryName };

            // Load leaf accounts for this category
            var accounts = await _context.ChartOfAccounts
                .Where(a => a.CategoryId == cat.CategoryId && !a.IsGroup)
                .ToListAsync();

            // Each account issues four separate sum queries, so database round trips grow with the
            // account count. Accounts with no lines or budgets show zeros. Actual YTD counts
            // periods of the same year that start on or before this period's end, while budget YTD
            // counts those that end on or before it.
            foreach (var acc in accounts)
            {
                // Actual current period: net = debit - credit
                var actualCurrent = await _context.JournalLines
                    .Where(l => l.AccountId == acc.AccountId
                             && l.Journal.IsPosted
                             && l.Journal.FinancialPeriodId == periodId)
                    .SumAsync(l => l.Debit - l.Credit);

                // Actual YTD: debit - credit from start of fiscal year to end of this period
                var actualYtd = await _context.JournalLines
                    .Where(l => l.AccountId == acc.AccountId
                             && l.Journal.IsPosted
                             && l.Journal.FinancialPeriod.FinancialYearId == period.FinancialYearId
                             && l.Journal.FinancialPeriod.StartDate <= period.EndDate)
                    .SumAsync(l => l.Debit - l.Credit);

                // Budget current period
                var budgetCurrent = await _context.GlBudgets
                    .Where(b => b.AccountId == acc.AccountId && b.FinancialPeriodId == periodId)
                    .SumAsync(b => b.BudgetAmount);

                // Budget YTD
                var budgetYtd = await _context.GlBudgets
                    .Include(b => b.FinancialPeriod)
                    .Where(b => b.AccountId == acc.AccountId
                             && b.FinancialPeriod.FinancialYearId == period.FinancialYearId
                             && b.FinancialPeriod.EndDate <= period.EndDate)
                    .SumAsync(b => b.BudgetAmount);

                // Normalise sign for categories 400 and 603
                bool normalize = cat.CategoryId == AccountCategory.Revenue || cat.CategoryId == 603;
                // Credits make net revenue negative, so it is negated to read as positive. Budgets
                // are compared as stored, without negation.
                if (normalize) { actualCurrent = -actualCurrent; actualYtd = -actualYtd; }

                // Positive variance means favourable either way. Revenue actual 1000 against
                // budget 1200 gives -200. Expense actual 800 against budget 1000 gives 200.
                decimal varianceCurrent = normalize
                    ? actualCurrent - budgetCurrent
                    : budgetCurrent - actualCurrent;

                decimal varianceYtd = normalize
                    ? actualYtd - budgetYtd
                    : budgetYtd - actualYtd;

                row.Accounts.Add(new ManagementAccountLine
                {
                    AccountNumber   = acc.AccountNumber,
                    AccountName     = acc.AccountName,
                    ActualCurrent   = actualCurrent,
                    BudgetCurrent   = budgetCurrent,
                    VarianceCurrent = varianceCurrent,
                    ActualYtd       = actualYtd,
                    BudgetYtd       = budgetYtd,
                    VarianceYtd     = varianceYtd
                });
            }

            // Category totals
            row.TotalActualCurrent = row.Accounts.Sum(a => a.ActualCurrent);
            // Totals add the already-normalised account figures, so a total variance equals the
            // sum of its account variances.
            row.TotalBudgetCurrent = row.Accounts.Sum(a => a.BudgetCurrent);
            row.TotalActualYtd     = row.Accounts.Sum(a => a.ActualYtd);
            row.TotalBudgetYtd     = row.Accounts.Sum(a => a.BudgetYtd);

            // This must use the same category test as the per-account sign rule, or total
            // variances would use the opposite convention from their lines.
            bool catNormalize = cat.CategoryId == AccountCategory.Revenue || cat.CategoryId == 603;
            row.TotalVarianceCurrent = catNormalize
                ? row.TotalActualCurrent - row.TotalBudgetCurrent
                : row.TotalBudgetCurrent - row.TotalActualCurrent;
            row.TotalVarianceYtd = catNormalize
                ? row.TotalActualYtd - row.TotalBudgetYtd
                : row.TotalBudgetYtd - row.TotalActualYtd;

            report.Add(row);
        }

        // Rows come out in CategoryId order, one per income or expense category.
        return report;
    }
}
