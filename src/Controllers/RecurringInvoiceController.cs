/*
 * Serves an authenticated REST API for recurring invoice templates: list, fetch, create, update
 * and delete, plus a batch run for a given month. The create, update and delete actions work
 * directly on the injected CompanyDbContext and save their changes in one SaveChangesAsync call.
 * The run action passes month and year to RecurringInvoiceService and returns the transaction list
 * it produces. An update copies header fields onto the tracked template and replaces its whole
 * line collection.
 */
using System;
using System.Linq;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Threading.Tasks;
using Talnomex.Backend.Models;
using Talnomex.Backend.Data;
using Talnomex.Backend.Services.Accounting;
using Talnomex.Backend.Models.Dtos;
using Microsoft.AspNetCore.Authorization;

namespace Talnomex.Backend.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class RecurringInvoiceController : ControllerBase
    {
        private readonly CompanyDbContext _context;
        private readonly RecurringInvoiceService _recurringService;

        public RecurringInvoiceController(CompanyDbContext context, RecurringInvoiceService recurringService)
        {
            _context = context;
            _recurringService = recurringService;
        }

        // GET: api/RecurringInvoice
        [HttpGet]
        public async Task<ActionResult<IEnumerable<RecurringInvoice>>> GetTemplates()
        {
            // The list loads customer, currency and lines with each template and sorts the results
            // by template name.
            return await _context.RecurringInvoices
                .Include(t => t.Customer)
                .Include(t => t.Currency)
                .Include(t => t.Lines)
                .OrderBy(t => t.TemplateName)
                .ToListAsync();
        }

        // GET: api/RecurringInvoice/5
        [HttpGet("{id}")]
        public async Task<ActionResult<RecurringInvoice>> GetTemplate(Guid id)
        {
            // Unlike the list, a single template comes back with currency and lines but without
            // its customer.
            var template = await _context.RecurringInvoices
                .Include(t => t.Currency)
                .Include(t => t.Lines)
                .FirstOrDefaultAsync(t => t.RecurringInvoiceId == id);

            if (template == null) return NotFound();
            return template;
        }

        // POST: api/RecurringInvoice
        [HttpPost]
        public async Task<ActionResult<RecurringInvoice>> CreateTemplate(RecurringInvoice template)
        {
            // The template is stored with whatever lines the request body holds, and the 201
            // response points at GetTemplate for the new id.
            _context.RecurringInvoices.Add(template);
            await _context.SaveChangesAsync();
            return CreatedAtAction(nameof(GetTemplate), new { id = template.RecurringInvoiceId }, template);
        }

        // PUT: api/RecurringInvoice/5
        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateTemplate(Guid id, RecurringInvoice template)
        {
            // The route id must match the id in the body, or the request is rejected before any
            // database access.
            if (id != template.RecurringInvoiceId) return BadRequest();

            // Loading the lines here gives RemoveRange tracked rows to delete below.
            var existing = await _context.RecurringInvoices
                .Include(t => t.Lines)
                .FirstOrDefaultAsync(t => t.RecurringInvoiceId == id);

            if (existing == null) return NotFound();

            // Update header
            existing.TemplateName = template.TemplateName;
            existing.CustomerAccountId = template.CustomerAccountId;
            existing.DayOfMonth = template.DayOfMonth;
            existing.IsActive = template.IsActive;
            existing.CurrencyId = template.CurrencyId;
            existing.UseSpotRateOnRun = template.UseSpotRateOnRun;
            existing.FixedExchangeRate = template.FixedExchangeRate;
            existing.ForeignTotalGross = template.ForeignTotalGross;
            
            // The totals are stored exactly as the client sent them; nothing in this action
            // recalculates them from the lines.
            existing.TotalNet = template.TotalNet;
            existing.TotalVat = template.TotalVat;
            existing.TotalGross = template.TotalGross;

            // Simple replacement of lines
            _context.RecurringInvoiceLines.RemoveRange(existing.Lines);
            // The old lines are marked for deletion and the incoming lines are attached in their
            // place, so both changes are saved together.
            existing.Lines = template.Lines;

            await _context.SaveChangesAsync();

            return NoContent();
        }

        // DELETE: api/RecurringInvoice/5
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteTemplate(Guid id)
        {
            // FindAsync looks up the template by primary key only and does not load its lines.
            var template = await _context.RecurringInvoices.FindAsync(id);
            if (template == null) return NotFound();

            _context.RecurringInvoices.Remove(template);
            await _context.SaveChangesAsync();

            return NoContent();
        }

        // POST: api/RecurringInvoice/run?month=2&year=2026
        [HttpPost("run")]
        public async Task<ActionResult<List<CustomerTransactionDto>>> RunBatch([FromQuery] int month, [FromQuery] int year)
        {
            // Any exception thrown by the batch becomes a 400 response whose body is the exception
            // message.
            try
            {
                var result = await _recurringService.ProcessBatchAsync(month, year);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }
    }
}
