/*
 * Serves an authenticated HTTP API for fixed assets, their categories and their financing
 * schedules. Reads and category edits go straight to CompanyDbContext with eager-loaded navigation
 * properties. Creation, updates, previews, depreciation runs, disposal and schedule adjustments
 * are handed to FixedAssetService. Most of those service calls are wrapped so that any exception
 * becomes a 400 response carrying its message. Deleting an asset gathers its journal entries,
 * depreciation rows and financing schedule lines and removes them together with the asset in a
 * single save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.Accounting;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Controllers
{
    /// <summary>
    /// Applied at class level, so every action below requires an authenticated caller.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class FixedAssetsController : ControllerBase
    {
        private readonly CompanyDbContext _context;
        private readonly FixedAssetService _service;

        public FixedAssetsController(CompanyDbContext context, FixedAssetService service)
        {
            _context = context;
            _service = service;
        }

        // GET: api/FixedAssets
        [HttpGet]
        public async Task<ActionResult<IEnumerable<FixedAsset>>> GetFixedAssets()
        {
            // Newest purchases come first; the depreciation rows are not loaded here, unlike in
            // the single-asset read.
            return await _context.FixedAssets
                .Include(a => a.AssetCategory)
                .Include(a => a.BankAccount)
                .Include(a => a.LiabilityAccount)
                .OrderByDescending(a => a.PurchaseDate)
                .ToListAsync();
        }

        // GET: api/FixedAssets/5
        [HttpGet("{id}")]
        public async Task<ActionResult<FixedAsset>> GetFixedAsset(Guid id)
        {
            // Also loads Depreciations, so the single-asset response carries its depreciation
            // history.
            var fixedAsset = await _context.FixedAssets
                .Include(a => a.AssetCategory)
                .Include(a => a.BankAccount)
                .Include(a => a.LiabilityAccount)
                .Include(a => a.Depreciations)
                .FirstOrDefaultAsync(a => a.AssetId == id);

            if (fixedAsset == null)
            {
                return NotFound();
            }

            return fixedAsset;
        }

        // POST: api/FixedAssets/preview-calculations
        [HttpPost("preview-calculations")]
        public async Task<ActionResult<FixedAssetCalculationPreviewDto>> PreviewCalculations([FromBody] FixedAsset fixedAsset)
        {
            try
            {
                // Any exception from the preview is turned into a 400 with the exception message
                // rather than a server error.
                var result = await _service.PreviewCalculationsAsync(fixedAsset);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        // POST: api/FixedAssets
        [HttpPost]
        public async Task<ActionResult<FixedAsset>> PostFixedAsset(FixedAsset fixedAsset)
        {
            try
            {
                var createdAsset = await _service.CreateAssetAsync(fixedAsset);
                // Returns 201 with a Location header built from GetFixedAsset and the AssetId that
                // the service assigned.
                return CreatedAtAction(nameof(GetFixedAsset), new { id = createdAsset.AssetId }, createdAsset);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }
        
        // PUT: api/FixedAssets/5
        [HttpPut("{id}")]
        public async Task<IActionResult> PutFixedAsset(Guid id, FixedAsset fixedAsset)
        {
            // The route id must equal the body's AssetId; a mismatch returns 400 before the
            // service is called.
            if (id != fixedAsset.AssetId)
            {
                return BadRequest();
            }
            
            try 
            {
                var updatedAsset = await _service.UpdateAssetWithConfirmationAsync(id, fixedAsset);
                return Ok(updatedAsset);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        // DELETE: api/FixedAssets/5
        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteFixedAsset(Guid id)
        {
            try
            {
                // Depreciations and FinancingSchedules are eagerly loaded so that they can be
                // passed to RemoveRange below.
                var asset = await _context.FixedAssets
                    .Include(a => a.Depreciations)
                    .Include(a => a.FinancingSchedules)
                    .FirstOrDefaultAsync(a => a.AssetId == id);

                if (asset == null) return NotFound();

                // Matches entries by reference text. For an AssetNumber of "A1" this selects
                // "OPN-A1", "REG-A1" and any reference starting "DEP-A1-", such as "DEP-A1-3". The
                // trailing hyphen keeps "DEP-A10-3" from matching.
                var journalEntries = await _context.JournalEntries
                    .Include(j => j.Lines)
                    .Where(j => j.Reference == string.Format("OPN-{0}", asset.AssetNumber) ||
                                j.Reference == string.Format("REG-{0}", asset.AssetNumber) ||
                                j.Reference.StartsWith(string.Format("DEP-{0}-", asset.AssetNumber)))
                    .ToListAsync();

                if (journalEntries.Any())
                {
                    // Lines are included in the query, so each entry's lines are loaded and
                    // tracked alongside the entries being removed.
                    _context.JournalEntries.RemoveRange(journalEntries);
                }

                _context.FixedAssetDepreciations.RemoveRange(asset.Depreciations);
                _context.AssetFinancingSchedules.RemoveRange(asset.FinancingSchedules);
                _context.FixedAssets.Remove(asset);

                // All the removals are staged first and written in this one SaveChangesAsync call,
                // so they are committed together.
                await _context.SaveChangesAsync();

                return NoContent();
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }
        
        [HttpPost("run-depreciation")]
        public async Task<IActionResult> RunDepreciation([FromBody] DepreciationRunRequest request)
        {
            try
            {
                // Only the FinancialPeriodId from the request reaches the service, and its result
                // is returned unchanged.
                var result = await _service.RunDepreciationForPeriodAsync(request.FinancialPeriodId);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPost("{id}/dispose")]
        public async Task<IActionResult> DisposeAsset(Guid id, [FromBody] AssetDisposalRequest request)
        {
            try 
            {
                // The response is a fixed success object; details of the disposal are not echoed
                // back.
                await _service.DisposeAssetAsync(id, request.DisposalDate, request.Proceeds, request.BankAccountId);
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        // GET: api/FixedAssets/categories
        [HttpGet("categories")]
        public async Task<ActionResult<IEnumerable<FixedAssetCategory>>> GetCategories()
        {
            // Loads the cost, accumulated depreciation and expense account navigations for each
            // category.
            return await _context.FixedAssetCategories
                .Include(c => c.AssetCostAccount)
                .Include(c => c.AccumulatedDepreciationAccount)
                .Include(c => c.DepreciationExpenseAccount)
                .ToListAsync();
        }

        // POST: api/FixedAssets/categories
        [HttpPost("categories")]
        public async Task<ActionResult<FixedAssetCategory>> PostCategory(FixedAssetCategory category)
        {
            // The body is saved exactly as sent, with no try/catch, so a database error propagates
            // out of the action.
            _context.FixedAssetCategories.Add(category);
            await _context.SaveChangesAsync();
            return Ok(category);
        }

         // PUT: api/FixedAssets/categories/{id}
        [HttpPut("categories/{id}")]
        public async Task<IActionResult> PutCategory(int id, FixedAssetCategory category)
        {
             // A body id of 0 is accepted for any route id. With route 7, a body id of 0 proceeds
             // while a body id of 5 returns 400.
             if (category.AssetCategoryId != 0 && id != category.AssetCategoryId)
            {
                return BadRequest();
            }
            
             // Values are copied onto the tracked entity, so only the fields assigned below
             // change; any other column keeps its stored value.
             var existing = await _context.FixedAssetCategories.FindAsync(id);
             if (existing == null) return NotFound();

             existing.Name = category.Name;
             existing.DepreciationMethod = category.DepreciationMethod;
             existing.DepreciationRate = category.DepreciationRate;
             
             // Update Tax fields
             existing.TaxDepreciationMethod = category.TaxDepreciationMethod;
             existing.TaxDepreciationRate = category.TaxDepreciationRate;
             
             existing.AssetCostAccountId = category.AssetCostAccountId;
             existing.AccumulatedDepreciationAccountId = category.AccumulatedDepreciationAccountId;
             existing.DepreciationExpenseAccountId = category.DepreciationExpenseAccountId;

             try
             {
                  await _context.SaveChangesAsync();
             }
             catch (DbUpdateConcurrencyException)
             {
                 // On a concurrency conflict, a category that no longer exists yields 404; any
                 // other conflict is rethrown.
                 if (!CategoryExists(id)) return NotFound();
                 else throw;
             }

             return NoContent();
        }

        // GET: api/FixedAssets/{id}/schedule
        [HttpGet("{id}/schedule")]
        public async Task<ActionResult<IEnumerable<AssetFinancingSchedule>>> GetAssetSchedule(Guid id)
        {
            // An unknown asset id gives an empty list rather than 404; lines are ordered by
            // PaymentNumber.
            return await _context.AssetFinancingSchedules
                .Where(s => s.AssetId == id)
                .OrderBy(s => s.PaymentNumber)
                .ToListAsync();
        }

        // POST: api/FixedAssets/{id}/toggle-skip/{paymentNumber}
        [HttpPost("{id}/toggle-skip/{paymentNumber}")]
        public async Task<IActionResult> ToggleSkipPayment(Guid id, int paymentNumber)
        {
            var schedule = await _context.AssetFinancingSchedules
                .FirstOrDefaultAsync(s => s.AssetId == id && s.PaymentNumber == paymentNumber);

            if (schedule == null) return NotFound("Payment line not found.");

            // The flag is flipped and saved before the recalculation call, which is given this
            // payment number as its starting point. This action has no try/catch, so failures
            // propagate.
            schedule.IsSkipPayment = !schedule.IsSkipPayment;
            await _context.SaveChangesAsync();

            // Recalculate schedule from this point onwards
            await _service.RecalculateScheduleAsync(id, paymentNumber);

            return Ok(new { success = true });
        }

        // POST: api/FixedAssets/{id}/adjust-interest
        [HttpPost("{id}/adjust-interest")]
        public async Task<IActionResult> AdjustInterestRate(Guid id, [FromBody] InterestAdjustmentRequest request)
        {
            try
            {
                // The new rate and the payment number it takes effect from are passed through
                // without validation here.
                await _service.AdjustInterestRateAsync(id, request.EffectivePaymentNumber, request.NewInterestRate);
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        // POST: api/FixedAssets/{id}/adjust-payment
        [HttpPost("{id}/adjust-payment")]
        public async Task<IActionResult> AdjustPaymentAmount(Guid id, [FromBody] PaymentAmountAdjustmentRequest request)
        {
            try
            {
                // The end payment number and rebalance flag are forwarded unchanged, along with
                // the new total for the given payment.
                await _service.AdjustPaymentAmountAsync(
                    id, 
                    request.PaymentNumber, 
                    request.NewTotalPayment, 
                    request.EndPaymentNumber, 
                    request.RebalanceRemainingSchedule);
                return Ok(new { success = true });
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        private bool FixedAssetExists(Guid id)
        {
            return _context.FixedAssets.Any(e => e.AssetId == id);
        }
        
        /// <summary>
        /// Runs a synchronous existence query; it is used only after a concurrency exception in
        /// PutCategory.
        /// </summary>
        private bool CategoryExists(int id)
        {
            return _context.FixedAssetCategories.Any(e => e.AssetCategoryId == id);
        }
    }
}
