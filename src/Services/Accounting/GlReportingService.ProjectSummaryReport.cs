/*
 * Builds one profit summary row per project. It loads projects filtered by status, then runs three
 * separate queries for those projects: posted income-statement journal lines, open or draft
 * purchase lines, and open or draft sales lines. Each result set is grouped by project id in
 * memory and merged into the rows. Period and date filters narrow only the journal lines, so
 * committed costs and pipeline figures ignore them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using System.Collections.Generic;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class GlReportingService
    {
        /// <summary>
        /// Returns the rows in project code then name order, including projects with no activity,
        /// whose totals are zero.
        /// </summary>
        public async Task<List<Talnomex.Backend.Models.Dtos.ProjectReportSummaryDto>> GetProjectSummaryReportAsync(
            string? status,
            Guid[]? periodIds,
            DateTime? startDate,
            DateTime? endDate)
        {
            var projectQuery = _context.Projects.AsNoTracking().AsQueryable();
            if (!string.IsNullOrWhiteSpace(status))
            {
                var value = status.Trim().ToLowerInvariant();
                // Any other non-blank status, such as "pending", adds no filter, so all projects
                // are returned.
                if (value is "active" or "open")
                {
                    projectQuery = projectQuery.Where(p => p.IsActive);
                }
                else if (value is "inactive" or "closed")
                {
                    projectQuery = projectQuery.Where(p => !p.IsActive);
                }
            }

            var projects = await projectQuery
                .OrderBy(p => p.ProjectCode)
                .ThenBy(p => p.ProjectName)
                .ToListAsync();

            // This list becomes the Contains filter in the three line queries below, so no project
            // yields no lines.
            var projectIds = projects.Select(p => p.ProjectId).ToList();

            // Excluding balance-sheet categories leaves only income-statement accounts. Lines on
            // unposted journals are never counted.
            var jeQuery = _context.JournalLines.AsNoTracking()
                .Where(l => l.ProjectId != null && projectIds.Contains(l.ProjectId!.Value)
                            && l.Journal != null && l.Journal.IsPosted
                            && l.Account != null && l.Account.CategoryId != null
                            && l.Account.Category != null && !l.Account.Category.IsBalanceSheet);

            // An empty array is treated like null and applies no period filter.
            if (periodIds != null && periodIds.Length > 0)
            {
                jeQuery = jeQuery.Where(l => l.Journal != null && l.Journal.FinancialPeriodId != null
                                             && periodIds.Contains(l.Journal.FinancialPeriodId!.Value));
            }

            if (startDate.HasValue)
            {
                // Truncating to midnight keeps the whole start day even if the caller passes a
                // time.
                var sDate = startDate.Value.Date;
                jeQuery = jeQuery.Where(l => l.Journal!.JournalDate >= sDate);
            }

            if (endDate.HasValue)
            {
                // Widens the end to the last tick of that day. For example, an end time of 14:30
                // becomes 23:59:59.9999999, so later journals on that day still match.
                var eDate = endDate.Value.Date.AddDays(1).AddTicks(-1);
                jeQuery = jeQuery.Where(l => l.Journal!.JournalDate <= eDate);
            }

            // Only the columns needed for the sums, count and latest date are fetched.
            var jeRows = await jeQuery.Select(l => new
            {
                ProjectId = l.ProjectId!.Value,
                CategoryId = l.Account!.CategoryId!.Value,
                l.Debit,
                l.Credit,
                l.Journal!.JournalDate
            }).ToListAsync();

            // Committed costs are purchase order and goods received lines on open or draft
            // documents, valued excluding VAT as LineTotal minus VatAmount.
            var committedQuery = _context.SupplierTransactionLines.AsNoTracking()
                .Where(l => l.ProjectId != null && projectIds.Contains(l.ProjectId!.Value)
                            && l.Document != null
                            && (l.Document!.DocumentType == PurchaseDocumentType.PurchaseOrder || l.Document.DocumentType == PurchaseDocumentType.SupplierGRN)
                            && (l.Document.Status == PurchaseDocumentStatus.Open || l.Document.Status == PurchaseDocumentStatus.Draft))
                .Select(l => new { ProjectId = l.ProjectId!.Value, AmountExcl = l.LineTotal - l.VatAmount });
            var committedRows = await committedQuery.ToListAsync();

            // Pipeline revenue uses the same VAT-exclusive amount from open or draft quotations
            // and orders.
            var quotedPipelineQuery = _context.CustomerTransactionLines.AsNoTracking()
                .Where(l => l.ProjectId != null && projectIds.Contains(l.ProjectId!.Value)
                            && l.Document != null
                            && ((l.Document.DocumentType == SalesDocumentType.Quotation) || (l.Document.DocumentType == SalesDocumentType.Order))
                            && (l.Document.Status == SalesDocumentStatus.Open || l.Document.Status == SalesDocumentStatus.Draft))
                .Select(l => new { ProjectId = l.ProjectId!.Value, AmountExcl = l.LineTotal - l.VatAmount });
            var quotedPipelineRows = await quotedPipelineQuery.ToListAsync();

            // Journal lines stay as lists because several category sums are taken per project. The
            // other two sets need only a single total, so they are summed here.
            var jeByProject = jeRows.GroupBy(x => x.ProjectId).ToDictionary(g => g.Key, g => g.ToList());
            var committedByProject = committedRows.GroupBy(x => x.ProjectId).ToDictionary(g => g.Key, g => g.Sum(i => i.AmountExcl));
            var quotedPipelineByProject = quotedPipelineRows.GroupBy(x => x.ProjectId).ToDictionary(g => g.Key, g => g.Sum(i => i.AmountExcl));

            var results = new List<ProjectReportSummaryDto>();
            foreach (var project in projects)
            {
                // This is null when the project has no matching journal lines, which leaves the
                // zero defaults below.
                var jeForProject = jeByProject.GetValueOrDefault(project.ProjectId);
                decimal revenue = 0m;
                decimal costOfSales = 0m;
                decimal expenses = 0m;
                int transactionCount = 0;
                DateTime? lastTransactionDate = null;

                if (jeForProject != null && jeForProject.Count > 0)
                {
                    // Revenue is credit minus debit and costs are debit minus credit, so normal
                    // balances come out positive. For example, revenue lines with credits of 100
                    // and a debit of 20 give 80.
                    revenue = jeForProject.Where(l => l.CategoryId == AccountCategory.Revenue).Sum(l => l.Credit - l.Debit);
                    costOfSales = jeForProject.Where(l => l.CategoryId == AccountCategory.CostOfSales).Sum(l => l.Debit - l.Credit);
                    // Expenses take every remaining income-statement category, not a single
                    // expense category.
                    expenses = jeForProject.Where(l => l.CategoryId != AccountCategory.Revenue && l.CategoryId != AccountCategory.CostOfSales).Sum(l => l.Debit - l.Credit);
                    // Counts journal lines, not distinct journals.
                    transactionCount = jeForProject.Count;
                    lastTransactionDate = jeForProject.Max(l => l.JournalDate);
                }

                results.Add(new ProjectReportSummaryDto
                {
                    ProjectId = project.ProjectId,
                    ProjectCode = project.ProjectCode,
                    ProjectName = project.ProjectName,
                    Description = project.Description,
                    IsActive = project.IsActive,
                    StartDate = project.StartDate,
                    EndDate = project.EndDate,
                    Budget = project.Budget,
                    Revenue = revenue,
                    CostOfSales = costOfSales,
                    Expenses = expenses,
                    CommittedCosts = committedByProject.GetValueOrDefault(project.ProjectId, decimal.Zero),
                    QuotedPipelineRevenue = quotedPipelineByProject.GetValueOrDefault(project.ProjectId, decimal.Zero),
                    TransactionCount = transactionCount,
                    LastTransactionDate = lastTransactionDate
                });
            }

            // The list has one row per loaded project, in the same order as the project query.
            return results;
        }
    }
}
