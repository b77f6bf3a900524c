/*
 * Exposes one authenticated GET endpoint that returns the tax forecast computed by the injected
 * forecasting service, taking no input from the request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Backend.Services.Accounting;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class TaxForecastingController : ControllerBase
    {
        private readonly TaxForecastingService _forecastingService;

        public TaxForecastingController(TaxForecastingService forecastingService)
        {
            _forecastingService = forecastingService;
        }

        [HttpGet("summary")]
        public async Task<ActionResult<TaxForecastDto>> GetSummary()
        {
            try
            {
                var result = await _forecastingService.GetTaxForecastAsync();
                return Ok(result);
            }
            catch (Exception ex)
            {
                // Any exception from the service becomes a 400 response with the exception message
                // in its body, instead of a 500.
                return BadRequest($"Failed to calculate tax forecast: {ex.Message}");
            }
        }
    }
}
