/*
 * Reads and saves terms-and-conditions text keyed by sales document type, working directly on the
 * database context. Reads fall back to an unsaved empty record, and saving upserts by type, so
 * this controller adds a new row only when none exists for that type.
 */
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;

namespace Talnomex.Backend.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class TermsAndConditionsController : ControllerBase
    {
        private readonly CompanyDbContext _context;

        public TermsAndConditionsController(CompanyDbContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<TermsAndConditions>>> GetAllTerms() => 
            Ok(await _context.TermsAndConditions.ToListAsync());

        [HttpGet("{type}")]
        public async Task<ActionResult<TermsAndConditions>> GetTermsByType(SalesDocumentType type)
        {
            var terms = await _context.TermsAndConditions
                .FirstOrDefaultAsync(t => t.TransactionType == type);

            // A missing type still returns 200 with an empty, unsaved record, so the client gets
            // an editable object instead of a 404.
            if (terms == null)
            {
                return Ok(new TermsAndConditions { TransactionType = type, Content = "" });
            }

            return Ok(terms);
        }
        [HttpPost]
        public async Task<ActionResult<TermsAndConditions>> SaveTerms([FromBody] TermsAndConditions dto)
        {
            var existing = await _context.TermsAndConditions
                .FirstOrDefaultAsync(t => t.TransactionType == dto.TransactionType);

            // Matching uses only TransactionType; from the body only Content is copied, and the
            // server stamps UpdatedAt in UTC.
            if (existing != null)
            {
                existing.Content = dto.Content;
                existing.UpdatedAt = DateTime.UtcNow;
                // The entity is already tracked from the query above, so its changes would be
                // saved even without this Update call.
                _context.TermsAndConditions.Update(existing);
            }
            else
            {
                existing = new TermsAndConditions
                {
                    TransactionType = dto.TransactionType,
                    Content = dto.Content,
                    UpdatedAt = DateTime.UtcNow
                };
                _context.TermsAndConditions.Add(existing);
            }

            await _context.SaveChangesAsync();
            return Ok(existing);
        }
    }
}
