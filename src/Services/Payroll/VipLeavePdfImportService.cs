/*
 * Imports leave balances from PDF leave-days reports into the company payroll database. PdfPig
 * words on each page are grouped into text lines by vertical position. A single-pass parser turns
 * those lines into per-employee blocks holding one six-number row per leave type. Each block is
 * matched to a stored payroll employee by code, surname and initials. Preview and commit share
 * this extract, parse and match path: preview only builds comparison DTOs and totals, while commit
 * writes entitlements, accrual rate, opening balance and imported leave records, then saves once
 * at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Payroll
{
    /// <summary>
    /// Every database read and write goes through the one injected CompanyDbContext. The extraction
    /// and parsing helpers are static or use no database, so ExtractLinesFromPdfStream and
    /// ParseLeaveReportLines can run on their own against any PDF or line list.
    /// </summary>
    public class VipLeavePdfImportService
    {
        /// <summary>
        /// Marker written at the start of the Comment of every leave record this service creates or
        /// rewrites. SyncEmployeeLeaveTypeRecord uses it to split its own records from manually
        /// captured ones. If the text changes, records written earlier no longer carry the marker
        /// and are counted as manual.
        /// </summary>
        private const string VipLeavePrefix = "[VIP Leave Import]";

        /// <summary>
        /// Entities loaded through this context in commit are tracked, so the field edits made in
        /// the loop are written by the single SaveChangesAsync call at its end.
        /// </summary>
        private readonly CompanyDbContext _context;

        public VipLeavePdfImportService(CompanyDbContext context)
        {
            _context = context;
        }

        // ------------------------------------------------------------------
        //  Schema correction for decimal precision fields
        // ------------------------------------------------------------------
        private async Task EnsureLeaveSchemaAsync()
        {
            // The four statements run in order inside one try. The first two widen the two balance
            // columns to four decimal places, and the last two add Paypoint and Status when
            // absent. An exception from any statement ends the sequence and is discarded, so later
            // statements do not run and the caller continues either way.
            try
            {
                // Four decimal places line up with the Math.Round(..., 4) applied before
                // AnnualLeaveOpeningBalance and CustomLeaveAccrualRate are written in commit.
                await _context.Database.ExecuteSqlRawAsync($"ALTER TABLE \"PayrollEmployees\" ALTER COLUMN \"AnnualLeaveOpeningBalance\" TYPE numeric(18,4);");
                await _context.Database.ExecuteSqlRawAsync($"ALTER TABLE \"PayrollEmployees\" ALTER COLUMN \"CustomLeaveAccrualRate\" TYPE numeric(18,4);");
                await _context.Database.ExecuteSqlRawAsync($"ALTER TABLE \"PayrollEmployees\" ADD COLUMN IF NOT EXISTS \"Paypoint\" character varying(50);");
                await _context.Database.ExecuteSqlRawAsync($"ALTER TABLE \"EmployeeLeaveRecords\" ADD COLUMN IF NOT EXISTS \"Status\" character varying(30) NOT NULL DEFAULT 'Approved';");
            }
            catch
            {
                // Safety wrapper - skip silently if column alter is already completed
            }
        }

        // ------------------------------------------------------------------
        //  Regex patterns for Sage VIP "Leave Days Report (74)"
        // ------------------------------------------------------------------
        private static readonly Regex CompanyHeaderRegex = new Regex(@"^(?<codeNum>\d{1,5})\s*-\s*(?<compName>.+?)(?:\s+for\s+Group\s+.*)?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Captures a date made of three digit groups split by slashes or dashes after the keyword.
        /// Only TryParseReportDate decides whether the captured text is a usable date.
        /// </summary>
        private static readonly Regex PeriodEndingRegex = new Regex(@"FOR\s+PERIOD\s+ENDING\s+(?<periodDate>\d{2,4}[/\-]\d{2}[/\-]\d{2,4})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // ------------------------------------------------------------------
        //  PDF Extraction (label-level clusters)
        // ------------------------------------------------------------------
        public static List<string> ExtractLinesFromPdfStream(Stream pdfStream)
        {
            // Lines from all pages go into one list in page order, so the parser's company, period
            // and current-employee state carries across page breaks.
            var lines = new List<string>();
            // The document is disposed when the block ends; all words are read before that.
            using (PdfDocument document = PdfDocument.Open(pdfStream))
            {
                foreach (var page in document.GetPages())
                {
                    // Pages with no words contribute no lines.
                    var words = page.GetWords().ToList();
                    if (!words.Any()) continue;

                    // Group by clustered y-coordinate rows (3px tolerance)
                    var lineGroups = words
                        .GroupBy(w => Math.Round(w.BoundingBox.Bottom / 3.0) * 3.0)
                        .OrderByDescending(g => g.Key);

                    // Words share a line only when their bottom edges round to the same multiple
                    // of 3. For example, 700.4 and 698.9 both give 699, while 700.4 and 700.6 give
                    // 699 and 702 and become separate lines. Groups are taken in descending order
                    // because PDF y values grow upward, so lines come out from the top of the page
                    // down.
                    foreach (var group in lineGroups)
                    {
                        // Within a line, words are ordered left to right and joined with single
                        // spaces. Column positions are lost, so the parser relies only on token
                        // order.
                        var sortedLineText = string.Join(" ", group.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text)).Trim();
                        if (!string.IsNullOrWhiteSpace(sortedLineText))
                        {
                            lines.Add(sortedLineText);
                        }
                    }
                }
            }
            return lines;
        }

        // ------------------------------------------------------------------
        //  Core Parsing: VIP Sage Leave Days Report (74)
        // ------------------------------------------------------------------
        public List<VipParsedLeaveEmployee> ParseLeaveReportLines(IEnumerable<string> rawLines, string fileName = "")
        {
            // The parser is a single pass. Company code and name, period-ending date, current
            // employee and the totals flag persist from line to line. Each line either updates
            // that state, adds a leave row to the current employee, or is dropped. The order of
            // checks matters: header filters, then totals, then period dates, then numeric rows.
            // Company headers are only tested on lines that are not numeric rows.
            var parsedList = new List<VipParsedLeaveEmployee>();
            string currentCompanyCode = string.Empty;
            string currentCompanyName = string.Empty;
            DateTime? currentPeriodEnding = null;

            // Receives every non-Annual numeric row until a totals line, a change of company code,
            // or another Annual row replaces it.
            VipParsedLeaveEmployee? currentEmployee = null;
            // Stops step B from attaching rows that follow a totals line to the last employee.
            // Only a parsed Annual row or a change of company code clears it.
            bool inTotalsSection = false;

            foreach (var rawLine in rawLines)
            {
                var line = rawLine.Trim();
                if (string.IsNullOrWhiteSpace(line)) continue;

                // Skip lines consisting only of -, =, spaces
                if (line.All(c => c == '-' || c == '=' || c == ' ')) continue;

                // Skip standard headers & footers & page counters
                if (line.StartsWith("REP 74", StringComparison.OrdinalIgnoreCase)) continue;
                // Company header lines start with a numeric code, so they pass this filter and
                // reach the header check further down.
                if (line.StartsWith("GROUP ", StringComparison.OrdinalIgnoreCase)) continue;
                if (line.StartsWith("Printed from Sage VIP", StringComparison.OrdinalIgnoreCase)) continue;
                if (line.StartsWith("Page ", StringComparison.OrdinalIgnoreCase)) continue;
                if (line.Equals("Emp.", StringComparison.OrdinalIgnoreCase)) continue;
                if (line.Equals("Pay", StringComparison.OrdinalIgnoreCase)) continue;
                // Column-heading lines are dropped whole; requiring two heading words keeps data
                // lines that happen to contain one of them.
                if (line.Contains("Employee Name", StringComparison.OrdinalIgnoreCase) && line.Contains("Days in", StringComparison.OrdinalIgnoreCase)) continue;
                if (line.StartsWith("Cycle", StringComparison.OrdinalIgnoreCase) && line.Contains("Start", StringComparison.OrdinalIgnoreCase)) continue;

                // 1. Totals Globally filter
                if (line.StartsWith("TOTALS", StringComparison.OrdinalIgnoreCase) || 
                    line.StartsWith("GRAND TOTALS", StringComparison.OrdinalIgnoreCase))
                {
                    // Clearing the current employee here keeps the rows under the totals heading
                    // off the last employee block.
                    inTotalsSection = true;
                    currentEmployee = null;
                    continue;
                }

                // 2. Detect and parse ALL "FOR PERIOD ENDING"
                var periodMatch = PeriodEndingRegex.Match(line);
                // The date becomes the period for employees created after this point. A block
                // already in progress only takes it if it has no date yet. The line is consumed
                // even when the date does not parse, so it never reaches the company header check.
                if (periodMatch.Success)
                {
                    var dateStr = periodMatch.Groups["periodDate"].Value;
                    if (TryParseReportDate(dateStr, out DateTime parsedDate))
                    {
                        currentPeriodEnding = parsedDate;
                        if (currentEmployee != null)
                        {
                            if (!currentEmployee.PeriodEndingDate.HasValue)
                            {
                                currentEmployee.PeriodEndingDate = parsedDate;
                            }
                        }
                    }
                    continue;
                }

                // 3. Detect metric row (carries at its right end exactly 6 numeric tokens)
                if (TryExtractSixNumbersAtEnd(line, out string empPrefix, out decimal[] numbers))
                {
                    // Check if it's totals row
                    if (empPrefix.StartsWith("TOTALS", StringComparison.OrdinalIgnoreCase) ||
                        empPrefix.StartsWith("GRAND TOTALS", StringComparison.OrdinalIgnoreCase))
                    {
                        // A totals line that itself carries six numbers is treated the same as a
                        // bare totals heading.
                        inTotalsSection = true;
                        currentEmployee = null;
                        continue;
                    }

                    // A. Check if it is an Employee "Annual" balance row: "[Department] [PayPoint] [EmployeeCode] [Name/Init] Annual"
                    if (EndsWithWord(empPrefix, "Annual", out string empInfoPart) && 
                        !string.IsNullOrWhiteSpace(empInfoPart) &&
                        !empInfoPart.Equals("Acc", StringComparison.OrdinalIgnoreCase))
                    {
                        // An Annual row opens or resumes an employee block: the text before
                        // "Annual" holds department, paypoint, code and name. A label of "Acc
                        // Annual" leaves just "Acc" before the word, so it is excluded here, falls
                        // to step B and maps to "AccLeave". If the prefix does not parse, the row
                        // also falls through to step B.
                        if (TryParseEmployeePrefix(empInfoPart, out string dept, out string payPt, out string empCode, out string rawName, out string surname, out string initials))
                        {
                            // A real employee row follows a totals section, so rows after it
                            // belong to this employee again.
                            inTotalsSection = false;

                            // Find active employee match in current report
                            var existingMatch = parsedList.FirstOrDefault(e =>
                                string.Equals(e.CompanyCode, currentCompanyCode, StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(e.EmployeeCode, empCode, StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(e.Surname, surname, StringComparison.OrdinalIgnoreCase));

                            if (existingMatch != null)
                            {
                                // The same company, code and surname appearing again resumes the
                                // earlier block, which keeps its original period date. The Annual
                                // row below then replaces the stored one unconditionally, unlike
                                // the zero-protection used in step B.
                                currentEmployee = existingMatch;
                            }
                            else
                            {
                                // The new block takes a snapshot of the current company and period
                                // state, plus the file name shown in the preview.
                                currentEmployee = new VipParsedLeaveEmployee
                                {
                                    CompanyCode = currentCompanyCode,
                                    CompanyHeader = currentCompanyName,
                                    PeriodEndingDate = currentPeriodEnding,
                                    Department = dept,
                                    PayPoint = payPt,
                                    EmployeeCode = empCode,
                                    RawName = rawName,
                                    Surname = surname,
                                    Initials = initials,
                                    FileName = fileName
                                };
                                // Blocks are kept in first-seen order, which is also the order
                                // preview DTOs and commit updates follow.
                                parsedList.Add(currentEmployee);
                            }

                            // Store Annual Row
                            currentEmployee.LeaveRows["Annual"] = CreateLeaveRow("Annual", "Annual", numbers);
                            continue;
                        }
                    }

                    // B. Check if it is another row mapped to current employee (e.g. Acc Leave, Sick, Unpaid)
                    if (!inTotalsSection && currentEmployee != null)
                    {
                        // Unrecognised labels are kept verbatim as the dictionary key. They are
                        // stored, but preview and commit only ask for the six fixed keys.
                        var mappedType = NormalizeLeaveTypeLabel(empPrefix);
                        var newRow = CreateLeaveRow(mappedType, empPrefix, numbers);

                        // Prevent overwriting an existing row with zeros
                        if (currentEmployee.LeaveRows.TryGetValue(mappedType, out var existingRow))
                        {
                            // Worked cases: a Sick row of all zeros followed by a non-zero Sick
                            // row is replaced. When both rows are non-zero, or the first is
                            // non-zero and the second zero, the first is kept.
                            bool newHasData = HasNonZeroValues(newRow);
                            bool existingHasData = HasNonZeroValues(existingRow);

                            if (newHasData && !existingHasData)
                            {
                                currentEmployee.LeaveRows[mappedType] = newRow;
                            }
                        }
                        else
                        {
                            currentEmployee.LeaveRows[mappedType] = newRow;
                        }
                        // Numeric rows stored by neither A nor B, such as rows inside a totals
                        // section or before any employee, skip the company check because it sits
                        // in the else branch, and are dropped.
                        continue;
                    }
                }
                else
                {
                    // 4. Check company header (XXXXXXX - CompanyName for Group ...)
                    var companyMatch = CompanyHeaderRegex.Match(line);
                    // The header pattern needs a code of 1 to 5 digits, a dash and a name. The
                    // optional " for Group ..." tail is left out of the name; for example "12 -
                    // Main Branch for Group 3" gives code "12" and name "Main Branch". The extra
                    // "Group" check means lines of the same shape without that word are ignored.
                    if (companyMatch.Success && line.Contains("Group", StringComparison.OrdinalIgnoreCase))
                    {
                        var codeNum = companyMatch.Groups["codeNum"].Value.Trim();
                        var compName = companyMatch.Groups["compName"].Value.Trim();
                        
                        // A repeated header with the same code, for example at the top of every
                        // page, keeps the current employee so a block split across pages
                        // continues.
                        if (!string.Equals(currentCompanyCode, codeNum, StringComparison.OrdinalIgnoreCase))
                        {
                            currentEmployee = null;
                            inTotalsSection = false;
                        }
                        
                        currentCompanyCode = codeNum;
                        currentCompanyName = compName;
                        continue;
                    }
                }
            }

            return parsedList;
        }

        // ------------------------------------------------------------------
        //  Preview Leave PDFs
        // ------------------------------------------------------------------
        public async Task<VipLeavePreviewResult> PreviewLeavePdfFilesAsync(IEnumerable<(string fileName, Stream fileStream)> files, VipLeaveImportOptions? options = null)
        {
            // A null options argument falls back to default options.
            options ??= new VipLeaveImportOptions();
            // Runs the schema statements before any query, so the Paypoint and Status columns read
            // below are present.
            await EnsureLeaveSchemaAsync();

            var preview = new VipLeavePreviewResult();
            var allParsed = new List<VipParsedLeaveEmployee>();

            // Each file is parsed on its own, so parser state never carries from one file to the
            // next, but matching below runs over the blocks of all files together.
            foreach (var file in files)
            {
                var lines = ExtractLinesFromPdfStream(file.fileStream);
                var parsed = ParseLeaveReportLines(lines, file.fileName);
                preview.Logs.Add($"Parsed {parsed.Count} employee leave record(s) from '{file.fileName}'.");
                allParsed.AddRange(parsed);
            }

            // All payroll employees are loaded and matched in memory.
            var dbEmployees = await _context.PayrollEmployees.ToListAsync();
            // Both lookups are keyed by employee id; an employee missing from either counts as 0
            // below.
            var processedPayslipCounts = await GetProcessedPayslipCountsByEmployeeAsync();
            var approvedAnnualTakenByEmployee = await GetApprovedLeaveTotalsByEmployeeAsync("Annual");
            // Filled as blocks match, so a later block with the same code prefers a database
            // employee not yet taken, and the surname/initials fallback skips taken employees.
            var matchedDbEmployeeIds = new HashSet<Guid>();

            foreach (var parsedEmp in allParsed)
            {
                // Receives every parsed block so the fallback can refuse a candidate whose own
                // code appears on another block.
                var (matchedDb, skipReason) = MatchExistingEmployee(parsedEmp, allParsed, dbEmployees, matchedDbEmployeeIds);

                var annualRow = parsedEmp.GetRowOrDefault("Annual");
                var accLeaveRow = parsedEmp.GetRowOrDefault("AccLeave");
                var sickRow = parsedEmp.GetRowOrDefault("Sick");
                var familyRow = parsedEmp.GetRowOrDefault("FamilyResponsibility");
                var maternityRow = parsedEmp.GetRowOrDefault("Maternity");
                var unpaidRow = parsedEmp.GetRowOrDefault("Unpaid");

                // The PDF's balance, optionally including accumulated leave. For example, Annual
                // due 12.5 and AccLeave due 3.25 give 15.75 with IncludeAccumulatedLeave,
                // otherwise 12.5.
                decimal effectiveAnnualDueAtEnd = annualRow.DueAtEnd + (options.IncludeAccumulatedLeave ? accLeaveRow.DueAtEnd : 0);

                var dto = new VipLeaveEmployeePreviewDto
                {
                    RowKey = parsedEmp.RowKey,
                    CompanyCode = parsedEmp.CompanyCode,
                    CompanyName = parsedEmp.CompanyHeader,
                    PeriodEndingDate = parsedEmp.PeriodEndingDate,
                    Department = parsedEmp.Department,
                    PayPoint = parsedEmp.PayPoint,
                    EmployeeCode = parsedEmp.EmployeeCode,
                    PdfFullName = parsedEmp.RawName,
                    Surname = parsedEmp.Surname,
                    Initials = parsedEmp.Initials,
                    FileName = parsedEmp.FileName,

                    AnnualDaysInCycle = annualRow.DaysInCycle,
                    AnnualTakenInCycle = annualRow.TakenInCycle,
                    AnnualDueAtStart = annualRow.DueAtStart,
                    AnnualAccruedThisPeriod = annualRow.AccruedThisPeriod,
                    AnnualTakenThisPeriod = annualRow.TakenThisPeriod,
                    AnnualTotalTaken = annualRow.TotalTaken,
                    AnnualDueAtEnd = annualRow.DueAtEnd,

                    AccLeaveTaken = accLeaveRow.TotalTaken,
                    AccLeaveDueAtStart = accLeaveRow.DueAtStart,
                    AccLeaveDueAtEnd = accLeaveRow.DueAtEnd,
                    EffectiveNewAnnualBalance = effectiveAnnualDueAtEnd,

                    SickDaysInCycle = sickRow.DaysInCycle,
                    SickTotalTaken = sickRow.TotalTaken,
                    SickDueAtEnd = sickRow.DueAtEnd,

                    FamilyDaysInCycle = familyRow.DaysInCycle,
                    FamilyTotalTaken = familyRow.TotalTaken,
                    FamilyDueAtEnd = familyRow.DueAtEnd,

                    MaternityTotalTaken = maternityRow.TotalTaken,
                    UnpaidTotalTaken = unpaidRow.TotalTaken
                };

                // Only matched employees get system figures and an Update action; every other
                // block becomes a Skip.
                if (matchedDb != null)
                {
                    matchedDbEmployeeIds.Add(matchedDb.PayrollEmployeeId);
                    dto.ExistsInDatabase = true;
                    dto.ExistingEmployeeId = matchedDb.PayrollEmployeeId;
                    dto.SystemFullName = $"{matchedDb.LastName} {matchedDb.FirstName}".Trim();
                    dto.SystemEmployeeCode = matchedDb.EmployeeCode;
                    dto.SystemPayFrequency = matchedDb.Frequency.ToString();
                    dto.Action = "Update";

                    // Payslip multiplier & Accrual
                    var payslipCount = processedPayslipCounts.TryGetValue(matchedDb.PayrollEmployeeId, out var cnt) ? cnt : 0;
                    // Yearly entitlement spread over the periods of a year: 52 for weekly, 26 for
                    // fortnightly and 12 for any other frequency. For example, 15 days monthly
                    // gives 1.25 per period, and weekly gives about 0.2885.
                    decimal accrualPerPeriod = matchedDb.AnnualLeaveEntitlement / (matchedDb.Frequency == PayFrequency.Weekly ? 52.0m : (matchedDb.Frequency == PayFrequency.Fortnightly ? 26.0m : 12.0m));
                    // Accrual counts only payslips in processed periods.
                    decimal accruedToDate = payslipCount * accrualPerPeriod;

                    decimal approvedTaken = approvedAnnualTakenByEmployee.TryGetValue(matchedDb.PayrollEmployeeId, out var at) ? at : 0;
                    // The system's current view of the balance: opening + accrued − approved
                    // annual taken. For example, opening 4 plus 10 × 1.25 minus 6 taken gives
                    // 10.5. It sits beside the PDF's effective balance so the two can be compared.
                    decimal derivedBalance = matchedDb.AnnualLeaveOpeningBalance + accruedToDate - approvedTaken;
                    dto.SystemCurrentAnnualBalance = Math.Round(derivedBalance, 4);
                    dto.SystemCurrentAnnualEntitlement = matchedDb.AnnualLeaveEntitlement;
                    dto.SystemCurrentSickEntitlement = matchedDb.SickLeaveEntitlement;
                    dto.SystemCurrentFamilyEntitlement = matchedDb.FamilyResponsibilityEntitlement;

                    // The summary lists what commit would change. Cycle and accrual entries appear
                    // only when positive, matching commit's own guards, and taken entries only
                    // when leave-record sync is on.
                    if (annualRow.DaysInCycle > 0) dto.UpdatedFieldsSummary.Add($"Annual Cycle: {(int)Math.Round(annualRow.DaysInCycle)}d");
                    if (annualRow.AccruedThisPeriod > 0) dto.UpdatedFieldsSummary.Add($"Accrual: {annualRow.AccruedThisPeriod:0.####}/p");
                    // The annual balance entry is always listed because commit always rewrites the
                    // opening balance for a matched employee.
                    dto.UpdatedFieldsSummary.Add($"Annual Bal: {effectiveAnnualDueAtEnd:0.####}d");
                    if (options.SyncTakenLeaveRecords && annualRow.TotalTaken > 0) dto.UpdatedFieldsSummary.Add($"Annual Taken: {annualRow.TotalTaken:0.##}d");
                    if (sickRow.DaysInCycle > 0) dto.UpdatedFieldsSummary.Add($"Sick Cycle: {sickRow.DaysInCycle:0.##}d");
                    if (options.SyncTakenLeaveRecords && sickRow.TotalTaken > 0) dto.UpdatedFieldsSummary.Add($"Sick Taken: {sickRow.TotalTaken:0.##}d");
                    if (options.SyncTakenLeaveRecords && familyRow.TotalTaken > 0) dto.UpdatedFieldsSummary.Add($"Family Taken: {familyRow.TotalTaken:0.##}d");
                    if (options.SyncTakenLeaveRecords && unpaidRow.TotalTaken > 0) dto.UpdatedFieldsSummary.Add($"Unpaid: {unpaidRow.TotalTaken:0.##}d");
                }
                else
                {
                    dto.ExistsInDatabase = false;
                    dto.Action = "Skip";
                    // A null reason from matching falls back to a generic text.
                    dto.SkipReason = skipReason ?? "Employee does not exist on the system";

                    // Only surname mismatches are raised as warnings, because the code exists on
                    // the system but the name disagrees. Plain not-found blocks are reported only
                    // on their DTO.
                    if (!string.IsNullOrWhiteSpace(skipReason) && skipReason.Contains("Surname mismatch", StringComparison.OrdinalIgnoreCase))
                    {
                        preview.Warnings.Add($"[Skipped] {parsedEmp.CompanyCode}:{parsedEmp.EmployeeCode} ({parsedEmp.RawName}) — {skipReason}");
                    }
                }

                preview.Employees.Add(dto);
            }

            // Counts are per parsed block, so an employee whose block appears in two files is
            // counted twice.
            preview.TotalInPdf = preview.Employees.Count;
            preview.MatchedOnSystemCount = preview.Employees.Count(e => e.ExistsInDatabase);
            preview.SkippedNotOnSystemCount = preview.Employees.Count(e => !e.ExistsInDatabase);

            var matchedList = preview.Employees.Where(e => e.ExistsInDatabase).ToList();
            // Money-style totals cover matched employees only; skipped blocks add nothing.
            preview.TotalAnnualDueAtEnd = matchedList.Sum(e => e.EffectiveNewAnnualBalance);
            preview.TotalAccLeaveDueAtEnd = matchedList.Sum(e => e.AccLeaveDueAtEnd);
            preview.TotalAnnualTaken = matchedList.Sum(e => e.AnnualTotalTaken);
            preview.TotalSickTaken = matchedList.Sum(e => e.SickTotalTaken);

            preview.Logs.Add($"Leave Preview Ready: {preview.MatchedOnSystemCount} existing employee(s) matched on system to update; {preview.SkippedNotOnSystemCount} employee(s) not on system will be skipped (no new employees will be created).");

            return preview;
        }

        // ------------------------------------------------------------------
        //  Commit Leave PDFs
        // ------------------------------------------------------------------
        public async Task<VipLeaveCommitResult> CommitLeavePdfFilesAsync(IEnumerable<(string fileName, Stream fileStream)> files, VipLeaveImportOptions? options = null)
        {
            // A null options argument falls back to default options.
            options ??= new VipLeaveImportOptions();
            // Schema statements run first so the columns written below are present.
            await EnsureLeaveSchemaAsync();

            var result = new VipLeaveCommitResult();
            var allParsed = new List<VipParsedLeaveEmployee>();

            foreach (var file in files)
            {
                var lines = ExtractLinesFromPdfStream(file.fileStream);
                var parsed = ParseLeaveReportLines(lines, file.fileName);
                result.Logs.Add($"Extracted {parsed.Count} employee leave block(s) from '{file.fileName}'.");
                allParsed.AddRange(parsed);
            }

            // Counts every parsed block, selected or not.
            result.TotalParsedInPdf = allParsed.Count;

            // Selected keys filter
            HashSet<string>? selectedSet = null;
            // A null or empty selection means every block is processed; any non-empty selection
            // turns on filtering.
            if (options.SelectedRowKeys != null && options.SelectedRowKeys.Any())
            {
                selectedSet = new HashSet<string>(options.SelectedRowKeys, StringComparer.OrdinalIgnoreCase);
            }

            // Loaded once and matched in memory, as in preview.
            var dbEmployees = await _context.PayrollEmployees.ToListAsync();
            var processedPayslipCounts = await GetProcessedPayslipCountsByEmployeeAsync();
            // All leave records are kept in memory. The sync helper mirrors its context adds and
            // removes into this list, so the approved total computed further down already includes
            // records synced for this employee.
            var allLeaveRecords = await _context.EmployeeLeaveRecords.ToListAsync();
            var matchedDbEmployeeIds = new HashSet<Guid>();

            foreach (var parsedEmp in allParsed)
            {
                // A block is kept when either its RowKey or its bare EmployeeCode is in the
                // selection, ignoring case, so selecting a code selects every block carrying that
                // code.
                if (selectedSet != null && !selectedSet.Contains(parsedEmp.RowKey) && !selectedSet.Contains(parsedEmp.EmployeeCode))
                {
                    continue; // skip unchecked
                }

                // Unselected blocks never reach this point, but they are still in allParsed, so
                // they can still block a fallback match by code.
                var (matchedDb, skipReason) = MatchExistingEmployee(parsedEmp, allParsed, dbEmployees, matchedDbEmployeeIds);
                if (matchedDb == null)
                {
                    result.EmployeesSkippedNotOnSystem++;
                    result.Logs.Add($"  [SKIP - Not on System] {parsedEmp.CompanyCode}:{parsedEmp.EmployeeCode} ({parsedEmp.RawName}) — {skipReason ?? "Does not exist on the system."}");
                    continue;
                }

                // Recorded so later blocks with the same code prefer a different database
                // employee.
                matchedDbEmployeeIds.Add(matchedDb.PayrollEmployeeId);

                var annualRow = parsedEmp.GetRowOrDefault("Annual");
                var accLeaveRow = parsedEmp.GetRowOrDefault("AccLeave");
                var sickRow = parsedEmp.GetRowOrDefault("Sick");
                var familyRow = parsedEmp.GetRowOrDefault("FamilyResponsibility");
                var maternityRow = parsedEmp.GetRowOrDefault("Maternity");
                var unpaidRow = parsedEmp.GetRowOrDefault("Unpaid");

                // Update Entitlements
                if (annualRow.DaysInCycle > 0) matchedDb.AnnualLeaveEntitlement = (int)Math.Round(annualRow.DaysInCycle);
                // Entitlements are only overwritten by positive cycle values, so a missing or zero
                // row leaves stored values alone. The annual one above is rounded to whole days
                // with Math.Round's default to-even rule, so 15.5 becomes 16 and 14.5 becomes 14.
                // Sick and family entitlements keep their decimals.
                if (sickRow.DaysInCycle > 0) matchedDb.SickLeaveEntitlement = sickRow.DaysInCycle;
                if (familyRow.DaysInCycle > 0) matchedDb.FamilyResponsibilityEntitlement = familyRow.DaysInCycle;

                // Update accrual rate
                if (annualRow.AccruedThisPeriod > 0)
                {
                    // Rounded to four places to fit the numeric(18,4) column.
                    matchedDb.CustomLeaveAccrualRate = Math.Round(annualRow.AccruedThisPeriod, 4);
                }

                // Update optional fields
                if (!string.IsNullOrWhiteSpace(parsedEmp.Department) && string.IsNullOrWhiteSpace(matchedDb.Department))
                    matchedDb.Department = parsedEmp.Department;
                // Department and paypoint from the PDF only fill empty values and never overwrite
                // existing ones.
                if (!string.IsNullOrWhiteSpace(parsedEmp.PayPoint) && string.IsNullOrWhiteSpace(matchedDb.Paypoint))
                    matchedDb.Paypoint = parsedEmp.PayPoint;

                // Sync EmployeeLeaveRecord rows
                DateTime periodDate = parsedEmp.PeriodEndingDate ?? DateTime.UtcNow.Date;
                // When the report had no period date, records are dated with today's UTC date.
                // This per-employee list and the full list are both changed in place by the sync
                // helper.
                var empLeaveRecords = allLeaveRecords.Where(r => r.PayrollEmployeeId == matchedDb.PayrollEmployeeId).ToList();

                if (options.SyncTakenLeaveRecords)
                {
                    // AccLeave taken is folded into Annual only with IncludeAccumulatedLeave,
                    // matching how the balance below is built.
                    decimal combinedAnnualTaken = annualRow.TotalTaken + (options.IncludeAccumulatedLeave ? accLeaveRow.TotalTaken : 0);
                    // Each call returns 1 when it added, rewrote or removed records for that type
                    // and 0 otherwise, so the total counts leave types touched rather than
                    // individual records.
                    result.LeaveRecordsSynced += SyncEmployeeLeaveTypeRecord(matchedDb.PayrollEmployeeId, "Annual", combinedAnnualTaken, annualRow.TakenInCycle, annualRow.TakenThisPeriod, periodDate, empLeaveRecords, allLeaveRecords);
                    result.LeaveRecordsSynced += SyncEmployeeLeaveTypeRecord(matchedDb.PayrollEmployeeId, "Sick", sickRow.TotalTaken, sickRow.TakenInCycle, sickRow.TakenThisPeriod, periodDate, empLeaveRecords, allLeaveRecords);
                    result.LeaveRecordsSynced += SyncEmployeeLeaveTypeRecord(matchedDb.PayrollEmployeeId, "FamilyResponsibility", familyRow.TotalTaken, familyRow.TakenInCycle, familyRow.TakenThisPeriod, periodDate, empLeaveRecords, allLeaveRecords);
                    result.LeaveRecordsSynced += SyncEmployeeLeaveTypeRecord(matchedDb.PayrollEmployeeId, "Maternity", maternityRow.TotalTaken, maternityRow.TakenInCycle, maternityRow.TakenThisPeriod, periodDate, empLeaveRecords, allLeaveRecords);
                    result.LeaveRecordsSynced += SyncEmployeeLeaveTypeRecord(matchedDb.PayrollEmployeeId, "Unpaid", unpaidRow.TotalTaken, unpaidRow.TakenInCycle, unpaidRow.TakenThisPeriod, periodDate, empLeaveRecords, allLeaveRecords);
                }

                // --- DERIVED ANNUAL BALANCE BACKSOLVER ---
                int processedPayslipsCount = processedPayslipCounts.TryGetValue(matchedDb.PayrollEmployeeId, out var cnt) ? cnt : 0;
                // Uses the entitlement set above, so when the PDF gave annual cycle days, accrual
                // is computed from the new figure rather than the stored one.
                decimal accrualPerPeriod = matchedDb.AnnualLeaveEntitlement / (matchedDb.Frequency == PayFrequency.Weekly ? 52.0m : (matchedDb.Frequency == PayFrequency.Fortnightly ? 26.0m : 12.0m));
                decimal accruedAmountToDate = processedPayslipsCount * accrualPerPeriod;

                // Recomputed from the in-memory list after syncing, so it includes the imported
                // Annual record just written. Null or empty status counts as approved.
                decimal totalApprovedAnnualTaken = allLeaveRecords
                    .Where(r => r.PayrollEmployeeId == matchedDb.PayrollEmployeeId &&
                                string.Equals(r.LeaveType, "Annual", StringComparison.OrdinalIgnoreCase) &&
                                (string.IsNullOrEmpty(r.Status) || string.Equals(r.Status, "Approved", StringComparison.OrdinalIgnoreCase)))
                    .Sum(r => r.DaysTaken);

                decimal rawVipBalance = annualRow.DueAtEnd + (options.IncludeAccumulatedLeave ? accLeaveRow.DueAtEnd : 0);
                // Back-solves the opening balance so that the system formula opening + accrued −
                // taken reproduces the PDF balance. For example, a PDF balance of 15.75 with 12.5
                // accrued and 6 taken gives 15.75 − 12.5 + 6 = 9.25, and 9.25 + 12.5 − 6 = 15.75.
                decimal derivedAnnualOpeningBalance = rawVipBalance - accruedAmountToDate + totalApprovedAnnualTaken;
                
                // Rounded to four places to fit the numeric(18,4) column.
                matchedDb.AnnualLeaveOpeningBalance = Math.Round(derivedAnnualOpeningBalance, 4);

                result.EmployeesUpdated++;
                result.Logs.Add($"  [UPDATED] {matchedDb.EmployeeCode} ({matchedDb.LastName} {matchedDb.FirstName}) — " +
                    $"Annual Cycle: {matchedDb.AnnualLeaveEntitlement}d, Taken: {totalApprovedAnnualTaken:0.####}d, " +
                    $"Due at End: {rawVipBalance:0.####}d | " +
                    $"Sick: {sickRow.TotalTaken:0.##}d taken / {sickRow.DueAtEnd:0.##}d due | " +
                    $"Family: {familyRow.TotalTaken:0.##}d taken / {familyRow.DueAtEnd:0.##}d due");
            }

            // All entity changes from the loop are written in this one call; nothing in the loop
            // saves on its own.
            await _context.SaveChangesAsync();

            result.Logs.Add($"VIP Leave PDF Update Complete: {result.EmployeesUpdated} existing employee(s) updated, {result.EmployeesSkippedNotOnSystem} non-system employee(s) skipped (0 created), {result.LeaveRecordsSynced} leave record(s) synced.");

            return result;
        }

        // ------------------------------------------------------------------
        //  Sync Taken Leave Record Helper
        // ------------------------------------------------------------------
        private int SyncEmployeeLeaveTypeRecord(Guid payrollEmployeeId, string leaveType, decimal vipTotalTaken, decimal takenInCycle, decimal takenThisPeriod, DateTime periodDate, List<EmployeeLeaveRecord> empLeaveRecords, List<EmployeeLeaveRecord> allLeaveRecords)
        {
            // Null or empty status counts as approved, matching the filters used elsewhere.
            var existingApprovedRecords = empLeaveRecords.Where(r => string.Equals(r.LeaveType, leaveType, StringComparison.OrdinalIgnoreCase) &&
                (string.IsNullOrEmpty(r.Status) || string.Equals(r.Status, "Approved", StringComparison.OrdinalIgnoreCase))).ToList();

            // Records carrying the marker are the ones this service owns and may rewrite or
            // delete; manual records are only read.
            var vipImportedRecords = existingApprovedRecords.Where(r => (r.Comment ?? string.Empty).StartsWith(VipLeavePrefix, StringComparison.OrdinalIgnoreCase)).ToList();
            var manualRecords = existingApprovedRecords.Where(r => !(r.Comment ?? string.Empty).StartsWith(VipLeavePrefix, StringComparison.OrdinalIgnoreCase)).ToList();

            decimal manualSum = manualRecords.Sum(r => r.DaysTaken);
            // The imported record carries only the part of the PDF total not already covered by
            // manual records, never below zero. For example, a PDF total of 8 with manual 5 gives
            // 3, while manual 9 gives 0.
            decimal targetVipTakenDelta = Math.Round(Math.Max(0, vipTotalTaken - manualSum), 4);

            // When manual records already cover the PDF total, every imported record of this type
            // is deleted. This returns 1 if any existed and 0 if there was nothing to do.
            if (targetVipTakenDelta <= 0)
            {
                if (vipImportedRecords.Any())
                {
                    foreach (var r in vipImportedRecords)
                    {
                        _context.EmployeeLeaveRecords.Remove(r);
                        // Removing from both in-memory lists keeps the later approved-total sum in
                        // line with what will be saved.
                        empLeaveRecords.Remove(r);
                        allLeaveRecords.Remove(r);
                    }
                    return 1;
                }
                return 0;
            }

            // The comment always begins with the marker, so the next import recognises this record
            // as its own.
            var commentText = $"{VipLeavePrefix} Cycle Taken: {takenInCycle:0.####}d, Period Taken: {takenThisPeriod:0.####}d (Period Ending {periodDate:yyyy-MM-dd})";

            if (vipImportedRecords.Any())
            {
                // The first imported record is rewritten in place and any extra ones are deleted,
                // leaving at most one imported record per leave type for the employee.
                var first = vipImportedRecords[0];
                first.DaysTaken = targetVipTakenDelta;
                first.StartDate = periodDate;
                first.EndDate = periodDate;
                first.Status = "Approved";
                first.Comment = commentText;

                for (int i = 1; i < vipImportedRecords.Count; i++)
                {
                    _context.EmployeeLeaveRecords.Remove(vipImportedRecords[i]);
                    empLeaveRecords.Remove(vipImportedRecords[i]);
                    allLeaveRecords.Remove(vipImportedRecords[i]);
                }
                // Returns 1 even when the rewritten values equal the old ones.
                return 1;
            }
            else
            {
                // A new record is created only when no imported record of this type exists yet.
                var newRecord = new EmployeeLeaveRecord
                {
                    LeaveId = Guid.NewGuid(),
                    PayrollEmployeeId = payrollEmployeeId,
                    LeaveType = leaveType,
                    StartDate = periodDate,
                    EndDate = periodDate,
                    DaysTaken = targetVipTakenDelta,
                    Status = "Approved",
                    Comment = commentText,
                    DateCaptured = DateTime.UtcNow
                };
                _context.EmployeeLeaveRecords.Add(newRecord);
                empLeaveRecords.Add(newRecord);
                allLeaveRecords.Add(newRecord);
                return 1;
            }
        }

        // ------------------------------------------------------------------
        //  Matching Logic
        // ------------------------------------------------------------------
        private static (PayrollEmployee? matched, string? skipReason) MatchExistingEmployee(VipParsedLeaveEmployee parsed, List<VipParsedLeaveEmployee> allParsedInPdf, List<PayrollEmployee> dbEmployees, HashSet<Guid> alreadyMatchedDbIds)
        {
            // Without a code there is no matching at all, not even the surname fallback.
            if (string.IsNullOrWhiteSpace(parsed.EmployeeCode))
            {
                return (null, "Missing Employee Code in PDF");
            }

            var targetCode = parsed.EmployeeCode.Trim();
            // Codes are compared after trimming both sides and ignoring case.
            var matchesByCode = dbEmployees
                .Where(e => string.Equals(e.EmployeeCode?.Trim(), targetCode, StringComparison.OrdinalIgnoreCase))
                .ToList();

            if (matchesByCode.Any())
            {
                // Among exact code matches, candidates must pass the surname check, which accepts
                // placeholders and one-letter differences. Those whose initials match sort first,
                // then those not yet taken by another block; descending order on a bool puts true
                // first.
                var bestMatch = matchesByCode
                    .Where(e => SurnameMatchesOrPlaceholder(e, parsed.Surname))
                    .OrderByDescending(e => InitialsMatch(e, parsed.Initials))
                    .ThenByDescending(e => !alreadyMatchedDbIds.Contains(e.PayrollEmployeeId))
                    .FirstOrDefault();

                if (bestMatch != null)
                {
                    return (bestMatch, null);
                }
                else
                {
                    // When the code exists but no surname fits, matching stops with a mismatch
                    // reason; the normalised and fallback searches are not tried.
                    var firstMatch = matchesByCode[0];
                    return (null, $"Surname mismatch for code '{parsed.EmployeeCode}' (PDF: '{parsed.RawName}' vs System: '{firstMatch.LastName} {firstMatch.FirstName}')");
                }
            }

            // Normalization-aware matching (e.g. "EMP-1063" -> "EMP1063", "EMP001063" -> "EMP1063")
            string normTargetCode = NormalizeEmployeeCode(targetCode);
            // Normalised codes need a strict surname match and initials only affect order. Unlike
            // the exact path, employees already taken are not deprioritised.
            var normMatch = dbEmployees
                .Where(e => !string.IsNullOrWhiteSpace(e.EmployeeCode) && 
                            string.Equals(NormalizeEmployeeCode(e.EmployeeCode), normTargetCode, StringComparison.OrdinalIgnoreCase))
                .Where(e => SurnameMatchesStrict(e, parsed.Surname))
                .OrderByDescending(e => InitialsMatch(e, parsed.Initials))
                .FirstOrDefault();

            if (normMatch != null)
            {
                return (normMatch, null);
            }

            // Fallback unique surname + initials match
            if (!string.IsNullOrWhiteSpace(parsed.Surname) && !string.IsNullOrWhiteSpace(parsed.Initials))
            {
                // The fallback needs both surname and initials, ignores employees already taken,
                // and accepts only a single candidate.
                var fallback = dbEmployees
                    .Where(e => !alreadyMatchedDbIds.Contains(e.PayrollEmployeeId))
                    .Where(e => SurnameMatchesStrict(e, parsed.Surname))
                    .Where(e => InitialsMatch(e, parsed.Initials))
                    .ToList();

                if (fallback.Count == 1)
                {
                    var candidate = fallback[0];
                    
                    // STRICTLY PREVENT FALLBACK MATCH if this DB candidate's own code is already being processed by a different line in the PDF
                    bool candidateIsOwnPdfCode = allParsedInPdf.Any(other => other != parsed && 
                        string.Equals(other.EmployeeCode, candidate.EmployeeCode, StringComparison.OrdinalIgnoreCase));
                        
                    // A candidate whose own code appears on another block is left for that block
                    // to claim by code.
                    if (!candidateIsOwnPdfCode)
                    {
                        return (candidate, null);
                    }
                }
            }

            return (null, "Employee not found on the system");
        }

        // Strict surname matching (no placeholders)
        private static bool SurnameMatchesStrict(PayrollEmployee dbEmp, string pdfSurname)
        {
            // An empty PDF surname never matches.
            if (string.IsNullOrWhiteSpace(pdfSurname)) return false;
            string targetUp = pdfSurname.Trim().ToUpperInvariant();
            string dbLast = (dbEmp.LastName ?? string.Empty).Trim().ToUpperInvariant();
            string dbFirst = (dbEmp.FirstName ?? string.Empty).Trim().ToUpperInvariant();

            // Accepting the first name too covers records whose name fields are swapped.
            if (dbLast == targetUp || dbFirst == targetUp) return true;
            // Multi-word surnames match on a whole leading word group in either direction. For
            // example, "VAN WYK" matches PDF "VAN", and PDF "VAN WYK SMIT" matches stored "VAN
            // WYK". The stored surname must be at least 3 characters.
            if (dbLast.Length >= 3 && (dbLast.StartsWith(targetUp + " ") || targetUp.StartsWith(dbLast + " "))) return true;
            return false;
        }

        private static bool SurnameMatchesOrPlaceholder(PayrollEmployee dbEmp, string pdfSurname)
        {
            if (SurnameMatchesStrict(dbEmp, pdfSurname)) return true;

            // Stored surnames that are empty, "Employee", "Unknown" or equal to the employee code
            // accept any PDF surname, so the code alone decides.
            string dbLast = (dbEmp.LastName ?? string.Empty).Trim();
            // Flexible match if DB last name is a placeholder, empty, or a fuzzy match
            if (string.IsNullOrWhiteSpace(dbLast) || 
                string.Equals(dbLast, "Employee", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(dbLast, "Unknown", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(dbLast, dbEmp.EmployeeCode, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Allow fuzzy surname match (Levenshtein distance <= 1)
            if (dbLast.Length >= 5 && pdfSurname.Trim().Length >= 5)
            {
                // Only names of 5 or more characters on both sides may differ by one edit. For
                // example, "HARRIS" and "HARIS" differ by one deletion and match.
                int dist = ComputeLevenshteinDistance(dbLast.ToUpperInvariant(), pdfSurname.Trim().ToUpperInvariant());
                if (dist <= 1) return true;
            }

            return false;
        }

        private static bool InitialsMatch(PayrollEmployee dbEmp, string pdfInitials)
        {
            if (string.IsNullOrWhiteSpace(pdfInitials)) return false;
            // Only letters are kept, in upper case, so "J.P." becomes "JP".
            string initNorm = new string(pdfInitials.Where(char.IsLetter).ToArray()).ToUpperInvariant();
            if (string.IsNullOrEmpty(initNorm)) return false;

            if (!string.IsNullOrWhiteSpace(dbEmp.Initials))
            {
                string dbInit = new string(dbEmp.Initials.Where(char.IsLetter).ToArray()).ToUpperInvariant();
                // A prefix in either direction counts, so stored "JP" matches PDF "J", and stored
                // "J" matches PDF "JP".
                if (dbInit == initNorm || dbInit.StartsWith(initNorm) || initNorm.StartsWith(dbInit)) return true;
            }

            // When stored initials are absent or differ, initials built from the first and second
            // names are tried.
            string derived = DeriveInitials(dbEmp.FirstName, dbEmp.SecondName);
            if (!string.IsNullOrEmpty(derived) && (derived == initNorm || derived.StartsWith(initNorm) || initNorm.StartsWith(derived))) return true;

            return false;
        }

        /// <summary>
        /// Takes the first letter of each word in the first and second names. For example, "Anna
        /// Beth" with an empty second name gives "AB". Words that do not start with a letter are
        /// skipped.
        /// </summary>
        private static string DeriveInitials(string firstName, string secondName)
        {
            var parts = (firstName + " " + secondName).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return new string(parts.Where(p => p.Length > 0 && char.IsLetter(p[0])).Select(p => char.ToUpperInvariant(p[0])).ToArray());
        }

        private static string NormalizeEmployeeCode(string code)
        {
            // Letter prefix, optional dash and leading zeros collapse together, so "emp-001063"
            // becomes "EMP1063". Codes without a letter prefix, such as "001063", are returned
            // upper-cased but otherwise unchanged.
            var c = (code ?? string.Empty).Trim().ToUpperInvariant();
            // Match optional alphabetical prefix and optional dash, followed by numbers
            var m = Regex.Match(c, @"^(?<prefix>[A-Z]+)-?0*(?<num>\d+)$");
            if (m.Success)
            {
                return m.Groups["prefix"].Value + m.Groups["num"].Value;
            }
            return c;
        }

        private static int ComputeLevenshteinDistance(string s, string t)
        {
            // Standard edit-distance table where d[i, j] holds the cost of turning the first i
            // characters of s into the first j of t.
            int n = s.Length;
            int m = t.Length;
            int[,] d = new int[n + 1, m + 1];
            // An empty side costs one edit per character of the other.
            if (n == 0) return m;
            if (m == 0) return n;

            // The first column and first row are filled with 0..n and 0..m, the cost of pure
            // deletions or insertions.
            for (int i = 0; i <= n; d[i, 0] = i++) ;
            for (int j = 0; j <= m; d[0, j] = j++) ;

            for (int i = 1; i <= n; i++)
            {
                for (int j = 1; j <= m; j++)
                {
                    int cost = (t[j - 1] == s[i - 1]) ? 0 : 1;
                    // The cheapest of deletion, insertion, or substitution (free when the
                    // characters are equal).
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                }
            }
            return d[n, m];
        }

        // ------------------------------------------------------------------
        //  DB Queries
        // ------------------------------------------------------------------
        private async Task<Dictionary<Guid, int>> GetProcessedPayslipCountsByEmployeeAsync()
        {
            // Counts payslips in processed periods per employee. Any exception yields an empty
            // dictionary, so every employee then accrues 0.
            try
            {
                var query = _context.Payslips.Include(p => p.Period).Where(p => p.Period != null && p.Period.IsProcessed).GroupBy(p => p.PayrollEmployeeId)
                    .Select(g => new { EmployeeId = g.Key, Count = g.Count() });
                return await query.ToDictionaryAsync(x => x.EmployeeId, x => x.Count);
            }
            catch
            {
                return new Dictionary<Guid, int>();
            }
        }

        /// <summary>
        /// Sums days per employee for one leave type. Status must be null, empty or exactly
        /// "Approved" as written, while the in-memory filters in commit and sync ignore case. Any
        /// exception yields an empty dictionary, so taken then counts as 0.
        /// </summary>
        private async Task<Dictionary<Guid, decimal>> GetApprovedLeaveTotalsByEmployeeAsync(string leaveType)
        {
            try
            {
                var query = _context.EmployeeLeaveRecords
                    .Where(r => r.LeaveType == leaveType && (r.Status == null || r.Status == "" || r.Status == "Approved"))
                    .GroupBy(r => r.PayrollEmployeeId)
                    .Select(g => new { EmployeeId = g.Key, Total = g.Sum(x => x.DaysTaken) });
                return await query.ToDictionaryAsync(x => x.EmployeeId, x => x.Total);
            }
            catch
            {
                return new Dictionary<Guid, decimal>();
            }
        }

        // ------------------------------------------------------------------
        //  Parsing Helpers
        // ------------------------------------------------------------------
        private static bool TryExtractSixNumbersAtEnd(string line, out string prefix, out decimal[] numbers)
        {
            // Outputs are set first so every false return leaves an empty prefix and no numbers.
            prefix = string.Empty;
            numbers = Array.Empty<decimal>();

            // Splitting on spaces works because the extractor joins words with single spaces.
            var tokens = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (tokens.Length < 6) return false;

            var list = new decimal[6];
            int startIdx = tokens.Length - 6;

            for (int j = 0; j < 6; j++)
            {
                string tkn = tokens[startIdx + j];
                // Each of the last six tokens must contain a digit and parse as a report number.
                if (!tkn.Any(char.IsDigit)) return false;
                if (!TryParseVipDecimal(tkn, out decimal val)) return false;
                list[j] = val;
            }

            // Require at least one decimal value among the trailing numbers
            bool hasDecimal = false;
            // At least one of the last five tokens must contain a decimal point. A line ending in
            // six whole numbers, such as "Sick 10 2 8 0 0 8", is rejected. The first of the six
            // tokens is not checked.
            for (int h = 1; h < 6; h++)
            {
                if (tokens[startIdx + h].Contains(".")) { hasDecimal = true; break; }
            }
            if (!hasDecimal) return false;

            // Everything before the six numbers is the label. It is empty when the line has
            // exactly six tokens.
            prefix = startIdx > 0 ? string.Join(" ", tokens.Take(startIdx)).Trim() : string.Empty;
            numbers = list;
            return true;
        }

        /// <summary>
        /// The word must follow a space, so a bare "Annual" with nothing before it returns false.
        /// </summary>
        private static bool EndsWithWord(string text, string word, out string beforeWord)
        {
            beforeWord = string.Empty;
            if (string.IsNullOrWhiteSpace(text)) return false;

            var cleanText = text.Trim();
            if (cleanText.EndsWith(" " + word, StringComparison.OrdinalIgnoreCase))
            {
                // Removing the word's length leaves the separating space, which Trim drops.
                beforeWord = cleanText.Substring(0, cleanText.Length - word.Length).Trim();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Worked example: "ADM HQ E12 Doe J" splits into 5 tokens and the scan limit is 2. "E12"
        /// at index 2 mixes letters and digits, so department is "ADM", paypoint "HQ", code "E12",
        /// name "Doe J", surname "Doe" and initials "J".
        /// </summary>
        private static bool TryParseEmployeePrefix(string empPrefix, out string department, out string payPoint, out string employeeCode, out string rawName, out string surname, out string initials)
        {
            department = string.Empty;
            payPoint = string.Empty;
            employeeCode = string.Empty;
            rawName = string.Empty;
            surname = string.Empty;
            initials = string.Empty;

            var tokens = empPrefix.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (tokens.Length < 2) return false;

            // Scan the leading tokens for a token containing both letters and digits (e.g. EMP1063)
            int maxScan = Math.Min(2, tokens.Length - 2);
            int codeIdx = -1;
            for (int i = 0; i <= maxScan; i++)
            {
                if (tokens[i].Any(char.IsLetter) && tokens[i].Any(char.IsDigit))
                {
                    codeIdx = i;
                    break;
                }
            }

            // Fallback: if no mixed token found, search for any token containing a digit
            if (codeIdx < 0)
            {
                // Scanned from the right, so the last digit-bearing token in range wins.
                for (int i = maxScan; i >= 0; i--)
                {
                    if (tokens[i].Any(char.IsDigit))
                    {
                        codeIdx = i;
                        break;
                    }
                }
            }

            // With no digits at all, the first token is taken as the code and there is no
            // department or paypoint.
            if (codeIdx < 0) codeIdx = 0; // default fallback

            // Assign tokens BEFORE codeIdx: Token 0 = Department, Token 1 = PayPoint
            if (codeIdx == 1)
            {
                department = tokens[0];
            }
            else if (codeIdx >= 2)
            {
                department = tokens[0];
                payPoint = tokens[1];
            }

            employeeCode = tokens[codeIdx];

            // Remainder is raw name
            rawName = string.Join(" ", tokens.Skip(codeIdx + 1)).Trim();
            // No name after the code means no employee block is created.
            if (string.IsNullOrWhiteSpace(rawName)) return false;

            var splits = SplitSurnameAndInitials(rawName);
            surname = splits.surname;
            initials = splits.initials;

            return true;
        }

        private static (string surname, string initials) SplitSurnameAndInitials(string rawName)
        {
            // An empty name yields the surname "Employee".
            if (string.IsNullOrWhiteSpace(rawName)) return ("Employee", string.Empty);
            var parts = rawName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 1) return (parts[0], string.Empty);

            var last = parts[parts.Length - 1];
            // A final token of up to 4 letters or dots is read as initials. "Doe J.P." gives
            // ("Doe", "JP"), while "Doe Jonathan" keeps the whole text as surname with no
            // initials.
            if (last.Length <= 4 && last.All(c => char.IsLetter(c) || c == '.'))
            {
                var surname = string.Join(" ", parts.Take(parts.Length - 1));
                var initial = last.Replace(".", string.Empty);
                return (surname, initial);
            }

            return (rawName, string.Empty);
        }

        private static string NormalizeLeaveTypeLabel(string rawLabel)
        {
            // Prefix checks run in order and the first hit wins, so "Acc Annual" maps to
            // "AccLeave" and "Family Resp" maps to "FamilyResponsibility".
            var cleanLb = (rawLabel ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(cleanLb)) return "Other";

            if (cleanLb.StartsWith("Annual", StringComparison.OrdinalIgnoreCase)) return "Annual";
            if (cleanLb.StartsWith("Sick", StringComparison.OrdinalIgnoreCase)) return "Sick";
            if (cleanLb.StartsWith("Family", StringComparison.OrdinalIgnoreCase)) return "FamilyResponsibility";
            if (cleanLb.StartsWith("Maternity", StringComparison.OrdinalIgnoreCase)) return "Maternity";
            if (cleanLb.StartsWith("Unpaid", StringComparison.OrdinalIgnoreCase)) return "Unpaid";
            if (cleanLb.StartsWith("Acc", StringComparison.OrdinalIgnoreCase)) return "AccLeave";
            if (cleanLb.StartsWith("Lost", StringComparison.OrdinalIgnoreCase)) return "LostLeave";
            if (cleanLb.StartsWith("Study", StringComparison.OrdinalIgnoreCase)) return "Study";

            return cleanLb;
        }

        private static VipParsedLeaveRow CreateLeaveRow(string leaveType, string rawLabel, decimal[] nums)
        {
            // The six report columns, left to right: days in cycle, taken in cycle, due at start,
            // accrued this period, taken this period, due at end.
            return new VipParsedLeaveRow
            {
                LeaveType = leaveType,
                RawLabel = rawLabel,
                DaysInCycle = nums[0],
                TakenInCycle = nums[1],
                DueAtStart = nums[2],
                AccruedThisPeriod = nums[3],
                TakenThisPeriod = nums[4],
                DueAtEnd = nums[5]
            };
        }

        private static bool HasNonZeroValues(VipParsedLeaveRow row)
        {
            // True when any of the six columns is non-zero; used to stop an all-zero row from
            // replacing real data.
            return row.DaysInCycle != 0 || row.TakenInCycle != 0 || row.DueAtStart != 0 || row.AccruedThisPeriod != 0 || row.TakenThisPeriod != 0 || row.DueAtEnd != 0;
        }

        public static bool TryParseVipDecimal(string? raw, out decimal value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(raw)) return false;

            // Commas are stripped as thousands separators, so "1,234.50" becomes 1234.50.
            var clean = raw.Trim().Replace(",", string.Empty);
            bool isNegative = false;

            // Accepts a trailing minus as well as a leading one: "12.50-" gives −12.50.
            if (clean.EndsWith("-"))
            {
                isNegative = true;
                clean = clean[..^1].Trim();
            }
            else if (clean.StartsWith("-"))
            {
                isNegative = true;
                clean = clean[1..].Trim();
            }

            // A leading zero is added before a bare decimal point, so ".75" becomes 0.75 and "-.5"
            // becomes −0.5.
            if (clean.StartsWith(".")) clean = "0" + clean;

            if (decimal.TryParse(clean, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsed))
            {
                value = isNegative ? -parsed : parsed;
                return true;
            }
            return false;
        }

        private static bool TryParseReportDate(string? rawDate, out DateTime parsed)
        {
            parsed = default;
            if (string.IsNullOrWhiteSpace(rawDate)) return false;

            // Only these four exact layouts are accepted, with four-digit years. For example,
            // "2024/03/31" and "31-03-2024" parse; anything else makes the caller ignore the date.
            string[] formats = new[] { "yyyy/MM/dd", "dd/MM/yyyy", "yyyy-MM-dd", "dd-MM-yyyy" };
            return DateTime.TryParseExact(rawDate.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed);
        }
    }
}
