/*
 * Starts maintenance jobs on LogisticsImportService through authenticated POST routes. The jobs
 * import transactions, consolidate split-payment receipt entries, recalculate account balances,
 * update washbay descriptions and repair credit notes. Every action runs through Run, which turns
 * any exception into a 400 whose message includes the root cause. Only the import reads
 * SystemSettings from CompanyDbContext and passes the request-abort token, and the other service
 * calls pass no token.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Services.Logistics;

namespace Talnomex.Backend.Controllers;

[ApiController]
[Authorize]
[Route("api/Logistics")]
public class LogisticsImportController : ControllerBase
{
    private readonly CompanyDbContext _context;
    private readonly LogisticsImportService _importService;

    public LogisticsImportController(
        CompanyDbContext context,
        LogisticsImportService importService)
    {
        _context = context;
        _importService = importService;
    }

    [HttpPost("import")]
    public Task<IActionResult> TriggerImport()
    {
        return Run(async () =>
        {
            // All settings rows are loaded and handed to the service as a whole list.
            var settings = await _context.SystemSettings.ToListAsync();

            // RequestAborted lets a client disconnect cancel the import, and Run catches any
            // resulting exception like any other.
            await _importService.ImportTransactionsAsync(settings, HttpContext.RequestAborted);
            return Ok(new { message = "Logistics MySQL import completed successfully." });
        });
    }

    [HttpPost("consolidate-split-payments")]
    public Task<IActionResult> ConsolidateSplitPayments()
    {
        return Run(async () =>
        {
            var consolidatedCount = await _importService.ConsolidateSplitPaymentReceiptEntriesAsync();
            return Ok(new
            {
                message = $"Consolidated {consolidatedCount} split transaction groups successfully."
            });
        });
    }

    [HttpPost("recalculate-balances")]
    public Task<IActionResult> RecalculateBalances()
    {
        return Run(async () =>
        {
            // Passes null for both parameters.
            await _importService.RecalculateAllBalancesAsync(null, null);
            return Ok(new
            {
                message = "Customer and supplier account balances recalculated successfully from general ledger."
            });
        });
    }

    [HttpPost("update-washbay-descriptions")]
    public Task<IActionResult> UpdateWashbayDescriptions()
    {
        return Run(async () =>
        {
            var updatedCount = await _importService.UpdateExistingWashbayDescriptionsAsync();
            return Ok(new
            {
                message = $"Successfully updated {updatedCount} washbay journals and line narrations with Depot Names."
            });
        });
    }

    [HttpPost("repair-credit-notes")]
    public Task<IActionResult> RepairCreditNotes([FromQuery] int? period = null)
    {
        // A null period is forwarded unchanged, and the debug log returned by the service is sent
        // back to the client along with both counts.
        return Run(async () =>
        {
            var (fixedCount, allocsCount, debugLog) = await _importService.RepairHistoricalCreditNotesAsync(period);
            return Ok(new
            {
                message = $"Credit notes repair completed: {fixedCount} journals repaired/re-imported, {allocsCount} allocations created.",
                journalsRepaired = fixedCount,
                allocationsCreated = allocsCount,
                logs = debugLog
            });
        });
    }

    /// <summary>
    /// Each endpoint's work runs here, so a thrown exception becomes a 400 response instead of an
    /// unhandled one.
    /// </summary>
    private async Task<IActionResult> Run(Func<Task<IActionResult>> action)
    {
        try
        {
            return await action();
        }
        catch (Exception ex)
        {
            // GetBaseException follows InnerException to the innermost exception. An exception
            // with no inner returns itself, so inner equals ex.Message and only the outer message
            // is shown. For example, an outer "Import failed" wrapping "Timeout" gives "Import
            // failed (Timeout)".
            var inner = ex.GetBaseException()?.Message;
            var detail = !string.IsNullOrWhiteSpace(inner) && inner != ex.Message
                ? $"{ex.Message} ({inner})"
                : ex.Message;
            return BadRequest(new { message = detail });
        }
    }
}
