/*
 * Lists financial years newest first and closes one year by passing its id to
 * YearEndService.ProcessYearEndAsync. The controller maps the service's boolean to 200 or 400, and
 * it turns any exception into a 500 whose body is the exception message.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.Accounting;
using System.Threading.Tasks;

namespace Talnomex.Backend.Controllers
{
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class YearEndController : ControllerBase
    {
        private readonly YearEndService _yearEndService;
        private readonly CompanyDbContext _context;

        public YearEndController(YearEndService yearEndService, CompanyDbContext context)
        {
            _yearEndService = yearEndService;
            _context = context;
        }

        [HttpGet("years")]
        public async Task<ActionResult<IEnumerable<FinancialYear>>> GetYears()
        {
            return await _context.FinancialYears
                .OrderByDescending(y => y.StartDate)
                .ToListAsync();
        }

        [HttpPost("close/{yearId}")]
        public async Task<IActionResult> CloseYear(Guid yearId)
        {
            try
            {
                // The success text describes the ledger work, but all of it happens inside the
                // service; a false result becomes 400, and the message gives an already closed or
                // unknown year only as likely causes.
                var result = await _yearEndService.ProcessYearEndAsync(yearId);
                if (result)
                    return Ok(new { Message = "Financial year closed successfully. P&L accounts zeroed out and transferred to Retained Earnings." });
                
                return BadRequest("Could not close year. It may already be closed or does not exist.");
            }
            catch (Exception ex)
            {
                return StatusCode(500, ex.Message);
            }
        }
    }
}
