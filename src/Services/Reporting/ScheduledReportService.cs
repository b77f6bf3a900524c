/*
 * Runs one stored report subscription end to end and computes when each schedule should fire next.
 * ExecuteSubscriptionAsync loads the subscription and parses its report keys and recipient list.
 * It then builds a payload per key through GenerateReportPayloadAsync, renders each payload as PDF
 * and/or CSV attachments, and emails the pack. Afterwards it records the outcome on the
 * subscription and appends a ScheduledReportLog. GetReportCatalog supplies the fixed key-to-name
 * table used for display names. ComputeNextRunAt advances NextRunAt after both successful and
 * failed runs. All state changes go through the shared CompanyDbContext and are persisted by a
 * single SaveChangesAsync at the end.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.Accounting;
using Talnomex.Backend.Services.Security;
using System.Globalization;
using System.Text.Json;
using MimeKit;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Backend.Services.Reporting;

public partial class ScheduledReportService
{
    /// <summary>
    /// The subscription is loaded through this context without AsNoTracking, so the LastRun and
    /// NextRunAt edits made later are saved by the same SaveChangesAsync call that inserts the log.
    /// </summary>
    private readonly CompanyDbContext _context;
    private readonly GlReportingService _glReporting;
    private readonly CustomerReportingService _customerReporting;
    private readonly SupplierReportingService _supplierReporting;
    private readonly InventoryReconciliationService _inventoryRecon;
    private readonly TaxForecastingService _taxForecasting;
    private readonly AnalyticsService _analytics;
    private readonly IEmailService _emailService;
    private readonly DirectCashFlowService _cashflow;
    private readonly CashFlowForecastingService _cashFlowForecasting;

    public ScheduledReportService(
        CompanyDbContext context,
        GlReportingService glReporting,
        CustomerReportingService customerReporting,
        SupplierReportingService supplierReporting,
        InventoryReconciliationService inventoryRecon,
        TaxForecastingService taxForecasting,
        AnalyticsService analytics,
        IEmailService emailService,
        DirectCashFlowService cashflow,
        CashFlowForecastingService cashFlowForecasting)
    {
        _context = context;
        _glReporting = glReporting;
        _customerReporting = customerReporting;
        _supplierReporting = supplierReporting;
        _inventoryRecon = inventoryRecon;
        _taxForecasting = taxForecasting;
        _analytics = analytics;
        _emailService = emailService;
        _cashflow = cashflow;
        _cashFlowForecasting = cashFlowForecasting;

        // QuestPDF refuses to generate documents until a license type is set. This is a
        // process-wide static setting, so assigning it here on every construction guarantees it is
        // in place before RenderReportPdf runs.
        QuestPDF.Settings.License = LicenseType.Community;
    }

    /// <summary>
    /// Builds a fresh list on each call. ExecuteSubscriptionAsync turns it into a case-insensitive
    /// dictionary, so adding a key that differs from an existing one only by case would make
    /// ToDictionary throw on every run.
    /// </summary>
    public static List<ReportCatalogItemDto> GetReportCatalog()
    {
        return new List<ReportCatalogItemDto>
        {
            new ReportCatalogItemDto { Key = "TRIAL_BALANCE", Name = "Trial Balance (YTD)", Category = "Financial Statements", Description = "Full General Ledger Trial Balance with Opening, Debits, Credits, and YTD Closing balances." },
            new ReportCatalogItemDto { Key = "INCOME_STATEMENT", Name = "Income Statement / Profit & Loss", Category = "Financial Statements", Description = "Current period vs previous period Revenue, Cost of Sales, Operating Expenses, and Net Profit." },
            new ReportCatalogItemDto { Key = "BALANCE_SHEET", Name = "Balance Sheet (Statement of Financial Position)", Category = "Financial Statements", Description = "Assets, Equity, and Liabilities position as of the active financial period." },
            new ReportCatalogItemDto { Key = "CASH_FLOW_STATEMENT", Name = "Cash Flow Statement", Category = "Financial Statements", Description = "Operating, Investing, and Financing cash movements reconciled to liquid bank balances." },
            new ReportCatalogItemDto { Key = "MANAGEMENT_REPORT", Name = "Management Report (Actual vs. Budget)", Category = "Financial Statements", Description = "Current period and YTD actual performance compared against GL budgets and variances." },

            new ReportCatalogItemDto { Key = "CUSTOMER_AGE_ANALYSIS", Name = "Customer Age Analysis", Category = "Receivables & Payables", Description = "Debtors aging breakdown across Current, 30, 60, 90, and 120+ Days." },
            new ReportCatalogItemDto { Key = "SUPPLIER_AGE_ANALYSIS", Name = "Supplier Age Analysis", Category = "Receivables & Payables", Description = "Creditors aging breakdown across Current, 30, 60, 90, and 120+ Days." },
            new ReportCatalogItemDto { Key = "DEBTORS_CONTROL_RECON", Name = "Debtors Control Reconciliation (1230)", Category = "Receivables & Payables", Description = "Reconciles Debtors Control GL balance (1230) against the Customer Sub-Ledger." },
            new ReportCatalogItemDto { Key = "CREDITORS_CONTROL_RECON", Name = "Creditors Control Reconciliation (2100)", Category = "Receivables & Payables", Description = "Reconciles Creditors Control GL balance (2100) against the Supplier Sub-Ledger." },
            new ReportCatalogItemDto { Key = "SUGGESTED_PAYMENTS", Name = "Suggested Supplier Payments", Category = "Receivables & Payables", Description = "Upcoming and overdue supplier invoices due within the next 7 days." },
            new ReportCatalogItemDto { Key = "CREDIT_EXPOSURE_BAD_DEBT", Name = "Credit Exposure & Bad Debt Provisioning", Category = "Receivables & Payables", Description = "Customers exceeding 80% credit limit utilization and 90/120+ day bad debt provisions." },

            new ReportCatalogItemDto { Key = "FY_CASH_FLOW_FORECAST", Name = "Financial Year Cash Flow Forecast", Category = "Analytics, Cash & Forecasting", Description = "12-period cash inflows, outflows, net cash movement, and closing bank balance trajectory." },
            new ReportCatalogItemDto { Key = "FY_FINANCIAL_FORECAST", Name = "Financial Year P&L Forecast", Category = "Analytics, Cash & Forecasting", Description = "Full-year Revenue, Cost of Sales, Operating Expenses, and Net Profit forecast across P1–P12." },
            new ReportCatalogItemDto { Key = "MONTHLY_FORECAST", Name = "Monthly P&L Forecast (Till Month-End)", Category = "Analytics, Cash & Forecasting", Description = "MTD actuals and projected remaining run-rate to month-end by account." },
            new ReportCatalogItemDto { Key = "TWELVE_MONTH_TRENDS", Name = "12-Month Revenue, Expenses & Profit Trends", Category = "Analytics, Cash & Forecasting", Description = "Rolling 12-month performance, margins, and moving averages." },
            new ReportCatalogItemDto { Key = "BANK_BALANCES_SUMMARY", Name = "Bank & Cash Account Balances Summary", Category = "Analytics, Cash & Forecasting", Description = "Opening balance, YTD inflows, YTD outflows, and current book balance per liquid bank account." },

            new ReportCatalogItemDto { Key = "VAT201_SUMMARY", Name = "VAT201 Return Summary", Category = "Tax & SARS Compliance", Description = "Standard-rate Output Tax (2150), Input Tax (2151), and Net VAT Payable/Refundable." },
            new ReportCatalogItemDto { Key = "TAX_COMPLIANCE_FORECAST", Name = "Corporate Tax & SARS Compliance Forecast", Category = "Tax & SARS Compliance", Description = "Projected annual taxable income, CIT/SBC tax estimates, provisional tax milestones, and SARS deadlines." },

            new ReportCatalogItemDto { Key = "SALES_ANALYSIS", Name = "Sales & Margin Analysis", Category = "Inventory, Sales & Projects", Description = "Sales revenue, cost, gross profit, and margin percentage by item/category." },
            new ReportCatalogItemDto { Key = "INVENTORY_RECONCILIATION", Name = "Inventory GL vs Stock Valuation Reconciliation", Category = "Inventory, Sales & Projects", Description = "Compares Inventory GL Control accounts against physical stock on hand valuation." },
            new ReportCatalogItemDto { Key = "PROJECT_PROFITABILITY", Name = "Project Profitability Summary", Category = "Inventory, Sales & Projects", Description = "Revenue, Cost of Sales, Operating Expenses, Committed POs, and Net Profit per project." }
        };
    }

    /// <summary>
    /// Returns the first run time strictly after fromTime. Only "Weekly" and "Monthly" are
    /// recognised, case-insensitively; any other value, including null, is scheduled daily.
    /// skipWeekends only affects the daily branch.
    /// </summary>
    public static DateTime ComputeNextRunAt(string frequency, string timeOfDay, int? dayOfWeek, int? dayOfMonth, bool skipWeekends, DateTime fromTime)
    {
        // Accepts "07:30" or "7:30". A null or unparseable value falls back to 07:00 rather than
        // failing the schedule.
        if (!TimeSpan.TryParseExact(timeOfDay?.Trim() ?? "07:00", new[] { @"hh\:mm", @"h\:mm" }, CultureInfo.InvariantCulture, out var parsedTime))
        {
            parsedTime = new TimeSpan(7, 0, 0);
        }

        var normalizedFreq = (frequency ?? "Daily").Trim();

        if (normalizedFreq.Equals("Weekly", StringComparison.OrdinalIgnoreCase))
        {
            // Uses the DayOfWeek numbering, where 0 is Sunday and 6 is Saturday. A missing value
            // defaults to Monday, and an out-of-range value is clamped, so 9 becomes Saturday.
            var targetDay = Math.Clamp(dayOfWeek ?? (int)DayOfWeek.Monday, 0, 6);
            var candidate = fromTime.Date.Add(parsedTime);
            // Adding 7 before the modulo keeps the offset non-negative. For example, from a
            // Wednesday (3) to target Monday (1) gives (1 - 3 + 7) % 7 = 5 days ahead.
            var diffDays = (targetDay - (int)candidate.DayOfWeek + 7) % 7;
            candidate = candidate.AddDays(diffDays);
            // When the offset is 0 and today's time has already passed or is exactly now, the run
            // moves to the same weekday next week. For example, Monday 09:00 with a 07:00 schedule
            // yields the following Monday at 07:00.
            if (candidate <= fromTime)
            {
                candidate = candidate.AddDays(7);
            }
            return candidate;
        }
        else if (normalizedFreq.Equals("Monthly", StringComparison.OrdinalIgnoreCase))
        {
            var targetDomConfig = dayOfMonth ?? 1;
            DateTime BuildMonthDate(int year, int month)
            {
                var daysInMonth = DateTime.DaysInMonth(year, month);
                // Any configured day of 29 or more means the last day of the month, so 30 gives 28
                // in a non-leap February and 30 in a 30-day month. Values below 1 are clamped to
                // 1.
                var day = targetDomConfig >= 29 ? daysInMonth : Math.Clamp(targetDomConfig, 1, daysInMonth);
                return new DateTime(year, month, day).Add(parsedTime);
            }

            var candidate = BuildMonthDate(fromTime.Year, fromTime.Month);
            if (candidate <= fromTime)
            {
                // Starting from day 1 before AddMonths gives a clean month and year rollover, so
                // December moves to January of the next year. BuildMonthDate then reapplies the
                // day rule for that month.
                var nextMonth = new DateTime(fromTime.Year, fromTime.Month, 1).AddMonths(1);
                candidate = BuildMonthDate(nextMonth.Year, nextMonth.Month);
            }
            return candidate;
        }
        else
        {
            var candidate = fromTime.Date.Add(parsedTime);
            // The comparison is <=, so a call made exactly at the scheduled time moves the run to
            // tomorrow.
            if (candidate <= fromTime)
            {
                candidate = candidate.AddDays(1);
            }

            if (skipWeekends)
            {
                // Only the daily branch skips weekends. A candidate on Saturday is pushed two days
                // to Monday.
                while (candidate.DayOfWeek == DayOfWeek.Saturday || candidate.DayOfWeek == DayOfWeek.Sunday)
                {
                    candidate = candidate.AddDays(1);
                }
            }
            return candidate;
        }
    }

    /// <summary>
    /// If the subscription is missing, has no usable report keys or has no valid recipients, the
    /// method throws before any log is created, and nothing is saved. After those checks, any
    /// exception from generation, rendering or sending is caught, recorded on the subscription and
    /// the log, and the log is returned.
    /// </summary>
    public async Task<ScheduledReportLog> ExecuteSubscriptionAsync(Guid subscriptionId, bool isManualTrigger = false)
    {
        var sub = await _context.ScheduledReportSubscriptions.FirstOrDefaultAsync(s => s.SubscriptionId == subscriptionId);
        if (sub == null) throw new Exception("Scheduled report subscription not found.");

        // Local server time drives the log timestamp, the attachment file dates, the email subject
        // and the next-run calculation.
        var now = DateTime.Now;
        var catalogMap = GetReportCatalog().ToDictionary(c => c.Key, c => c, StringComparer.OrdinalIgnoreCase);

        List<string> reportKeys;
        try
        {
            // Keys are expected as a JSON array of strings. When the text is not valid JSON, it is
            // read as a comma- or semicolon-separated list instead.
            reportKeys = JsonSerializer.Deserialize<List<string>>(sub.SelectedReportKeys) ?? new List<string>();
        }
        catch
        {
            reportKeys = sub.SelectedReportKeys.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToList();
        }

        // Blank entries are dropped and duplicates that differ only in case are merged, so each
        // report is generated once. If nothing remains, the run aborts.
        reportKeys = reportKeys.Where(k => !string.IsNullOrWhiteSpace(k)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (reportKeys.Count == 0) throw new Exception("No reports are selected for this schedule.");

        var recipients = (sub.RecipientEmails ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.Trim())
            .Where(e => e.Contains('@'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (recipients.Length == 0) throw new Exception("No valid recipient email addresses configured.");

        // Keys not found in the catalog appear in the log under their raw key text.
        var selectedNames = reportKeys.Select(k => catalogMap.TryGetValue(k, out var c) ? c.Name : k).ToList();

        var log = new ScheduledReportLog
        {
            SubscriptionId = sub.SubscriptionId,
            ScheduleName = sub.ScheduleName,
            ExecutedAt = now,
            Recipients = string.Join(", ", recipients),
            ReportsIncluded = string.Join(", ", selectedNames),
            IsManualTrigger = isManualTrigger
        };

        try
        {
            var companyInfo = await _context.CompanyInformation.AsNoTracking().FirstOrDefaultAsync();
            // Falls back to a fixed name when no company record exists or its name is blank. The
            // chosen name feeds the subject, the sender display name and the rendered reports.
            string companyName = !string.IsNullOrWhiteSpace(companyInfo?.CompanyName) ? companyInfo.CompanyName : "TalnoMex Solutions";

            var reportPayloads = new List<GeneratedReportPayload>();
            foreach (var key in reportKeys)
            {
                // A null payload is silently skipped, so fewer reports than keys can be sent. If
                // every payload is null, the email still goes out with no attachments.
                var payload = await GenerateReportPayloadAsync(key);
                if (payload != null)
                {
                    reportPayloads.Add(payload);
                }
            }

            var attachments = new List<(string fileName, byte[] bytes)>();
            // The default is PDF. "Both" produces two files per report, and any unrecognised
            // format produces no attachments at all.
            var format = (sub.AttachmentFormat ?? "PDF").Trim();
            bool wantPdf = format.Equals("PDF", StringComparison.OrdinalIgnoreCase) || format.Equals("Both", StringComparison.OrdinalIgnoreCase);
            bool wantCsv = format.Equals("CSV", StringComparison.OrdinalIgnoreCase) || format.Equals("Both", StringComparison.OrdinalIgnoreCase);

            var timestampStr = now.ToString("yyyy-MM-dd");

            foreach (var payload in reportPayloads)
            {
                // File names take the form sanitized title, underscore, then yyyy-MM-dd. Two
                // payloads with the same title would therefore produce identical attachment names.
                var safeName = SanitizeFileName(payload.Title);
                if (wantPdf)
                {
                    var pdfBytes = RenderReportPdf(payload, companyName, now);
                    attachments.Add(($"{safeName}_{timestampStr}.pdf", pdfBytes));
                }
                if (wantCsv)
                {
                    var csvBytes = RenderReportCsv(payload, companyName, now);
                    attachments.Add(($"{safeName}_{timestampStr}.csv", csvBytes));
                }
            }

            var subject = $"[{companyName}] {sub.ScheduleName} ({sub.Frequency} Report Pack - {now:dd MMM yyyy})";
            var htmlBody = BuildEmailHtmlBody(sub, companyName, reportPayloads, now, isManualTrigger);

            await _emailService.SendEmailWithAttachmentsAsync(recipients, subject, htmlBody, attachments, companyName + " Reporting", false);

            log.IsSuccess = true;
            sub.LastRunAt = now;
            sub.LastRunStatus = "Success";
            sub.LastRunMessage = $"Sent {attachments.Count} attachment(s) across {reportPayloads.Count} report(s) to {recipients.Length} recipient(s).";

            // A manual send keeps an existing future NextRunAt, so an ad-hoc run does not shift
            // the regular schedule. A missing or already-due value is recomputed from now.
            if (!isManualTrigger || sub.NextRunAt == null || sub.NextRunAt <= now)
            {
                sub.NextRunAt = ComputeNextRunAt(sub.Frequency, sub.TimeOfDay, sub.DayOfWeek, sub.DayOfMonth, sub.SkipWeekends, now);
            }
            sub.UpdatedAt = now;
        }
        catch (Exception ex)
        {
            log.IsSuccess = false;
            log.ErrorMessage = ex.Message;
            sub.LastRunAt = now;
            sub.LastRunStatus = "Failed";
            sub.LastRunMessage = ex.Message;
            // After a failed scheduled run, NextRunAt is still moved past now. A failed manual run
            // leaves it unchanged.
            if (!isManualTrigger)
            {
                sub.NextRunAt = ComputeNextRunAt(sub.Frequency, sub.TimeOfDay, sub.DayOfWeek, sub.DayOfMonth, sub.SkipWeekends, now);
            }
            sub.UpdatedAt = now;
        }

        // The log row and the tracked subscription changes are committed together. If this save
        // throws, the exception propagates and neither change is stored.
        _context.ScheduledReportLogs.Add(log);
        await _context.SaveChangesAsync();
        return log;
    }

    /// <summary>
    /// Prefixes amounts with "R" and formats them with N2 under the current culture, so 1234.5
    /// gives "R 1,234.50" where the culture groups with commas. FmtPct gives one decimal, so 12.345
    /// gives "12.3%".
    /// </summary>
    private static string FmtCurr(decimal val) => $"R {val:N2}";
    private static string FmtPct(decimal val) => $"{val:N1}%";
}
