/*
 * Serves an authenticated GET that returns every SarsIpr5CodeMap row from the company database as
 * one list.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Controllers
{
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class SarsCodesController : ControllerBase
    {
        private readonly CompanyDbContext _context;

        public SarsCodesController(CompanyDbContext context)
        {
            _context = context;
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<SarsIpr5CodeMap>>> GetCodes()
        {
            // Loads the whole table with no filter, order or paging, so an empty table yields an
            // empty list rather than a not-found result.
            return await _context.SarsIpr5CodeMaps.ToListAsync();
        }
    }
}
