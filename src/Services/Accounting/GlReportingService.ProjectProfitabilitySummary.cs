/*
 * Builds a profit summary for each project over posted journals in the given financial periods,
 * plus one extra row for journal lines that have no project. For each row, it queries journal
 * lines on accounts whose category is not a balance-sheet category. It then totals revenue, cost
 * of sales and other expenses in memory. One database query runs per row.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting
{
	public partial class GlReportingService
	{
		public async Task<List<ProjectProfitabilitySummary>> GetProjectReportAsync(Guid[] periodIds)
		{
			var allProjects = await _context.Projects.ToListAsync();
			var report = new List<ProjectProfitabilitySummary>();

			// Appending null adds a final pass that collects lines without a project, reported as
			// the unassigned row.
			var projectList = new List<Project?>(allProjects) { null };

			foreach (var prj in projectList)
			{
				var query = _context.JournalLines
					.Include(l => l.Journal)
					.Where(l => l.Journal.IsPosted &&
								l.Journal.FinancialPeriodId != null &&
								periodIds.Contains(l.Journal.FinancialPeriodId!.Value) &&
								l.Account.CategoryId != null &&
								l.Account.Category.IsBalanceSheet == false);

				if (prj == null)
				{
					query = query.Where(l => l.ProjectId == null);
				}
				else
				{
					query = query.Where(l => l.ProjectId == prj.ProjectId);
				}

				var lines = await query
					.Select(l => new { l.Account.CategoryId, l.Debit, l.Credit })
					.ToListAsync();

				// Revenue uses credit minus debit, so credit 500 and debit 100 give 400; the two
				// cost totals below use debit minus credit.
				var revenues = lines.Where(l => l.CategoryId == AccountCategory.Revenue).Sum(l => l.Credit - l.Debit);
				var costOfSales = lines.Where(l => l.CategoryId == AccountCategory.CostOfSales).Sum(l => l.Debit - l.Credit);
				// Expenses take every remaining non-balance-sheet category.
				var expenses = lines.Where(l => l.CategoryId != AccountCategory.Revenue && l.CategoryId != AccountCategory.CostOfSales).Sum(l => l.Debit - l.Credit);

				report.Add(new ProjectProfitabilitySummary
				{
					ProjectId = prj?.ProjectId,
					ProjectCode = prj?.ProjectCode ?? "UNASSIGNED",
					ProjectName = prj?.ProjectName ?? "Unassigned / General",
					Revenue = revenues,
					CostOfSales = costOfSales,
					Expenses = expenses
				});
			}

			return report;
		}
	}
}
