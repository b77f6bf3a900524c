/*
 * Exposes create, read, update and delete endpoints over the Warehouses set of the injected
 * CompanyDbContext, open only to authenticated callers. Each action saves right away, so every
 * request is its own unit of work. Updates attach the client's whole entity as modified instead of
 * loading the stored row first. Deletion is refused while any InventoryStocks row for that
 * warehouse still has QuantityOnhand above zero.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class WarehousesController : ControllerBase
    {
        private readonly CompanyDbContext _context;

        public WarehousesController(CompanyDbContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<Warehouse>>> GetWarehouses()
        {
            return await _context.Warehouses.ToListAsync();
        }

        [HttpGet("{id}")]
        public async Task<ActionResult<Warehouse>> GetWarehouse(Guid id)
        {
            var warehouse = await _context.Warehouses.FindAsync(id);

            if (warehouse == null)
            {
                return NotFound();
            }

            return warehouse;
        }

        [HttpPost]
        public async Task<ActionResult<Warehouse>> CreateWarehouse(Warehouse warehouse)
        {
            _context.Warehouses.Add(warehouse);
            await _context.SaveChangesAsync();

            // Returns 201 with a Location header that points at GetWarehouse, using the
            // WarehouseId the entity holds after saving.
            return CreatedAtAction(nameof(GetWarehouse), new { id = warehouse.WarehouseId }, warehouse);
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateWarehouse(Guid id, Warehouse warehouse)
        {
            // The route id must equal the body's key, so a body for one warehouse can't be written
            // under another warehouse's URL.
            if (id != warehouse.WarehouseId)
            {
                return BadRequest();
            }

            // Marks every property as modified, so any field the client leaves out is written back
            // as its default value.
            _context.Entry(warehouse).State = EntityState.Modified;

            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                // A concurrency failure with no matching row means the warehouse was removed in
                // the meantime, which gives 404; any other conflict is rethrown.
                if (!WarehouseExists(id))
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

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteWarehouse(Guid id)
        {
            var warehouse = await _context.Warehouses.FindAsync(id);
            if (warehouse == null)
            {
                return NotFound();
            }

            // Only rows with positive stock block deletion; stock rows at zero or below don't stop
            // it here.
            var hasStock = await _context.InventoryStocks.AnyAsync(s => s.WarehouseId == id && s.QuantityOnhand > 0);
            if (hasStock)
            {
                return BadRequest("Cannot delete warehouse with items in stock.");
            }

            _context.Warehouses.Remove(warehouse);
            await _context.SaveChangesAsync();

            return NoContent();
        }

        /// <summary>
        /// Synchronous existence check, called only after a failed save to tell a missing row apart
        /// from a real conflict.
        /// </summary>
        private bool WarehouseExists(Guid id)
        {
            return _context.Warehouses.Any(e => e.WarehouseId == id);
        }
    }
}
