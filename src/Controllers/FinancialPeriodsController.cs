/*
 * Exposes HTTP endpoints, for authorized callers, that read and maintain financial years and their
 * monthly periods through the injected CompanyDbContext. Reads return years newest first, with
 * periods in period-number order. Generation builds a year and twelve contiguous month periods,
 * stored in a single save. Each period has one closed flag per subsystem plus a VAT flag, and the
 * toggle endpoint enforces an order: VAT closes only after every other system, and other systems
 * reopen only while VAT is open. A year can be closed only when every period's VAT flag is closed,
 * and a period's IsClosed flag follows its VAT flag.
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
    public class FinancialPeriodsController : ControllerBase
    {
        /// <summary>
        /// Every action reads or changes entities through this context and persists them with a
        /// single SaveChangesAsync at the end.
        /// </summary>
        private readonly CompanyDbContext _context;

        public FinancialPeriodsController(CompanyDbContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<FinancialPeriod>>> GetFinancialPeriods()
        {
            // Sorts newest year first, then by period number within a year; periods without a
            // loaded year sort as DateTime.MinValue, so they come after all dated ones.
            return await _context.FinancialPeriods
                .Include(p => p.FinancialYear) // Explicitly include nav property
                .OrderByDescending(p => p.FinancialYear != null ? p.FinancialYear.StartDate : DateTime.MinValue) 
                .ThenBy(p => p.PeriodNumber)   
                .ToListAsync();
        }

        [HttpGet("years")]
        public async Task<ActionResult<IEnumerable<FinancialYear>>> GetFinancialYears()
        {
            // Only the year order comes from the query; the periods inside each year are ordered
            // in memory below.
            var years = await _context.FinancialYears
                .Include(y => y.Periods)
                .OrderByDescending(y => y.StartDate)
                .ToListAsync();

            // Sort each year's periods by period number after fetching
            foreach (var year in years)
            {
                // Replaces the loaded collection with a sorted list, so the response lists periods
                // 1 to 12 in order whatever order the database returned them in.
                year.Periods = year.Periods.OrderBy(p => p.PeriodNumber).ToList();
            }

            return years;
        }

        [HttpGet("Active")]
        public async Task<ActionResult<FinancialPeriod>> GetActivePeriod([FromQuery] DateTime date)
        {
            // SpecifyKind relabels the value as UTC without shifting its clock time, so a query of
            // 2024-02-29T15:00 is treated as 15:00 UTC.
            var utcDate = DateTime.SpecifyKind(date, DateTimeKind.Utc);
            // The start is compared with the full timestamp but the end with the date alone,
            // because ends are stored at midnight of their last day. For the example above, the
            // February period (1 Feb to 29 Feb 00:00) matches because 29 Feb 00:00 >= 29 Feb
            // 00:00. If several periods match, the first row the database returns is used.
            var activePeriod = await _context.FinancialPeriods
                .FirstOrDefaultAsync(p => p.StartDate <= utcDate && p.EndDate >= utcDate.Date);

            if (activePeriod == null)
            {
                return NotFound("No financial period found for this date.");
            }

            return activePeriod;
        }

        [HttpGet("open")]
        public async Task<ActionResult<IEnumerable<FinancialPeriod>>> GetOpenPeriods()
        {
            // Here "open" means only that the GL flag is not closed; the other subsystem flags are
            // ignored.
            return await _context.FinancialPeriods
                .Include(p => p.FinancialYear)
                .Where(p => !p.IsGlClosed)
                .OrderByDescending(p => p.FinancialYear != null ? p.FinancialYear.StartDate : DateTime.MinValue) 
                .ThenBy(p => p.PeriodNumber)
                .ToListAsync();
        }

        /// <summary>
        /// Request body for generation; only the year and month of StartDate are used.
        /// </summary>
        public class GenerateYearDto
        {
            public string YearName { get; set; } = string.Empty;
            public DateTime StartDate { get; set; } // Any date inside the target month
        }

        [HttpPost("years/generate")]
        public async Task<ActionResult<FinancialYear>> GenerateFinancialYear([FromBody] GenerateYearDto dto)
        {
            if (string.IsNullOrWhiteSpace(dto.YearName)) return BadRequest("Year Name is required.");

            // Normalize to first of month in UTC
            var anchor = dto.StartDate;
            // Day and time are discarded: a StartDate of 15 Mar 2024 gives a start of 1 Mar 2024
            // 00:00 UTC and, from the next line, an end of 28 Feb 2025.
            var trueStart = new DateTime(anchor.Year, anchor.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            var trueEnd = trueStart.AddYears(1).AddDays(-1);

            var financialYear = new FinancialYear
            {
                YearName = dto.YearName,
                StartDate = trueStart,
                EndDate = trueEnd,
                IsClosed = false
            };

            // The year is added before its periods; periods added to its collection afterwards are
            // still inserted, together with the year, by the one SaveChangesAsync.
            _context.FinancialYears.Add(financialYear);

            // Generate exactly 12 periods spanning 12 contiguous calendar months
            for (int i = 1; i <= 12; i++)
            {
                // With the March start, i = 1 gives 1 Mar 2024 and i = 12 gives 1 Feb 2025, so the
                // twelfth period ends on the year's end date.
                var periodStart = trueStart.AddMonths(i - 1);
                // Period ends are midnight of the last day, and the active lookup compares ends by
                // date so later times that day still match; e.g. the period from 1 Feb 2024 ends on 29 Feb 2024.
                var periodEnd = periodStart.AddMonths(1).AddDays(-1);

                // PeriodName is formatted with the current culture, e.g. "March 2024" under an
                // English culture.
                financialYear.Periods.Add(new FinancialPeriod
                {
                    PeriodNumber = i,
                    PeriodName = periodStart.ToString("MMMM yyyy"),
                    StartDate = periodStart,
                    EndDate = periodEnd,
                    IsClosed = false
                });
            }

            await _context.SaveChangesAsync();
            return Ok(financialYear);
        }

        [HttpPut("years/{id}/toggle-close")]
        public async Task<IActionResult> ToggleCloseYear(Guid id)
        {
            // Periods are loaded because closing the year checks each of them.
            var year = await _context.FinancialYears
                .Include(y => y.Periods)
                .FirstOrDefaultAsync(y => y.FinancialYearId == id);

            if (year == null) return NotFound("Financial Year not found.");

            // Validation: Can only close if all periods are closed
            if (!year.IsClosed)
            {
                // Only the VAT flag is tested, because closing VAT through the toggle endpoint
                // already requires every other flag to be closed. A year with no periods passes
                // this check.
                if (year.Periods.Any(p => !p.IsVatClosed))
                {
                    return BadRequest("All monthly periods (including VAT) must be closed before the financial year can be closed.");
                }
                year.IsClosed = true;
            }
            else
            {
                // Reopening the year leaves every period's flags as they are.
                year.IsClosed = false; // Re-opening the year is permitted
            }

            await _context.SaveChangesAsync();
            return Ok(new { Message = $"Fiscal Year {year.YearName} is now {(year.IsClosed ? "Closed" : "Open")}.", year.IsClosed });
        }

        [HttpPut("periods/{id}/toggle-close")]
        public async Task<IActionResult> ToggleClosePeriod(Guid id, [FromQuery] string system)
        {
            var period = await _context.FinancialPeriods.FindAsync(id);
            if (period == null) return NotFound("Financial Period not found.");

            // A missing system parameter stays null and falls through to the default case, which
            // returns BadRequest.
            system = system?.ToUpper();

            bool isNowOpen = false;

            switch (system)
            {
                case "GL":
                    // Each non-VAT case flips its own flag and records whether that system ended
                    // up open, for the VAT check after the switch.
                    period.IsGlClosed = !period.IsGlClosed;
                    isNowOpen = !period.IsGlClosed;
                    break;
                case "CUSTOMERS":
                    period.IsCustomersClosed = !period.IsCustomersClosed;
                    isNowOpen = !period.IsCustomersClosed;
                    break;
                case "SUPPLIERS":
                    period.IsSuppliersClosed = !period.IsSuppliersClosed;
                    isNowOpen = !period.IsSuppliersClosed;
                    break;
                case "INVENTORY":
                    period.IsInventoryClosed = !period.IsInventoryClosed;
                    isNowOpen = !period.IsInventoryClosed;
                    break;
                case "LOADING":
                    period.IsLoadingClosed = !period.IsLoadingClosed;
                    isNowOpen = !period.IsLoadingClosed;
                    break;
                case "DIESEL":
                    period.IsDieselClosed = !period.IsDieselClosed;
                    isNowOpen = !period.IsDieselClosed;
                    break;
                case "WASHBAY":
                    period.IsWashbayClosed = !period.IsWashbayClosed;
                    isNowOpen = !period.IsWashbayClosed;
                    break;
                case "MAINTENANCE":
                    period.IsMaintenanceClosed = !period.IsMaintenanceClosed;
                    isNowOpen = !period.IsMaintenanceClosed;
                    break;
                case "FIXEDASSETS":
                    period.IsFixedAssetsClosed = !period.IsFixedAssetsClosed;
                    isNowOpen = !period.IsFixedAssetsClosed;
                    break;
                case "VAT":
                    // Closing VAT requires all nine other flags to be closed; reopening VAT has no
                    // precondition.
                    if (!period.IsVatClosed)
                    {
                        // Strict validation: Every other system MUST be closed before VAT!
                        if (!period.IsGlClosed || !period.IsCustomersClosed || !period.IsSuppliersClosed || 
                            !period.IsInventoryClosed || !period.IsLoadingClosed || !period.IsDieselClosed || 
                            !period.IsWashbayClosed || !period.IsMaintenanceClosed || !period.IsFixedAssetsClosed)
                        {
                            return BadRequest("All systems must be closed before closing VAT for the month.");
                        }
                        period.IsVatClosed = true;
                    }
                    else
                    {
                        period.IsVatClosed = false;
                    }
                    break;
                default:
                    return BadRequest("Invalid system name.");
            }

            // To open any system other than VAT, VAT must already be open
            if (system != "VAT" && isNowOpen && period.IsVatClosed)
            {
                // The flag has already been flipped in memory, but returning here skips
                // SaveChangesAsync, so this request does not save it. Closing a system while VAT
                // is closed is still allowed, because isNowOpen is then false.
                return BadRequest("Must open VAT before opening other systems.");
            }

            // Backwards Compatibility: Sync the globally closed state
            period.IsClosed = period.IsVatClosed;

            // Saves the flipped flag and IsClosed; after any successful toggle, IsClosed equals
            // IsVatClosed.
            await _context.SaveChangesAsync();
            return Ok(period);
        }

        [HttpPut("periods/{id}/close-all")]
        public async Task<IActionResult> CloseAllSystems(Guid id)
        {
            // Sets every flag without the toggle endpoint's ordering checks, so it succeeds from
            // any starting state, and repeating it changes nothing.
            var period = await _context.FinancialPeriods.FindAsync(id);
            if (period == null) return NotFound("Financial Period not found.");

            // Close all systems including VAT
            period.IsGlClosed = true;
            period.IsCustomersClosed = true;
            period.IsSuppliersClosed = true;
            period.IsInventoryClosed = true;
            period.IsLoadingClosed = true;
            period.IsDieselClosed = true;
            period.IsWashbayClosed = true;
            period.IsMaintenanceClosed = true;
            period.IsFixedAssetsClosed = true;
            
            period.IsVatClosed = true;
            // Setting IsClosed as well keeps it equal to IsVatClosed, matching the toggle
            // endpoint.
            period.IsClosed = true;

            await _context.SaveChangesAsync();
            return Ok(period);
        }

        [HttpDelete("years/{id}")]
        public async Task<IActionResult> DeleteFinancialYear(Guid id)
        {
            // No closed-state check is made, so a closed year is deleted the same way as an open
            // one.
            var fy = await _context.FinancialYears.FindAsync(id);
            if (fy == null) return NotFound("Financial Year not found.");

            _context.FinancialYears.Remove(fy);
            await _context.SaveChangesAsync();

            // Returns 204 with no body on success.
            return NoContent();
        }
    }
}
