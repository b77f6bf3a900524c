/*
 * Exposes an authenticated HTTP API for managing emailed report subscriptions: it returns the
 * report catalog with candidate recipients, lists subscriptions and execution logs, creates,
 * updates, toggles and deletes subscriptions, and triggers an immediate send. Create and update
 * share the same validation order and the same static helpers, which turn free-form input into
 * canonical frequency, time and format strings. Recipients are stored as one comma-joined string
 * and report keys as a JSON array. ScheduledReportService.ComputeNextRunAt sets NextRunAt only for
 * active subscriptions. SendNow hands execution to the injected service and turns the returned log
 * into a 200 or 500 response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.Reporting;

namespace Talnomex.Backend.Controllers
{
    /// <summary>
    /// Routes resolve under api/ScheduledReports, and [Authorize] requires an authenticated caller
    /// for every action.
    /// </summary>
    [Authorize]
    [ApiController]
    [Route("api/[controller]")]
    public class ScheduledReportsController : ControllerBase
    {
        private readonly CompanyDbContext _context;
        /// <summary>
        /// Used only by SendNow; the catalog and next-run calculation are static members of the
        /// service type and need no instance.
        /// </summary>
        private readonly ScheduledReportService _reportService;

        public ScheduledReportsController(CompanyDbContext context, ScheduledReportService reportService)
        {
            _context = context;
            _reportService = reportService;
        }

        // GET: api/ScheduledReports/catalog
        [HttpGet("catalog")]
        public async Task<IActionResult> GetCatalog()
        {
            // The catalog comes from a static method, so it needs no database query.
            var catalog = ScheduledReportService.GetReportCatalog();

            // Fetch users to support selecting recipients
            var users = await _context.Users
                .Where(u => !u.IsSuspended && !string.IsNullOrEmpty(u.EmailAddress))
                .OrderBy(u => u.FullName)
                .Select(u => new
                {
                    u.UserId,
                    u.FullName,
                    u.EmailAddress
                })
                .AsNoTracking()
                .ToListAsync();

            // Any of these claims may be absent, in which case FindFirstValue yields null.
            var currentUserIdClaim = User.FindFirstValue(ClaimTypes.NameIdentifier);
            var currentUserEmail = User.FindFirstValue(ClaimTypes.Email);
            var currentUserName = User.FindFirstValue(ClaimTypes.Name);

            // The email fallback runs only when the email claim is blank and the id claim parses
            // as a Guid. The match is searched in the filtered list, so a suspended user or one
            // without an email gets no fallback. On a match, the name claim is replaced by
            // FullName as well.
            if (string.IsNullOrWhiteSpace(currentUserEmail) && Guid.TryParse(currentUserIdClaim, out var uid))
            {
                var match = users.FirstOrDefault(u => u.UserId == uid);
                if (match != null)
                {
                    currentUserEmail = match.EmailAddress;
                    currentUserName = match.FullName;
                }
            }

            // Null email and name become empty strings, so the client always receives string
            // values.
            return Ok(new
            {
                catalog,
                users,
                currentUserEmail = currentUserEmail ?? "",
                currentUserName = currentUserName ?? ""
            });
        }

        // GET: api/ScheduledReports
        [HttpGet]
        public async Task<IActionResult> GetSubscriptions()
        {
            // Descending on a bool puts active subscriptions first, then each group is ordered by
            // name.
            var list = await _context.ScheduledReportSubscriptions
                .OrderByDescending(s => s.IsActive)
                .ThenBy(s => s.ScheduleName)
                .AsNoTracking()
                .ToListAsync();

            return Ok(list);
        }

        // GET: api/ScheduledReports/logs
        [HttpGet("logs")]
        public async Task<IActionResult> GetLogs([FromQuery] Guid? subscriptionId = null, [FromQuery] int limit = 100)
        {
            var query = _context.ScheduledReportLogs.AsNoTracking().AsQueryable();

            if (subscriptionId.HasValue)
            {
                query = query.Where(l => l.SubscriptionId == subscriptionId.Value);
            }

            // The limit is clamped into 1..500, so limit=0 returns 1 log and limit=10000 returns
            // 500, newest first.
            var logs = await query
                .OrderByDescending(l => l.ExecutedAt)
                .Take(Math.Clamp(limit, 1, 500))
                .ToListAsync();

            return Ok(logs);
        }

        // POST: api/ScheduledReports
        [HttpPost]
        public async Task<IActionResult> CreateSubscription([FromBody] ScheduledReportSubscriptionDto dto)
        {
            // Checks run in order, and the first failure returns 400 with its message, so later
            // checks are not reported.
            if (string.IsNullOrWhiteSpace(dto.ScheduleName))
            {
                return BadRequest(new { message = "Schedule Name is required." });
            }

            // CleanEmails returns an empty string when no entry passes its filter, which this
            // check rejects.
            var cleanEmails = CleanEmails(dto.RecipientEmails);
            if (string.IsNullOrWhiteSpace(cleanEmails))
            {
                return BadRequest(new { message = "At least one valid recipient email address is required." });
            }

            // A null list, or one holding only blank keys, is rejected.
            if (dto.ReportKeys == null || !dto.ReportKeys.Any(k => !string.IsNullOrWhiteSpace(k)))
            {
                return BadRequest(new { message = "Please select at least one report to include." });
            }

            // Creator details
            var currentUserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            // A missing or non-Guid id claim leaves the creator id null.
            Guid? userId = Guid.TryParse(currentUserId, out var parsedId) ? parsedId : null;
            var currentUserName = User.FindFirstValue(ClaimTypes.Name);

            // Falls back to the stored FullName when the name claim is blank; if this is still
            // null, CreatedByName becomes "System User".
            if (string.IsNullOrWhiteSpace(currentUserName) && userId.HasValue)
            {
                currentUserName = await _context.Users
                    .Where(u => u.UserId == userId.Value)
                    .Select(u => u.FullName)
                    .FirstOrDefaultAsync();
            }

            // One timestamp feeds CreatedAt, UpdatedAt and the base for NextRunAt, so all three
            // agree.
            var now = DateTime.Now;

            // Normalize values
            var normalizedFreq = NormalizeFrequency(dto.Frequency);
            var normalizedTime = NormalizeTimeOfDay(dto.TimeOfDay);
            var normalizedFormat = NormalizeAttachmentFormat(dto.AttachmentFormat);

            // DayOfWeek is kept only for Weekly, defaulting to 1 and clamped to 0..6, and
            // DayOfMonth only for Monthly, clamped to 1..99 (0 becomes 1, 40 stays 40). Report
            // keys drop blanks and exact duplicates, so ["a","","a","b"] is stored as ["a","b"].
            var newSub = new ScheduledReportSubscription
            {
                SubscriptionId = Guid.NewGuid(),
                ScheduleName = dto.ScheduleName.Trim(),
                Frequency = normalizedFreq,
                DayOfWeek = normalizedFreq == "Weekly" ? Math.Clamp(dto.DayOfWeek ?? 1, 0, 6) : null,
                DayOfMonth = normalizedFreq == "Monthly" ? Math.Clamp(dto.DayOfMonth ?? 1, 1, 99) : null,
                TimeOfDay = normalizedTime,
                SkipWeekends = dto.SkipWeekends,
                RecipientEmails = cleanEmails,
                SelectedReportKeys = JsonSerializer.Serialize(dto.ReportKeys.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct().ToList()),
                AttachmentFormat = normalizedFormat,
                IncludeExecutiveSummaryInBody = dto.IncludeExecutiveSummaryInBody,
                CustomMessage = string.IsNullOrWhiteSpace(dto.CustomMessage) ? null : dto.CustomMessage.Trim(),
                IsActive = dto.IsActive,
                NextRunAt = dto.IsActive ? ScheduledReportService.ComputeNextRunAt(normalizedFreq, normalizedTime, dto.DayOfWeek, dto.DayOfMonth, dto.SkipWeekends, now) : null,
                CreatedByUserId = userId,
                CreatedByName = currentUserName ?? "System User",
                CreatedAt = now,
                UpdatedAt = now
            };

            _context.ScheduledReportSubscriptions.Add(newSub);
            // The entity is returned after saving, so the response carries the generated
            // SubscriptionId.
            await _context.SaveChangesAsync();

            return Ok(newSub);
        }

        // PUT: api/ScheduledReports/{id}
        [HttpPut("{id:guid}")]
        public async Task<IActionResult> UpdateSubscription(Guid id, [FromBody] ScheduledReportSubscriptionDto dto)
        {
            // Loaded with tracking, so the property assignments below are detected and written by
            // SaveChangesAsync.
            var sub = await _context.ScheduledReportSubscriptions.FirstOrDefaultAsync(s => s.SubscriptionId == id);
            if (sub == null)
            {
                return NotFound(new { message = "Schedule not found." });
            }

            // The existence check runs first, so an unknown id returns 404 even when the body is
            // also invalid.
            if (string.IsNullOrWhiteSpace(dto.ScheduleName))
            {
                return BadRequest(new { message = "Schedule Name is required." });
            }

            var cleanEmails = CleanEmails(dto.RecipientEmails);
            if (string.IsNullOrWhiteSpace(cleanEmails))
            {
                return BadRequest(new { message = "At least one valid recipient email address is required." });
            }

            if (dto.ReportKeys == null || !dto.ReportKeys.Any(k => !string.IsNullOrWhiteSpace(k)))
            {
                return BadRequest(new { message = "Please select at least one report to include." });
            }

            var now = DateTime.Now;

            var normalizedFreq = NormalizeFrequency(dto.Frequency);
            var normalizedTime = NormalizeTimeOfDay(dto.TimeOfDay);
            var normalizedFormat = NormalizeAttachmentFormat(dto.AttachmentFormat);

            sub.ScheduleName = dto.ScheduleName.Trim();
            sub.Frequency = normalizedFreq;
            // Switching away from Weekly or Monthly clears the stored day value to null.
            sub.DayOfWeek = normalizedFreq == "Weekly" ? Math.Clamp(dto.DayOfWeek ?? 1, 0, 6) : null;
            sub.DayOfMonth = normalizedFreq == "Monthly" ? Math.Clamp(dto.DayOfMonth ?? 1, 1, 99) : null;
            sub.TimeOfDay = normalizedTime;
            sub.SkipWeekends = dto.SkipWeekends;
            sub.RecipientEmails = cleanEmails;
            sub.SelectedReportKeys = JsonSerializer.Serialize(dto.ReportKeys.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct().ToList());
            sub.AttachmentFormat = normalizedFormat;
            sub.IncludeExecutiveSummaryInBody = dto.IncludeExecutiveSummaryInBody;
            sub.CustomMessage = string.IsNullOrWhiteSpace(dto.CustomMessage) ? null : dto.CustomMessage.Trim();
            // When IsActive is false, NextRunAt below becomes null, so the subscription has no
            // pending run.
            sub.IsActive = dto.IsActive;

            // Recompute next run
            sub.NextRunAt = dto.IsActive ? ScheduledReportService.ComputeNextRunAt(normalizedFreq, normalizedTime, sub.DayOfWeek, sub.DayOfMonth, sub.SkipWeekends, now) : null;
            sub.UpdatedAt = now;

            // Only the changed tracked properties are written.
            await _context.SaveChangesAsync();

            return Ok(sub);
        }

        // PATCH: api/ScheduledReports/{id}/toggle
        [HttpPatch("{id:guid}/toggle")]
        public async Task<IActionResult> ToggleSubscription(Guid id)
        {
            var sub = await _context.ScheduledReportSubscriptions.FirstOrDefaultAsync(s => s.SubscriptionId == id);
            if (sub == null)
            {
                return NotFound(new { message = "Schedule not found." });
            }

            var now = DateTime.Now;

            // Re-activating computes the next run from now using the stored schedule fields, not
            // from any earlier NextRunAt.
            sub.IsActive = !sub.IsActive;
            sub.NextRunAt = sub.IsActive ? ScheduledReportService.ComputeNextRunAt(sub.Frequency, sub.TimeOfDay, sub.DayOfWeek, sub.DayOfMonth, sub.SkipWeekends, now) : null;
            sub.UpdatedAt = now;

            await _context.SaveChangesAsync();

            return Ok(sub);
        }

        // DELETE: api/ScheduledReports/{id}
        [HttpDelete("{id:guid}")]
        public async Task<IActionResult> DeleteSubscription(Guid id)
        {
            // Only the subscription row is removed here, and logs are not queried.
            var sub = await _context.ScheduledReportSubscriptions.FirstOrDefaultAsync(s => s.SubscriptionId == id);
            if (sub == null)
            {
                return NotFound(new { message = "Schedule not found." });
            }

            _context.ScheduledReportSubscriptions.Remove(sub);
            await _context.SaveChangesAsync();

            return Ok(new { message = "Schedule deleted successfully." });
        }

        // POST: api/ScheduledReports/{id}/send-now
        [HttpPost("{id:guid}/send-now")]
        public async Task<IActionResult> SendNow(Guid id)
        {
            // This read-only load serves only the 404 check and the name in the success message;
            // the service receives just the id.
            var sub = await _context.ScheduledReportSubscriptions.AsNoTracking().FirstOrDefaultAsync(s => s.SubscriptionId == id);
            if (sub == null)
            {
                return NotFound(new { message = "Schedule not found." });
            }

            var log = await _reportService.ExecuteSubscriptionAsync(id, true);

            // A failed send returns 500 with the log's error message and the full log.
            if (!log.IsSuccess)
            {
                return StatusCode(500, new { message = "Failed to send report email: " + log.ErrorMessage, log });
            }

            // The recipients shown come from the log returned by the service.
            return Ok(new { message = $"Report pack \"{sub.ScheduleName}\" dispatched to {log.Recipients}.", log });
        }

        // =========================================================================
        // Helpers
        // =========================================================================

        private static string CleanEmails(string raw)
        {
            // Null or blank input yields an empty string, which callers treat as no valid
            // recipients.
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            var list = raw.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                          .Select(e => e.Trim())
                          .Where(e => e.Contains('@') && e.Contains('.'))
                          .Distinct(StringComparer.OrdinalIgnoreCase)
                          .ToList();
            return string.Join(", ", list);
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces, so " weekly " gives "Weekly", and any
        /// unknown value such as "Hourly" falls back to "Daily".
        /// </summary>
        private static string NormalizeFrequency(string? freq)
        {
            var f = (freq ?? "Daily").Trim();
            if (f.Equals("Weekly", StringComparison.OrdinalIgnoreCase)) return "Weekly";
            if (f.Equals("Monthly", StringComparison.OrdinalIgnoreCase)) return "Monthly";
            return "Daily";
        }

        /// <summary>
        /// Only hours and minutes are kept: "8:5" gives "08:05", "08:15:45" gives "08:15", a day
        /// part in "1.02:30" is dropped to give "02:30", and text that cannot be parsed gives
        /// "07:00".
        /// </summary>
        private static string NormalizeTimeOfDay(string? time)
        {
            var t = (time ?? "07:00").Trim();
            if (TimeSpan.TryParse(t, out var parsed))
            {
                return $"{parsed.Hours:D2}:{parsed.Minutes:D2}";
            }
            return "07:00";
        }

        /// <summary>
        /// Any value other than CSV or Both, matched without regard to case, becomes "PDF".
        /// </summary>
        private static string NormalizeAttachmentFormat(string? fmt)
        {
            var f = (fmt ?? "PDF").Trim();
            if (f.Equals("CSV", StringComparison.OrdinalIgnoreCase)) return "CSV";
            if (f.Equals("Both", StringComparison.OrdinalIgnoreCase)) return "Both";
            return "PDF";
        }
    }

    // DTO class
    public class ScheduledReportSubscriptionDto
    {
        /// <summary>
        /// These defaults apply when the JSON body omits a property. Explicit nulls are still
        /// handled by the controller's null checks and normalizers.
        /// </summary>
        public string ScheduleName { get; set; } = string.Empty;
        public string Frequency { get; set; } = "Daily";
        /// <summary>
        /// DayOfWeek is used only for Weekly schedules (clamped to 0..6) and DayOfMonth only for
        /// Monthly ones (clamped to 1..99).
        /// </summary>
        public int? DayOfWeek { get; set; }
        public int? DayOfMonth { get; set; }
        public string TimeOfDay { get; set; } = "07:00";
        public bool SkipWeekends { get; set; }
        public string RecipientEmails { get; set; } = string.Empty;
        public List<string> ReportKeys { get; set; } = new();
        public string AttachmentFormat { get; set; } = "PDF";
        /// <summary>
        /// Both flags default to true when omitted, so a new subscription is active and includes
        /// the summary unless the client says otherwise.
        /// </summary>
        public bool IncludeExecutiveSummaryInBody { get; set; } = true;
        public string? CustomMessage { get; set; }
        public bool IsActive { get; set; } = true;
    }
}
