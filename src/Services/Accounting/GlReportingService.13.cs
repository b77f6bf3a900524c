using System.Linq;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting;

public partial class GlReportingService
{
    public async Task<ProjectDetailReportDto> GetProjectDetailReportAsync(Guid projectId, decimal minMarginPercent)
    {
        var project = await _context.Projects.FindAsync(projectId) ?? throw new Exception("Project not found");

        var revenue = await _context.Invoices
            .Where(i => i.ProjectId == projectId && i.Status == "Pending Site Manager")
            .SumAsync(i => i.GrossAmount);

        var costs = await _context.ExpenseClaims
            .Where(e => e.ProjectId == projectId && e.Status == "approved")
            .SumAsync(e => e.TotalAmount);

        // A project with zero or negative revenue gets a margin of 0. This avoids dividing by
        // zero.
        var margin = revenue > 0 ? ((revenue - costs) / revenue) * 100 : 0;

        return new ProjectDetailReportDto
        {
            ContractId = project.Code ?? project.Id.ToString(), // fallback if code null
            Revenue = revenue,
            DirectCosts = costs,
            BudgetedMarginPercent = margin,
            Status = margin >= minMarginPercent ? "Healthy" : "At Risk/Unprofitable"
        };
    }

    public async Task<List<PnLRow>> GetPnLReportAsync(Guid[]? periodIds, Guid? projectId)
    {
        // Only non-balance-sheet categories are used, kept in CategoryId order.
        var categories = await _context.AccountCategories
            .Where(c => !c.IsBalanceSheet)
            .OrderBy(c => c.CategoryId)
            .ToListAsync();

        var rows = new List<PnLRow>();

        foreach (var cat in categories)
        {
            var row = new PnLRow { CategoryName = cat.CategoryName };
            var accounts = await _context.ChartOfAccounts
                .Where(a => a.CategoryId == cat.CategoryId && !a.IsGroup)
                .ToListAsync();

            foreach (var acc in accounts)
            {
                // One query runs per account, and every category adds one more query for its
                // accounts. Include loads the journal, and Where can filter on it.
                var query = _context.JournalLines
                    .Include(l => l.Journal)
                    .Where(l => l.AccountId == acc.AccountId &&
                               l.Journal!.IsPosted &&
                               l.Journal.FinancialPeriodId != null &&
                               periodIds!.Contains(l.Journal.FinancialPeriodId.Value));

                // With a project id, only that project's lines are counted. Without one, only
                // lines with no project are counted, not the whole ledger.
                if (projectId.HasValue)
                    query = query.Where(l => l.ProjectId == projectId.Value);
                else
                    query = query.Where(l => l.ProjectId == null); // corporate only if no project

                // Income is stored as credits, so credit minus debit makes income positive and
                // expenses negative in this report.
                var amount = await query.SumAsync(l => l.Credit - l.Debit);
                // Accounts that net to exactly zero are skipped. A category with no accounts left
                // after this is left out of the report.
                if (amount != 0)
                {
                    row.Accounts.Add(new PnLAccountLine
                    {
                        AccountNumber = acc.AccountNumber,
                        AccountName = acc.AccountName,
                        CurrentAmount = amount,
                        PreviousAmount = 0
                    });
                    row.CategoryTotalCurrent += amount;
                }
            }

            if (row.Accounts.Any())
                rows.Add(row);
        }

        return rows;
    }

    public async Task<List<ProjectProfitabilitySummary>> GetProjectProfitabilityAsync(Guid[]? periodIds)
    {
        var projects = await _context.Projects
            .Include(p => p.ProjectJournals)
            .ToListAsync();

        var summaries = new List<ProjectProfitabilitySummary>();

        foreach (var p in projects)
        {
            var linesQuery = _context.JournalLines
                .Where(l => l.ProjectId == p.Id && l.Journal!.IsPosted);

            // A null or empty period list means every period is counted. This differs from the
            // P&L, which always filters by the list.
            if (periodIds != null && periodIds.Length > 0)
                linesQuery = linesQuery.Where(l => periodIds.Contains(l.Journal!.FinancialPeriodId!.Value));

            var revenue = await linesQuery
                .Where(l => l.Account!.CategoryNavigation!.CategoryType == "Income")
                .SumAsync(l => l.Credit - l.Debit);

            // Direct cost is debit minus credit on Expense categories whose name contains "Direct
            // Cost". For example, revenue of 1000 and cost of 600 give a margin of 40.
            var directCost = await linesQuery
                .Where(l => l.Account!.CategoryNavigation!.CategoryType == "Expense" &&
                           l.Account.CategoryNavigation.CategoryName.Contains("Direct Cost"))
                .SumAsync(l => l.Debit - l.Credit);

            summaries.Add(new ProjectProfitabilitySummary
            {
                ProjectCode = p.Code ?? p.Id.ToString(),
                ProjectName = p.Name,
                TotalRevenue = revenue,
                TotalDirectCost = directCost,
                GrossProfit = revenue - directCost,
                GrossMarginPercentage = revenue > 0 ? ((revenue - directCost) / revenue) * 100 : 0
            });
        }

        return summaries;
    }
}
