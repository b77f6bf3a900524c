/*
 * Builds four cost-centre profit-and-loss reports from posted journal lines and budgets: a
 * summary, an income statement for one cost centre, a budget-versus-actual table and an
 * account-by-centre matrix. Every public report method first calls LoadAsync. LoadAsync resolves
 * the financial periods, loads the P&L categories, leaf accounts and cost centres, and turns
 * journal lines and budget rows into Fact records keyed by account, cost-centre key and period.
 * The reports then group those facts by cost-centre key, take their columns from Columns and sort
 * amounts into sections through SectionFor and Totals. Warnings gathered while loading reach the
 * caller through Header in the three reports that build one.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

/// <summary>
/// Builds the Cost Centre Reports. Joins the GL (posted journal lines) to
/// the chart of accounts and categories (for the P&amp;L bucket and sign) and
/// to financial periods, so the user picks financial periods rather than
/// entering dates.
///
/// Amounts are returned in their normal balance (income credit less debit,
/// expense debit less credit) and the statements derive their own
/// subtractions. Lines posted WITHOUT a cost centre fall into the
/// "Unassigned" column.
/// </summary>
public class CostCenterReportingService
{
    /// <summary>
    /// Stable pseudo-column identifier for journal lines / budgets that carry
    /// no cost centre.
    /// </summary>
    public const string UnassignedKey = "unassigned";

    /// <summary>
    /// These category ids are compared with ChartOfAccount.CategoryId. Only these three get a named
    /// section; every other non-balance-sheet category lands in Operating Expenses.
    /// </summary>
    private const int RevenueCategory = 400;
    private const int OtherIncomeCategory = 603;
    private const int CostOfSalesCategory = 500;

    /// <summary>
    /// Read by every query in this class. All reads use AsNoTracking, so nothing loaded here is
    /// tracked for saving.
    /// </summary>
    private readonly CompanyDbContext _context;

    public CostCenterReportingService(CompanyDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Sets the sign convention: only revenue and other income accounts are reported as credit less
    /// debit. A null category counts as an expense.
    /// </summary>
    public static bool IsIncomeCategory(int? categoryId) =>
        categoryId == RevenueCategory
        || categoryId == OtherIncomeCategory;

    /// <summary>
    /// Bucket by category: Revenue = 400, Cost of Sales = 500, Other Income = 603.
    /// Anything else is "Operating Expenses".
    /// </summary>
    public static string SectionFor(int? categoryId) => categoryId switch
    {
        RevenueCategory => "Revenue",
        OtherIncomeCategory => "Other Income",
        CostOfSalesCategory => "Cost of Sales",
        _ => "Operating Expenses",
    };

    // One resolved, in-range fact row used by every statement below.
    private sealed record Fact(
        Guid AccountId,
        string CcKey,
        Guid? PeriodId,
        decimal Amount);

    /// <summary>
    /// Holds everything one report needs. LoadAsync fills it once and the reports only read it.
    /// Accounts and Categories are keyed by id, so a fact's AccountId indexes straight into
    /// Accounts.
    /// </summary>
    private sealed class Dataset
    {
        public List<FinancialPeriod> Periods { get; init; } = new();
        public Dictionary<Guid, ChartOfAccount> Accounts { get; init; } = new();
        public Dictionary<int, AccountCategory> Categories { get; init; } = new();
        public List<CostCenter> CostCenters { get; init; } = new();
        /// <summary>
        /// Actuals hold signed normal-balance amounts. Budgets hold BudgetAmount as stored, with no
        /// sign change.
        /// </summary>
        public List<Fact> Actuals { get; init; } = new();
        public List<Fact> Budgets { get; init; } = new();

        public List<string> Warnings { get; } = new();
    }

    private async Task<Dataset> LoadAsync(Guid[] periodIds)
    {
        var periods = await ResolvePeriodsAsync(periodIds);
        var periodIdList = periods.Select(p => p.FinancialPeriodId).ToList();

        // Only non-balance-sheet categories are kept, so balance-sheet accounts never reach any
        // report.
        var categories = await _context.AccountCategories.AsNoTracking()
            .Where(c => !c.IsBalanceSheet)
            .ToDictionaryAsync(c => c.CategoryId);

        var pnlCategoryIds = categories.Keys.ToList();

        // Only leaf (non-group) accounts in those categories are loaded. The journal query below
        // filters on these ids, which is why accounts[l.AccountId] always finds its key later.
        var accounts = await _context.ChartOfAccounts.AsNoTracking()
            .Where(a => !a.IsGroup
                     && a.CategoryId != null
                     && pnlCategoryIds.Contains(a.CategoryId.Value))
            .ToDictionaryAsync(a => a.AccountId);

        var accountIds = accounts.Keys.ToList();

        // Sorted by code, so column order in every report follows cost-centre code.
        var costCenters = await _context.CostCenters.AsNoTracking()
            .OrderBy(c => c.CostCenterCode)
            .ToListAsync();

        var ds = new Dataset
        {
            Periods = periods,
            Accounts = accounts,
            Categories = categories,
            CostCenters = costCenters,
        };

        // With no periods the method returns before querying journals or budgets. Actuals and
        // Budgets then stay empty and only this warning is shown.
        if (periods.Count == 0)
        {
            ds.Warnings.Add("No financial periods selected or defined.");
            return ds;
        }

        // Journals carrying a period are matched on it; journals without one
        // fall back to the selected periods' date span.
        var minDate = periods.Min(p => p.StartDate).Date;
        // A day is added to make the bound exclusive, so a journal timestamped at any time on the
        // last period's final day still matches.
        var maxDateExclusive = periods.Max(p => p.EndDate).Date.AddDays(1);

        // Only posted journals count. A journal with a period must carry one of the selected
        // periods. A journal without one is fetched when its date lies in the overall span, and
        // that span can include gaps between selected periods that are not adjacent.
        var actualRows = await _context.JournalLines.AsNoTracking()
            .Where(l => accountIds.Contains(l.AccountId)
                        && l.Journal != null
                        && l.Journal.IsPosted
                        && (l.Journal.FinancialPeriodId != null
                            && periodIdList.Contains(l.Journal.FinancialPeriodId.Value)
                            || (l.Journal.FinancialPeriodId == null
                                && l.Journal.JournalDate >= minDate
                                && l.Journal.JournalDate < maxDateExclusive)))
            .Select(l => new
            {
                l.AccountId,
                l.CostCenterId,
                l.Debit,
                l.Credit,
                PeriodId = l.Journal!.FinancialPeriodId,
                Date = l.Journal.JournalDate,
            })
            .ToListAsync();

        foreach (var l in actualRows)
        {
            // A period-less journal is placed in the first selected period whose dates contain its
            // date. Example: the first and third months are selected. A period-less journal dated
            // in the second month passes the query's span check, matches no period here, stays
            // null and is skipped.
            var periodId = l.PeriodId ??
                periods.FirstOrDefault(p =>
                    l.Date.Date >= p.StartDate.Date && l.Date.Date <= p.EndDate.Date)?.FinancialPeriodId;

            if (periodId == null || !periodIdList.Contains(periodId.Value))
                continue;

            var account = accounts[l.AccountId];
            // Gives the normal-balance amount. An income account with credit 1000 and debit 200
            // gives 800; an expense account with debit 300 and credit 50 gives 250.
            var sign = IsIncomeCategory(account.CategoryId) ? l.Credit - l.Debit : l.Debit - l.Credit;

            ds.Actuals.Add(new Fact(l.AccountId, CcKey(l.CostCenterId), periodId, sign));
        }

        // Budgets need only a selected period and an included account; they have no posted flag
        // and no date fallback.
        var budgetRows = await _context.GlBudgets.AsNoTracking()
            .Where(b => periodIdList.Contains(b.FinancialPeriodId) && accountIds.Contains(b.AccountId))
            .Select(b => new { b.AccountId, b.CostCenterId, b.FinancialPeriodId, b.BudgetAmount })
            .ToListAsync();

        ds.Budgets.AddRange(budgetRows.Select(b => new Fact(
            b.AccountId, CcKey(b.CostCenterId), b.FinancialPeriodId, b.BudgetAmount)));

        // Fires both when there are no budgets at all and when every budget row lacks a cost
        // centre.
        if (!ds.Budgets.Any(b => b.CcKey != UnassignedKey))
        {
            ds.Warnings.Add("No cost centre budgets captured for the selected period(s). " +
                "Capture them on Budget Setup by choosing a cost centre.");
        }

        if (ds.CostCenters.Count == 0)
        {
            ds.Warnings.Add("No cost centres are set up. All figures are shown under 'Unassigned'.");
        }

        return ds;
    }

    /// <summary>
    /// Null becomes the Unassigned key. Otherwise Guid.ToString() gives a lowercase id, which
    /// matches the column ids and the lowercased key in GetPnlAsync.
    /// </summary>
    private static string CcKey(Guid? costCenterId) =>
        costCenterId?.ToString() ?? UnassignedKey;

    private async Task<List<FinancialPeriod>> ResolvePeriodsAsync(Guid[] periodIds)
    {
        if (periodIds != null && periodIds.Length > 0)
        {
            // Ids not found in the table are dropped without error. The result is sorted by start
            // date, which Header relies on for the first and last period.
            var ids = periodIds.ToList();
            return await _context.FinancialPeriods.AsNoTracking()
                .Where(p => ids.Contains(p.FinancialPeriodId))
                .OrderBy(p => p.StartDate)
                .ToListAsync();
        }

        // Without explicit ids, the default is the financial year that contains today. If none
        // does, the year with the latest start date is used.
        var today = DateTime.Today;

        var year = await _context.FinancialYears.AsNoTracking()
            .Include(y => y.Periods)
            .FirstOrDefaultAsync(y => y.StartDate <= today && y.EndDate >= today);

        year ??= await _context.FinancialYears.AsNoTracking()
            .Include(y => y.Periods)
            .OrderByDescending(y => y.StartDate)
            .FirstOrDefaultAsync();

        if (year == null)
            return new List<FinancialPeriod>();

        // Keeps year to date: only periods that have started by today. If none have, for example
        // in a fallback year that has not begun, every period of that year is returned instead.
        var periods = year.Periods.Where(p => p.StartDate.Date <= today).OrderBy(p => p.StartDate).ToList();

        return periods.Any() ? periods : year.Periods.OrderBy(p => p.StartDate).ToList();
    }

    // ---------------------------------------------------------------- column set

    private static List<CostCenterRef> Columns(Dataset ds, bool includeEmptyInactive = false)
    {
        // Collects the key of every cost centre with any actual or budget fact, the Unassigned key
        // included.
        var withActivity = ds.Actuals.Select(a => a.CcKey)
            .Concat(ds.Budgets.Select(b => b.CcKey)).ToHashSet();

        // Active cost centres always get a column. Inactive ones get one only if they have facts
        // or includeEmptyInactive is set. A fact whose key matches no loaded cost centre gets no
        // column.
        var columns = ds.CostCenters
            .Where(c => c.IsActive || includeEmptyInactive || withActivity.Contains(c.CostCenterId.ToString()))
            .Select(c => new CostCenterRef
            {
                CostCenterId = c.CostCenterId.ToString(),
                Code = c.CostCenterCode,
                Name = c.CostCenterName,
                IsActive = c.IsActive,
            })
            .ToList();

        // Unassigned is appended last, when unassigned facts exist or when no other column
        // survived, so every report has at least one column.
        if (withActivity.Contains(UnassignedKey) || columns.Count == 0)
        {
            columns.Add(new CostCenterRef
            {
                CostCenterId = UnassignedKey,
                Code = "UNASSIGNED",
                Name = "Unassigned (no cost centre)",
                IsActive = true,
            });
        }

        return columns;
    }

    /// <summary>
    /// The label is one period's name or "first – last" over the sorted periods. Start and end come
    /// from the first and last period, so gaps between chosen periods are not shown.
    /// </summary>
    private static CostCenterReportHeader Header(Dataset ds) => new()
    {
        PeriodIds = ds.Periods.Select(p => p.FinancialPeriodId).ToList(),
        PeriodLabel = ds.Periods.Count == 0
            ? "-"
            : ds.Periods.Count == 1
                ? ds.Periods[0].PeriodName
                : $"{ds.Periods.First().PeriodName} – {ds.Periods.Last().PeriodName}",
        StartDate = ds.Periods.FirstOrDefault()?.StartDate,
        EndDate = ds.Periods.LastOrDefault()?.EndDate,
        Warnings = ds.Warnings.ToList(),
    };

    /// <summary>
    /// Adds each fact to one of four buckets by its account's category. Amounts keep their
    /// normal-balance sign, so the buckets are added, not netted, and the profit figures are left
    /// to the totals object.
    /// </summary>
    private static CostCenterPnlTotals Totals(IEnumerable<Fact> facts, Dataset ds)
    {
        var t = new CostCenterPnlTotals();

        foreach (var f in facts)
        {
            switch (SectionFor(ds.Accounts[f.AccountId].CategoryId))
            {
                case "Revenue":
                    t.Revenue += f.Amount;
                    break;
                case "Other Income":
                    t.OtherIncome += f.Amount;
                    break;
                case "Cost of Sales":
                    t.CostOfSales += f.Amount;
                    break;
                default:
                    t.OperatingExpenses += f.Amount;
                    break;
            }
        }

        t.Round();
        return t;
    }

    // ---------------------------------------------------- 1. Comparative Summary

    public async Task<CostCenterSummaryReportDto> GetSummaryAsync(Guid[] periodIds)
    {
        var ds = await LoadAsync(periodIds);
        var report = new CostCenterSummaryReportDto { Header = Header(ds) };

        // Facts are grouped by cost-centre key once, so each column's facts come from a dictionary
        // lookup.
        var actualsByCc = ds.Actuals.GroupBy(a => a.CcKey).ToDictionary(g => g.Key, g => g.ToList());
        var budgetsByCc = ds.Budgets.GroupBy(b => b.CcKey).ToDictionary(g => g.Key, g => g.ToList());

        // Company totals are built from all actuals rather than from the columns, so they also
        // cover facts that have no column.
        var grandTotals = Totals(ds.Actuals, ds);
        var grandIncome = grandTotals.Revenue + grandTotals.OtherIncome;

        foreach (var col in Columns(ds))
        {
            // A column with no facts gets an empty list and therefore zero totals.
            var actual = Totals(actualsByCc.GetValueOrDefault(col.CostCenterId) ?? new(), ds);
            var budget = Totals(budgetsByCc.GetValueOrDefault(col.CostCenterId) ?? new(), ds);
            // HasBudget is true when at least one budget row exists for the column, even if its
            // amounts sum to zero.
            var hasBudget = budgetsByCc.ContainsKey(col.CostCenterId);

            // Gross margin divides by revenue alone; net margin divides by revenue plus other
            // income. Share of revenue is this column's income over company income: 250 of 1000
            // gives 25.00. Net profit variance is zero for a column with no budget.
            report.Rows.Add(new CostCenterSummaryRowDto
            {
                CostCenter = col,
                Actual = actual,
                Budget = budget,
                HasBudget = hasBudget,
                GrossMarginPct = Pct(actual.GrossProfit, actual.Revenue),
                NetMarginPct = Pct(actual.NetProfit, actual.Revenue + actual.OtherIncome),
                ShareOfRevenuePct = Pct(actual.Revenue + actual.OtherIncome, grandIncome),
                NetProfitVariance = hasBudget ? Math.Round(actual.NetProfit - budget.NetProfit, 2) : 0m,
                Result = actual.NetProfit > 0 ? "Profit" : actual.NetProfit < 0 ? "Loss" : "BreakEven",
            });
        }

        report.Totals = grandTotals;
        report.BudgetTotals = Totals(ds.Budgets, ds);

        // Zero when the column net profits add up to the company figure. Per-column rounding, or
        // facts whose key has no column, make it nonzero.
        report.ReconciliationDifference = Math.Round(
            report.Rows.Sum(r => r.Actual.NetProfit) - grandTotals.NetProfit, 2);

        return report;
    }

    /// <summary>
    /// Returns 0 instead of dividing by zero; otherwise a percentage to two places, e.g. 37 of 148
    /// gives 25.00.
    /// </summary>
    private static decimal Pct(decimal part, decimal whole) =>
        whole == 0 ? 0m : Math.Round(part / whole * 100m, 2);

    /// <summary>
    /// Positive always means favourable. Income with actual 1200 against budget 1000 gives +200; an
    /// expense with actual 1200 against budget 1000 gives -200.
    /// </summary>
    private static decimal Variance(bool isIncome, decimal actual, decimal budget) =>
        Math.Round(isIncome ? actual - budget : budget - actual, 2);

    // ------------------------------------------------ 2. Income Statement by CC

    public async Task<CostCenterPnlReportDto> GetPnlAsync(string? costCenterKey, Guid[] periodIds)
    {
        var ds = await LoadAsync(periodIds);

        // '' / null / "unassigned" selects the Unassigned column. An unknown
        // cost centre is an error rather than a silent empty report.
        var key = string.IsNullOrWhiteSpace(costCenterKey)
            ? UnassignedKey
            : costCenterKey!.ToLowerInvariant();

        // Ids are compared with Guid.ToString(), which is lowercase, so lowercasing the key first
        // lets an uppercase id still find its cost centre.
        var costCenter = key == UnassignedKey
            ? null
            : ds.CostCenters.FirstOrDefault(c => c.CostCenterId.ToString() == key);

        if (key != UnassignedKey && costCenter == null)
            throw new KeyNotFoundException("Cost centre not found.");

        // Filters on the same key strings that CcKey produced while loading.
        var actual = ds.Actuals.Where(a => a.CcKey == key).ToList();
        var budget = ds.Budgets.Where(b => b.CcKey == key).ToList();

        var report = new CostCenterPnlReportDto
        {
            Header = Header(ds),
            CostCenter = costCenter == null
                ? new CostCenterRef { CostCenterId = UnassignedKey, Code = "UNASSIGNED", Name = "Unassigned (no cost centre)", IsActive = true }
                : new CostCenterRef
                {
                    CostCenterId = key,
                    Code = costCenter.CostCenterCode,
                    Name = costCenter.CostCenterName,
                    IsActive = costCenter.IsActive,
                },
            HasBudget = budget.Any(),
        };

        // Each account's amounts are summed across all selected periods before any rounding.
        var actualsByAccount = actual.GroupBy(a => a.AccountId).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));
        var budgetsByAccount = budget.GroupBy(b => b.AccountId).ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        // An account appears in a section only when SectionFor returns exactly that section's
        // name.
        foreach (var section in CostCenterSections.Ordered)
        {
            var isIncome = section is "Revenue" or "Other Income";

            // Takes the union of accounts with actuals or budget, so a budgeted account with no
            // postings still gets a line. Lines are sorted by account number.
            var lines = actualsByAccount.Keys.Concat(budgetsByAccount.Keys).Distinct()
                .Where(id => SectionFor(ds.Accounts[id].CategoryId) == section)
                .OrderBy(id => ds.Accounts[id].AccountNumber)
                .ToList();

            var s = new CostCenterPnlSectionDto { SectionName = section, IsIncome = isIncome };

            foreach (var accountId in lines)
            {
                var account = ds.Accounts[accountId];
                var a = Math.Round(actualsByAccount.GetValueOrDefault(accountId), 2);
                var b = Math.Round(budgetsByAccount.GetValueOrDefault(accountId), 2);
                // A line is skipped when its rounded actual and budget are both zero, so a net of
                // 0.004 disappears.
                if (a == 0 && b == 0) continue;

                // VariancePct divides by the budget's absolute value, so its sign stays that of
                // the variance: a variance of -50 on a budget of 200 or -200 gives -25.00. It is
                // null when the budget is zero.
                s.Lines.Add(new CostCenterPnlLineDto
                {
                    AccountId = accountId,
                    AccountNumber = account.AccountNumber,
                    AccountName = account.AccountName,
                    CategoryName = account.CategoryId != null
                        ? ds.Categories.GetValueOrDefault(account.CategoryId.Value)?.CategoryName ?? ""
                        : "",
                    Actual = a,
                    Budget = b,
                    Variance = Variance(isIncome, a, b),
                    VariancePct = b == 0 ? null : Math.Round(Variance(isIncome, a, b) / Math.Abs(b) * 100m, 2),
                });
            }

            // Section totals add the already rounded lines, so they can differ by cents from
            // report.Actual, which Totals builds from raw facts.
            s.TotalActual = Math.Round(s.Lines.Sum(l => l.Actual), 2);
            s.TotalBudget = Math.Round(s.Lines.Sum(l => l.Budget), 2);
            s.TotalVariance = Variance(isIncome, s.TotalActual, s.TotalBudget);

            // Sections with no lines are left out of the report.
            if (s.Lines.Any()) report.Sections.Add(s);
        }

        report.Actual = Totals(actual, ds);
        report.Budget = Totals(budget, ds);
        // Actual minus budget, so a positive value means profit beat budget.
        report.GrossProfitVariance = Math.Round(report.Actual.GrossProfit - report.Budget.GrossProfit, 2);
        report.NetProfitVariance = Math.Round(report.Actual.NetProfit - report.Budget.NetProfit, 2);
        report.GrossMarginPct = Pct(report.Actual.GrossProfit, report.Actual.Revenue);
        report.NetMarginPct = Pct(report.Actual.NetProfit, report.Actual.Revenue + report.Actual.OtherIncome);

        // One trend point per selected period.
        foreach (var p in ds.Periods)
        {
            // A period with no facts still yields a point with zero values rather than being
            // skipped.
            var period = Totals(actual.Where(x => x.PeriodId == p.FinancialPeriodId), ds);
            var periodBudget = Totals(budget.Where(x => x.PeriodId == p.FinancialPeriodId), ds);

            report.MonthlyTrend.Add(new CostCenterTrendPointDto
            {
                PeriodId = p.FinancialPeriodId,
                PeriodName = p.PeriodName,
                Income = period.Revenue + period.OtherIncome,
                Costs = period.CostOfSales + period.OperatingExpenses,
                NetProfit = period.NetProfit,
                BudgetNetProfit = periodBudget.NetProfit,
                Variance = Math.Round(period.NetProfit - periodBudget.NetProfit, 2),
            });
        }

        return report;
    }

    // ------------------------------------------------------ 3. Budget vs Actual

    public async Task<CostCenterBudgetVsActualReportDto> GetBudgetVsActualAsync(Guid[] periodIds)
    {
        var ds = await LoadAsync(periodIds);
        var report = new CostCenterBudgetVsActualReportDto { Header = Header(ds) };

        var actualsByCc = ds.Actuals.GroupBy(a => a.CcKey).ToDictionary(g => g.Key, g => g.ToList());
        var budgetsByCc = ds.Budgets.GroupBy(b => b.CcKey).ToDictionary(g => g.Key, g => g.ToList());

        foreach (var col in Columns(ds))
        {
            var actual = Totals(actualsByCc.GetValueOrDefault(col.CostCenterId) ?? new(), ds);
            var budget = Totals(budgetsByCc.GetValueOrDefault(col.CostCenterId) ?? new(), ds);
            var hasBudget = budgetsByCc.ContainsKey(col.CostCenterId);

            // Income combines revenue and other income; cost combines cost of sales and operating
            // expenses, on both the actual and the budget side.
            var incomeActual = actual.Revenue + actual.OtherIncome;
            var incomeBudget = budget.Revenue + budget.OtherIncome;
            var costActual = actual.CostOfSales + actual.OperatingExpenses;
            var costBudget = budget.CostOfSales + budget.OperatingExpenses;

            // The first match wins. No budget comes first. Next is cost more than 5% over budget:
            // a budget of 10000 and actual of 10600 exceeds 10500. Then income under 95% of
            // budget: a budget of 20000 and actual of 18900 is below 19000. Otherwise the row is
            // On Track. A budget of zero or less skips its test.
            var status =
                !hasBudget ? "No Budget" :
                costBudget > 0 && costActual > costBudget * 1.05m ? "Over Budget" :
                incomeBudget > 0 && incomeActual < incomeBudget * 0.95m ? "Income Behind Budget" :
                "On Track";

            report.Rows.Add(new CostCenterBudgetRowDto
            {
                CostCenter = col,
                HasBudget = hasBudget,
                IncomeActual = Math.Round(incomeActual, 2),
                IncomeBudget = Math.Round(incomeBudget, 2),
                IncomeVariance = Variance(true, incomeActual, incomeBudget),
                IncomeAchievedPct = Pct(incomeActual, incomeBudget),
                CostActual = Math.Round(costActual, 2),
                CostBudget = Math.Round(costBudget, 2),
                CostVariance = Variance(false, costActual, costBudget),
                CostUtilisedPct = Pct(costActual, costBudget),
                NetActual = actual.NetProfit,
                NetBudget = budget.NetProfit,
                NetVariance = Math.Round(actual.NetProfit - budget.NetProfit, 2),
                Status = status,
            });
        }

        // The company total adds the rounded row values, so facts without a column are absent.
        // Percentages are recomputed from the summed actuals and budgets rather than averaged, and
        // no status is set.
        report.Totals = new CostCenterBudgetRowDto
        {
            CostCenter = new CostCenterRef { CostCenterId = "total", Code = "TOTAL", Name = "Company Total" },
            HasBudget = report.Rows.Any(r => r.HasBudget),
            IncomeActual = report.Rows.Sum(r => r.IncomeActual),
            IncomeBudget = report.Rows.Sum(r => r.IncomeBudget),
            IncomeVariance = report.Rows.Sum(r => r.IncomeVariance),
            IncomeAchievedPct = Pct(report.Rows.Sum(r => r.IncomeActual), report.Rows.Sum(r => r.IncomeBudget)),
            CostActual = report.Rows.Sum(r => r.CostActual),
            CostBudget = report.Rows.Sum(r => r.CostBudget),
            CostVariance = report.Rows.Sum(r => r.CostVariance),
            CostUtilisedPct = Pct(report.Rows.Sum(r => r.CostActual), report.Rows.Sum(r => r.CostBudget)),
            NetActual = report.Rows.Sum(r => r.NetActual),
            NetBudget = report.Rows.Sum(r => r.NetBudget),
            NetVariance = report.Rows.Sum(r => r.NetVariance),
            Status = "",
        };

        return report;
    }

    // --------------------------------------------------- 4. Comparative / Matrix

    public async Task<CostCenterComparativeReport> GetComparativeAsync(Guid[] periodIds)
    {
        var ds = await LoadAsync(periodIds);
        // This report has no header, so the warnings from loading are not returned with it.
        var report = new CostCenterComparativeReport();
        var columns = Columns(ds);

        // Column order and ids are the same as in the other reports. Only actuals feed this
        // matrix; budgets are not used.
        foreach (var c in columns)
            report.Columns.Add(new CostCenterColumn { CostCenterId = c.CostCenterId, Code = c.Code, Name = c.Name });

        // One pass: account + cost centre.
        var grid = ds.Actuals
            .GroupBy(a => (a.AccountId, a.CcKey))
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        // Every P&L category appears in id order, including ones without a named section. Its
        // accounts follow in account-number order, and the income sign comes from the category.
        foreach (var cat in ds.Categories.Values.OrderBy(c => c.CategoryId))
        {
            var row = new CostCenterCategoryRow { CategoryName = cat.CategoryName };
            var isIncome = IsIncomeCategory(cat.CategoryId);

            foreach (var account in ds.Accounts.Values
                         .Where(a => a.CategoryId == cat.CategoryId)
                         .OrderBy(a => a.AccountNumber))
            {
                var accountRow = new CostCenterAccountRow
                {
                    AccountNumber = account.AccountNumber,
                    AccountName = account.AccountName,
                };

                foreach (var col in columns)
                {
                    // A missing account and column pair reads as zero. The grid keys use CcKey
                    // strings, which match the column ids.
                    var value = Math.Round(grid.GetValueOrDefault((account.AccountId, col.CostCenterId)), 2);
                    accountRow.Values[col.CostCenterId] = value;

                    // Category totals accumulate the rounded cell values, not the raw sums.
                    row.CategoryTotalCurrent[col.CostCenterId] =
                        row.CategoryTotalCurrent.GetValueOrDefault(col.CostCenterId) + value;

                    // Contribution to net profit: income adds, expense subtracts.
                    report.GrandTotals[col.CostCenterId] =
                        report.GrandTotals.GetValueOrDefault(col.CostCenterId) + (isIncome ? value : -value);
                }

                // An account with zero in every column is dropped, and a category with no
                // remaining accounts is dropped too; their zeros leave the totals unchanged.
                if (accountRow.Values.Values.Any(v => v != 0))
                    row.Accounts.Add(accountRow);
            }

            if (row.Accounts.Any())
                report.Rows.Add(row);
        }

        // Grand totals are rounded once at the end. ToList copies the keys so the dictionary can
        // be written inside the loop.
        foreach (var key in report.GrandTotals.Keys.ToList())
            report.GrandTotals[key] = Math.Round(report.GrandTotals[key], 2);

        return report;
    }
}
