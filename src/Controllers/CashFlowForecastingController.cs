/*
 * Serves the 13-week rolling cash forecast and the directors' cash pack over HTTP, delegating the
 * calculations to the injected forecasting, direct cash flow and KPI services. The forecast can be
 * requested by GET, with a few query values and defaults filled in, or by POST with a full
 * scenario body. The pack chooses a financial period, builds that period's direct-method actuals,
 * and copies per-category totals from the previous period onto each line. It then runs a default
 * forecast and condenses its figures into a KPI block with a buffer status.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Services.Accounting;

namespace Talnomex.Backend.Controllers;

/// <summary>
/// Rolling 13-week forward-looking cash flow forecast and the directors' cash pack.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class CashFlowForecastingController : ControllerBase
{
    private readonly CashFlowForecastingService _forecastService;
    private readonly DirectCashFlowService _directCashFlow;
    private readonly CashKpiService _kpis;
    private readonly CompanyDbContext _context;

    public CashFlowForecastingController(
        CashFlowForecastingService forecastService,
        DirectCashFlowService directCashFlow,
        CashKpiService kpis,
        CompanyDbContext context)
    {
        _forecastService = forecastService;
        _directCashFlow = directCashFlow;
        _kpis = kpis;
        _context = context;
    }

    /// <summary>
    /// The 13-week rolling forecast. GET builds the scenario from optional query values;
    /// POST accepts a full <see cref="CashFlowScenarioParametersDto"/> for what-if simulation.
    /// </summary>
    [HttpGet("rolling-13-week")]
    public async Task<ActionResult<Rolling13WeekCashFlowForecastDto>> GetRolling13Week(
        [FromQuery] DateTime? startDate,
        [FromQuery] decimal? minimumBufferTarget,
        [FromQuery] decimal? collectionRatePercentage,
        [FromQuery] int? supplierDelayWeeks)
    {
        // Only the collection rate and supplier delay get defaults here (100 and 0). A missing
        // start date or buffer target is passed to the service as null.
        var scenario = new CashFlowScenarioParametersDto
        {
            StartDate = startDate,
            MinimumBufferTarget = minimumBufferTarget,
            CollectionRatePercentage = collectionRatePercentage ?? 100m,
            SupplierDelayWeeks = supplierDelayWeeks ?? 0
        };
        var forecast = await _forecastService.GetRolling13WeekForecastAsync(scenario);
        return Ok(forecast);
    }

    [HttpPost("rolling-13-week")]
    public async Task<ActionResult<Rolling13WeekCashFlowForecastDto>> SimulateRolling13Week(
        [FromBody] CashFlowScenarioParametersDto scenario)
    {
        // The body goes to the service exactly as received, and no defaults are applied in this
        // action.
        var forecast = await _forecastService.GetRolling13WeekForecastAsync(scenario);
        return Ok(forecast);
    }

    /// <summary>
    /// Directors' cash pack: the selected period's actuals via the direct-method cash flow
    /// report, compared with the prior period, plus the default forecast and the KPI block,
    /// returned in one call.
    /// </summary>
    [HttpGet("directors-pack")]
    public async Task<ActionResult<DirectorsCashPackDto>> GetDirectorsPack(
        [FromQuery] Guid? periodId,
        [FromQuery] decimal? minimumBuffer)
    {
        var today = DateTime.Today;
        // The periods are loaded once, ordered by start date. The same list serves both the
        // selection and the prior-period lookup, and the ordering makes periods.Last() the period
        // with the latest start.
        var periods = await _context.FinancialPeriods
            .AsNoTracking()
            .OrderBy(p => p.StartDate)
            .ToListAsync();
        // Rejecting an empty list here ensures that periods.Last() in the default chain below
        // cannot throw.
        if (periods.Count == 0)
            return BadRequest("No financial periods have been set up.");

        // Default to the most recently COMPLETED period (ended before today), then the
        // period containing today, then the latest period overall.
        var period = periodId.HasValue
            ? periods.FirstOrDefault(p => p.FinancialPeriodId == periodId.Value)
            : periods.Where(p => p.EndDate.Date < today).OrderByDescending(p => p.EndDate).FirstOrDefault()
              ?? periods.FirstOrDefault(p => p.StartDate.Date <= today && p.EndDate.Date >= today)
              ?? periods.Last();
        // A null result can only come from an explicit periodId that matches nothing, because the
        // default chain always ends with Last() on a non-empty list.
        if (period == null) return NotFound("Financial period not found.");

        // The prior period is the one with the latest end that ends strictly before the selected
        // period starts. For example, if the selected period runs 1–31 March, a period ending 28
        // February qualifies, while a period that overlaps March does not.
        var prior = periods.Where(p => p.EndDate < period.StartDate)
            .OrderByDescending(p => p.EndDate).FirstOrDefault();

        // A single classifier instance is shared by both BuildAsync calls below.
        var classifier = await CashMovementClassifier.CreateAsync(_context);
        var actuals = await _directCashFlow.BuildAsync(
            classifier, period.FinancialPeriodId, period.PeriodName,
            period.StartDate.Date, period.EndDate.Date, includeKpis: true);

        OperationalCashFlowReportDto? priorActuals = null;
        if (prior != null)
        {
            priorActuals = await _directCashFlow.BuildAsync(
                classifier, prior.FinancialPeriodId, prior.PeriodName,
                prior.StartDate.Date, prior.EndDate.Date, includeKpis: false);

            // Prior amounts are summed per category across every section. For example, two prior
            // lines in one category of 100 and 50 give 150.
            var priorByCategory = priorActuals.Sections
                .SelectMany(s => s.Lines)
                .GroupBy(l => l.Category)
                .ToDictionary(g => g.Key, g => g.Sum(l => l.ActualAmount));

            // A category that is absent from the prior period gets the default value. Current
            // lines that share a category each receive the full prior total.
            foreach (var line in actuals.Sections.SelectMany(s => s.Lines))
                line.PriorAmount = priorByCategory.GetValueOrDefault(line.Category);
        }

        // This forecast uses only the buffer from the query and does not depend on the selected
        // period.
        var forecast = await _forecastService.GetRolling13WeekForecastAsync(
            new CashFlowScenarioParametersDto { MinimumBufferTarget = minimumBuffer });

        // The buffer status is DEFICIT when a breach occurred. Otherwise it is BELOW_BUFFER when
        // the lowest point is under the target (for example, lowest 30,000 against a buffer of
        // 50,000), and OK in all other cases.
        var kpis = new DirectorsCashKpisDto
        {
            CurrentCash = forecast.OpeningCashPool,
            CurrentCashAsOf = forecast.OpeningCashAsOf,
            MonthlyNetCashMovement = forecast.MonthlyNetCashMovement,
            IsCashGenerative = forecast.IsCashGenerative,
            RunwayWeeks = forecast.RunwayWeeks,
            RunwayMonths = forecast.RunwayMonths,
            DsoDays = forecast.DsoDays,
            LowestProjectedCash = forecast.LowestCashPoint,
            LowestProjectedWeek = forecast.LowestCashWeekNumber,
            LowestProjectedDate = forecast.LowestCashDate,
            BufferStatus = forecast.BreachOccurred ? "DEFICIT"
                : forecast.LowestCashPoint < forecast.MinimumBufferTarget ? "BELOW_BUFFER" : "OK",
            ActualNetOperatingCashFlow = actuals.NetOperatingCashFlow,
            ActualNetCashMovement = actuals.NetCashMovement
        };

        var pack = new DirectorsCashPackDto
        {
            MinimumBuffer = forecast.MinimumBufferTarget,
            Actuals = actuals,
            PriorActuals = priorActuals,
            Forecast = forecast,
            Kpis = kpis
        };
        // Warnings are prefixed with their source so the caller can tell actuals issues apart from
        // forecast issues.
        pack.DataWarnings.AddRange(actuals.DataWarnings.Select(w => $"Actuals: {w}"));
        pack.DataWarnings.AddRange(forecast.DataWarnings.Select(w => $"Forecast: {w}"));
        return Ok(pack);
    }
}
