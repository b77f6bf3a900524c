/*
 * Exposes two authorized endpoints over ForexService: one returns a revaluation preview for a
 * period, and the other processes revaluation for the period named in the request body. Each
 * action passes straight to the service and turns any exception into a 400 response carrying only
 * the exception message.
 */
using Microsoft.AspNetCore.Mvc;
using Talnomex.Backend.Services.Accounting;
using Microsoft.AspNetCore.Authorization;

namespace Talnomex.Backend.Controllers;

[Authorize] // This locks the class so unauthenticated users get 401 Unauthorized
[ApiController]
[Route("api/[controller]")]
public class ForexController : ControllerBase
{
    private readonly ForexService _forexService;

    public ForexController(ForexService forexService)
    {
        _forexService = forexService;
    }

    // GET: api/forex/revaluation-preview/{periodId}
    [HttpGet("revaluation-preview/{periodId}")]
    public async Task<ActionResult<List<RevaluationBalance>>> GetPreview(Guid periodId)
    {
        try
        {
            var preview = await _forexService.GetRevaluationPreviewAsync(periodId);
            return Ok(preview);
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    // POST: api/forex/process-revaluation
    [HttpPost("process-revaluation")]
    public async Task<IActionResult> ProcessRevaluation([FromBody] RevaluationRequest request)
    {
        try
        {
            // Only the period id from the body is passed on.
            await _forexService.ProcessRevaluationAsync(request.FinancialPeriodId);
            // The success body is a Tuple, so it serializes as its Item1 and Item2 properties
            // rather than named fields.
            return Ok(new Tuple<bool, string>(true, "Revaluation journals posted successfully."));
        }
        catch (Exception ex)
        {
            return BadRequest(ex.Message);
        }
    }

    public class RevaluationRequest
    {
        public Guid FinancialPeriodId { get; set; }
    }
}
