/*
 * Provides create, read, update and delete endpoints for cost centers directly against the
 * database context. Reads return the whole table sorted by code or a single row by key. Updates
 * overwrite the stored row with the posted entity. Deletes are refused while journal lines or
 * budgets still reference the cost center.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class CostCentersController : ControllerBase
    {
        private readonly CompanyDbContext _context;

        public CostCentersController(CompanyDbContext context)
        {
            _context = context;
        }

        // GET: api/CostCenters
        [HttpGet]
        public async Task<ActionResult<IEnumerable<CostCenter>>> GetCostCenters()
        {
            // Sorting by code rather than by id keeps the listing in a stable, human-readable
            // order.
            return await _context.CostCenters.OrderBy(c => c.CostCenterCode).ToListAsync();
        }

        // GET: api/CostCenters/{id}
        [HttpGet("{id}")]
        public async Task<ActionResult<CostCenter>> GetCostCenter(Guid id)
        {
            // FindAsync looks up by primary key, so the id must be the CostCenterId key value.
            var costCenter = await _context.CostCenters.FindAsync(id);

            if (costCenter == null)
            {
                return NotFound();
            }

            return costCenter;
        }

        // POST: api/CostCenters
        [HttpPost]
        public async Task<ActionResult<CostCenter>> PostCostCenter(CostCenter costCenter)
        {
            _context.CostCenters.Add(costCenter);
            await _context.SaveChangesAsync();

            // The 201 response carries a Location header built from GetCostCenter and the id saved
            // with the entity.
            return CreatedAtAction(nameof(GetCostCenter), new { id = costCenter.CostCenterId }, costCenter);
        }

        // PUT: api/CostCenters/{id}
        [HttpPut("{id}")]
        public async Task<IActionResult> PutCostCenter(Guid id, CostCenter costCenter)
        {
            // The route id and body id must agree, or the request is rejected before anything is
            // tracked.
            if (id != costCenter.CostCenterId)
            {
                return BadRequest();
            }

            // Marking the entity Modified writes every mapped column on save, so properties left
            // out of the request body overwrite stored values with their defaults.
            _context.Entry(costCenter).State = EntityState.Modified;

            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // A concurrency failure is treated as a 404 only when the row no longer exists;
                // otherwise the exception is rethrown.
                if (!CostCenterExists(id))
                {
                    return NotFound();
                }
                else
                {
                    throw;
                }
            }

            return NoContent();
        }

        // DELETE: api/CostCenters/{id}
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteCostCenter(Guid id)
        {
            var costCenter = await _context.CostCenters.FindAsync(id);
            if (costCenter == null)
            {
                return NotFound();
            }

            // Check for foreign key references in JournalLines
            var hasTransactions = await _context.JournalLines.AnyAsync(l => l.CostCenterId == id);
            if (hasTransactions)
            {
                return BadRequest("Cannot delete cost center because it has transaction history. Try deactivating it instead.");
            }

            // Check for foreign key references in GlBudgets
            var hasBudgets = await _context.GlBudgets.AnyAsync(b => b.CostCenterId == id);
            if (hasBudgets)
            {
                return BadRequest("Cannot delete cost center because it has budgets captured. Remove its budgets on Budget Setup or deactivate it instead.");
            }

            _context.CostCenters.Remove(costCenter);
            await _context.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// Runs a synchronous existence query and is only called from the concurrency handler
        /// above.
        /// </summary>
        private bool CostCenterExists(Guid id)
        {
            return _context.CostCenters.Any(e => e.CostCenterId == id);
        }
    }
}
