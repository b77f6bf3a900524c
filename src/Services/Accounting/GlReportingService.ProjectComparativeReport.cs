/*
 * Builds a profit-and-loss comparison with one column per project. Projects, optionally filtered
 * by active flag, become the columns. Posted journal lines on accounts in non-balance-sheet
 * categories are filtered by period and date range, then summed per account and project. Rows are
 * grouped by category and keep only accounts and categories that have some nonzero amount.
 * GrandTotals adds revenue and subtracts every other category for each project.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

public partial class GlReportingService
{
    public async Task<ProjectComparativeReportDto> GetProjectComparativeReportAsync(
        Guid[] periodIds,
        string? status = null,
        DateTime? startDate = null,
        DateTime? endDate = null)
    {
        // 1. Fetch projects
        var projectsQ = _context.Projects.AsNoTracking().AsQueryable();
        if (!string.IsNullOrWhiteSpace(status))
        {
            var st = status.Trim().ToLowerInvariant();
            // Any other non-blank status, such as "all", matches neither branch and leaves every
            // project in the result.
            if (st is "open" or "active") projectsQ = projectsQ.Where(p => p.IsActive);
            else if (st is "closed" or "inactive") projectsQ = projectsQ.Where(p => !p.IsActive);
        }
        // Ordering by code fixes the left-to-right order of the report columns.
        var projects = await projectsQ.OrderBy(p => p.ProjectCode).ToListAsync();

        // 2. Fetch PnL categories
        var pnlCategories = await _context.AccountCategories
            .AsNoTracking()
            .Where(c => !c.IsBalanceSheet)
            .OrderBy(c => c.CategoryId)
            .ToListAsync();

        var report = new ProjectComparativeReportDto();
        foreach (var p in projects)
        {
            report.Columns.Add(new ProjectComparativeColumnDto
            {
                ProjectId = p.ProjectId.ToString(),
                Code = p.ProjectCode,
                Name = p.ProjectName,
                IsActive = p.IsActive,
                Budget = p.Budget
            });
        }

        // An empty list here means the Contains test below matches nothing, so no lines are
        // loaded.
        var projectIds = projects.Select(p => p.ProjectId).ToList();

        // 3. Query JournalLines
        var q = _context.JournalLines
            .AsNoTracking()
            .Where(l => 
                l.ProjectId != null && projectIds.Contains(l.ProjectId.Value) &&
                l.Journal != null &&
                l.Journal.IsPosted &&
                l.Account != null &&
                l.Account.CategoryId != null &&
                l.Account.Category != null &&
                !l.Account.Category.IsBalanceSheet);

        // Filter by Periods
        if (periodIds != null && periodIds.Length > 0)
        {
            // A null or empty periodIds array skips this filter and includes every period.
            q = q.Where(l => l.Journal!.FinancialPeriodId != null && periodIds.Contains(l.Journal!.FinancialPeriodId.Value));
        }

        // Filter by Dates
        if (startDate.HasValue)
        {
            var start = startDate.Value.Date;
            q = q.Where(l => l.Journal!.JournalDate >= start);
        }
        if (endDate.HasValue)
        {
            // Makes the end date inclusive: an endDate at 14:00 on some day becomes the last tick
            // of that same day.
            var end = endDate.Value.Date.AddDays(1).AddTicks(-1);
            q = q.Where(l => l.Journal!.JournalDate <= end);
        }

        // The project id is turned into a string so it matches the string keys used by the columns
        // and value dictionaries.
        var lines = await q.Select(l => new
        {
            l.AccountId,
            ProjectId = l.ProjectId!.Value.ToString(),
            CategoryId = l.Account!.CategoryId!.Value,
            l.Debit,
            l.Credit
        }).ToListAsync();

        // 4. Fetch accounts
        var topLevelAccounts = await _context.ChartOfAccounts
            .AsNoTracking()
            .Where(a => a.CategoryId != null && !a.IsGroup)
            .OrderBy(a => a.AccountNumber)
            .ToListAsync();

        // 5. Build rows
        foreach (var cat in pnlCategories)
        {
            var catRow = new CostCenterCategoryRow { CategoryName = cat.CategoryName };
            
            // Only non-group accounts of this category, already in account-number order.
            var accountsInCat = topLevelAccounts.Where(a => a.CategoryId == cat.CategoryId).ToList();
            foreach (var acc in accountsInCat)
            {
                var accRow = new CostCenterAccountRow
                {
                    AccountNumber = acc.AccountNumber,
                    AccountName = acc.AccountName
                };

                foreach (var col in report.Columns)
                {
                    var accLines = lines.Where(l => l.AccountId == acc.AccountId && l.ProjectId == col.ProjectId);
                    // Revenue is credit minus debit, so credits of 500 and debits of 100 give 400;
                    // other categories use debit minus credit.
                    var amount = cat.CategoryId == AccountCategory.Revenue
                        ? accLines.Sum(l => l.Credit - l.Debit)
                        : accLines.Sum(l => l.Debit - l.Credit);

                    accRow.Values[col.ProjectId] = amount;
                    catRow.CategoryTotalCurrent[col.ProjectId] = catRow.CategoryTotalCurrent.GetValueOrDefault(col.ProjectId, 0m) + amount;
                    if (cat.CategoryId == AccountCategory.Revenue)
                    {
                        // GrandTotals ends as revenue minus all other P&L categories, so revenue
                        // of 400 and costs of 150 give 250.
                        report.GrandTotals[col.ProjectId] = report.GrandTotals.GetValueOrDefault(col.ProjectId, 0m) + amount;
                    }
                    else
                    {
                        report.GrandTotals[col.ProjectId] = report.GrandTotals.GetValueOrDefault(col.ProjectId, 0m) - amount;
                    }
                }

                // An account is dropped only when all of its project values are zero; its zero
                // amounts have still been added to the totals.
                if (accRow.Values.Values.Any(v => v != 0m))
                {
                    catRow.Accounts.Add(accRow);
                }
            }

            // A category with no surviving accounts is left out, along with its computed totals.
            if (catRow.Accounts.Any())
            {
                report.Rows.Add(catRow);
            }
        }

        return report;
    }
}
