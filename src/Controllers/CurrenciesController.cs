/*
 * Exposes an authorized web API for managing currencies and their dated exchange rates, with each
 * rate stored as the number of home-currency units that one foreign unit is worth. Currencies are
 * created or reactivated, edited, and then either soft- or hard-deleted, depending on whether any
 * financial records reference them. Rates are kept at one entry per currency per day by upserting
 * on the effective date. Read actions take the rate in force for a date as the newest entry on or
 * before it, with a fallback when none qualifies, and the home currency always reports 1.
 * SyncLiveRates pulls quotes from an external feed, or a second feed if the first gives nothing,
 * inverts them and upserts today's rates.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Controllers
{
    /// <summary>
    /// Every action needs an authenticated caller, and the routes resolve under api/currencies.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class CurrenciesController : ControllerBase
    {
        /// <summary>
        /// All actions share the one database context, and each action saves its own changes; the
        /// client factory and configuration are used only by SyncLiveRates.
        /// </summary>
        private readonly CompanyDbContext _context;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IConfiguration _configuration;

        public CurrenciesController(CompanyDbContext context, IHttpClientFactory httpClientFactory, IConfiguration configuration)
        {
            _context = context;
            _httpClientFactory = httpClientFactory;
            _configuration = configuration;
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<object>>> GetCurrencies([FromQuery] bool includeInactive = false)
        {
            // Each currency's full rate collection is loaded so that the rate in force and the
            // history can be worked out in memory.
            var query = _context.Currencies.Include(c => c.Rates).AsQueryable();
            
            // Filter out hidden/inactive or deleted currencies unless requested
            if (!includeInactive)
            {
                // The home currency stays in the list even if it is flagged inactive.
                query = query.Where(c => c.IsActive || c.IsHome);
            }

            // The home currency sorts first because true orders above false when descending, and
            // the rest follow alphabetically by code.
            var currencies = await query.OrderByDescending(c => c.IsHome).ThenBy(c => c.Code).ToListAsync();
            // This is local server time, and only its date part is compared below.
            var today = DateTime.Now;

            var projected = currencies.Select(c =>
            {
                // Rates are sorted newest effective date first, and ties within a day go to the
                // most recently created entry.
                var sortedRates = (c.Rates ?? new List<ExchangeRate>()).OrderByDescending(r => r.EffectiveDate).ThenByDescending(r => r.CreatedAt).ToList();
                
                // Choose the exact effective rate for today date
                var effectiveRate = !c.IsHome
                    ? sortedRates.FirstOrDefault(r => r.EffectiveDate.Date <= today.Date) ?? sortedRates.FirstOrDefault()
                    : null;

                // A foreign currency with no rates still reports a rate of 1, with Source "None"
                // and IsConfigured false, so callers can tell that the 1 is not a real rate.
                return new
                {
                    c.CurrencyId,
                    c.Code,
                    c.Symbol,
                    c.Name,
                    c.IsHome,
                    c.DecimalPlaces,
                    c.IsActive,
                    CurrentRate = c.IsHome ? 1.000000m : (effectiveRate?.Rate ?? 1.000000m),
                    EffectiveDate = effectiveRate?.EffectiveDate,
                    Source = c.IsHome ? "System Base" : (effectiveRate?.Source ?? "None"),
                    IsConfigured = c.IsHome || effectiveRate != null,
                    RateHistory = sortedRates.Take(30).Select(r => new
                    {
                        r.RateId,
                        r.CurrencyId,
                        r.Rate,
                        r.EffectiveDate,
                        r.Source,
                        r.CreatedAt
                    })
                };
            });

            return Ok(projected);
        }

        // 1. CREATE OR UPDATE CURRENCY
        [HttpPost]
        public async Task<ActionResult<Currency>> CreateCurrency([FromBody] UpsertCurrencyDto dto)
        {
            // A null code becomes empty and fails the length test. An input of " usd " trims and
            // uppercases to "USD" and passes.
            var cleanCode = (dto.Code ?? string.Empty).Trim().ToUpperInvariant();
            if (cleanCode.Length != 3) return BadRequest("Currency ISO code must be exactly 3 letters (e.g., USD, EUR, ZAR).");

            if (string.IsNullOrWhiteSpace(dto.Name)) return BadRequest("Currency name is required.");

            // Codes are compared in upper case, so an existing "usd" row would match "USD" here.
            var existing = await _context.Currencies.FirstOrDefaultAsync(c => c.Code.ToUpper() == cleanCode);
            if (existing != null)
            {
                if (!existing.IsActive)
                {
                    // Reactivate if user re-adds a deleted currency
                    existing.IsActive = true;
                    existing.Symbol = string.IsNullOrWhiteSpace(dto.Symbol) ? existing.Symbol : dto.Symbol.Trim();
                    existing.Name = dto.Name.Trim();
                    // A DecimalPlaces value outside 0..4 is pulled to the nearest bound, so 6
                    // becomes 4 and -1 becomes 0.
                    existing.DecimalPlaces = Math.Clamp(dto.DecimalPlaces, 0, 4);
                    await _context.SaveChangesAsync();
                    return Ok(existing);
                }
                // Only an inactive duplicate is revived; an active one is rejected.
                return BadRequest($"Currency '{cleanCode}' already exists.");
            }

            var currency = new Currency
            {
                Code = cleanCode,
                Symbol = string.IsNullOrWhiteSpace(dto.Symbol) ? cleanCode : dto.Symbol.Trim(),
                Name = dto.Name.Trim(),
                DecimalPlaces = Math.Clamp(dto.DecimalPlaces, 0, 4),
                IsActive = true,
                IsHome = false
            };

            // The home flag is honored only while no home currency exists; otherwise the currency
            // is quietly created as foreign.
            if (dto.IsHome && !await _context.Currencies.AnyAsync(c => c.IsHome))
            {
                currency.IsHome = true;
                // This only stages the setting change on the context, and the SaveChangesAsync
                // below writes it in the same save as the new currency.
                await SyncSystemHomeCurrencySettingAsync(cleanCode);
            }

            _context.Currencies.Add(currency);
            await _context.SaveChangesAsync();

            // Seed the initial exchange rate for foreign currency if requested
            if (!currency.IsHome && dto.InitialRate.HasValue && dto.InitialRate.Value > 0)
            {
                // The rate is added after the currency has been saved, using the CurrencyId it
                // carries after that save. A rate of 0 or less, or no rate, seeds nothing.
                _context.ExchangeRates.Add(new ExchangeRate
                {
                    CurrencyId = currency.CurrencyId,
                    Rate = Math.Round(dto.InitialRate.Value, 6),
                    EffectiveDate = DateTime.Today,
                    Source = "Manual",
                    CreatedAt = DateTime.UtcNow
                });
                await _context.SaveChangesAsync();
            }

            return CreatedAtAction(nameof(GetCurrencies), new { id = currency.CurrencyId }, currency);
        }

        [HttpPut("{id}")]
        public async Task<IActionResult> UpdateCurrency(Guid id, [FromBody] UpsertCurrencyDto dto)
        {
            // Code and IsHome are never changed by this action.
            var currency = await _context.Currencies.FindAsync(id);
            if (currency == null) return NotFound("Currency not found.");

            if (!string.IsNullOrWhiteSpace(dto.Symbol)) currency.Symbol = dto.Symbol.Trim();
            if (!string.IsNullOrWhiteSpace(dto.Name)) currency.Name = dto.Name.Trim();
            // DecimalPlaces is always overwritten, so a body that omits it resets the currency to
            // the DTO default of 2.
            currency.DecimalPlaces = Math.Clamp(dto.DecimalPlaces, 0, 4);
            
            if (!currency.IsHome)
            {
                // The home currency keeps its current active state whatever the body says.
                currency.IsActive = dto.IsActive; // Allow toggling active status for foreign currencies
            }

            await _context.SaveChangesAsync();
            return Ok(currency);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteOrDeactivateCurrency(Guid id)
        {
            // The dependency checks below run one after another and stop at the first table that
            // holds a match, because of the short-circuiting ||.
            var currency = await _context.Currencies.FindAsync(id);
            if (currency == null) return NotFound("Currency not found.");
            if (currency.IsHome) return BadRequest("Cannot delete or deactivate the system Home Currency.");

            // Check if used in any financial records
            bool isUsed = await _context.CustomerTransactions.AnyAsync(t => t.CurrencyId == id)
                || await _context.SupplierTransactions.AnyAsync(t => t.CurrencyId == id)
                || await _context.JournalLines.AnyAsync(l => l.CurrencyId == id)
                || await _context.CustomerAccounts.AnyAsync(a => a.DefaultCurrencyId == id)
                || await _context.SupplierAccounts.AnyAsync(a => a.DefaultCurrencyId == id)
                || await _context.ChartOfAccounts.AnyAsync(a => a.CurrencyId == id);

            if (isUsed)
            {
                // Its rates are kept, and CreateCurrency will reactivate the row if the same code
                // is posted again.
                currency.IsActive = false; // Soft-delete to preserve the audit trail
                await _context.SaveChangesAsync();
                return Ok(new { success = true, message = $"Currency {currency.Code} is linked to historical records and has been marked inactive." });
            }
            else
            {
                // No records associated: clean hard-delete of rates + currency
                var rates = await _context.ExchangeRates.Where(r => r.CurrencyId == id).ToListAsync();
                // Rates are removed together with the currency in a single save, so the rows
                // depending on the currency go in the same call.
                if (rates.Any()) _context.ExchangeRates.RemoveRange(rates);
                _context.Currencies.Remove(currency);
                await _context.SaveChangesAsync();
                return Ok(new { success = true, message = $"Currency {currency.Code} removed." });
            }
        }

        // 2. SHOW RATE HISTORY
        [HttpGet("rates/{currencyId}")]
        public async Task<ActionResult<IEnumerable<ExchangeRate>>> GetRates(Guid currencyId)
        {
            // An unknown id gives an empty list rather than 404.
            return await _context.ExchangeRates.Where(r => r.CurrencyId == currencyId).OrderByDescending(r => r.EffectiveDate).ThenByDescending(r => r.CreatedAt).ToListAsync();
        }

        [HttpPost("rates")]
        public async Task<ActionResult<ExchangeRate>> AddRate([FromBody] AddRateDto dto)
        {
            // This check runs before any database lookup, so a zero or negative rate is rejected
            // even for an unknown currency.
            if (dto.Rate <= 0) return BadRequest("Exchange rate must be greater than zero.");
            
            var currency = await _context.Currencies.FindAsync(dto.CurrencyId);
            if (currency == null) return NotFound("Currency not found.");
            if (currency.IsHome) return BadRequest("Home currency is fixed at 1.000000.");

            // Any time part is dropped, so an entry posted for 14:30 on a day is stored at
            // midnight of that day.
            var targetDate = dto.EffectiveDate.Date;
            
            // Safety net: Automatically handle date conflicts (Upsert behavior per day)
            var existingSameDay = await _context.ExchangeRates
                .FirstOrDefaultAsync(r => r.CurrencyId == dto.CurrencyId && r.EffectiveDate.Date == targetDate);

            // A second post for the same currency and day overwrites that day's rate, and the
            // refreshed CreatedAt makes it the newest entry.
            if (existingSameDay != null)
            {
                // Update the existing record for that day
                existingSameDay.Rate = Math.Round(dto.Rate, 6);
                // A blank or missing source is recorded as "Manual".
                existingSameDay.Source = string.IsNullOrWhiteSpace(dto.Source) ? "Manual" : dto.Source.Trim();
                existingSameDay.CreatedAt = DateTime.UtcNow;
                await _context.SaveChangesAsync();
                return Ok(existingSameDay);
            }

            var rate = new ExchangeRate
            {
                CurrencyId = dto.CurrencyId,
                Rate = Math.Round(dto.Rate, 6),
                EffectiveDate = targetDate,
                Source = string.IsNullOrWhiteSpace(dto.Source) ? "Manual" : dto.Source.Trim(),
                CreatedAt = DateTime.UtcNow
            };

            _context.ExchangeRates.Add(rate);
            await _context.SaveChangesAsync();
            return Ok(rate);
        }

        [HttpDelete("rates/{rateId}")]
        public async Task<IActionResult> DeleteRate(Guid rateId)
        {
            // Deleting a rate simply exposes the next older entry as the rate in force for later
            // dates.
            var rate = await _context.ExchangeRates.FindAsync(rateId);
            if (rate == null) return NotFound("Rate entry not found.");

            _context.ExchangeRates.Remove(rate);
            await _context.SaveChangesAsync();
            // A successful delete answers 204 with no body.
            return NoContent();
        }

        // 3. GET CURRENT ACTIVE RATE (Helper for transaction pages)
        [HttpGet("current-rate/{currencyId}")]
        public async Task<ActionResult<decimal>> GetCurrentRate(Guid currencyId, [FromQuery] DateTime? date = null)
        {
            // Unlike GetRateInfo, an unknown currency returns 1 here instead of 404.
            var currency = await _context.Currencies.FindAsync(currencyId);
            if (currency == null || currency.IsHome) return Ok(1.000000m);

            // This gives the last tick of the requested day, so a rate dated that day counts
            // whatever its time part.
            var targetDate = (date ?? DateTime.Now).Date.AddDays(1).AddTicks(-1);
            var rate = await _context.ExchangeRates
                .Where(r => r.CurrencyId == currencyId && r.EffectiveDate <= targetDate)
                .OrderByDescending(r => r.EffectiveDate)
                .ThenByDescending(r => r.CreatedAt)
                .FirstOrDefaultAsync();

            // When every rate is dated after the requested day, the earliest of them is used; with
            // no rates at all the answer falls back to 1.
            if (rate == null)
            {
                rate = await _context.ExchangeRates
                    .Where(r => r.CurrencyId == currencyId)
                    .OrderBy(r => r.EffectiveDate)
                    .FirstOrDefaultAsync();
            }

            return Ok(rate?.Rate ?? 1.000000m);
        }

        [HttpGet("rate-info/{currencyId}")]
        public async Task<ActionResult<object>> GetRateInfo(Guid currencyId, [FromQuery] DateTime? date = null)
        {
            var currency = await _context.Currencies.FindAsync(currencyId);
            if (currency == null) return NotFound("Currency not found.");

            // The home currency's response is built without reading any rates.
            if (currency.IsHome)
            {
                return Ok(new
                {
                    CurrencyId = currency.CurrencyId,
                    Code = currency.Code,
                    Symbol = currency.Symbol,
                    DecimalPlaces = currency.DecimalPlaces,
                    IsHome = true,
                    Rate = 1.000000m,
                    EffectiveDate = DateTime.Today,
                    Source = "System Base",
                    IsSpecific = false
                });
            }

            var targetDate = (date ?? DateTime.Now).Date.AddDays(1).AddTicks(-1);
            var rate = await _context.ExchangeRates
                .Where(r => r.CurrencyId == currencyId && r.EffectiveDate <= targetDate)
                .OrderByDescending(r => r.EffectiveDate)
                .ThenByDescending(r => r.CreatedAt)
                .FirstOrDefaultAsync();

            // IsSpecific stays true only when a rate dated on or before the requested day was
            // found; the earliest-rate fallback, or no rate at all, sets it false.
            bool isSpecific = true;
            if (rate == null)
            {
                rate = await _context.ExchangeRates
                    .Where(r => r.CurrencyId == currencyId)
                    .OrderBy(r => r.EffectiveDate)
                    .FirstOrDefaultAsync();
                isSpecific = false;
            }

            return Ok(new
            {
                CurrencyId = currency.CurrencyId,
                Code = currency.Code,
                Symbol = currency.Symbol,
                DecimalPlaces = currency.DecimalPlaces,
                IsHome = false,
                Rate = rate?.Rate ?? 1.000000m,
                EffectiveDate = rate?.EffectiveDate,
                Source = rate?.Source ?? "Unconfigured (1:1 Fallback)",
                IsSpecific = isSpecific
            });
        }

        // 4. LIVE SYNC ACTION
        [HttpPost("sync-live")]
        public async Task<IActionResult> SyncLiveRates()
        {
            // A currency coded ZAR is used as home if none is flagged as home.
            var home = await _context.Currencies.FirstOrDefaultAsync(c => c.IsHome) 
                       ?? await _context.Currencies.FirstOrDefaultAsync(c => c.Code == "ZAR");
            if (home == null) return BadRequest("No Home Currency configured.");

            // The home currency is left out, so its own entry in the feed is never stored.
            var activeForeign = await _context.Currencies.Where(c => !c.IsHome && c.IsActive).ToListAsync();
            if (!activeForeign.Any()) return Ok(new { updated = 0, message = "No active foreign currencies to sync." });

            // Feed keys are matched to currency codes ignoring case; a later duplicate key
            // overwrites an earlier one.
            var ratesPerHome = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var feedSource = "Live Market (ER-API)";

            try
            {
                // Primary: ER-API (straight per-home quote)
                var client = _httpClientFactory.CreateClient();
                // The 10-second limit covers both feed requests made with this client.
                client.Timeout = TimeSpan.FromSeconds(10);

                // The base address comes from configuration when set, and the home code is
                // appended as a path segment.
                var response = await client.GetAsync($"{_configuration["ExchangeRates:ErApiUrl"] ?? "https://open.er-api.com/v6/latest"}/{home.Code}");
                if (response.IsSuccessStatusCode)
                {
                    var json = await response.Content.ReadAsStringAsync();
                    using var doc = System.Text.Json.JsonDocument.Parse(json);
                    if (doc.RootElement.TryGetProperty("rates", out var ratesElement))
                    {
                        foreach (var prop in ratesElement.EnumerateObject())
                        {
                            // Values that are not numbers, or are zero or less, are skipped, so a
                            // bad entry cannot cause a division by zero below.
                            if (prop.Value.TryGetDecimal(out var foreignVal) && foreignVal > 0m)
                            {
                                ratesPerHome[prop.Name] = foreignVal;
                            }
                        }
                    }
                }

                // Fallback: ECB via Frankfurter base=home
                if (ratesPerHome.Count == 0)
                {
                    // The second feed is tried only when the first returned no usable rates,
                    // including a non-success status, which does not throw.
                    feedSource = "ECB (Frankfurter)";
                    // This feed takes the home code as a base query parameter instead of a path
                    // segment.
                    response = await client.GetAsync($"{_configuration["ExchangeRates:FrankfurterUrl"] ?? "https://api.frankfurter.dev/v1/latest"}?base={home.Code}");
                    if (response.IsSuccessStatusCode)
                    {
                        var json = await response.Content.ReadAsStringAsync();
                        using var doc = System.Text.Json.JsonDocument.Parse(json);
                        if (doc.RootElement.TryGetProperty("rates", out var ratesElement))
                        {
                            foreach (var prop in ratesElement.EnumerateObject())
                            {
                                if (prop.Value.TryGetDecimal(out var foreignVal) && foreignVal > 0m)
                                {
                                    ratesPerHome[prop.Name] = foreignVal;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Timeouts, network failures and malformed JSON from either feed all end here, and
                // nothing has been written to the database yet.
                return StatusCode(502, $"Could not reach external exchange rate feed: {ex.Message}");
            }

            if (ratesPerHome.Count == 0)
                return StatusCode(502, "External exchange rate service returned no rates.");

            var today = DateTime.Today;
            int updatedCount = 0;

            foreach (var cur in activeForeign)
            {
                // Active currencies that the feed does not quote are skipped and are not counted.
                if (!ratesPerHome.TryGetValue(cur.Code, out decimal foreignPerOneHome) || foreignPerOneHome <= 0m) continue;

                // Home rate is expressed in colloquial convention: 1 Home = X Foreign
                // Our internal convention is: 1 Foreign = Y Home
                // Therefore: Y = 1 / X
                decimal homePerOneForeign = Math.Round(1.000000m / foreignPerOneHome, 6);
                // A very large quote can round to zero at six places; such a result is skipped.
                if (homePerOneForeign <= 0m) continue;

                // Matching on today's date keeps the one-entry-per-day rule that AddRate also
                // follows.
                var existing = await _context.ExchangeRates
                    .FirstOrDefaultAsync(r => r.CurrencyId == cur.CurrencyId && r.EffectiveDate.Date == today);

                if (existing != null)
                {
                    existing.Rate = homePerOneForeign;
                    existing.Source = feedSource;
                    existing.CreatedAt = DateTime.UtcNow;
                }
                else
                {
                    _context.ExchangeRates.Add(new ExchangeRate
                    {
                        CurrencyId = cur.CurrencyId,
                        Rate = homePerOneForeign,
                        EffectiveDate = today,
                        Source = feedSource,
                        CreatedAt = DateTime.UtcNow
                    });
                }
                // The count includes both updated and newly added entries.
                updatedCount++;
            }

            // All updates and inserts are written in one save after the loop.
            await _context.SaveChangesAsync();
            return Ok(new { updated = updatedCount, source = feedSource, date = today, message = $"Synchronized {updatedCount} currency spot rate(s) relative to {home.Code}." });
        }

        private async Task SyncSystemHomeCurrencySettingAsync(string homeCode)
        {
            // The change is left unsaved here, and the caller's next SaveChangesAsync persists it.
            var setting = await _context.SystemSettings.FirstOrDefaultAsync(s => s.SettingKey == "CURRENCY");
            if (setting != null) setting.SettingValue = homeCode;
            else _context.SystemSettings.Add(new SystemSetting { SettingKey = "CURRENCY", SettingValue = homeCode, Description = "System currency code" });
        }

        /// <summary>
        /// These defaults matter because UpdateCurrency overwrites DecimalPlaces and a foreign
        /// currency's IsActive even when the body leaves them out. InitialRate is read only on
        /// create.
        /// </summary>
        public class UpsertCurrencyDto
        {
            public string Code { get; set; } = string.Empty;
            public string Symbol { get; set; } = string.Empty;
            public string Name { get; set; } = string.Empty;
            public int DecimalPlaces { get; set; } = 2;
            public bool IsActive { get; set; } = true;
            public bool IsHome { get; set; }
            public decimal? InitialRate { get; set; }
        }

        public class AddRateDto
        {
            public Guid CurrencyId { get; set; }
            public decimal Rate { get; set; }
            public DateTime EffectiveDate { get; set; }
            /// <summary>
            /// A null or blank Source is stored as "Manual".
            /// </summary>
            public string? Source { get; set; }
        }
    }
}
