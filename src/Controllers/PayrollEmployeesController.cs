/*
 * An ASP.NET Core API over payroll employee records and their payslips. Reads return employees
 * with their benefits, deductions and loans, plus leave balances and tax-year-to-date totals that
 * are computed on each request and not stored. Writes create employees, replace an employee
 * together with all of its child collections, change head-of-department links, or append a single
 * benefit, deduction or loan. Payslip endpoints list payslips, stream PDFs inline, email them, and
 * render a draft from an unsaved JSON payload. Several actions first await
 * EnsurePayrollSchemaAsync, which adds missing columns once per process behind a static flag.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.Accounting;
using Talnomex.Backend.Services.Payroll;
using Talnomex.Backend.Services.Security;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Talnomex.Backend.Controllers
{
    /// <summary>
    /// The class-level Authorize attribute covers every action below, and the route resolves to
    /// api/PayrollEmployees.
    /// </summary>
    [Authorize]
    [Route("api/[controller]")]
    [ApiController]
    public class PayrollEmployeesController : ControllerBase
    {
        /// <summary>
        /// This single request-scoped context serves every query in a request, so the awaits below
        /// run one at a time and never overlap.
        /// </summary>
        private readonly CompanyDbContext _context;
        private readonly IPdfService _pdfService;
        private readonly IEmailService _emailService;

        public PayrollEmployeesController(CompanyDbContext context, IPdfService pdfService, IEmailService emailService)
        {
            _context = context;
            _pdfService = pdfService;
            _emailService = emailService;
        }

        /// <summary>
        /// The flag is static, so it is shared by every controller instance in the process. Once it
        /// is set, later requests skip the schema work until the process restarts. Two requests
        /// that arrive before it is set may both run the statements, and the IF NOT EXISTS clauses
        /// let the column additions repeat without error.
        /// </summary>
        private static bool _schemaVerified = false;

        /// <summary>
        /// Runs the PostgreSQL DDL statements in sequence, then the import service's clean-up, then
        /// sets the flag. Each block swallows its own exceptions. If one statement throws, the
        /// statements after it in that block do not run. The flag is still set afterwards, so that
        /// work is not tried again in this process.
        /// </summary>
        private async Task EnsurePayrollSchemaAsync()
        {
            if (_schemaVerified) return;
            try
            {
                // Each ADD COLUMN IF NOT EXISTS does nothing when the column already exists, which
                // lets this list run safely against both old and current tables.
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""JobTitle"" character varying(100);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""Department"" character varying(100);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""HodPayrollEmployeeId"" uuid;");
                // NOT NULL with a DEFAULT lets the column be added to a table that already has
                // rows, because every existing row receives the default.
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""IsHod"" boolean NOT NULL DEFAULT false;");
                // Existing employees receive 30 for sick-leave entitlement here and 3 for
                // family-responsibility entitlement on the next line, until the values are edited.
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""SickLeaveEntitlement"" decimal(18,2) NOT NULL DEFAULT 30;");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""FamilyResponsibilityEntitlement"" decimal(18,2) NOT NULL DEFAULT 3;");

                // Extra VIP Payroll fields
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""CompanyCode"" character varying(20);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""Title"" character varying(20);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""Initials"" character varying(20);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""SecondName"" character varying(100);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""KnownAs"" character varying(100);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""MaritalStatus"" character varying(50);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""PassportCountry"" character varying(20);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""CellNumber"" character varying(50);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""WorkPhoneNumber"" character varying(50);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""HomePhoneNumber"" character varying(50);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""SosContactName"" character varying(100);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""SosCellNumber"" character varying(50);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""PostalUnitNo"" character varying(50);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""PostalComplexName"" character varying(100);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""PostalStreetNo"" character varying(50);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""PostalStreetName"" character varying(100);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""PostalSuburb"" character varying(100);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""PostalCity"" character varying(100);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""PostalCode"" character varying(20);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""HoursPerPeriod"" decimal(18,2) NOT NULL DEFAULT 0;");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""Paypoint"" character varying(50);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""JobTitleCode"" character varying(30);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""UifStatus"" character varying(50);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""BranchName"" character varying(100);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""AccountHolderName"" character varying(100);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ADD COLUMN IF NOT EXISTS ""AccountRelationship"" character varying(50);");
                // These three statements change the column type to four decimal places, so a value
                // such as 123.4567 keeps all of its digits instead of being limited to two.
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ALTER COLUMN ""HourlyRate"" TYPE numeric(18,4);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ALTER COLUMN ""AnnualLeaveOpeningBalance"" TYPE numeric(18,4);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""PayrollEmployees"" ALTER COLUMN ""CustomLeaveAccrualRate"" TYPE numeric(18,4);");
                // Leave rows that existed before this column get 'Approved', so
                // PopulateLeaveBalancesAsync counts them as taken leave.
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""EmployeeLeaveRecords"" ADD COLUMN IF NOT EXISTS ""Status"" character varying(30) NOT NULL DEFAULT 'Approved';");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""EmployeeLeaveRecords"" ADD COLUMN IF NOT EXISTS ""IsHalfDay"" boolean NOT NULL DEFAULT false;");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""EmployeeLeaveRecords"" ADD COLUMN IF NOT EXISTS ""HalfDayPeriod"" character varying(10);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""EmployeeLeaveRecords"" ADD COLUMN IF NOT EXISTS ""ContactDuringLeave"" character varying(100);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""EmployeeLeaveRecords"" ADD COLUMN IF NOT EXISTS ""HandoverNotes"" character varying(500);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""EmployeeLeaveRecords"" ADD COLUMN IF NOT EXISTS ""AttachmentUrl"" character varying(500);");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""EmployeeLeaveRecords"" ADD COLUMN IF NOT EXISTS ""ActionedByEmployeeId"" uuid;");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""EmployeeLeaveRecords"" ADD COLUMN IF NOT EXISTS ""ActionedDate"" timestamp without time zone;");
                await _context.Database.ExecuteSqlRawAsync(@"ALTER TABLE ""EmployeeLeaveRecords"" ADD COLUMN IF NOT EXISTS ""ManagerComment"" character varying(500);");
            }
            catch { }

            // Fix duplicated YTD balances
            try
            {
                // The service shares this request's context. It sits in its own try so that a
                // failure here cannot block the column changes, and they cannot block it.
                var importService = new VipPayrollPdfImportService(_context);
                await importService.FixDuplicateYtdBalancesAsync();
            } catch { }

            // The flag is set whether or not either block succeeded.
            _schemaVerified = true;
        }



        /// <summary>
        /// Loads all employees with their three child collections. It fills HodName from the same
        /// list, then computes leave and year-to-date figures one employee at a time. Each employee
        /// adds three database queries, so cost grows with the number of employees.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<IEnumerable<PayrollEmployee>>> GetEmployees()
        {
            await EnsurePayrollSchemaAsync();
            var employees = await _context.PayrollEmployees
                .Include(e => e.Benefits)
                .Include(e => e.Deductions)
                .Include(e => e.Loans)
                .ToListAsync();

            // Quick lookup for HOD names
            var hodNames = employees.ToDictionary(e => e.PayrollEmployeeId, e => (e.FirstName + " " + e.LastName).Trim());
            // The lookup built above maps each employee id to "FirstName LastName" trimmed, so a
            // missing last name leaves just the first name. A HOD id that matches no loaded
            // employee leaves HodName unset.
            foreach (var emp in employees)
            {
                if (emp.HodPayrollEmployeeId.HasValue && hodNames.TryGetValue(emp.HodPayrollEmployeeId.Value, out var hodName))
                {
                    emp.HodName = hodName;
                }
                // The awaits stay sequential because one DbContext cannot run concurrent queries.
                await PopulateLeaveBalancesAsync(emp);
            }

            return employees;
        }

        /// <summary>
        /// Returns one employee with its children and computed leave figures, or 404. Unlike the
        /// list, this action does not fill HodName.
        /// </summary>
        [HttpGet("{id}")]
        public async Task<ActionResult<PayrollEmployee>> GetEmployee(Guid id)
        {
            await EnsurePayrollSchemaAsync();
            var employee = await _context.PayrollEmployees
                .Include(e => e.Benefits)
                .Include(e => e.Deductions)
                .Include(e => e.Loans)
                .FirstOrDefaultAsync(e => e.PayrollEmployeeId == id);

            if (employee == null)
            {
                return NotFound();
            }

            await PopulateLeaveBalancesAsync(employee);

            return employee;
        }

        /// <summary>
        /// Adds the posted object graph as it stands, so child collections in the body are inserted
        /// with it. The action does not call EnsurePayrollSchemaAsync. It returns 201 with a
        /// Location pointing at GetEmployee.
        /// </summary>
        [HttpPost]
        public async Task<ActionResult<PayrollEmployee>> PostEmployee([FromBody] PayrollEmployee model)
        {
            _context.PayrollEmployees.Add(model);
            await _context.SaveChangesAsync();

            return CreatedAtAction("GetEmployee", new { id = model.PayrollEmployeeId }, model);
        }


        /// <summary>
        /// Returns 400 when the route id and body id differ, and 404 when no row exists. It then
        /// overwrites the scalar fields and replaces every benefit, deduction and loan with the
        /// ones in the body.
        /// </summary>
        [HttpPut("{id}")]
        public async Task<IActionResult> PutEmployee(Guid id, [FromBody] PayrollEmployee employee)
        {
            if (id != employee.PayrollEmployeeId)
            {
                return BadRequest();
            }

            var existingEmployee = await _context.PayrollEmployees
                .Include(e => e.Benefits)
                .Include(e => e.Deductions)
                .Include(e => e.Loans)
                .FirstOrDefaultAsync(e => e.PayrollEmployeeId == id);

            if (existingEmployee == null)
            {
                return NotFound();
            }

            await EnsurePayrollSchemaAsync();

            // Update main properties
            _context.Entry(existingEmployee).CurrentValues.SetValues(employee);
            
            // Explicitly update new properties not in current values (if any)
            existingEmployee.Department = employee.Department;
            // SetValues copies scalar properties by name but not navigation collections, which is
            // why the children are handled by hand below. These assignments repeat the copy for
            // the listed fields.
            existingEmployee.HodPayrollEmployeeId = employee.HodPayrollEmployeeId;
            existingEmployee.IsHod = employee.IsHod;
            existingEmployee.JobTitle = employee.JobTitle;
            existingEmployee.SickLeaveEntitlement = employee.SickLeaveEntitlement;
            existingEmployee.FamilyResponsibilityEntitlement = employee.FamilyResponsibilityEntitlement;

            // Update Benefits
            _context.EmployeeBenefits.RemoveRange(existingEmployee.Benefits);
            // All stored benefits were removed above. Resetting each incoming key to Guid.Empty
            // makes EF insert it as a new row with a fresh id. For example, a body with two
            // benefits leaves exactly two rows with new ids, and an empty list leaves none.
            foreach (var b in employee.Benefits)
            {
                b.BenefitId = Guid.Empty; // Force new addition
                existingEmployee.Benefits.Add(b);
            }

            // Update Deductions
            _context.EmployeeDeductions.RemoveRange(existingEmployee.Deductions);
            // Deductions follow the same delete-all-then-insert pattern, so ids sent by the client
            // are not preserved.
            foreach (var d in employee.Deductions)
            {
                d.DeductionId = Guid.Empty;
                existingEmployee.Deductions.Add(d);
            }

            // Update Loans
            _context.StaffLoans.RemoveRange(existingEmployee.Loans);
            // Loans are replaced the same way. CurrentBalance is taken from the body as sent and
            // is not reset to the principal as AddLoan does.
            foreach (var l in employee.Loans)
            {
                l.LoanId = Guid.Empty;
                existingEmployee.Loans.Add(l);
            }

            // A concurrency conflict becomes 404 when the employee row no longer exists. Any other
            // conflict is rethrown.
            try
            {
                await _context.SaveChangesAsync();
            }
            catch (DbUpdateConcurrencyException)
            {
                if (!EmployeeExists(id))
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


        /// <summary>
        /// Request body for UpdateHodSettings. It carries only the three fields that action
        /// overwrites.
        /// </summary>
        public class HodSettingsUpdateDto
        {
            public bool IsHod { get; set; }
            public string? Department { get; set; }
            public Guid? HodPayrollEmployeeId { get; set; }
        }

        /// <summary>
        /// Accepts both PATCH and POST on the same path. It overwrites only IsHod, Department and
        /// the HOD link, and returns those values with the id.
        /// </summary>
        [HttpPatch("{id}/hod-settings")]
        [HttpPost("{id}/hod-settings")]
        public async Task<IActionResult> UpdateHodSettings(Guid id, [FromBody] HodSettingsUpdateDto dto)
        {
            await EnsurePayrollSchemaAsync();
            var emp = await _context.PayrollEmployees.FirstOrDefaultAsync(e => e.PayrollEmployeeId == id);
            if (emp == null) return NotFound();

            emp.IsHod = dto.IsHod;
            emp.Department = dto.Department;
            // An empty Guid, or the employee's own id, is stored as no HOD. For example, employee
            // X posting X as its HOD ends up with null. Other ids are stored without checking that
            // they exist.
            emp.HodPayrollEmployeeId = dto.HodPayrollEmployeeId == Guid.Empty || dto.HodPayrollEmployeeId == id
                ? (Guid?)null
                : dto.HodPayrollEmployeeId;

            await _context.SaveChangesAsync();
            return Ok(new { emp.PayrollEmployeeId, emp.IsHod, emp.Department, emp.HodPayrollEmployeeId });
        }

        /// <summary>
        /// The route id replaces any employee id in the body. The controller does not check that
        /// the employee exists before saving.
        /// </summary>
        [HttpPost("{id}/add-benefit")]
        public async Task<IActionResult> AddBenefit(Guid id, EmployeeBenefit benefit)
        {
            benefit.PayrollEmployeeId = id;
            _context.EmployeeBenefits.Add(benefit);
            await _context.SaveChangesAsync();
            return Ok(benefit);
        }

        /// <summary>
        /// Same pattern as AddBenefit: the deduction is bound to the route id and inserted as a
        /// single row.
        /// </summary>
        [HttpPost("{id}/add-deduction")]
        public async Task<IActionResult> AddDeduction(Guid id, EmployeeDeduction deduction)
        {
            deduction.PayrollEmployeeId = id;
            _context.EmployeeDeductions.Add(deduction);
            await _context.SaveChangesAsync();
            return Ok(deduction);
        }

        /// <summary>
        /// Binds the loan to the route id and opens it fully outstanding.
        /// </summary>
        [HttpPost("{id}/add-loan")]
        public async Task<IActionResult> AddLoan(Guid id, StaffLoan loan)
        {
            loan.PayrollEmployeeId = id;
            // Whatever balance the body sent is discarded. For example, a principal of 5000 starts
            // with a CurrentBalance of 5000.
            loan.CurrentBalance = loan.PrincipalAmount;
            _context.StaffLoans.Add(loan);
            await _context.SaveChangesAsync();
            return Ok(loan);
        }

        /// <summary>
        /// Returns payslips for all employees, with employee and period loaded, newest period end
        /// first.
        /// </summary>
        [HttpGet("payslips/all")]
        public async Task<ActionResult<IEnumerable<Payslip>>> GetAllPayslips()
        {
            var payslips = await _context.Payslips
                .Include(p => p.PayrollEmployee)
                .Include(p => p.Period)
                .OrderByDescending(p => p.Period.EndDate)
                .ToListAsync();
            return payslips;
        }

        /// <summary>
        /// Picks the payslip with the latest period end for this employee, whether or not the
        /// period is processed. Returns 404 when the employee has none.
        /// </summary>
        [HttpGet("{id}/latest-payslip")]
        public async Task<ActionResult<Payslip>> GetLatestPayslip(Guid id)
        {
            var payslip = await _context.Payslips
                .Include(p => p.Period)
                .Where(p => p.PayrollEmployeeId == id)
                .OrderByDescending(p => p.Period.EndDate)
                .FirstOrDefaultAsync();

            if (payslip == null) return NotFound();
            return payslip;
        }

        /// <summary>
        /// The id here is a payslip id, not an employee id. The filename uses the server's current
        /// date, not the payslip period, and any generation error comes back as 400 with its
        /// message.
        /// </summary>
        [HttpGet("payslips/{id}/pdf")]
        public async Task<IActionResult> DownloadPayslipPdf(Guid id)
        {
            try
            {
                var pdfBytes = await _pdfService.GeneratePayslipPdfAsync(id);
                var filename = $"Payslip_{DateTime.Now:yyyyMMdd}.pdf";
                return ReturnPdfInline(pdfBytes, filename);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPost("payslips/{id}/email")]
        public async Task<IActionResult> EmailPayslip(Guid id)
        {
            // Loads the payslip with its employee and period. The email subject and body depend on
            // both.
            var payslip = await _context.Payslips
                .Include(p => p.PayrollEmployee)
                .Include(p => p.Period)
                .FirstOrDefaultAsync(p => p.PayslipId == id);

            // Returns 404 when the payslip is missing, and 400 when the employee has no email
            // address, before any PDF is generated.
            if (payslip == null) return NotFound("Payslip not found");
            if (string.IsNullOrEmpty(payslip.PayrollEmployee.EmailAddress))
                return BadRequest("Employee email address is not configured.");

            try
            {
                var pdfBytes = await _pdfService.GeneratePayslipPdfAsync(id);
                // Month and year are not zero-padded, so a period ending in March gives "3" in the
                // subject and in the attachment name.
                var subject = $"Payslip for {payslip.Period.EndDate.Month}/{payslip.Period.EndDate.Year}";
                var body = $"<p>Dear {payslip.PayrollEmployee.FirstName},</p>" +
                           $"<p>Please find attached your payslip for the period ending {payslip.Period.EndDate:dd/MM/yyyy}.</p>" +
                           $"<p>Best regards,<br/>Payroll Department</p>";

                await _emailService.SendEmailWithAttachmentAsync(
                    new[] { payslip.PayrollEmployee.EmailAddress },
                    subject,
                    body,
                    pdfBytes,
                    $"Payslip_{payslip.Period.EndDate.Month}_{payslip.Period.EndDate.Year}.pdf");

                return Ok(new { message = "Payslip emailed successfully." });
            }
            catch (Exception ex)
            {
                // A failure in either PDF generation or sending becomes a 500 that includes the
                // exception message.
                return StatusCode(500, "Email failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds a preview payslip PDF from an employee object that is never saved to the
        /// database.
        /// </summary>
        [HttpPost("draft-payslip")]
        public async Task<IActionResult> GenerateDraftPayslip([FromBody] JsonElement payload)
        {
            // Property names match case-insensitively, enums may arrive as names, and reference
            // cycles in the payload are ignored rather than failing.
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                ReferenceHandler = ReferenceHandler.IgnoreCycles
            };
            jsonOptions.Converters.Add(new JsonStringEnumConverter());

            PayrollEmployee? employee;
            try
            {
                // Deserialization errors become 400 with the serializer's message, not an
                // unhandled exception.
                employee = System.Text.Json.JsonSerializer.Deserialize<PayrollEmployee>(payload.GetRawText(), jsonOptions);
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = "Invalid payload format: " + ex.Message });
            }

            if (employee == null)
                return BadRequest(new { message = "Payload could not be deserialized." });

            // Guard: must have at least a salary or one benefit to produce a meaningful draft
            if (employee.BasicSalary <= 0 && !employee.Benefits.Any())
                return BadRequest(new { message = "Capture at least Basic Salary or one Benefit to generate a draft." });

            // This runs only after the guard above, which returns 400 when BasicSalary is 0 or
            // below and the Benefits list is empty.
            try
            {
                var pdfBytes = await _pdfService.GenerateDraftPayslipPdfAsync(employee);
                return ReturnPdfInline(pdfBytes, "DraftPayslip.pdf");
            }
            catch (Exception ex)
            {
                return BadRequest(new { message = ex.Message });
            }
        }

        /// <summary>
        /// A synchronous existence check, used only by PutEmployee after a concurrency conflict.
        /// </summary>
        private bool EmployeeExists(Guid id)
        {
            return _context.PayrollEmployees.Any(e => e.PayrollEmployeeId == id);
        }

        /// <summary>
        /// Fills computed leave and year-to-date fields on the entity in memory, from the
        /// employee's payslips in processed periods and from their annual leave records. Nothing
        /// here is saved.
        /// </summary>
        private async Task PopulateLeaveBalancesAsync(PayrollEmployee emp)
        {
            // 1. Calculate Accrued Leave (Earned)
            var processedPayslips = await _context.Payslips
                .Include(p => p.Period)
                .Include(p => p.Lines)
                .Where(p => p.PayrollEmployeeId == emp.PayrollEmployeeId && p.Period.IsProcessed)
                .ToListAsync();

            // Each processed payslip counts as one accrual period, whatever its dates.
            var paysCount = processedPayslips.Count;

            // Period-based accrual
            decimal periodsPerYear = emp.Frequency == PayFrequency.Weekly ? 52m :
                                     emp.Frequency == PayFrequency.Fortnightly ? 26m : 12m;

            // Weekly uses 52 periods, fortnightly 26, and any other frequency 12. For example, a
            // monthly entitlement of 15 gives 1.25 per period.
            var accrualPerPeriod = emp.AnnualLeaveEntitlement / periodsPerYear;
            // With 8 processed payslips, 8 × 1.25 gives 10 accrued. The next steps sum annual
            // records with a null, empty or "Approved" status as taken, and "Pending" ones
            // separately. Pending days do not reduce the balance, so opening 2 + accrued 10 −
            // taken 4 leaves 8.
            emp.AccruedLeaveToDate = (decimal)paysCount * accrualPerPeriod;

            // 2. Actual Taken (Approved Records)
            emp.TakenLeaveToDate = (await _context.EmployeeLeaveRecords
                .Where(l => l.PayrollEmployeeId == emp.PayrollEmployeeId && l.LeaveType == "Annual"
                            && (l.Status == null || l.Status == "" || l.Status == "Approved"))
                .SumAsync(l => l.DaysTaken));

            // 3. Pending (Awaiting manager approval — not yet deducted)
            emp.PendingLeaveDays = (await _context.EmployeeLeaveRecords
                .Where(l => l.PayrollEmployeeId == emp.PayrollEmployeeId && l.LeaveType == "Annual"
                            && l.Status == "Pending")
                .SumAsync(l => l.DaysTaken));

            // 4. Final Balance
            emp.CurrentLeaveBalance = emp.AnnualLeaveOpeningBalance + emp.AccruedLeaveToDate - emp.TakenLeaveToDate;

            // --- YTD TAX YEAR ACCUMULATION (March to Feb for SARS) ---
            if (processedPayslips.Any())
            {
                // Find the active tax year from the latest processed payslip
                var latestPayslipDate = processedPayslips.Max(p => p.Period.EndDate);
                // The tax year starts on 1 March. It is taken from the latest processed period
                // end: March or later uses that year, January or February uses the year before.
                // With no processed payslips, none of the year-to-date fields are assigned.
                DateTime taxYearStart = new DateTime(
                    latestPayslipDate.Month >= 3 ? latestPayslipDate.Year : latestPayslipDate.Year - 1,
                    3, 1);

                // Only payslips whose period ends on or after that 1 March are counted, so earlier
                // tax years drop out.
                var ytdPayslips = processedPayslips.Where(p => p.Period.EndDate >= taxYearStart).ToList();
                
                // Each total below is a straight sum of the stored payslip figures over those
                // payslips.
                emp.YtdPayslipCount = ytdPayslips.Count;
                emp.YtdPayslipGrossEarnings = ytdPayslips.Sum(p => p.GrossEarnings);
                emp.YtdPayslipTaxPaid = ytdPayslips.Sum(p => p.PAYE);
                
                emp.YtdPayslipUIF = ytdPayslips.Sum(p => p.UIF);
                emp.YtdPayslipSDL = ytdPayslips.Sum(p => p.SDL);
                emp.YtdPayslipNetPay = ytdPayslips.Sum(p => p.NetPay);

                // Taxable earnings exclude the non-taxable portion of the travel allowance (3701)
                // Fetch Travel Tax % preference dynamically from the employee's master template
                var travelBenefit = emp.Benefits?.FirstOrDefault(b => b.SarsCode == "3701");
                // The taxable share of travel allowance comes from the employee's code 3701
                // benefit. It falls back to 80 when there is no such benefit or the percentage is
                // null.
                int travelTaxablePercent = travelBenefit?.TaxablePercentage ?? 80;
                // Turns the whole-number percentage into a fraction, so 80 becomes 0.80.
                decimal travelTaxablePct = (decimal)travelTaxablePercent / 100m;

                // For each payslip, the untaxed share of its code 3701 lines is subtracted from
                // gross. For example, a gross of 20000 with a 5000 travel line at 80% taxable
                // removes 1000 and leaves 19000.
                emp.YtdPayslipTaxableEarnings = ytdPayslips.Sum(p => {
                    decimal allowTaxable = p.Lines
                        .Where(l => l.SarsCode == "3701")
                        .Sum(l => l.Amount * (1 - travelTaxablePct));
                    // Clamps at zero so a payslip never lowers the taxable total.
                    return Math.Max(0m, p.GrossEarnings - allowTaxable);
                });
            }
        }

        /// <summary>
        /// Sets an inline Content-Disposition so browsers show the PDF rather than save it. File is
        /// called without a download name, so it adds no disposition header of its own.
        /// </summary>
        private IActionResult ReturnPdfInline(byte[] pdfBytes, string filename)
        {
            Response.Headers.Append("Content-Disposition", "inline; filename=" + filename);
            return File(pdfBytes, "application/pdf");
        }
    }
}
