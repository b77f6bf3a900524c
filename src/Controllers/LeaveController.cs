/*
 * Serves authenticated HTTP endpoints for employee leave records. Listing, per-employee lookup,
 * creation, status changes and deletion work directly on CompanyDbContext. Day counts come from
 * PublicHolidayService, and PDF reports come from IPdfService. Both PDF endpoints send their bytes
 * through ReturnPdfInline, so the browser shows the file instead of saving it. Creation and the
 * calculate-days endpoint use the same holiday-aware calculation, so a record posted without a
 * positive day count gets the value the calculate endpoint would return.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.Accounting;
using Talnomex.Backend.Services.Payroll;

namespace Talnomex.Backend.Controllers
{
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class LeaveController : ControllerBase
    {
        private readonly CompanyDbContext _context;
        private readonly IPdfService _pdfService;
        private readonly PublicHolidayService _holidayService;

        public LeaveController(CompanyDbContext context, IPdfService pdfService, PublicHolidayService holidayService)
        {
            _context = context;
            _pdfService = pdfService;
            _holidayService = holidayService;
        }

        // ==========================================
        // PDF ENDPOINT: Individual History
        // ==========================================
        [HttpGet("employee/{id}/pdf")]
        public async Task<IActionResult> DownloadLeaveHistoryPdf(Guid id)
        {
            try
            {
                // Any exception from generating the PDF or looking up the employee is caught below
                // and returned as a 400 carrying its message.
                byte[] pdfBytes = await _pdfService.GenerateLeaveHistoryPdfAsync(id);
                var employee = await _context.PayrollEmployees.FindAsync(id);
                // Uses the employee's last name, or the id text when no employee is found,
                // followed by the server-local date in yyyyMMdd form.
                string filename = $"LeaveHistory_{employee?.LastName ?? id.ToString()}_{DateTime.Now:yyyyMMdd}.pdf";
                return ReturnPdfInline(pdfBytes, filename);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        // ==========================================
        // COMPANY-WIDE TABULAR PDF
        // ==========================================
        [HttpGet("report/pdf")]
        public async Task<IActionResult> DownloadCompanyLeaveReport(
            [FromQuery] DateTime? start,
            [FromQuery] DateTime? end)
        {
            try
            {
                // A null start or end is passed to the PDF service unchanged.
                byte[] pdfBytes = await _pdfService.GenerateCompanyLeaveReportPdfAsync(start, end);
                string filename = $"CompanyLeaveReport_{DateTime.Now:yyyyMMdd}.pdf";
                return ReturnPdfInline(pdfBytes, filename);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<EmployeeLeaveRecord>>> GetLeaveRecords()
        {
            // Loads the employee with each record so clients get names without a second call, and
            // lists the newest start date first.
            var records = await _context.EmployeeLeaveRecords
                .Include(l => l.PayrollEmployee)
                .OrderByDescending(l => l.StartDate)
                .ToListAsync();

            return records;
        }

        [HttpGet("employee/{id}")]
        public async Task<ActionResult<IEnumerable<EmployeeLeaveRecord>>> GetEmployeeLeave(Guid id)
        {
            // Does not load PayrollEmployee, and an unknown id gives an empty list rather than a
            // 404.
            var records = await _context.EmployeeLeaveRecords
                .Where(l => l.PayrollEmployeeId == id)
                .OrderByDescending(l => l.StartDate)
                .ToListAsync();

            return records;
        }

        [HttpPost]
        public async Task<ActionResult<EmployeeLeaveRecord>> PostLeaveRecord(EmployeeLeaveRecord record)
        {
            // A zero or negative DaysTaken counts as not supplied and is replaced by the
            // holiday-aware count for the date range. A positive value from the client is kept as
            // sent.
            if (record.DaysTaken <= 0)
            {
                record.DaysTaken = await _holidayService.CalculateLeaveDaysAsync(record.StartDate, record.EndDate);
            }

            _context.EmployeeLeaveRecords.Add(record);
            await _context.SaveChangesAsync();
            // The Location header points at the employee's leave list, because this controller has
            // no GET for a single record.
            return CreatedAtAction(nameof(GetEmployeeLeave), new { id = record.PayrollEmployeeId }, record);
        }

        [HttpGet("calculate-days")]
        public async Task<ActionResult<decimal>> CalculateLeaveDays([FromQuery] DateTime start, [FromQuery] DateTime end)
        {
            try
            {
                // Unlike PostLeaveRecord, a failure in the calculation here is caught and returned
                // as a 400 with the message.
                var days = await _holidayService.CalculateLeaveDaysAsync(start, end);
                return Ok(days);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPut("{id}/status")]
        public async Task<IActionResult> UpdateLeaveStatus(Guid id, [FromBody] LeaveStatusUpdateRequest req)
        {
            var record = await _context.EmployeeLeaveRecords.FindAsync(id);
            if (record == null) return NotFound();

            // Status text is stored as sent. ActionedDate is stamped in UTC on every call, so a
            // repeated update replaces the earlier timestamp.
            record.Status = req.Status;
            record.ManagerComment = req.ManagerComment;
            record.ActionedDate = DateTime.UtcNow;

            await _context.SaveChangesAsync();
            return Ok(record);
        }

        [HttpDelete("{id}")]
        public async Task<IActionResult> DeleteLeaveRecord(Guid id)
        {
            var record = await _context.EmployeeLeaveRecords.FindAsync(id);
            if (record == null) return NotFound();

            _context.EmployeeLeaveRecords.Remove(record);
            await _context.SaveChangesAsync();
            return NoContent();
        }

        // ==========================================
        // PDF RENDERING HELPER
        // ==========================================
        private IActionResult ReturnPdfInline(byte[] pdfBytes, string filename)
        {
            // The inline disposition asks the browser to display the PDF, and the filename is the
            // one the caller built.
            Response.Headers.Append("Content-Disposition", $"inline; filename={filename}");
            return File(pdfBytes, "application/pdf");
        }

        /// <summary>
        /// This is the body for UpdateLeaveStatus. An omitted Status defaults to Approved, and an
        /// omitted comment sets ManagerComment to null, clearing any earlier comment.
        /// </summary>
        public class LeaveStatusUpdateRequest
        {
            public string Status { get; set; } = "Approved";
            public string? ManagerComment { get; set; }
        }
    }
}
