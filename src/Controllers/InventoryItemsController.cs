/*
 * Exposes an authorized REST API over inventory items stored in CompanyDbContext, covering
 * listing, fetching, creating, updating and deleting items, editing per-warehouse stock
 * thresholds, and reporting stock valuation. Creation fills any missing account ids from the
 * item's category. For non-service items it then adds a zero-quantity stock row for each active
 * warehouse in a second save. Updates compare the stored sales price with the incoming one and
 * pass a changed price to RecurringInvoiceService after saving. Deletion is refused while any
 * stock row holds a nonzero quantity.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.Accounting;

namespace Talnomex.Backend.Controllers;

[Authorize]
[ApiController]
[Route("api/[controller]")]
public class InventoryItemsController : ControllerBase
{
    private readonly CompanyDbContext _context;
    private readonly RecurringInvoiceService _recurringService;

    public InventoryItemsController(CompanyDbContext context, RecurringInvoiceService recurringService)
    {
        _context = context;
        _recurringService = recurringService;
    }

    [HttpGet]
    public async Task<ActionResult<IEnumerable<InventoryItem>>> GetItems()
    {
        // The list loads the three accounts but not each stock row's warehouse, and is sorted by
        // ItemCode.
        return await _context.InventoryItems
            .Include(i => i.Category)
            .Include(i => i.InventoryAccount)
            .Include(i => i.RevenueAccount)
            .Include(i => i.CogsAccount)
            .Include(i => i.Stocks)
            .OrderBy(i => i.ItemCode)
            .ToListAsync();
    }

    [HttpGet("{id}")]
    public async Task<ActionResult<InventoryItem>> GetItem(Guid id)
    {
        // The single fetch loads stocks with their warehouses but none of the account navigations.
        var item = await _context.InventoryItems
            .Include(i => i.Category)
            .Include(i => i.Stocks)
                .ThenInclude(s => s.Warehouse)
            .FirstOrDefaultAsync(i => i.ItemId == id);

        if (item == null)
        {
            return NotFound();
        }

        return item;
    }

    [HttpPost]
    public async Task<ActionResult<InventoryItem>> CreateItem(InventoryItem item)
    {
        // Inherit accounts from Category if not specified
        var category = await _context.InventoryCategories.FindAsync(item.CategoryId);
        if (category != null)
        {
            // ??= only fills accounts left null, so an account sent by the client is kept; with an
            // unknown CategoryId all accounts stay as sent.
            item.InventoryAccountId ??= category.DefaultInventoryAccountId;
            item.RevenueAccountId ??= category.DefaultRevenueAccountId;
            item.CogsAccountId ??= category.DefaultCogsAccountId;
        }

        _context.InventoryItems.Add(item);
        // This save and the stock save below are separate, so if the second fails the item remains
        // stored without stock rows.
        await _context.SaveChangesAsync();

        // Initialize stock records for all active warehouses if not a service
        if (!item.IsService)
        {
            // Only warehouses active now get a row; none are added here for warehouses activated
            // later.
            var warehouses = await _context.Warehouses.Where(w => w.IsActive).ToListAsync();
            foreach (var warehouse in warehouses)
            {
                _context.InventoryStocks.Add(new InventoryStock
                {
                    InventoryItemId = item.ItemId,
                    WarehouseId = warehouse.WarehouseId,
                    QuantityOnhand = 0,
                    MinimumStock = 0,
                    ReorderLevel = 0
                });
            }
            await _context.SaveChangesAsync();
        }

        return CreatedAtAction(nameof(GetItem), new { id = item.ItemId }, item);
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> UpdateItem(Guid id, InventoryItem item)
    {
        if (id != item.ItemId)
        {
            return BadRequest();
        }

        // AsNoTracking keeps this copy untracked, otherwise attaching the incoming instance with
        // the same key below would conflict.
        var oldItem = await _context.InventoryItems.AsNoTracking().FirstOrDefaultAsync(i => i.ItemId == id);
        if (oldItem == null)
        {
            return NotFound();
        }

        bool priceChanged = oldItem.SalesPrice != item.SalesPrice;

        // Marks every scalar property modified, so each column is overwritten with the request's
        // values, including fields the client omitted.
        _context.Entry(item).State = EntityState.Modified;

        try
        {
            await _context.SaveChangesAsync();

            if (priceChanged)
            {
                // Runs only after the save succeeds; if the sync throws, the item change is
                // already persisted.
                await _recurringService.SyncPricesAsync(id, item.SalesPrice);
            }
        }
        catch (DbUpdateConcurrencyException)
        {
            // A concurrency failure for a row deleted meanwhile becomes 404; any other cause is
            // rethrown.
            if (!ItemExists(id))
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

    [HttpPut("stocks/{stockId}")]
    public async Task<IActionResult> UpdateStockLevels(Guid stockId, [FromBody] StockLevelsUpdateDto dto)
    {
        var stock = await _context.InventoryStocks.FindAsync(stockId);
        if (stock == null)
        {
            return NotFound();
        }

        // Only the thresholds change; QuantityOnhand is never set through this endpoint.
        stock.MinimumStock = dto.MinimumStock;
        stock.ReorderLevel = dto.ReorderLevel;

        await _context.SaveChangesAsync();
        return NoContent();
    }

    [HttpDelete("{id}")]
    public async Task<IActionResult> DeleteItem(Guid id)
    {
        var item = await _context.InventoryItems
            .Include(i => i.Stocks)
            .FirstOrDefaultAsync(i => i.ItemId == id);
        
        if (item == null)
        {
            return NotFound();
        }

        // Business Rule: Block delete if quantity is non-zero in ANY site
        if (item.Stocks.Any(s => s.QuantityOnhand != 0))
        {
            return BadRequest("Cannot delete item with remaining stock.");
        }

        _context.InventoryItems.Remove(item);
        await _context.SaveChangesAsync();

        return NoContent();
    }

    [HttpGet("valuation")]
    public async Task<ActionResult> GetValuation()
    {
        var items = await _context.InventoryItems
            .Include(i => i.Category)
            .Include(i => i.Stocks)
            .Where(i => !i.IsService)
            .ToListAsync();

        // Example: stocks of 3 and 2 at AverageCostPrice 4.50 give TotalQuantity 5 and TotalValue
        // 22.50. The projection is lazy, so each Sum below re-runs it in memory.
        var valuation = items.Select(i => new
        {
            i.ItemId,
            i.ItemCode,
            Description = i.Description,
            Category = i.Category?.Name,
            UnitPrice = i.AverageCostPrice,
            TotalQuantity = i.Stocks.Sum(s => s.QuantityOnhand),
            TotalValue = i.Stocks.Sum(s => s.QuantityOnhand) * i.AverageCostPrice
        });

        // Company totals add the per-item values computed above; GeneratedAt is UTC.
        return Ok(new
        {
            Items = valuation,
            TotalCompanyValue = valuation.Sum(v => v.TotalValue),
            TotalCompanyQuantity = valuation.Sum(v => v.TotalQuantity),
            GeneratedAt = DateTime.UtcNow
        });
    }

    private bool ItemExists(Guid id)
    {
        // Runs a synchronous query, used only from the concurrency handler.
        return _context.InventoryItems.Any(e => e.ItemId == id);
    }
}

/// <summary>
/// Request body for UpdateStockLevels, carrying just the two threshold values.
/// </summary>
public class StockLevelsUpdateDto
{
    public decimal MinimumStock { get; set; }
    public decimal ReorderLevel { get; set; }
}
