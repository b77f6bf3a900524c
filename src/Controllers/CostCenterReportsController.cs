/*
 * Exposes read-only cost-center reports over HTTP: a summary, a profit-and-loss view for one cost
 * center, budget versus actual, and a comparative view. Each action takes zero or more period ids
 * from the query string and passes them to a reporting service, which receives this controller's
 * database context.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Backend.Data;
using Talnomex.Backend.Services.Accounting;

namespace Talnomex.Backend.Controllers;

[Authorize]
[ApiController]
[Route("api/Reports/cost-centers")]
public class CostCenterReportsController : ControllerBase
{
    private readonly CostCenterReportingService _service;

    public CostCenterReportsController(CompanyDbContext context)
    {
        // The service is created here, not injected, so it shares the request's database context
        // and lives only as long as this controller instance.
        _service = new CostCenterReportingService(context);
    }

    [HttpGet("summary")]
    public async Task<IActionResult> Summary([FromQuery] Guid[] periodIds)
    {
        var result = await _service.GetSummaryAsync(periodIds);
        return Ok(result);
    }

    [HttpGet("{costCenterId}/pnl")]
    public async Task<IActionResult> Pnl(string costCenterId, [FromQuery] Guid[] periodIds)
    {
        try
        {
            var result = await _service.GetPnlAsync(costCenterId, periodIds);
            return Ok(result);
        }
        catch (KeyNotFoundException ex)
        {
            return NotFound(new { message = ex.Message });
        }
    }

    [HttpGet("budget-vs-actual")]
    public async Task<IActionResult> BudgetVsActual([FromQuery] Guid[] periodIds)
    {
        var result = await _service.GetBudgetVsActualAsync(periodIds);
        return Ok(result);
    }

    [HttpGet("comparative")]
    public async Task<IActionResult> Comparative([FromQuery] Guid[] periodIds)
    {
        var result = await _service.GetComparativeAsync(periodIds);
        return Ok(result);
    }
}
