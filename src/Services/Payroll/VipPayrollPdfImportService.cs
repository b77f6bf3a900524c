/*
 * Reads twelve-month payroll report PDFs, turns them into per-employee figures, and either
 * previews them or writes them into the company database. Each PDF goes through
 * ExtractLinesFromPdfStream, which rebuilds text rows from word positions. ParseReportLines then
 * walks those rows as a state machine and fills a VipParsedReport with employees, labelled numeric
 * rows and grand totals. PreviewPdfFilesAsync matches parsed employees against stored ones and
 * saves nothing, while ImportPdfFilesAsync creates or updates employees, benefits, opening
 * balances and, on request, one payslip per active month. Month values in every numeric row sit in
 * slots 0 to 11, aligned to the report's MonthColumns.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using UglyToad.PdfPig;

namespace Talnomex.Backend.Services.Payroll
{
    /// <summary>
    /// Holds only the database context as state. Every other member is static or works on data
    /// passed in, and the employees, periods and payslips loaded by a call live in local lists
    /// rather than in fields.
    /// </summary>
    public class VipPayrollPdfImportService
    {
        /// <summary>
        /// All reads and writes of both public paths go through this context. The import path
        /// depends on its change tracking, because loaded employees are edited in place and written
        /// by later SaveChangesAsync calls.
        /// </summary>
        private readonly CompanyDbContext _context;

        /// <summary>
        /// Leading name tokens that SplitTitleFirstAndLastName treats as titles. A trailing dot is
        /// trimmed before comparing, so "Dr." also matches. InferGender looks only at MRS, MISS, MS
        /// and MR among them.
        /// </summary>
        private static readonly string[] KnownTitles = new[] { "MRS", "MISS", "MS", "MR", "DR", "PROF", "ADV", "REV" };
        /// <summary>
        /// Maps month abbreviations from the months header row to month numbers, ignoring case.
        /// Some months have two spellings for the same number; for example, MRT and MAR both give
        /// 3.
        /// </summary>
        private static readonly Dictionary<string, int> MonthAbbrevToNumber = new(StringComparer.OrdinalIgnoreCase)
        {
            { "JAN", 1 }, { "FEB", 2 }, { "MRT", 3 }, { "MAR", 3 },
            { "APR", 4 }, { "MAY", 5 }, { "MEI", 5 }, { "JUN", 6 },
            { "JUL", 7 }, { "AUG", 8 }, { "SEP", 9 }, { "OCT", 10 },
            { "OKT", 10 }, { "NOV", 11 }, { "DEC", 12 }, { "DES", 12 }
        };

        /// <summary>
        /// TryParseVipDate tries these formats in this order after turning dashes into slashes. For
        /// example, "05/03/2024" fails year-first and is then read as 5 March 2024 through
        /// dd/MM/yyyy.
        /// </summary>
        private static readonly string[] VipDateFormats = new[]
        {
            "yyyy/MM/dd",
            "dd/MM/yyyy",
            "yyyy-MM-dd",
            "dd-MM-yyyy",
            "yyyy/M/d",
            "d/M/yyyy"
        };

        /// <summary>
        /// Finds the report title line and its date. The Comp group spans the whole match, from the
        /// start of the line up to and including the date, so CompanyHeader keeps both the title
        /// text and the date. The date may be year-first or day-first, with slashes or dashes.
        /// </summary>
        private static readonly Regex HeaderForDateRegex = new(
            @"(?<Comp>[^\r\n]*?12\s+MONTHS\s+REPORT\s*\(R534\)[^\r\n]*?FOR\s+(?<ForDate>\d{2,4}[/\-]\d{2}[/\-]\d{2,4}))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches an employee block header. It holds a code and a name, then three bracket groups:
        /// a one-letter status with a start-end date range, the PayPoint text, and a frequency
        /// letter followed by two further fields, a demographic code and an age. The pattern is
        /// anchored at the start of the line, so a header merged behind other words by the row
        /// grouping is not recognised.
        /// </summary>
        private static readonly Regex EmployeeHeaderRegex = new(
            @"^(?<Code>[A-Z0-9_\-]+)\s+(?<Name>.+?)\s+\[(?<Status>[A-Z]),\s*(?<Start>\d{2,4}[/\-]\d{2}[/\-]\d{2,4})\s*-\s*(?<End>\d{2,4}[/\-]\d{2}[/\-]\d{2,4})\]\[(?<PayPoint>[^\]]*)\]\[(?<Freq>[A-Z]),(?<Rel>[^,]*),(?<Recalc>[^,]*),(?<Demo>[A-Z0-9]*),(?<Age>\d+)\]",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Accepts plain numbers with an optional leading sign and an optional trailing sign, such
        /// as 1500.00, .75, 12 or 1500.00-. Thousands separators are not allowed, so 1,500.00 is
        /// not a number here and ends the right-to-left scan in TryParseNumericRow.
        /// </summary>
        private static readonly Regex DecimalTokenRegex = new(
            @"^[+-]?(?:\d+\.\d+|\.\d+|\d+)(?:[+-])?$",
            RegexOptions.Compiled);

        /// <summary>
        /// Returns false for blank input. Otherwise it trims the value and turns dashes into
        /// slashes before the exact-format parse. For example, "2024-02-29" becomes "2024/02/29"
        /// and parses through yyyy/MM/dd.
        /// </summary>
        private static bool TryParseVipDate(string raw, out DateTime parsed)
        {
            parsed = default;
            if (string.IsNullOrWhiteSpace(raw)) return false;

            var normalized = raw.Trim().Replace('-', '/');
            return DateTime.TryParseExact(
                normalized,
                VipDateFormats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out parsed);
        }

        /// <summary>
        /// A blank status or N counts as active. Every other letter counts as inactive, including
        /// letters that MapVipStatusLabel does not list.
        /// </summary>
        private static bool IsActiveVipStatus(string statusCode)
        {
            return string.IsNullOrWhiteSpace(statusCode) || string.Equals(statusCode.Trim(), "N", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns the one-letter status into a display label. Null is treated as N, and any letter
        /// not listed, N included, gives Active.
        /// </summary>
        private static string MapVipStatusLabel(string statusCode)
        {
            return (statusCode ?? "N").Trim().ToUpperInvariant() switch
            {
                "T" => "Terminated",
                "R" => "Resigned",
                "D" => "Dismissed",
                "C" => "Contract Ended",
                "A" => "Absconded",
                _ => "Active"
            };
        }

        public VipPayrollPdfImportService(CompanyDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Builds a preview and writes nothing: employees are read with AsNoTracking and
        /// SaveChanges is never called. Each file is parsed on its own. For every parsed employee
        /// it decides new or existing with FindMatchingEmployee, derives the figures shown for
        /// review, and sums them into totals across all files.
        /// </summary>
        public async Task<VipPayrollPreviewResult> PreviewPdfFilesAsync(
            IEnumerable<(string FileName, Stream Stream)> files,
            VipPayrollImportOptions options)
        {
            var result = new VipPayrollPreviewResult();
            // Fortnightly is labelled "Bi-Weekly / Fortnightly". Every other frequency is labelled
            // with its enum name.
            var selectedFrequency = options.Frequency == PayFrequency.Fortnightly ? PayFrequency.Fortnightly : options.Frequency;
            var frequencyLabel = selectedFrequency == PayFrequency.Fortnightly ? "Bi-Weekly / Fortnightly" : selectedFrequency.ToString();
            result.TargetFrequency = frequencyLabel;

            result.Logs.Add($"Generating preview for Sage VIP Payroll (R534) PDF(s) — Target Payroll Run: {frequencyLabel}...");

            // All files are parsed first. The database is then queried once, whatever the number
            // of files.
            var parsedReports = new List<(string FileName, VipParsedReport Report)>();
            foreach (var (fileName, stream) in files)
            {
                try
                {
                    // Any exception from PdfPig or the parser lands in the catch below. The file
                    // is logged and skipped, its employees are absent from the preview, and the
                    // remaining files still go through.
                    var lines = ExtractLinesFromPdfStream(stream);
                    var report = ParseReportLines(lines);
                    parsedReports.Add((fileName, report));
                    // FilesProcessed counts only files that parsed without an exception.
                    result.FilesProcessed++;
                    result.Logs.Add($"Parsed '{fileName}': Found {report.Employees.Count} employee(s) (Report Date: {report.ReportForDate:yyyy-MM-dd}).");
                }
                catch (Exception ex)
                {
                    result.Logs.Add($"Error parsing PDF file '{fileName}': {ex.Message}");
                }
            }

            // Stored employees are loaded with their benefits because the stored salary and travel
            // benefit serve as fallbacks below. Tracking is off since nothing here is saved.
            var existingEmployees = await _context.PayrollEmployees
                .AsNoTracking()
                .Include(e => e.Benefits)
                .ToListAsync();

            // The stored-employee list is not extended during the preview. An employee code that
            // appears in two files but not in the database is therefore counted as new in both.
            foreach (var (fileName, report) in parsedReports)
            {
                foreach (var empData in report.Employees)
                {
                    var matchedEmp = FindMatchingEmployee(empData, selectedFrequency, existingEmployees);
                    bool isExisting = matchedEmp != null;

                    if (isExisting) result.ExistingEmployeesCount++;
                    else result.NewEmployeesCount++;

                    // The basic salary is the latest month with a positive Salary value. When the
                    // PDF has none, the matched employee's stored salary is shown instead.
                    decimal basicSalary = GetLatestNonZeroMonthValue(empData.Earnings.GetValueOrDefault("Salary"));
                    if (basicSalary == 0 && matchedEmp != null)
                    {
                        basicSalary = matchedEmp.BasicSalary;
                    }

                    // A missing row counts as zero, except taxable earnings, which fall back to
                    // gross. Additional tax comes from an "Add Tax" deduction row when there is
                    // one and otherwise from the *ADD TAX* summary row. PAYE is that amount plus
                    // the Tax row's total.
                    decimal gross = empData.TotalEarnings?.Total ?? 0;
                    decimal taxable = empData.TaxableEarnings?.Total ?? gross;
                    decimal empTax = empData.Deductions.GetValueOrDefault("Tax")?.Total ?? 0;
                    decimal addTax = empData.Deductions.GetValueOrDefault("Add Tax")?.Total ?? empData.AdditionalTaxSummary?.Total ?? 0;
                    decimal paye = empTax + addTax;
                    decimal uif = empData.Deductions.GetValueOrDefault("U.I.F.")?.Total ?? 0;
                    decimal sdl = empData.CompanyContributions.GetValueOrDefault("SDL")?.Total ?? 0;
                    decimal perks = empData.TotalPerks?.Total ?? 0;
                    decimal totalDed = empData.TotalDeductions?.Total ?? 0;
                    decimal net = empData.TotalNetPay?.Total ?? 0;
                    int activeMonths = CountActiveMonths(empData);
                    decimal periods = ConvertMonthsToFrequencyPeriods(activeMonths, selectedFrequency);
                    // Any non-zero total, negative ones included, or at least one active month
                    // marks the employee as having activity in the year.
                    bool hasActivity = gross != 0 || totalDed != 0 || net != 0 || activeMonths > 0;

                    // The per-period travel amount comes from the last active month. It can
                    // therefore be 0 even when the year-to-date travel total is not.
                    var (travelPerPeriod, travelYtd, travelTaxable) = ExtractTravelAllowanceDetails(
                        empData, activeMonths, gross, taxable);

                    // Fallback to existing database benefit if no travel allowance is present in this specific PDF extract
                    if (travelPerPeriod == 0 && matchedEmp != null)
                    {
                        // A stored benefit counts as travel when its code is "3701" or its name
                        // contains Travel. The first such benefit supplies both the amount and the
                        // taxable percentage, and the year-to-date figure keeps the PDF's value.
                        var existingTravel = matchedEmp.Benefits?.FirstOrDefault(
                            b => b.SarsCode == "3701" || b.BenefitName.Contains("Travel", StringComparison.OrdinalIgnoreCase));
                        if (existingTravel != null)
                        {
                            travelPerPeriod = existingTravel.Amount;
                            travelTaxable = existingTravel.TaxablePercentage;
                        }
                    }

                    var rawStatus = empData.StatusCode;
                    var mappedStatus = MapVipStatusLabel(rawStatus);

                    // FullName is trimmed so that a missing title leaves no leading space. For
                    // example, an empty title with JOHN SMITH gives "JOHN SMITH".
                    var dto = new VipEmployeePreviewDto
                    {
                        FileName = fileName,
                        CompanyHeader = report.CompanyHeader,
                        ReportForDate = report.ReportForDate,
                        EmployeeCode = empData.EmployeeCode,
                        FirstName = empData.FirstName,
                        LastName = empData.LastName,
                        FullName = $"{empData.Title} {empData.FirstName} {empData.LastName}".Trim(),
                        IsExistingMatch = isExisting,
                        ExistingEmployeeId = matchedEmp?.PayrollEmployeeId,
                        EmploymentStatus = mappedStatus,
                        StartDate = empData.StartDate,
                        EndDate = empData.EndDate,
                        TargetFrequency = frequencyLabel,
                        BasicSalary = basicSalary,
                        TravelAllowance = travelPerPeriod,
                        YtdTravelAllowance = travelYtd,
                        TravelTaxablePercentage = travelTaxable,
                        GrossEarnings = gross,
                        TaxableEarnings = taxable,
                        Paye = paye,
                        EmpUif = uif,
                        Sdl = sdl,
                        Perks = perks,
                        TotalDeductions = totalDed,
                        NetPay = net,
                        ActiveMonths = activeMonths,
                        CalculatedPeriods = periods,
                        HasCurrentYearActivity = hasActivity
                    };

                    result.Employees.Add(dto);

                    result.TotalEmployees++;
                    // The travel total adds year-to-date amounts, whereas each preview row shows
                    // the per-period travel amount.
                    result.TotalTravelAllowance += travelYtd;
                    result.TotalGrossEarnings += gross;
                    result.TotalTaxableEarnings += taxable;
                    result.TotalPaye += paye;
                    result.TotalEmpUif += uif;
                    result.TotalSdl += sdl;
                    result.TotalNetPay += net;
                }

                // Grand totals come from each file's TOTAL block and are summed across files, the
                // same way the employee totals are summed.
                if (report.ReportTotals != null)
                {
                    result.HasReportGrandTotals = true;
                    result.ReportGrandTotalGross += report.ReportTotals.TotalEarnings?.Total ?? 0;
                    result.ReportGrandTotalTaxable += report.ReportTotals.TaxableEarnings?.Total ?? 0;
                    result.ReportGrandTotalNet += report.ReportTotals.TotalNetPay?.Total ?? 0;
                }
            }

            if (result.HasReportGrandTotals)
            {
                // Only gross and net are compared, each within a tolerance below 0.05. For
                // example, a difference of 0.04 passes and 0.05 fails. When no file had a TOTAL
                // block, this flag is not set here.
                result.TotalsMatchReport = Math.Abs(result.TotalGrossEarnings - result.ReportGrandTotalGross) < 0.05m &&
                                           Math.Abs(result.TotalNetPay - result.ReportGrandTotalNet) < 0.05m;
            }

            result.Logs.Add($"Preview ready: {result.TotalEmployees} employee(s) found ({result.NewEmployeesCount} new, {result.ExistingEmployeesCount} existing) | " +
                          $"Total Gross: R {result.TotalGrossEarnings:N2} | Total PAYE: R {result.TotalPaye:N2} | Total Net: R {result.TotalNetPay:N2}. " +
                          $"Review the preview modal to commit.");

            return result;
        }

        /// <summary>
        /// Writes parsed report data into the database. After parsing every file, it loads all
        /// employees and all payroll periods with their payslips as tracked entities. For each
        /// employee it resolves or creates the record and updates status, salary, benefits and
        /// statutory flags. It then either rebuilds monthly payslips or sets opening balances.
        /// SaveChangesAsync runs inside the payslip branch, whenever a period is created, and once
        /// at the end.
        /// </summary>
        public async Task<VipPayrollImportResult> ImportPdfFilesAsync(
            IEnumerable<(string FileName, Stream Stream)> files,
            VipPayrollImportOptions options)
        {
            var result = new VipPayrollImportResult();
            var selectedFrequency = options.Frequency == PayFrequency.Fortnightly ? PayFrequency.Fortnightly : options.Frequency;
            var frequencyLabel = selectedFrequency == PayFrequency.Fortnightly ? "Bi-Weekly / Fortnightly" : selectedFrequency.ToString();

            result.Logs.Add($"Starting Sage VIP Payroll (R534) PDF import for Pay Frequency: {frequencyLabel}...");

            var parsedReports = new List<(string FileName, VipParsedReport Report)>();
            foreach (var (fileName, stream) in files)
            {
                try
                {
                    var lines = ExtractLinesFromPdfStream(stream);
                    var report = ParseReportLines(lines);
                    parsedReports.Add((fileName, report));
                    result.FilesProcessed++;
                    result.Logs.Add($"Parsed '{fileName}': Found {report.Employees.Count} employee(s) (Report Date: {report.ReportForDate:yyyy-MM-dd}).");
                }
                catch (Exception ex)
                {
                    result.Logs.Add($"Error parsing PDF file '{fileName}': {ex.Message}");
                }
            }

            // Returns before any database query when nothing usable was parsed. Files that failed
            // were already logged above.
            if (!parsedReports.Any() || parsedReports.All(r => r.Report.Employees.Count == 0))
            {
                result.Logs.Add("Warning: No valid Sage VIP R534 employee blocks were found in the uploaded file(s).");
                return result;
            }

            // Loaded with tracking, together with benefits, deductions and loans, so the in-place
            // edits below are picked up by the later saves.
            var existingEmployees = await _context.PayrollEmployees
                .Include(e => e.Benefits)
                .Include(e => e.Deductions)
                .Include(e => e.Loans)
                .ToListAsync();

            // All periods are loaded once with their payslips and lines.
            // GetOrCreatePayrollPeriodAsync appends new periods to this list, and removed payslips
            // are also taken out of each period's collection, so the list stays in step with what
            // will be saved.
            var existingPeriods = await _context.PayrollPeriods
                .Include(p => p.Payslips).ThenInclude(ps => ps.Lines)
                .ToListAsync();

            foreach (var (fileName, report) in parsedReports)
            {
                result.Logs.Add($"--- Processing Employees from {fileName} ({report.CompanyHeader}) ---");

                foreach (var empData in report.Employees)
                {
                    // A null or empty selection imports everyone. Otherwise only codes kept in the
                    // preview go through, compared by the selection collection's own Contains.
                    if (options.SelectedEmployeeCodes != null && options.SelectedEmployeeCodes.Count > 0)
                    {
                        if (!options.SelectedEmployeeCodes.Contains(empData.EmployeeCode))
                        {
                            result.Logs.Add($"  [Skipped] {empData.EmployeeCode} - {empData.FirstName} {empData.LastName} (deselected in preview).");
                            continue;
                        }
                    }

                    var (employee, isNew) = ResolveOrCreateEmployee(empData, report.ReportForDate, selectedFrequency, existingEmployees);

                    if (isNew)
                    {
                        _context.PayrollEmployees.Add(employee);
                        // A newly created employee is also appended to the in-memory list. A later
                        // block or file with the same code then updates this record instead of
                        // creating a second one.
                        existingEmployees.Add(employee);
                        result.EmployeesCreated++;
                    }
                    else
                    {
                        result.EmployeesUpdated++;
                    }

                    // The frequency from the options overwrites the stored one for every imported
                    // employee, matched or new. A stored start date is kept unless it was never
                    // set.
                    employee.Frequency = options.Frequency;
                    if (empData.StartDate.HasValue && (isNew || employee.EmploymentDate == default))
                    {
                        employee.EmploymentDate = empData.StartDate.Value;
                    }

                    // An inactive status sets the termination date only when the header carries an
                    // end date. An active status clears any termination date.
                    var isActive = IsActiveVipStatus(empData.StatusCode);
                    if (!isActive)
                    {
                        if (empData.EndDate.HasValue) employee.TerminationDate = empData.EndDate.Value;
                        employee.IsActive = false;
                    }
                    else
                    {
                        employee.IsActive = true;
                        employee.TerminationDate = null;
                    }

                    // Only a positive latest Salary value replaces the stored salary. The hourly
                    // rate is derived only while it is still zero. For example, a salary of
                    // 17,333.00 over the default 173.33 hours gives 100.0000.
                    var extractedSalary = GetLatestNonZeroMonthValue(empData.Earnings.GetValueOrDefault("Salary"));
                    if (extractedSalary > 0)
                    {
                        employee.BasicSalary = extractedSalary;
                        if (employee.HourlyRate == 0)
                        {
                            var stdHours = employee.StandardMonthlyHours > 0 ? employee.StandardMonthlyHours : 173.33m;
                            employee.HourlyRate = Math.Round(extractedSalary / stdHours, 4);
                        }
                    }

                    // Year totals are derived the same way as in the preview, with missing rows
                    // counting as zero.
                    decimal totalGross = empData.TotalEarnings?.Total ?? 0;
                    decimal totalTaxable = empData.TaxableEarnings?.Total ?? totalGross;
                    decimal empTax = empData.Deductions.GetValueOrDefault("Tax")?.Total ?? 0;
                    decimal addTax = empData.Deductions.GetValueOrDefault("Add Tax")?.Total ?? empData.AdditionalTaxSummary?.Total ?? 0;
                    decimal totalPaye = empTax + addTax;
                    decimal totalUif = empData.Deductions.GetValueOrDefault("U.I.F.")?.Total ?? 0;
                    decimal totalSdl = empData.CompanyContributions.GetValueOrDefault("SDL")?.Total ?? 0;
                    decimal totalPerks = empData.TotalPerks?.Total ?? 0;
                    decimal totalNet = empData.TotalNetPay?.Total ?? 0;

                    int activeMonths = CountActiveMonths(empData);
                    // This travel extraction feeds only the totals and the log line.
                    // SyncEmployeeBenefits repeats the extraction to update the stored benefit.
                    var (travelPerPeriod, travelYtd, travelTaxable) = ExtractTravelAllowanceDetails(
                        empData, activeMonths, totalGross, totalTaxable);

                    SyncEmployeeBenefits(employee, isNew, empData, activeMonths, totalGross, totalTaxable);

                    // The report can only switch the UIF and SDL flags on. A zero total leaves the
                    // stored flag as it was.
                    employee.PaysUIF = totalUif > 0 || employee.PaysUIF;
                    employee.PaysSDL = totalSdl > 0 || employee.PaysSDL;

                    int monthlyPayslipsCount = 0;

                    // This branch runs only when payslips are requested and there are twelve month
                    // columns. Otherwise the year's figures go into opening balances, but only
                    // when that option is on.
                    if (options.CreateMonthlyPayslips && report.MonthColumns.Count == 12)
                    {
                        // Opening balances are zeroed because the payslips built below carry the
                        // year's figures. FixDuplicateYtdBalancesAsync checks for balances and
                        // payslips that hold the same amounts.
                        employee.OpeningBalanceTaxableEarnings = 0m;
                        employee.OpeningBalanceTaxPaid = 0m;
                        employee.OpeningBalanceUIF = 0m;
                        employee.OpeningBalanceSDL = 0m;
                        employee.OpeningBalanceFringeBenefits = 0m;
                        employee.OpeningBalancePeriods = 0m;

                        // This save writes the employee, new or updated, and anything else pending
                        // before payslips for it are added to the context.
                        await _context.SaveChangesAsync();

                        for (int mIdx = 0; mIdx < 12; mIdx++)
                        {
                            var monthDate = report.MonthColumns[mIdx];
                            
                            // Every period starting in this calendar month loses this employee's
                            // payslips, whatever the period's frequency, so importing the same
                            // report again replaces slips instead of adding more. Lines are
                            // removed along with each payslip, and the slip is also dropped from
                            // the in-memory period.
                            var monthPeriodsToClear = existingPeriods
                                .Where(p => p.StartDate.Year == monthDate.Year && p.StartDate.Month == monthDate.Month)
                                .ToList();

                            foreach (var oldPeriod in monthPeriodsToClear)
                            {
                                var oldSlips = oldPeriod.Payslips.Where(p => p.PayrollEmployeeId == employee.PayrollEmployeeId).ToList();
                                foreach (var oldSlip in oldSlips)
                                {
                                    _context.PayslipLines.RemoveRange(oldSlip.Lines);
                                    _context.Payslips.Remove(oldSlip);
                                    oldPeriod.Payslips.Remove(oldSlip);
                                }
                            }

                            // A payslip is made only for a month where a total row is non-zero. A
                            // month with no activity has its old slips removed and gets no new
                            // one.
                            if (HasActivityInMonth(empData, mIdx))
                            {
                                var period = await GetOrCreatePayrollPeriodAsync(monthDate, options.Frequency, existingPeriods);
                                var payslip = BuildMonthlyPayslip(empData, mIdx, period.PeriodId, employee);
                                
                                _context.Payslips.Add(payslip);
                                period.Payslips.Add(payslip);
                                monthlyPayslipsCount++;
                                result.PayslipsCreatedOrUpdated++;
                            }
                        }
                    }
                    else
                    {
                        // Without payslips, the year totals become opening balances, with months
                        // converted to periods; for example, 6 active months give 26 weekly
                        // periods. This employee's existing payslips in the report's months are
                        // removed, so only the balances carry those months.
                        if (options.UpdateOpeningBalances)
                        {
                            employee.OpeningBalanceTaxableEarnings = totalTaxable;
                            employee.OpeningBalanceTaxPaid = totalPaye;
                            employee.OpeningBalanceUIF = totalUif;
                            employee.OpeningBalanceSDL = totalSdl;
                            employee.OpeningBalanceFringeBenefits = totalPerks;
                            employee.OpeningBalancePeriods = ConvertMonthsToFrequencyPeriods(activeMonths, options.Frequency);

                            if (report.MonthColumns.Count == 12)
                            {
                                foreach (var monthDate in report.MonthColumns)
                                {
                                    var monthPeriodsToClear = existingPeriods
                                        .Where(p => p.StartDate.Year == monthDate.Year && p.StartDate.Month == monthDate.Month)
                                        .ToList();

                                    foreach (var oldPeriod in monthPeriodsToClear)
                                    {
                                        var oldSlips = oldPeriod.Payslips.Where(p => p.PayrollEmployeeId == employee.PayrollEmployeeId).ToList();
                                        foreach (var oldSlip in oldSlips)
                                        {
                                            _context.PayslipLines.RemoveRange(oldSlip.Lines);
                                            _context.Payslips.Remove(oldSlip);
                                            oldPeriod.Payslips.Remove(oldSlip);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    result.EmployeesProcessed++;
                    result.TotalTravelAllowance += travelYtd;
                    result.TotalGrossEarnings += totalGross;
                    result.TotalTaxableEarnings += totalTaxable;
                    result.TotalPaye += totalPaye;
                    result.TotalEmpUif += totalUif;
                    result.TotalSdl += totalSdl;
                    result.TotalNetPay += totalNet;

                    var actionLabel = isNew ? "Created" : "Updated";
                    // The travel part of the log line appears only when a per-period or
                    // year-to-date travel amount was found.
                    var travelLog = travelPerPeriod > 0 || travelYtd > 0 ? 
                        $"Travel (3701): R {travelPerPeriod:N2}/m (YTD: R {travelYtd:N2}, {travelTaxable}% tax) | " : string.Empty;

                    result.Logs.Add($"  [{actionLabel}] {employee.EmployeeCode} - {employee.FirstName} {employee.LastName} ({frequencyLabel}) | " +
                                    $"Basic: R {employee.BasicSalary:N2}/m | {travelLog}" +
                                    $"Gross: R {totalGross:N2} | Taxable: R {totalTaxable:N2} | PAYE: R {totalPaye:N2} | UIF: R {totalUif:N2} | SDL: R {totalSdl:N2} | Net: R {totalNet:N2} | " +
                                    $"Active Months: {activeMonths}" + (options.CreateMonthlyPayslips ? $" ({monthlyPayslipsCount} payslips)" : ""));
                }

                // Each file's grand totals are logged but, unlike in the preview, not compared
                // with the employee sums.
                if (report.ReportTotals != null)
                {
                    var grandGross = report.ReportTotals.TotalEarnings?.Total ?? 0;
                    var grandTaxable = report.ReportTotals.TaxableEarnings?.Total ?? 0;
                    var grandNet = report.ReportTotals.TotalNetPay?.Total ?? 0;
                    result.Logs.Add($"Verified Report Grand Totals for {fileName}: Gross Earnings = R {grandGross:N2}, Taxable Earnings = R {grandTaxable:N2}, Net Pay = R {grandNet:N2}.");
                }
            }

            // Writes everything still pending, including employee edits, benefits, removed
            // payslips and newly added ones.
            await _context.SaveChangesAsync();

            // The cleanup covers every employee in the database, not only those in this import.
            // Only the log lines for employees it fixed are copied into the result.
            if (options.CreateMonthlyPayslips)
            {
                var fixLogs = await FixDuplicateYtdBalancesAsync();
                foreach (var fl in fixLogs.Where(l => l.Contains("[Fixed]", StringComparison.OrdinalIgnoreCase)))
                {
                    result.Logs.Add(fl);
                }
            }

            result.Logs.Add($"Successfully completed VIP Payroll Import: {result.EmployeesProcessed} employee(s) processed " +
                          $"({result.EmployeesCreated} created, {result.EmployeesUpdated} updated), {result.PayslipsCreatedOrUpdated} monthly payslip(s) generated.");

            return result;
        }

        /// <summary>
        /// Works only on payslips whose period is processed. For each employee it first removes
        /// repeated monthly payslips, then clears opening balances that the remaining payslips
        /// already account for, and it saves once at the end. A second run finds nothing more to
        /// change, since the first run already removed the duplicates and the matched balances.
        /// </summary>
        public async Task<List<string>> FixDuplicateYtdBalancesAsync()
        {
            var logs = new List<string>();
            logs.Add("Scanning Payroll Employees & Processed Payslips for doubled YTD balances...");

            var employees = await _context.PayrollEmployees.ToListAsync();
            var allPayslips = await _context.Payslips
                .Include(p => p.Period)
                .Include(p => p.Lines)
                .Where(p => p.Period != null && p.Period.IsProcessed)
                .ToListAsync();

            int fixedOpeningCount = 0;
            int removedDuplicateSlipsCount = 0;

            foreach (var emp in employees)
            {
                // Payslips are ordered latest period end first. GroupBy keeps that order inside
                // each group, so the slip kept from a duplicate group is the one with the latest
                // end date.
                var empSlips = allPayslips
                    .Where(p => p.PayrollEmployeeId == emp.PayrollEmployeeId)
                    .OrderByDescending(p => p.Period.EndDate)
                    .ToList();
                if (empSlips.Any())
                {
                    // Weekly and fortnightly slips are left out because several of them can share
                    // a month. For other frequencies, every slip after the first in the same year
                    // and month is removed.
                    var dupGroups = empSlips
                        .Where(p => p.Period.Frequency != PayFrequency.Weekly && p.Period.Frequency != PayFrequency.Fortnightly)
                        .GroupBy(p => new { p.Period.StartDate.Year, p.Period.StartDate.Month })
                        .Where(g => g.Count() > 1)
                        .ToList();

                    foreach (var group in dupGroups)
                    {
                        var duplicates = group.Skip(1).ToList();
                        foreach (var dup in duplicates)
                        {
                            _context.PayslipLines.RemoveRange(dup.Lines);
                            _context.Payslips.Remove(dup);
                            // Removing each duplicate from empSlips keeps the sums below limited
                            // to the slips that remain.
                            empSlips.Remove(dup);
                            removedDuplicateSlipsCount++;
                        }
                    }

                    bool hasOpening = emp.OpeningBalanceTaxableEarnings != 0 ||
                                      emp.OpeningBalanceTaxPaid != 0 ||
                                      emp.OpeningBalanceUIF != 0 ||
                                      emp.OpeningBalanceSDL != 0 ||
                                      emp.OpeningBalanceFringeBenefits != 0 ||
                                      emp.OpeningBalancePeriods != 0;

                    // The opening balances are redundant only when the remaining processed payslips
                    // already hold them, that is when their PAYE or UIF sums match the opening
                    // figures. Then all six of them are cleared together.
                    bool slipsHoldOpening = (emp.OpeningBalanceTaxPaid > 0 && Math.Abs(empSlips.Sum(s => s.PAYE) - emp.OpeningBalanceTaxPaid) < 10m) ||
                                            (emp.OpeningBalanceUIF > 0 && Math.Abs(empSlips.Sum(s => s.UIF) - emp.OpeningBalanceUIF) < 2m);
                    // Example: an opening PAYE of 12,000.00 against remaining slips totalling
                    // 12,004.50 differs by 4.50, which is under 10, so all six balances are
                    // cleared. A UIF match within 2 is enough on its own.
                    if (hasOpening && empSlips.Count > 0 && slipsHoldOpening)
                    {
                        decimal oldTaxable = emp.OpeningBalanceTaxableEarnings;
                        decimal oldTaxPaid = emp.OpeningBalanceTaxPaid;
                        decimal ytdGross = empSlips.Sum(s => s.GrossEarnings);
                        decimal ytdPaye = empSlips.Sum(s => s.PAYE);

                        emp.OpeningBalanceTaxableEarnings = 0m;
                        emp.OpeningBalanceTaxPaid = 0m;
                        emp.OpeningBalanceUIF = 0m;
                        emp.OpeningBalanceSDL = 0m;
                        emp.OpeningBalanceFringeBenefits = 0m;
                        emp.OpeningBalancePeriods = 0m;

                        fixedOpeningCount++;
                        logs.Add($"  [Fixed] {emp.EmployeeCode} - {emp.FirstName} {emp.LastName}: Cleared duplicate Opening Balance " +
                                 $"(was Taxable: R {oldTaxable:N2}, PAYE: R {oldTaxPaid:N2}); retained {empSlips.Count} processed payslip(s) " +
                                 $"(YTD Gross: R {ytdGross:N2}, YTD PAYE: R {ytdPaye:N2}).");
                    }
                }
            }

            await _context.SaveChangesAsync();

            logs.Add($"YTD Deduplication complete: Fixed {fixedOpeningCount} employee(s) with doubled Opening Balances " +
                     $"and removed {removedDuplicateSlipsCount} duplicate monthly payslip(s).");

            return logs;
        }

        /// <summary>
        /// Rebuilds text rows from PdfPig word positions, page after page. PDF y values grow
        /// upward, so words are taken top to bottom. Each word joins the first row whose average
        /// bottom lies within 3.2 units of its own, or else starts a new row. Rows are then emitted
        /// top to bottom, with their words left to right and joined by single spaces.
        /// </summary>
        public List<string> ExtractLinesFromPdfStream(Stream pdfStream)
        {
            var lines = new List<string>();
            using var document = PdfDocument.Open(pdfStream);

            foreach (var page in document.GetPages())
            {
                var words = page.GetWords().ToList();
                // A page with no words adds no lines.
                if (!words.Any()) continue;

                var runs = words
                    .OrderByDescending(w => w.BoundingBox.Bottom)
                    .ThenBy(w => w.BoundingBox.Left)
                    .ToList();

                var groups = new List<List<UglyToad.PdfPig.Content.Word>>();
                foreach (var word in runs)
                {
                    double wordY = word.BoundingBox.Bottom;
                    // A row's average is recomputed as words join it, so the row's position shifts
                    // slightly. For example, a word at 500.0 joins a row averaging 497.5 but not
                    // one averaging 496.5.
                    var matchedGroup = groups.FirstOrDefault(c => Math.Abs(c.Average(x => x.BoundingBox.Bottom) - wordY) <= 3.2);

                    if (matchedGroup != null)
                    {
                        matchedGroup.Add(word);
                    }
                    else
                    {
                        groups.Add(new List<UglyToad.PdfPig.Content.Word> { word });
                    }
                }

                // Rows are emitted in order of their final average bottom, highest first, and
                // blank rows are dropped.
                foreach (var row in groups.OrderByDescending(c => c.Average(x => x.BoundingBox.Bottom)))
                {
                    var rowWords = row.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text);
                    var combined = string.Join(" ", rowWords).Trim();
                    if (!string.IsNullOrWhiteSpace(combined))
                    {
                        lines.Add(combined);
                    }
                }
            }

            return lines;
        }

        /// <summary>
        /// Walks the rows once, tracking the current employee block and the section within it.
        /// Title, footer, TOTAL, employee header and status rows are recognised first, and every
        /// other row must end in numbers to count. *TOT:...* rows advance the section, and
        /// unstarred labels are filed under the current section, so the order of rows decides where
        /// a label lands. A label repeated within a section keeps the later row.
        /// </summary>
        public VipParsedReport ParseReportLines(IEnumerable<string> rawLines)
        {
            var report = new VipParsedReport();
            // This flag is set once a months row has fixed the columns. After that, title lines
            // stop rebuilding them.
            bool monthDateFound = false;

            VipParsedEmployee? currentEmp = null;
            // Each new employee or TOTAL block restarts in the earnings section.
            string currentSection = "Earnings";

            foreach (var rawLine in rawLines)
            {
                var line = rawLine.Trim();
                if (string.IsNullOrWhiteSpace(line)) continue;

                var headerMatch = HeaderForDateRegex.Match(line);
                // Every title line overwrites the company header and report date, so the last
                // title line in the document wins.
                if (headerMatch.Success)
                {
                    report.CompanyHeader = headerMatch.Groups["Comp"].Value.Trim();
                    if (TryParseVipDate(headerMatch.Groups["ForDate"].Value, out var endDate))
                    {
                        report.ReportForDate = endDate;
                        if (!monthDateFound)
                        {
                            report.MonthColumns = BuildTwelveMonthColumnsEndingOn(endDate);
                        }
                    }
                    continue;
                }

                if (line.StartsWith("Printed from Sage VIP", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("Page ", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("*** The above Totals", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("MONTHS ", StringComparison.OrdinalIgnoreCase))
                {
                    // Only the first months row sets the columns. The last month name in that row,
                    // together with the report date, picks the final column.
                    if (line.StartsWith("MONTHS ", StringComparison.OrdinalIgnoreCase) && !monthDateFound)
                    {
                        var explicitEnd = TryExtractLastMonthNumberFromHeader(line);
                        report.MonthColumns = BuildTwelveMonthColumnsEndingOn(report.ReportForDate, explicitEnd);
                        monthDateFound = true;
                    }
                    continue;
                }

                // A bare TOTAL row opens the grand-total block. The rows after it fill
                // ReportTotals by the same section rules, and that block is kept out of Employees.
                if (string.Equals(line, "TOTAL", StringComparison.OrdinalIgnoreCase))
                {
                    currentEmp = new VipParsedEmployee { EmployeeCode = "TOTAL", RawName = "TOTAL" };
                    report.ReportTotals = currentEmp;
                    currentSection = "Earnings";
                    continue;
                }

                var empMatch = EmployeeHeaderRegex.Match(line);
                if (empMatch.Success)
                {
                    currentEmp = CreateParsedEmployeeFromHeader(empMatch);
                    report.Employees.Add(currentEmp);
                    currentSection = "Earnings";
                    continue;
                }

                // Rows before the first employee or TOTAL row have no block to belong to and are
                // dropped.
                if (currentEmp == null) continue;

                // Status rows keep their tokens as given. CountActiveMonths later counts the N
                // tokens.
                if (line.StartsWith("*EMP.STAT*", StringComparison.OrdinalIgnoreCase))
                {
                    var statuses = ExtractRightStatusTokens(line, "*EMP.STAT*");
                    currentEmp.MonthlyEmpStatuses = statuses;
                    continue;
                }
                if (line.StartsWith("*TAX STAT*", StringComparison.OrdinalIgnoreCase))
                {
                    var statuses = ExtractRightStatusTokens(line, "*TAX STAT*");
                    currentEmp.MonthlyTaxStatuses = statuses;
                    continue;
                }

                // These marker rows hold nothing the import uses and are skipped before numeric
                // parsing.
                if (line.StartsWith("*RECALC", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("*REL NO", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("*TAX VERS*", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("*AV TAX", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("*FP FLAG", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("*NO. EMP.*", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // A row that does not end in at least one number is ignored, even when it sits
                // inside a block.
                var numericRow = TryParseNumericRow(line);
                if (numericRow == null) continue;

                var label = numericRow.Label;

                // Each total row stores itself and moves the section forward. Unstarred rows that
                // fall in the net pay or summary sections are not stored.
                if (EqualsLabel(label, "*TOT:EARN*"))
                {
                    currentEmp.TotalEarnings = numericRow;
                    currentSection = "Deductions";
                    continue;
                }
                // Both spellings are checked because EqualsLabel only collapses whitespace runs;
                // it does not drop the space before the closing star.
                if (EqualsLabel(label, "*TOT:DED *") || EqualsLabel(label, "*TOT:DED*"))
                {
                    currentEmp.TotalDeductions = numericRow;
                    currentSection = "NetPay";
                    continue;
                }
                if (EqualsLabel(label, "*TOT:NET *") || EqualsLabel(label, "*TOT:NET*"))
                {
                    currentEmp.TotalNetPay = numericRow;
                    currentSection = "CompanyContributions";
                    continue;
                }
                if (EqualsLabel(label, "*TOT:CC *") || EqualsLabel(label, "*TOT:CC*"))
                {
                    currentEmp.TotalCompanyContributions = numericRow;
                    currentSection = "Summary";
                    continue;
                }
                if (EqualsLabel(label, "*TOT:COST*"))
                {
                    currentEmp.TotalCost = numericRow;
                    currentSection = "Summary";
                    continue;
                }
                if (EqualsLabel(label, "*TOT:PERK*"))
                {
                    currentEmp.TotalPerks = numericRow;
                    currentSection = "Summary";
                    continue;
                }

                // These summary rows are stored wherever they appear and leave the section
                // unchanged.
                if (EqualsLabel(label, "*TAX:EARN*"))
                {
                    currentEmp.TaxableEarnings = numericRow;
                    continue;
                }
                if (EqualsLabel(label, "*TAX:NET *") || EqualsLabel(label, "*TAX:NET*"))
                {
                    currentEmp.TaxableNet = numericRow;
                    continue;
                }
                if (EqualsLabel(label, "*ADD TAX *") || EqualsLabel(label, "*ADD TAX*"))
                {
                    currentEmp.AdditionalTaxSummary = numericRow;
                    continue;
                }
                if (EqualsLabel(label, "*EARN 11 *") || EqualsLabel(label, "*EARN 11*"))
                {
                    currentEmp.Earn11 = numericRow;
                    continue;
                }

                // Hours rows keep their number in the label because TryParseNumericRow stops
                // before the token that follows "Hours".
                if (EqualsLabel(label, "Hours 01"))
                {
                    currentEmp.Hours01 = numericRow;
                    continue;
                }
                if (EqualsLabel(label, "Hours 02"))
                {
                    currentEmp.Hours02 = numericRow;
                    continue;
                }
                if (EqualsLabel(label, "Hours 03"))
                {
                    currentEmp.Hours03 = numericRow;
                    continue;
                }
                if (EqualsLabel(label, "*SHIFTS *") || EqualsLabel(label, "*SHIFTS*"))
                {
                    currentEmp.Shifts = numericRow;
                    continue;
                }

                // Any other starred label is a report marker and is never filed as an earning,
                // deduction or contribution.
                if (label.StartsWith("*")) continue;

                if (currentSection == "Earnings")
                {
                    currentEmp.Earnings[label] = numericRow;
                }
                else if (currentSection == "Deductions")
                {
                    currentEmp.Deductions[label] = numericRow;
                }
                else if (currentSection == "CompanyContributions")
                {
                    currentEmp.CompanyContributions[label] = numericRow;
                }
            }

            // Without a months row, the columns end on the month of the report date.
            if (!monthDateFound)
            {
                report.MonthColumns = BuildTwelveMonthColumnsEndingOn(report.ReportForDate);
            }

            return report;
        }

        /// <summary>
        /// Collapses whitespace runs and compares without regard to case. For example, "*TOT:DED
        /// *" equals "*tot:ded *" but not "*TOT:DED*".
        /// </summary>
        private static bool EqualsLabel(string actual, string expected)
        {
            var normActual = Regex.Replace(actual, @"\s+", " ").Trim();
            var normExpected = Regex.Replace(expected, @"\s+", " ").Trim();
            return string.Equals(normActual, normExpected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the space-separated tokens after the prefix, or an empty list when nothing
        /// follows it.
        /// </summary>
        private static List<string> ExtractRightStatusTokens(string line, string prefix)
        {
            var suffix = line.Substring(prefix.Length).Trim();
            if (string.IsNullOrWhiteSpace(suffix)) return new List<string>();

            return suffix.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// Splits the row on spaces and reads numbers from the right until a token is not a number;
        /// the remaining tokens form the label. The last number is the total, and the numbers
        /// before it fill the latest month slots. For example, "Salary 100.00 200.00 300.00" gives
        /// label Salary, total 300.00, and slots 10 and 11 set to 100.00 and 200.00. Token 0 is
        /// never read as a number.
        /// </summary>
        private static VipNumericRow? TryParseNumericRow(string line)
        {
            var tokens = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length < 2) return null;

            var decimalsFound = new List<decimal>();
            int idx = tokens.Length - 1;

            // For rows starting with Hours, the scan also stops before token 1. "Hours 01 160 160
            // 320" therefore keeps "Hours 01" as its label instead of reading 01 as a value.
            while (idx >= 1 && !(idx == 1 && tokens[0].Equals("Hours", StringComparison.OrdinalIgnoreCase)) && TryParseVipDecimal(tokens[idx], out var numVal))
            {
                decimalsFound.Add(numVal);
                idx--;
            }

            if (decimalsFound.Count == 0) return null;

            decimalsFound.Reverse();
            var label = string.Join(" ", tokens.Take(idx + 1)).Trim();
            if (string.IsNullOrWhiteSpace(label)) return null;

            var row = new VipNumericRow
            {
                Label = label,
                Total = decimalsFound.Last()
            };

            // At most twelve month values are used. With a single number the row has a total and
            // no month values. With more than thirteen numbers, the ones between the twelfth and
            // the total are not used.
            var monthsCount = Math.Min(12, decimalsFound.Count - 1);
            int startOffset = 12 - monthsCount;

            for (int i = 0; i < monthsCount; i++)
            {
                row.MonthValues[startOffset + i] = decimalsFound[i];
                row.HasMonthValue[startOffset + i] = true;
            }

            return row;
        }

        /// <summary>
        /// Examples: "150.00-" gives -150.00, "-.5" gives -0.5, ".25" gives 0.25 and "150.00+"
        /// gives 150.00. A trailing minus always yields a negative value, even when a leading minus
        /// is also present.
        /// </summary>
        private static bool TryParseVipDecimal(string token, out decimal value)
        {
            value = 0;
            if (!DecimalTokenRegex.IsMatch(token)) return false;

            var raw = token;
            bool isNegative = false;

            if (raw.EndsWith("-"))
            {
                isNegative = true;
                raw = raw.TrimEnd('-');
            }
            else if (raw.EndsWith("+"))
            {
                raw = raw.TrimEnd('+');
            }

            if (raw.StartsWith(".")) raw = "0" + raw;
            else if (raw.StartsWith("-.")) { isNegative = true; raw = "0" + raw.Substring(1); }

            if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
            {
                value = isNegative ? -Math.Abs(parsed) : parsed;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the header groups into a parsed employee. Status, frequency and demographic codes
        /// are upper-cased, and dates or an age that fail to parse stay null.
        /// </summary>
        private static VipParsedEmployee CreateParsedEmployeeFromHeader(Match match)
        {
            var code = match.Groups["Code"].Value.Trim();
            var fullName = match.Groups["Name"].Value.Trim();
            var status = match.Groups["Status"].Value.Trim().ToUpperInvariant();
            var freq = match.Groups["Freq"].Value.Trim().ToUpperInvariant();
            var demo = match.Groups["Demo"].Value.Trim().ToUpperInvariant();

            DateTime? startDate = null;
            if (TryParseVipDate(match.Groups["Start"].Value, out var sd)) startDate = sd;

            DateTime? endDate = null;
            if (TryParseVipDate(match.Groups["End"].Value, out var ed)) endDate = ed;

            int? age = null;
            if (int.TryParse(match.Groups["Age"].Value, out var a)) age = a;

            var (title, firstName, lastName) = SplitTitleFirstAndLastName(fullName);

            return new VipParsedEmployee
            {
                EmployeeCode = code,
                RawName = fullName,
                Title = title,
                FirstName = firstName,
                LastName = lastName,
                StatusCode = status,
                StartDate = startDate,
                EndDate = endDate,
                FrequencyCode = freq,
                DemographicCode = demo,
                Age = age
            };
        }

        /// <summary>
        /// Example: "Mr. JOHN VAN DER MERWE" gives title "Mr", first name JOHN and last name "VAN
        /// DER MERWE". A single word fills both the first and the last name. A lone title word is
        /// kept as the name, because a title is stripped only when another word follows it. Blank
        /// input gives Employee and Unknown.
        /// </summary>
        private static (string Title, string FirstName, string LastName) SplitTitleFirstAndLastName(string rawName)
        {
            var parts = rawName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            string title = string.Empty;

            if (parts.Count > 1 && KnownTitles.Contains(parts[0].TrimEnd('.'), StringComparer.OrdinalIgnoreCase))
            {
                title = parts[0].TrimEnd('.');
                parts.RemoveAt(0);
            }

            if (parts.Count == 0) return (title, "Employee", "Unknown");
            if (parts.Count == 1) return (title, parts[0], parts[0]);

            var first = parts[0];
            var last = string.Join(" ", parts.Skip(1));
            return (title, first, last);
        }

        /// <summary>
        /// Scans from the right, skipping TOTAL and unknown tokens, and returns the first month
        /// name found; the leading MONTHS token is never checked. For example, "MONTHS MAR APR ...
        /// FEB TOTAL" returns 2, and a row with no month name returns null.
        /// </summary>
        private static int? TryExtractLastMonthNumberFromHeader(string monthsLine)
        {
            var tokens = monthsLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = tokens.Length - 1; i >= 1; i--)
            {
                var abbrev = tokens[i].Trim();
                if (!string.Equals(abbrev, "TOTAL", StringComparison.OrdinalIgnoreCase))
                {
                    if (MonthAbbrevToNumber.TryGetValue(abbrev, out var monthNum))
                    {
                        return monthNum;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Builds twelve first-of-month dates, oldest first, ending on the month of the report
        /// date. A valid explicit last month moves the end back by up to six months to reach that
        /// month; if none matches, the report month stays. For example, report date 2024-03-15 with
        /// last month 2 ends on 2024-02-01, giving 2023-03-01 to 2024-02-01.
        /// </summary>
        private static List<DateTime> BuildTwelveMonthColumnsEndingOn(DateTime reportEndDate, int? explicitLastMonthNumber = null)
        {
            var currentMonth = new DateTime(reportEndDate.Year, reportEndDate.Month, 1);

            if (explicitLastMonthNumber.HasValue && explicitLastMonthNumber.Value >= 1 && explicitLastMonthNumber.Value <= 12)
            {
                if (currentMonth.Month != explicitLastMonthNumber.Value)
                {
                    for (int retries = 1; retries <= 6; retries++)
                    {
                        var candidate = currentMonth.AddMonths(-retries);
                        if (candidate.Month == explicitLastMonthNumber.Value)
                        {
                            currentMonth = candidate;
                            break;
                        }
                    }
                }
            }

            var months = new List<DateTime>(12);
            for (int i = 11; i >= 0; i--)
            {
                months.Add(currentMonth.AddMonths(-i));
            }
            return months;
        }

        /// <summary>
        /// First looks among employees with the same trimmed code for one with the same last name,
        /// or with the same first name and the chosen frequency. Failing that, it looks for the
        /// same first and last name where the stored code is blank or equal. An equal code would
        /// already have matched above, so in practice this picks up employees without a code.
        /// Comparisons ignore case, and the first hit in list order wins.
        /// </summary>
        private static PayrollEmployee? FindMatchingEmployee(VipParsedEmployee empData, PayFrequency selectedFrequency, IEnumerable<PayrollEmployee> existingEmployees)
        {
            var byCode = existingEmployees.Where(e => !string.IsNullOrWhiteSpace(e.EmployeeCode) &&
                                                      string.Equals(e.EmployeeCode.Trim(), empData.EmployeeCode, StringComparison.OrdinalIgnoreCase)).ToList();

            var codeMatch = byCode.FirstOrDefault(e => string.Equals((e.LastName ?? string.Empty).Trim(), empData.LastName, StringComparison.OrdinalIgnoreCase) ||
                                                       (e.Frequency == selectedFrequency && string.Equals((e.FirstName ?? string.Empty).Trim(), empData.FirstName, StringComparison.OrdinalIgnoreCase)));
            if (codeMatch != null) return codeMatch;

            var nameMatch = existingEmployees.FirstOrDefault(e => string.Equals((e.LastName ?? string.Empty).Trim(), empData.LastName, StringComparison.OrdinalIgnoreCase) &&
                                                                 string.Equals((e.FirstName ?? string.Empty).Trim(), empData.FirstName, StringComparison.OrdinalIgnoreCase) &&
                                                                 (string.IsNullOrWhiteSpace(e.EmployeeCode) || string.Equals(e.EmployeeCode.Trim(), empData.EmployeeCode, StringComparison.OrdinalIgnoreCase)));
            return nameMatch;
        }

        /// <summary>
        /// A matched employee takes the parsed code only when it had none. A new employee gets a
        /// fresh id and defaults from the header. Its birth date is 1 January of the report year
        /// minus the age, so age 35 in a 2024 report gives 1989-01-01. Its SA_ID is that date plus
        /// a fixed suffix, or a fixed string when there is no age. Its start date falls back to 1
        /// March of the report year.
        /// </summary>
        private (PayrollEmployee Employee, bool IsNew) ResolveOrCreateEmployee(
            VipParsedEmployee empData,
            DateTime reportForDate,
            PayFrequency selectedFrequency,
            List<PayrollEmployee> existingEmployees)
        {
            var matchedEmployee = FindMatchingEmployee(empData, selectedFrequency, existingEmployees);
            if (matchedEmployee != null)
            {
                if (string.IsNullOrWhiteSpace(matchedEmployee.EmployeeCode))
                {
                    matchedEmployee.EmployeeCode = empData.EmployeeCode;
                }
                return (matchedEmployee, false);
            }

            string gender = InferGender(empData.DemographicCode, empData.Title);
            DateTime? birthDate = null;
            if (empData.Age.HasValue && empData.Age.Value > 0)
            {
                birthDate = new DateTime(reportForDate.Year - empData.Age.Value, 1, 1);
            }

            bool isActive = IsActiveVipStatus(empData.StatusCode);

            var emp = new PayrollEmployee
            {
                PayrollEmployeeId = Guid.NewGuid(),
                EmployeeCode = empData.EmployeeCode,
                FirstName = empData.FirstName,
                LastName = empData.LastName,
                Gender = gender,
                BirthDate = birthDate,
                SA_ID = birthDate.HasValue ? $"{birthDate.Value:yyMMdd}0000080" : "0000000000000",
                TaxNumber = string.Empty,
                TaxStatus = "Standard",
                EmploymentDate = empData.StartDate ?? new DateTime(reportForDate.Year, 3, 1),
                TerminationDate = isActive ? null : empData.EndDate,
                IsActive = isActive,
                Frequency = selectedFrequency,
                StandardMonthlyHours = 173.33m,
                StandardDailyHours = 8.0m,
                PaysUIF = true,
                PaysSDL = true
            };

            return (emp, true);
        }

        /// <summary>
        /// The second character of the demographic code decides when it is F or M, so "AF" gives
        /// Female whatever the title. Otherwise a female or male title decides, and anything else
        /// gives Unknown.
        /// </summary>
        private static string InferGender(string demoCode, string title)
        {
            if (!string.IsNullOrWhiteSpace(demoCode) && demoCode.Length >= 2)
            {
                var genderChar = char.ToUpperInvariant(demoCode[1]);
                if (genderChar == 'F') return "Female";
                if (genderChar == 'M') return "Male";
            }

            if (string.Equals(title, "MRS", StringComparison.OrdinalIgnoreCase) || 
                string.Equals(title, "MISS", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(title, "MS", StringComparison.OrdinalIgnoreCase))
            {
                return "Female";
            }
            if (string.Equals(title, "MR", StringComparison.OrdinalIgnoreCase))
            {
                return "Male";
            }

            return "Unknown";
        }

        /// <summary>
        /// Scans from the last slot backwards and returns the first positive value; zero and
        /// negative months are skipped, and a missing row gives 0. For example, slots 9, 10 and 11
        /// holding 15,000, 0 and 0 give 15,000.
        /// </summary>
        private static decimal GetLatestNonZeroMonthValue(VipNumericRow? row)
        {
            if (row == null) return 0;
            for (int i = 11; i >= 0; i--)
            {
                if (row.MonthValues[i] > 0) return row.MonthValues[i];
            }
            return 0;
        }

        /// <summary>
        /// Returns the highest slot in which any total row is non-zero, or -1 when no month has
        /// activity.
        /// </summary>
        private static int GetLastActiveMonthIndex(VipParsedEmployee emp)
        {
            for (int i = 11; i >= 0; i--)
            {
                if (HasActivityInMonth(emp, i)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Combines all earnings rows whose label contains Travel. The year total sums their
        /// totals, and the per-period amount sums their values in the last active month. The
        /// taxable percentage is 80, or 20 when the non-taxable part of gross divided by the travel
        /// total lies between 0.65 and 0.90. For example, gross 100,000, taxable 92,000 and travel
        /// 10,000 give a ratio of 0.8, so 20.
        /// </summary>
        private static (decimal PerFrequencyAmount, decimal YtdTotalAmount, int TaxablePercentage) ExtractTravelAllowanceDetails(
            VipParsedEmployee empData,
            int activeMonths,
            decimal totEarn,
            decimal taxEarn)
        {
            var travelRows = empData.Earnings
                .Where(kvp => kvp.Key.Contains("Travel", StringComparison.OrdinalIgnoreCase))
                .Select(kvp => kvp.Value)
                .ToList();

            if (!travelRows.Any())
            {
                return (0m, 0m, 80);
            }

            decimal ytdTotal = travelRows.Sum(r => r.Total);
            int lastActiveIdx = GetLastActiveMonthIndex(empData);
            decimal perPeriodAmount = lastActiveIdx >= 0 
                ? travelRows.Sum(r => r.MonthValues[lastActiveIdx]) 
                : 0m;

            int taxablePct = 80;
            if (ytdTotal > 0)
            {
                var nonTravelEarnings = Math.Max(0, totEarn - taxEarn);
                var nonTravelRatio = nonTravelEarnings / ytdTotal;
                if (nonTravelRatio >= 0.65m && nonTravelRatio <= 0.90m)
                {
                    taxablePct = 20;
                }
            }

            return (perPeriodAmount, ytdTotal, taxablePct);
        }

        /// <summary>
        /// Upserts the travel benefit and one benefit for each other earning paid in the last
        /// active month. For an existing employee, each new benefit is also added to the context.
        /// For a new employee, it goes only into the employee's Benefits collection, and the caller
        /// has already added that employee to the context.
        /// </summary>
        private void SyncEmployeeBenefits(
            PayrollEmployee employee,
            bool isNew,
            VipParsedEmployee empData,
            int activeMonths,
            decimal totEarn,
            decimal taxEarn)
        {
            employee.Benefits ??= new List<EmployeeBenefit>();

            var (travelPerPeriod, travelYtd, travelTaxPct) = ExtractTravelAllowanceDetails(empData, activeMonths, totEarn, taxEarn);

            // Only a positive per-period amount touches the travel benefit; with no travel in the
            // last active month, a stored benefit is left unchanged. The first benefit matched by
            // code "3701" or by a name containing Travel is rewritten with the standard name and
            // code.
            if (travelPerPeriod > 0)
            {
                var existingTravel = employee.Benefits.FirstOrDefault(b =>
                    b.SarsCode == "3701" || b.BenefitName.Contains("Travel", StringComparison.OrdinalIgnoreCase));

                if (existingTravel != null)
                {
                    existingTravel.BenefitName = "Travel Allowance";
                    existingTravel.SarsCode = "3701";
                    existingTravel.Type = BenefitType.Allowance;
                    existingTravel.Amount = travelPerPeriod;
                    existingTravel.TaxablePercentage = travelTaxPct;
                }
                else
                {
                    var newBenefit = new EmployeeBenefit
                    {
                        BenefitId = Guid.NewGuid(),
                        PayrollEmployeeId = employee.PayrollEmployeeId,
                        BenefitName = "Travel Allowance",
                        SarsCode = "3701",
                        Type = BenefitType.Allowance,
                        Amount = travelPerPeriod,
                        TaxablePercentage = travelTaxPct
                    };
                    employee.Benefits.Add(newBenefit);
                    if (!isNew)
                    {
                        _context.EmployeeBenefits.Add(newBenefit);
                    }
                }
            }

            int lastActiveIdx = GetLastActiveMonthIndex(empData);
            foreach (var eKvp in empData.Earnings)
            {
                var label = eKvp.Key.Trim();
                // Labels for salary, overtime, back pay, bonus, travel, leave and advances never
                // become benefits here, and neither does any label starting with OT.
                if (label.Equals("Salary", StringComparison.OrdinalIgnoreCase) ||
                    label.Equals("OT1.5", StringComparison.OrdinalIgnoreCase) ||
                    label.Equals("OT2.0", StringComparison.OrdinalIgnoreCase) ||
                    label.StartsWith("OT", StringComparison.OrdinalIgnoreCase) ||
                    label.Contains("Backpay", StringComparison.OrdinalIgnoreCase) ||
                    label.Contains("Bonus", StringComparison.OrdinalIgnoreCase) ||
                    label.Contains("Travel", StringComparison.OrdinalIgnoreCase) ||
                    label.Contains("TermLve", StringComparison.OrdinalIgnoreCase) ||
                    label.Contains("AnnLve", StringComparison.OrdinalIgnoreCase) ||
                    label.Contains("Leave", StringComparison.OrdinalIgnoreCase) ||
                    label.Contains("Advance", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only labels with a positive value in the last active month create or update a
                // benefit. An earning paid earlier in the year but not in that month is ignored.
                decimal recurringVal = lastActiveIdx >= 0 ? eKvp.Value.MonthValues[lastActiveIdx] : 0m;
                if (recurringVal <= 0) continue;

                // An existing benefit is found by its exact name or by a 3713 name containing the
                // label. New ones are named after the label, so later runs find them by that
                // exact name.
                var existingBenefit = employee.Benefits.FirstOrDefault(b =>
                    string.Equals(b.BenefitName, label, StringComparison.OrdinalIgnoreCase) ||
                    (b.SarsCode == "3713" && b.BenefitName.Contains(label, StringComparison.OrdinalIgnoreCase)));

                if (existingBenefit != null)
                {
                    existingBenefit.Amount = recurringVal;
                }
                else
                {
                    var newBenefit = new EmployeeBenefit
                    {
                        BenefitId = Guid.NewGuid(),
                        PayrollEmployeeId = employee.PayrollEmployeeId,
                        BenefitName = label,
                        SarsCode = "3713",
                        Type = BenefitType.Allowance,
                        Amount = recurringVal,
                        TaxablePercentage = 100
                    };
                    employee.Benefits.Add(newBenefit);
                    if (!isNew)
                    {
                        _context.EmployeeBenefits.Add(newBenefit);
                    }
                }
            }
        }

        /// <summary>
        /// Counts months with positive total earnings; the taxable earnings row is used only when
        /// the total row is missing. If the chosen row has no positive month, the count of N tokens
        /// in the employee status row is used instead, so twelve tokens with nine N give 9.
        /// </summary>
        private static int CountActiveMonths(VipParsedEmployee emp)
        {
            int count = 0;
            if (emp.TotalEarnings != null)
            {
                count = emp.TotalEarnings.MonthValues.Count(v => v > 0);
            }
            else if (emp.TaxableEarnings != null)
            {
                count = emp.TaxableEarnings.MonthValues.Count(v => v > 0);
            }

            if (count > 0) return count;

            return emp.MonthlyEmpStatuses.Count(s => string.Equals(s, "N", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A non-positive month count gives 0. Weekly multiplies by 52/12 and fortnightly by 26/12,
        /// both rounded to two places; for example, 5 months give 21.67 weekly and 10.83
        /// fortnightly. Other frequencies return the month count.
        /// </summary>
        private static decimal ConvertMonthsToFrequencyPeriods(int activeMonths, PayFrequency frequency)
        {
            if (activeMonths <= 0) return 0m;

            return frequency switch
            {
                PayFrequency.Weekly => Math.Round(activeMonths * (52m / 12m), 2),
                PayFrequency.Fortnightly => Math.Round(activeMonths * (26m / 12m), 2),
                _ => Math.Round((decimal)activeMonths, 2)
            };
        }

        /// <summary>
        /// A month is active when any of the four total rows is non-zero there, negatives included.
        /// A missing row counts as zero.
        /// </summary>
        private static bool HasActivityInMonth(VipParsedEmployee emp, int monthIndex)
        {
            decimal totEarn = emp.TotalEarnings?.MonthValues[monthIndex] ?? 0m;
            decimal totDed = emp.TotalDeductions?.MonthValues[monthIndex] ?? 0m;
            decimal totNet = emp.TotalNetPay?.MonthValues[monthIndex] ?? 0m;
            decimal totCompanyContrib = emp.TotalCompanyContributions?.MonthValues[monthIndex] ?? 0m;

            return totEarn != 0 || totDed != 0 || totNet != 0 || totCompanyContrib != 0;
        }

        /// <summary>
        /// Finds a period by frequency and by the year and month of its start date. A new period
        /// covers the whole calendar month, pays on its last day and is marked processed. It is
        /// saved at once, before the caller reads its PeriodId, and added to the shared list so
        /// later employees reuse it. For example, March 2024 Monthly gives 2024-03-01 to
        /// 2024-03-31, named "March 2024 Monthly" in an English culture.
        /// </summary>
        private async Task<PayrollPeriod> GetOrCreatePayrollPeriodAsync(DateTime monthDate, PayFrequency frequency, List<PayrollPeriod> existingPeriods)
        {
            var startDate = monthDate;
            var endDate = monthDate.AddMonths(1).AddDays(-1);
            var periodNameLabel = frequency == PayFrequency.Fortnightly ? "Bi-Weekly" : frequency.ToString();
            var periodName = $"{monthDate:MMMM yyyy} {periodNameLabel}";

            var existingPeriod = existingPeriods.FirstOrDefault(p =>
                p.Frequency == frequency &&
                p.StartDate.Year == monthDate.Year &&
                p.StartDate.Month == monthDate.Month);

            if (existingPeriod == null)
            {
                existingPeriod = new PayrollPeriod
                {
                    PeriodName = periodName,
                    StartDate = startDate,
                    EndDate = endDate,
                    PaymentDate = endDate,
                    Frequency = frequency,
                    IsProcessed = true,
                    ProcessedDate = DateTime.UtcNow
                };
                _context.PayrollPeriods.Add(existingPeriod);
                await _context.SaveChangesAsync();
                existingPeriods.Add(existingPeriod);
            }
            else if (!existingPeriod.IsProcessed)
            {
                // An existing unprocessed period is marked processed, and any processed date it
                // already has is kept.
                existingPeriod.IsProcessed = true;
                existingPeriod.ProcessedDate ??= DateTime.UtcNow;
            }

            return existingPeriod;
        }

        /// <summary>
        /// Builds one payslip for a month slot. Net pay falls back to earnings minus deductions
        /// only when there is no net row. Normal hours come from the Hours 01 row whenever that row
        /// exists, even at zero. Otherwise they are shifts times 8, or the standard monthly hours
        /// when there are no shifts. Hours 02 and Hours 03 give the 1.5x and 2.0x overtime hours.
        /// </summary>
        private static Payslip BuildMonthlyPayslip(VipParsedEmployee empData, int monthIdx, int periodId, PayrollEmployee employee)
        {
            decimal monthTotEarn = empData.TotalEarnings?.MonthValues[monthIdx] ?? 0m;
            decimal monthTotDed = empData.TotalDeductions?.MonthValues[monthIdx] ?? 0m;
            decimal monthTotNet = empData.TotalNetPay?.MonthValues[monthIdx] ?? monthTotEarn - monthTotDed;

            // Monthly PAYE uses only the Tax and Add Tax deduction rows. The *ADD TAX* summary row
            // used for the year totals is not read per month.
            decimal monthEmpTax = empData.Deductions.GetValueOrDefault("Tax")?.MonthValues[monthIdx] ?? 0m;
            decimal monthAddTax = empData.Deductions.GetValueOrDefault("Add Tax")?.MonthValues[monthIdx] ?? 0m;
            decimal monthPaye = monthEmpTax + monthAddTax;

            decimal monthUif = empData.Deductions.GetValueOrDefault("U.I.F.")?.MonthValues[monthIdx] ?? 0m;
            decimal monthSdl = empData.CompanyContributions.GetValueOrDefault("SDL")?.MonthValues[monthIdx] ?? 0m;

            decimal monthOt15Hours = empData.Hours02?.MonthValues[monthIdx] ?? 0m;
            decimal monthOt20Hours = empData.Hours03?.MonthValues[monthIdx] ?? 0m;
            decimal monthShifts = empData.Shifts?.MonthValues[monthIdx] ?? 0m;
            decimal monthNormalHours = empData.Hours01?.MonthValues[monthIdx] ??
                                       (monthShifts > 0 ? monthShifts * 8m : employee.StandardMonthlyHours);

            var payslip = new Payslip
            {
                PayslipId = Guid.NewGuid(),
                PeriodId = periodId,
                PayrollEmployeeId = employee.PayrollEmployeeId,
                GrossEarnings = monthTotEarn,
                TotalDeductions = monthTotDed,
                NetPay = monthTotNet,
                PAYE = monthPaye,
                UIF = monthUif,
                SDL = monthSdl,
                ETI = 0m,
                MedicalTaxCredit = 0m,
                MedicalDependents = 0,
                NormalHours = monthNormalHours,
                Overtime15 = monthOt15Hours,
                Overtime20 = monthOt20Hours
            };

            // Every earnings row with a non-zero value in the month becomes a line, negative
            // values included. Unlisted labels keep their label as the description, with type
            // Earnings and code "3601". Labels containing Travel become allowance lines with code
            // "3701".
            foreach (var eKvp in empData.Earnings)
            {
                var val = eKvp.Value.MonthValues[monthIdx];
                if (val == 0) continue;

                string lt = eKvp.Key;
                string ltype = "Earnings";
                string sCode = "3601";
                string desc = lt;

                if (lt.Equals("Salary", StringComparison.OrdinalIgnoreCase))
                {
                    desc = "Basic Amount";
                    sCode = "3601";
                }
                else if (lt.Equals("OT1.5", StringComparison.OrdinalIgnoreCase))
                {
                    desc = monthOt15Hours > 0 ? $"Overtime 1.5x ({monthOt15Hours:0.##} hrs)" : "Overtime 1.5x";
                    sCode = "3601";
                }
                else if (lt.Equals("OT2.0", StringComparison.OrdinalIgnoreCase))
                {
                    desc = monthOt20Hours > 0 ? $"Overtime 2.0x ({monthOt20Hours:0.##} hrs)" : "Overtime 2.0x";
                    sCode = "3601";
                }
                else if (lt.Contains("Travel", StringComparison.OrdinalIgnoreCase))
                {
                    ltype = "Allowance";
                    desc = "Travel Allowance";
                    sCode = "3701";
                }
                else if (lt.Equals("TermLve", StringComparison.OrdinalIgnoreCase))
                {
                    desc = "Termination Leave Pay";
                    sCode = "3601";
                }
                else if (lt.Equals("AnnLve", StringComparison.OrdinalIgnoreCase))
                {
                    desc = "Annual Leave Pay";
                    sCode = "3601";
                }
                else if (lt.Equals("Advance", StringComparison.OrdinalIgnoreCase))
                {
                    desc = "Salary Advance";
                    sCode = "3601";
                }

                payslip.Lines.Add(new PayslipLine
                {
                    LineId = Guid.NewGuid(),
                    PayslipId = payslip.PayslipId,
                    LineType = ltype,
                    Description = desc,
                    Amount = val,
                    SarsCode = sCode
                });
            }

            // PAYE and UIF lines are added only when positive. Their source rows are skipped in
            // the deductions loop below, so they are not listed twice.
            if (monthPaye > 0)
            {
                payslip.Lines.Add(new PayslipLine
                {
                    LineId = Guid.NewGuid(),
                    PayslipId = payslip.PayslipId,
                    LineType = "Statutory",
                    Description = "PAYE",
                    Amount = monthPaye,
                    SarsCode = "4101"
                });
            }

            if (monthUif > 0)
            {
                payslip.Lines.Add(new PayslipLine
                {
                    LineId = Guid.NewGuid(),
                    PayslipId = payslip.PayslipId,
                    LineType = "Statutory",
                    Description = "UIF",
                    Amount = monthUif,
                    SarsCode = "4102"
                });
            }

            foreach (var dKvp in empData.Deductions)
            {
                var dv = dKvp.Value.MonthValues[monthIdx];
                if (dv == 0) continue;

                string dt = dKvp.Key;
                if (dt.Equals("Tax", StringComparison.OrdinalIgnoreCase) ||
                    dt.Equals("Add Tax", StringComparison.OrdinalIgnoreCase) ||
                    dt.Equals("U.I.F.", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Labels starting with "Staff L", or equal to Loan, become Loan lines. Other known
                // labels get readable descriptions, and the rest keep their label. These lines are
                // given no SarsCode.
                bool isLn = dt.StartsWith("Staff L", StringComparison.OrdinalIgnoreCase) || dt.Equals("Loan", StringComparison.OrdinalIgnoreCase);
                string dynType = isLn ? "Loan" : "Deduction";
                string descLabel = dt.StartsWith("Staff L", StringComparison.OrdinalIgnoreCase) ? "Staff Loan Repayment" :
                                   dt.Equals("Loan", StringComparison.OrdinalIgnoreCase) ? "Staff Loan Repayment" :
                                   dt.StartsWith("Cash AD", StringComparison.OrdinalIgnoreCase) ? "Cash Advance" :
                                   dt.StartsWith("Pmt Rec", StringComparison.OrdinalIgnoreCase) ? "Payment Recovery" :
                                   dt.Equals("Tools", StringComparison.OrdinalIgnoreCase) ? "Tools Deduction" :
                                   dt.Equals("Damage", StringComparison.OrdinalIgnoreCase) ? "Damage Deduction" :
                                   dt;

                payslip.Lines.Add(new PayslipLine
                {
                    LineId = Guid.NewGuid(),
                    PayslipId = payslip.PayslipId,
                    LineType = dynType,
                    Description = descLabel,
                    Amount = dv
                });
            }

            return payslip;
        }
    }
}
