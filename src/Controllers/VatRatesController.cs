/*
 * Manages dated VAT rate brackets in the database: listing them newest start first, finding the
 * one in force on a given date, and creating, editing and deleting them. Incoming dates are
 * converted to UTC before they are compared or stored, and create and update share one DTO and the
 * same start-before-end check.
 */
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class VatRatesController : ControllerBase
    {
        private readonly CompanyDbContext _context;

        public VatRatesController(CompanyDbContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<VatRate>>> GetVatRates() => 
            Ok(await _context.VatRates.OrderByDescending(v => v.StartDate).ToListAsync());

        [HttpGet("effective")]
        public async Task<ActionResult<VatRate>> GetEffectiveVatRate([FromQuery] DateTime date)
        {
            // ToUniversalTime treats an Unspecified-kind value as local time, so a bare query date
            // is shifted by the server's offset before matching.
            var targetDate = date.ToUniversalTime();
            // A bracket is active when it started on or before the date and has no end or ends on
            // or after it, with both bounds inclusive. If several match, the latest StartDate
            // wins: brackets starting on day 1 and day 90 that both cover day 120 yield the day-90
            // one.
            var rate = await _context.VatRates
                .Where(v => v.StartDate <= targetDate && (v.EndDate == null || v.EndDate >= targetDate))
                .OrderByDescending(v => v.StartDate)
                .FirstOrDefaultAsync();

            if (rate == null) return NotFound($"No active VAT rate found for the configured date {targetDate}.");
            
            return Ok(rate);
        }

        public class CreateVatRateDto
        {
            public string Name { get; set; } = string.Empty;
            public decimal Percentage { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime? EndDate { get; set; }
        }

        [HttpPost]
        public async Task<ActionResult<VatRate>> CreateVatRate([FromBody] CreateVatRateDto dto)
        {
            var startUtc = dto.StartDate.ToUniversalTime();
            DateTime? endUtc = dto.EndDate?.ToUniversalTime();

            // Equal start and end dates pass, since only a start strictly after the end is
            // rejected.
            if (endUtc.HasValue && startUtc > endUtc.Value)
                return BadRequest("End Date cannot be before Start Date.");

            var vatRate = new VatRate 
            { 
                Name = dto.Name, 
                Percentage = dto.Percentage, 
                StartDate = startUtc,
                EndDate = endUtc
            };
            _context.VatRates.Add(vatRate);
            await _context.SaveChangesAsync();
            return Ok(vatRate);
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateVatRate(Guid id, [FromBody] CreateVatRateDto dto)
        {
            // FindAsync looks up by primary key and returns a tracked entity, so assigning its
            // properties below is enough for SaveChangesAsync to persist them.
            var rate = await _context.VatRates.FindAsync(id);
            if (rate == null) return NotFound("VAT Rate bracket not found.");

            var startUtc = dto.StartDate.ToUniversalTime();
            DateTime? endUtc = dto.EndDate?.ToUniversalTime();

            if (endUtc.HasValue && startUtc > endUtc.Value)
                return BadRequest("End Date cannot be before Start Date.");

            rate.Name = dto.Name;
            rate.Percentage = dto.Percentage;
            rate.StartDate = startUtc;
            rate.EndDate = endUtc;

            await _context.SaveChangesAsync();
            return NoContent();
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteVatRate(Guid id)
        {
            var rate = await _context.VatRates.FindAsync(id);
            if (rate == null) return NotFound("VAT Rate bracket not found.");

            _context.VatRates.Remove(rate);
            await _context.SaveChangesAsync();
            return NoContent();
        }
    }
}
