/*
 * Serves a budget grid for one financial year and saves edited budget amounts. The grid holds one
 * row per posting account that is not a balance-sheet account, with one amount per period in
 * period-number order. Missing GlBudget rows show as zero. Rows are filtered by cost center, where
 * a null id means budgets without a cost center. SaveBatch writes amounts back by matching on
 * account, period and cost center.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Controllers;

[Authorize]
[ApiController]
[Route("api/[controller]")]
public class BudgetsController : ControllerBase
{
    private readonly CompanyDbContext _context;

    public BudgetsController(CompanyDbContext context)
    {
        _context = context;
    }

    [HttpGet("grid/{yearId}")]
    public async Task<IActionResult> GetBudgetGrid(Guid yearId, [FromQuery] Guid? costCenterId = null)
    {
        var year = await _context.FinancialYears
            .Include(y => y.Periods)
            .FirstOrDefaultAsync(y => y.FinancialYearId == yearId);

        if (year == null) return NotFound("Financial year not found.");

        var periods = year.Periods.OrderBy(p => p.PeriodNumber).ToList();
        
        // Accounts whose Category is null are left out, as are group accounts.
        var accounts = await _context.ChartOfAccounts
            .Where(a => a.Category != null && !a.Category.IsBalanceSheet && !a.IsGroup)
            .OrderBy(a => a.AccountNumber)
            .ToListAsync();

        // When costCenterId is null, EF Core compares with IS NULL, so only budgets without a cost
        // center are loaded.
        var currentBudgets = await _context.GlBudgets
            .Where(b => b.FinancialPeriod!.FinancialYearId == yearId && b.CostCenterId == costCenterId)
            .ToListAsync();

        // The lookup runs in memory over currentBudgets. For example, 20 accounts and 12 periods
        // give 240 scans, and each cell with no budget shows 0.
        var result = accounts.Select(a => new
        {
            AccountId = a.AccountId,
            AccountNumber = a.AccountNumber,
            AccountName = a.AccountName,
            Values = periods.Select(p => new
            {
                PeriodId = p.FinancialPeriodId,
                PeriodName = p.PeriodName,
                Amount = currentBudgets.FirstOrDefault(b => b.AccountId == a.AccountId && b.FinancialPeriodId == p.FinancialPeriodId)?.BudgetAmount ?? 0
            }).ToList()
        });

        return Ok(new { 
            CurrentYearName = year.YearName,
            CostCenterId = costCenterId,
            Accounts = result 
        });
    }

    [HttpPost("save-batch")]
    public async Task<IActionResult> SaveBatch([FromBody] List<GlBudget> budgets)
    {
        // Each entry is a separate query. An existing row is updated even to zero and stays in
        // place, while a new row is added only for a nonzero amount. The query reads the database
        // and not pending additions, so two new entries with the same key are both added.
        foreach (var b in budgets)
        {
            var existing = await _context.GlBudgets.FirstOrDefaultAsync(x => x.AccountId == b.AccountId && x.FinancialPeriodId == b.FinancialPeriodId && x.CostCenterId == b.CostCenterId);
            if (existing != null)
            {
                existing.BudgetAmount = b.BudgetAmount;
            }
            else if (b.BudgetAmount != 0)
            {
                _context.GlBudgets.Add(new GlBudget
                {
                    AccountId = b.AccountId,
                    FinancialPeriodId = b.FinancialPeriodId,
                    CostCenterId = b.CostCenterId,
                    BudgetAmount = b.BudgetAmount
                });
            }
        }
        // One save commits all of the batch's updates and inserts together.
        await _context.SaveChangesAsync();
        return Ok();
    }
}
