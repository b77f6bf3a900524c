/*
 * Exposes two authenticated endpoints that pass a date-bounded request to
 * LegacyFirebirdImportService. Preview returns the service's preview result, and execute runs the
 * import. Both reject a reversed date range with a 400 before calling the service. Any other
 * exception becomes a 500 that carries the message and the inner exception's message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Backend.Services;

namespace Talnomex.Backend.Controllers
{
    [Route("api/system-tools/legacy-firebird")]
    [ApiController]
    [Authorize]
    public class LegacyImportController : ControllerBase
    {
        private readonly LegacyFirebirdImportService _importService;

        public LegacyImportController(LegacyFirebirdImportService importService)
        {
            _importService = importService;
        }

        [HttpPost("preview")]
        public async Task<IActionResult> Preview([FromBody] LegacyFirebirdImportRequest request)
        {
            try
            {
                // Equal dates pass, and only a From date strictly after the To date is rejected.
                if (request.FromDate > request.ToDate)
                {
                    return BadRequest(new { message = "From Date cannot be after To Date." });
                }

                var result = await _importService.PreviewAsync(request);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // details is null when the exception has no inner exception.
                return StatusCode(500, new { message = ex.Message, details = ex.InnerException?.Message });
            }
        }

        [HttpPost("execute")]
        public async Task<IActionResult> Execute([FromBody] LegacyFirebirdImportRequest request)
        {
            try
            {
                if (request.FromDate > request.ToDate)
                {
                    return BadRequest(new { message = "From Date cannot be after To Date." });
                }

                // Uses the same range check as Preview, so any range that preview accepts is
                // accepted here too.
                var result = await _importService.ImportAsync(request);
                return Ok(result);
            }
            catch (Exception ex)
            {
                return StatusCode(500, new { message = ex.Message, details = ex.InnerException?.Message });
            }
        }
    }
}
