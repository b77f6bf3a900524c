/*
 * Exposes HTTP endpoints for reconciling a bank account against a statement for one financial
 * period. Fetching or creating a reconciliation, listing its lines, building the summary, clearing
 * lines, auto-matching and unreconciling are all passed straight to BankReconciliationService. The
 * controller itself edits the statement balance and date and closes the reconciliation. Closing
 * depends on the service's summary: it is refused unless the difference is within one hundredth.
 * Statement updates and unrecon-all are refused here once IsClosed is set.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.Accounting;

namespace Talnomex.Backend.Controllers;

[Authorize]
[Route("api/[controller]")]
[ApiController]
public class BankReconciliationsController : ControllerBase
{
    private readonly CompanyDbContext _context;
    private readonly BankReconciliationService _reconService;

    public BankReconciliationsController(CompanyDbContext context, BankReconciliationService reconService)
    {
        _context = context;
        _reconService = reconService;
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<BankReconciliation>> GetById(Guid id)
    {
        // Loads the bank account, and the period together with its financial year, so they appear
        // in the returned object.
        var recon = await _context.BankReconciliations
            .Include(r => r.BankAccount)
            .Include(r => r.FinancialPeriod).ThenInclude(p => p!.FinancialYear)
            .FirstOrDefaultAsync(r => r.ReconciliationId == id);
            
        if (recon == null) return NotFound();
        return Ok(recon);
    }

    [HttpGet("init/{accountId}/{periodId}")]
    public async Task<ActionResult<BankReconciliation>> GetOrCreate(Guid accountId, Guid periodId)
    {
        // The result comes from the service for this account and period pair, even though the
        // endpoint is a GET.
        var recon = await _reconService.GetOrCreateReconciliationAsync(accountId, periodId);
        return Ok(recon);
    }

    [HttpGet("{id}/items")]
    public async Task<ActionResult<List<ReconLineViewModel>>> GetItems(Guid id)
    {
        var items = await _reconService.GetReconciliationItemsAsync(id);
        return Ok(items);
    }

    [HttpGet("{id}/summary")]
    public async Task<ActionResult<ReconSummaryViewModel>> GetSummary(Guid id)
    {
        var summary = await _reconService.GetSummaryAsync(id);
        return Ok(summary);
    }

    /// <summary>
    /// IsCleared is the target state, not a flip, so sending the same value twice gives the same
    /// result.
    /// </summary>
    public class ClearRequest
    {
        public Guid JournalLineId { get; set; }
        public bool IsCleared { get; set; }
    }

    [HttpPost("{id}/toggle-clear")]
    public async Task<IActionResult> ToggleClear(Guid id, [FromBody] ClearRequest request)
    {
        await _reconService.ToggleClearedAsync(id, request.JournalLineId, request.IsCleared);
        return Ok();
    }

    [HttpPost("{id}/auto-match")]
    public async Task<ActionResult<int>> AutoMatch(Guid id)
    {
        // The body is only the count returned by AutoMatchAsync.
        var count = await _reconService.AutoMatchAsync(id);
        return Ok(count);
    }

    public class UpdateStatementRequest
    {
        public decimal Balance { get; set; }
        public DateTime Date { get; set; }
    }

    [HttpPut("{id}/update-statement")]
    public async Task<IActionResult> UpdateStatement(Guid id, [FromBody] UpdateStatementRequest request)
    {
        var recon = await _context.BankReconciliations.FindAsync(id);
        if (recon == null) return NotFound();
        // A closed reconciliation keeps its statement figures fixed.
        if (recon.IsClosed) return BadRequest("Cannot update closed reconciliation.");

        recon.StatementEndingBalance = request.Balance;
        recon.StatementEndingDate = request.Date;
        await _context.SaveChangesAsync();
        
        return Ok();
    }

    [HttpPost("{id}/close")]
    public async Task<IActionResult> Close(Guid id)
    {
        var recon = await _context.BankReconciliations.FindAsync(id);
        if (recon == null) return NotFound();

        var summary = await _reconService.GetSummaryAsync(id);
        // Both signs are treated the same and the comparison is strict, so differences of -0.01 or
        // 0.01 allow closing while 0.02 does not.
        if (Math.Abs(summary.Difference) > 0.01m)
        {
             return BadRequest("Cannot close reconciliation with a difference.");
        }

        // IsClosed, Status and ClosedAt are set together in one save, and the other endpoints
        // check IsClosed.
        recon.IsClosed = true;
        recon.Status = ReconciliationStatus.Closed;
        recon.ClosedAt = DateTime.UtcNow;
        await _context.SaveChangesAsync();
        
        return Ok();
    }

    [HttpPost("{id}/unrecon-all")]
    public async Task<IActionResult> UnreconAll(Guid id)
    {
        var recon = await _context.BankReconciliations.FindAsync(id);
        if (recon == null) return NotFound();
        // This closed check sits in the controller, so unrecon-all is refused before the service
        // is called.
        if (recon.IsClosed) return BadRequest("Cannot modify a closed reconciliation.");

        await _reconService.UnreconAllAsync(id);
        return Ok();
    }
}
