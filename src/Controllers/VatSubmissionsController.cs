/*
 * Provides authenticated endpoints that list VAT submissions, preview VAT totals for a date range,
 * and record a submission. The preview and the create action both select lines with the shared
 * VatComplianceService.UnsubmittedVatLine filter and split them by account category or first
 * account-number digit. They then sum absolute VAT amounts. Creation saves the submission first,
 * then links each selected journal line to its key.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.Accounting;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Talnomex.Backend.Controllers;

/// <summary>
/// Applies to every action, so all three endpoints need an authenticated caller.
/// </summary>
[Authorize]
[ApiController]
[Route("api/[controller]")]
public class VatSubmissionsController : ControllerBase
{
    private readonly CompanyDbContext _context;

    public VatSubmissionsController(CompanyDbContext context)
    {
        _context = context;
    }

    [HttpGet]
    public async Task<ActionResult<IEnumerable<VatSubmission>>> GetSubmissions()
    {
        // Returns every submission, newest end date first, with no paging.
        return await _context.VatSubmissions
            .OrderByDescending(s => s.EndDate)
            .ToListAsync();
    }

    [HttpGet("unsubmitted")]
    public async Task<ActionResult> GetUnsubmittedSummary([FromQuery] DateTime start, [FromQuery] DateTime end)
    {
        // Only posted lines not yet linked to a submission, with VAT or on a VAT account, count;
        // both range bounds are inclusive.
        var transactions = await _context.JournalLines
            .Include(l => l.Journal)
            .Include(l => l.Account).ThenInclude(a => a!.Category)
            .Include(l => l.VatRate)
            .Where(VatComplianceService.UnsubmittedVatLine)
            .Where(l => l.Journal!.JournalDate >= start && 
                        l.Journal.JournalDate <= end)
            .ToListAsync();

        // An account numbered 4000 with VatAmount -20 adds 20 to output VAT whatever its category.
        // Lines matching neither rule count toward TransactionCount but toward neither total.
        var outputVat = transactions.Where(l => l.Account?.Category?.CategoryName == "Revenue" || l.Account?.AccountNumber.StartsWith("4") == true);
        var inputVat = transactions.Where(l => l.Account?.Category?.CategoryName == "Operating Expenses" || 
                                               l.Account?.Category?.CategoryName == "Cost of Sales" ||
                                               l.Account?.AccountNumber.StartsWith("5") == true || 
                                               l.Account?.AccountNumber.StartsWith("6") == true);

        // Nothing is written to the database here, so calling this repeatedly never changes state.
        return Ok(new
        {
            TotalOutputVat = outputVat.Sum(l => Math.Abs(l.VatAmount)),
            TotalInputVat = inputVat.Sum(l => Math.Abs(l.VatAmount)),
            TransactionCount = transactions.Count,
            Start = start,
            End = end
        });
    }

    [HttpPost]
    public async Task<ActionResult<VatSubmission>> CreateSubmission([FromBody] CreateVatSubmissionDto dto)
    {
        // 1. Get all un-submitted transactions in range
        var transactions = await _context.JournalLines
            .Include(l => l.Journal)
            .Include(l => l.Account).ThenInclude(a => a.Category)
            .Where(VatComplianceService.UnsubmittedVatLine)
            .Where(l => l.Journal!.JournalDate >= dto.StartDate && 
                        l.Journal.JournalDate <= dto.EndDate)
            .ToListAsync();

        // An empty range returns 400 before anything is saved.
        if (!transactions.Any())
            return BadRequest("No VAT transactions found for the selected period.");

        // 2. Calculate Totals
        var outputVat = transactions.Where(l => l.Account?.Category?.CategoryName == "Revenue" || l.Account?.AccountNumber.StartsWith("4") == true)
                                    .Sum(l => Math.Abs(l.VatAmount));

        // As in the summary, "Cost of Sales" is matched by category as well as through account
        // numbers starting with 5 or 6, so these totals match the preview for the same range.
        var inputVat = transactions.Where(l => l.Account?.Category?.CategoryName == "Operating Expenses" || l.Account?.Category?.CategoryName == "Cost of Sales" || l.Account?.AccountNumber.StartsWith("5") == true || l.Account?.AccountNumber.StartsWith("6") == true)
                                   .Sum(l => Math.Abs(l.VatAmount));

        // 3. Create Submission Record
        var submission = new VatSubmission
        {
            SubmissionName = dto.SubmissionName,
            StartDate = dto.StartDate,
            EndDate = dto.EndDate,
            TotalOutputVat = outputVat,
            TotalInputVat = inputVat,
            IsFinalized = true,
            SubmittedAt = DateTime.UtcNow
        };

        // The first save makes the new SubmissionId available before the lines reference it.
        _context.VatSubmissions.Add(submission);
        await _context.SaveChangesAsync();

        // 4. Mark transactions as part of this submission
        foreach (var tx in transactions)
        {
            // The lines were loaded by tracking queries, so these edits are picked up by the next
            // save.
            tx.VatSubmissionId = submission.SubmissionId;
        }

        // The two saves are separate, so if this one fails the submission row remains without
        // linked lines.
        await _context.SaveChangesAsync();

        // Responds 200 with the saved entity, including its generated id and totals.
        return Ok(submission);
    }
}
