/*
 * Builds a payroll register PDF for one pay period and returns it as a byte array. All database
 * reads happen first: the period, company details, eligible employees, timesheet entries and
 * stored payslips. One pass then turns each employee into a row tuple, using payslip figures where
 * a payslip exists. QuestPDF then draws those same rows in three sections: a register with full
 * grand totals, a time sheet showing only the day grid, and a second register whose totals hold
 * only money figures. The layout lambdas only read paidRows, company and period and make no
 * further queries.
 */
using System.IO.Compression;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.Payroll;

namespace Talnomex.Backend.Services.Accounting;

public partial class PdfService : IPdfService
{
    /// <summary>
    /// Loads everything up front, computes one row per listed employee, lays out three page
    /// sections from those rows and returns the rendered PDF bytes. An unknown periodId throws
    /// before any other query runs. An empty employee list still produces all three sections, with
    /// zero grand totals and both signature blocks.
    /// </summary>
    public async Task<byte[]> GeneratePayrollRegisterPdfAsync(int periodId)
    {
        // A missing period raises a plain Exception rather than a more specific type.
        var period = await _context.PayrollPeriods.FirstOrDefaultAsync(p => p.PeriodId == periodId)
            ?? throw new Exception("Payroll period not found.");

        // Takes the first company record with no ordering. When the table is empty, a placeholder
        // with only a name is used, so the header always has text.
        var company = await _context.CompanyInformation.FirstOrDefaultAsync()
            ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };

        // The filter runs in the database and keeps active staff on the period's frequency who
        // were not terminated before StartDate; a termination on or after StartDate still counts.
        // Ordering runs in memory after ToListAsync, so PayrollService.BuildNaturalCodeKey
        // executes as ordinary C#. Employees with a blank code sort after all coded ones, then by
        // natural code order, last name and first name.
        var employees = (await _context.PayrollEmployees
            .Where(e => e.IsActive && (e.TerminationDate == null || e.TerminationDate >= period.StartDate) && e.Frequency == period.Frequency)
            .ToListAsync())
            .OrderBy(e => string.IsNullOrWhiteSpace(e.EmployeeCode) ? 1 : 0)
            .ThenBy(e => PayrollService.BuildNaturalCodeKey(e.EmployeeCode))
            .ThenBy(e => e.LastName)
            .ThenBy(e => e.FirstName)
            .ToList();

        // A single query fetches every timesheet entry in the period. Each employee's entries are
        // picked out of this list in memory below.
        var entries = await _context.PayrollTimesheetEntries
            .Where(t => t.PeriodId == periodId)
            .ToListAsync();

        // Walk every day in the cycle (at most 14 days)
        var dates = new List<DateTime>();
        // Only the date part is used, so any time of day on StartDate or EndDate is dropped.
        var start = period.StartDate.Date;
        var end = period.EndDate.Date;
        // An inverted range collapses to a single day instead of producing a negative count.
        if (end < start) end = start;
        // The span is inclusive and capped at 14. The 1st to the 14th gives 14 dates, and the 1st
        // to the 20th also gives 14, so entries after the fourteenth day never reach the grid or
        // the hour totals.
        var totalDays = Math.Min(14, (int)(end - start).TotalDays + 1);
        for (int i = 0; i < totalDays; i++) dates.Add(start.AddDays(i));

        // Precompute per-employee totals + gross/net
        var paidRows = new List<(string name, decimal periodPay, decimal hourlyRate, List<string> grid,
                                   decimal normalHrs, decimal ot15, decimal ot20,
                                   int daysWorked, decimal travelPerDay, decimal travelTotal,
                                   decimal basicPay, decimal grossEarnings,
                                   decimal uifAmount, decimal netPay)>();

        // Any frequency other than Fortnightly is labelled as weekly in every section header.
        var isFortnightly = period.Frequency == PayFrequency.Fortnightly;
        var cycleUpper = isFortnightly ? "BI-WEEKLY / FORTNIGHTLY" : "WEEKLY";
        var cycleTitle = isFortnightly ? "Bi-Weekly" : "Weekly";

        // Batch-fetch existing payslips for all employees in this period (read-only — don't touch them)
        var payslips = await _context.Payslips
            .Include(p => p.Lines)
            .Where(p => p.PeriodId == periodId)
            .ToDictionaryAsync(p => p.PayrollEmployeeId);

        // Each employee adds at most one row to paidRows. All three sections iterate the same
        // list, so they show the same employees in the same sorted order.
        foreach (var emp in employees)
        {
            // Non-positive settings fall back to defaults: 173.33 monthly hours, 8 daily hours,
            // and 10 working days per fortnight or 5 per week. With all defaults, a fortnightly
            // employee gets hp = 8 × 10 = 80 hours and a weekly one gets 40.
            var hm = emp.StandardMonthlyHours > 0 ? emp.StandardMonthlyHours : 173.33m;
            var hd = emp.StandardDailyHours > 0 ? emp.StandardDailyHours : 8m;
            var pf = emp.Frequency == PayFrequency.Fortnightly ? 10m : 5m;
            var hp = emp.HoursPerPeriod > 0 ? emp.HoursPerPeriod : hd * pf;
            // Prefer the exact hourly rate; fall back to monthly-salary / standard monthly hours.
            var hr = emp.HourlyRate > 0 ? Math.Round(emp.HourlyRate, 4) : Math.Round(emp.BasicSalary / hm, 4);
            // Nominal pay for a full period, 50 × 80 = 4000.00 in the example. It goes into the
            // periodPay slot of the row tuple and does not depend on the hours actually worked.
            var bp = Math.Round(hr * hp, 2);

            // Nothing sorts these entries; they stay in the order the earlier query returned them.
            var empEntries = entries.Where(t => t.PayrollEmployeeId == emp.PayrollEmployeeId).ToList();

            // Prefer the amounts already shown on this employee's payslip (slip / payslip register)
            // so the two pages can't drift apart due to rounding/normalization differences.
            payslips.TryGetValue(emp.PayrollEmployeeId, out var ps);

            // The daily travel rate comes from whichever entry is first in that unsorted list,
            // defaulting to 5.00 when the employee has no entries. If the payslip fallback below
            // sets daysWorked, this default rate is what multiplies it.
            var effectiveTravel = empEntries.Any() ? empEntries.First().DailyTravelRate : 5.00m;

            decimal normalHrs = 0, ot15 = 0, ot20 = 0;
            int daysWorked = 0;

            // The grid holds one string per date in the cycle, in date order from StartDate.
            var grid = new List<string>();
            foreach (var d in dates)
            {
                // When several entries share a date, only the first is read. A date without an
                // entry adds zero hours.
                var ent = empEntries.FirstOrDefault(x => x.WorkDate.Date == d.Date);
                decimal normal = ent?.NormalHours ?? 0m;
                decimal o15 = ent?.Overtime15Hours ?? 0m;
                decimal o20 = ent?.Overtime20Hours ?? 0m;
                // A date without an entry never counts as worked, because normal is then 0 and hd
                // is always positive, so the fallback test is false. With an entry, the IsFullDay
                // flag alone decides, whatever the hours.
                bool worked = ent != null ? ent.IsFullDay : (normal >= hd && hd > 0);
                normalHrs += normal;
                ot15 += o15;
                ot20 += o20;
                if (worked) daysWorked++;
                // Cell text is "-" when the day has no hours. It is "7.5" style with only normal
                // hours, and "8.0 / 2.0 / 0.0" once either overtime bucket is non-zero, in which
                // case both overtime figures are shown.
                var cell = normal == 0m && o15 == 0m && o20 == 0m
                    ? "-"
                    : $"{normal:#0.0}" + (o15 > 0m || o20 > 0m
                        ? $" / {o15:#0.0} / {o20:#0.0}"
                        : "");
                grid.Add(cell);
            }

            // Fallback: if no timesheet entries exist for this employee/period, derive
            // values from the saved payslip instead of showing zeros.
            if (!empEntries.Any() && ps != null)
            {
                // This branch runs only when the employee has no entries at all and a payslip
                // exists. The grid therefore stays all "-" while the hour totals come from the
                // payslip.
                normalHrs = ps.NormalHours;
                ot15 = ps.Overtime15;
                ot20 = ps.Overtime20;
                // Days become whole days of standard hours, rounded down: 76 normal hours at 8 per
                // day gives floor(9.5) = 9.
                daysWorked = hd > 0 ? (int)Math.Floor(normalHrs / hd) : 0;
            }

            // Continuing the example, 9 days × 5.00 gives 45.00.
            var travelTotal = Math.Round(daysWorked * effectiveTravel, 2);
            // Each pay component is rounded to cents on its own before summing, so the result can
            // differ by a cent from rounding the sum once. With hr 50, 72 normal hours, 4 at 1.5
            // and none at 2.0 give 3600.00 + 300.00 + 0.00 = 3900.00.
            var formulaBasic = Math.Round(normalHrs * hr, 2)
                + Math.Round(ot15 * hr * 1.5m, 2)
                + Math.Round(ot20 * hr * 2.0m, 2);
            // Adding 45.00 travel gives 3945.00. This is the gross that gets shown unless the
            // payslip's gross replaces it next.
            var finalBasic = Math.Round(formulaBasic + travelTotal, 2);

            // If a payslip exists, use its gross as the primary figure and derive deductions/net
            // from it — so the payslip and this register always agree to the cent.
            if (ps != null && ps.GrossEarnings > 0 && Math.Abs(ps.GrossEarnings - finalBasic) > 0.05m)
            {
                // The payslip gross replaces the computed one only when it is positive and differs
                // by more than 0.05. A payslip showing 3945.04 leaves 3945.00 in place, while one
                // showing 4000.00 replaces it. formulaBasic and travelTotal keep their computed
                // values either way.
                finalBasic = ps.GrossEarnings;
            }

            // The row is dropped only when every figure is zero or negative. A positive payslip
            // gross alone is enough to keep an employee with no hours on the register.
            if (finalBasic <= 0 && formulaBasic <= 0 && travelTotal <= 0 && normalHrs <= 0 && ot15 <= 0 && ot20 <= 0)
                continue;

            decimal fUif, finalNet;
            // With a payslip that has a positive gross and non-negative net, its TotalDeductions
            // goes into the uifAmount slot and its NetPay is used unchanged. Neither figure is
            // recomputed from finalBasic.
            if (ps != null && ps.GrossEarnings > 0 && ps.NetPay >= 0)
            {
                fUif = ps.TotalDeductions;
                finalNet = ps.NetPay;
            }
            else
            {
                // The fallback UIF is 1% of formulaBasic, which excludes travel, with the base
                // capped at 17712, so it never exceeds 177.12. Example: 3900.00 gives 39.00, and
                // net is 3945.00 − 39.00 = 3906.00. Employees with PaysUIF false get zero, so
                // their net equals the gross.
                var uifCap = 17712m;
                var uifBase = Math.Min(formulaBasic, uifCap);
                fUif = emp.PaysUIF ? Math.Round(uifBase * 0.01m, 2) : 0m;
                finalNet = finalBasic - fUif;
            }

            // A blank code gives "First Last", otherwise "CODE - First Last". The name is
            // upper-cased only when drawn.
            var displayName = string.IsNullOrWhiteSpace(emp.EmployeeCode)
                ? $"{emp.FirstName} {emp.LastName}"
                : $"{emp.EmployeeCode} - {emp.FirstName} {emp.LastName}";
            // Positional tuple: basicPay receives formulaBasic (hours and overtime, no travel) and
            // grossEarnings receives finalBasic (travel included, or the payslip gross). The
            // rendering code reads these slots by name, so the order here must match the
            // declaration.
            paidRows.Add((displayName, bp, hr, grid, normalHrs, ot15, ot20,
                          daysWorked, effectiveTravel, travelTotal, formulaBasic, finalBasic, fUif,
                          finalNet));
        }

        // Three page definitions follow, and each may flow over several physical pages: a register
        // with full grand totals, a time sheet with only each employee's day grid, and a second
        // register whose totals omit the hour columns.
        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                // Every section uses A4 landscape, 8-point margins and monospaced Courier New as
                // the body font. Header and signature text override this with Arial.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(8);
                page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Courier New"));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(left =>
                        {
                            // The company name heads every section, including the placeholder name
                            // when no company record exists.
                            left.Item().Text(company.CompanyName).Bold().FontSize(12.5f).FontFamily("Arial");
                            left.Item().Text($"{cycleTitle} Trades Register").Italic().FontSize(8.5f).FontFamily("Arial");
                            left.Item().Text($"Period: {period.StartDate:dd/MM/yyyy} to {period.EndDate:dd/MM/yyyy}").FontSize(8f).FontFamily("Arial");
                            left.Item().Text($"Pay Cycle: {cycleUpper}").Bold().FontSize(8f).FontFamily("Arial");
                        });
                        row.ConstantItem(240).AlignRight().Column(right =>
                        {
                            // Local server time. Each section's header evaluates it separately
                            // while the document is being generated.
                            right.Item().Text($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(8f).FontFamily("Arial");
                        });
                    });
                    col.Item().LineHorizontal(0.6f).LineColor("#1f3864");
                    col.Item().PaddingTop(3);
                });

                page.Content().Column(col =>
                {
                    // These totals are locals of this content lambda and are summed as each
                    // employee table is composed. They are complete by the time the grand-totals
                    // table after the loop reads them.
                    decimal totalNormalHrs = 0, totalOt15 = 0, totalOt20 = 0, totalTrips = 0;
                    decimal totalBasic = 0, totalOt = 0, totalTravel = 0, totalGross = 0, totalUif = 0, totalNet = 0;

                    foreach (var row in paidRows)
                    {
                        // Each row's cells are the day grid followed by the thirteen figures added
                        // below, all preformatted as strings.
                        var items = new List<string>();
                        foreach (var cell in row.grid) items.Add(cell);
                        items.Add($"{row.normalHrs:#0.0}");
                        items.Add($"{row.ot15:#0.0}");
                        items.Add($"{row.ot20:#0.0}");
                        items.Add($"{row.daysWorked}");
                        // Basic pay divided back by the hourly rate gives rate-weighted hours:
                        // 3900.00 / 50 = 78.00, that is 72 + 4 × 1.5. A rate of zero or less uses
                        // 26.5 as the divisor instead.
                        items.Add($"{(row.basicPay / (row.hourlyRate > 0 ? row.hourlyRate : 26.5m)):#,0.00}");
                        items.Add($"{row.basicPay:#,0.00}");
                        // The same conversion applied to the gross, which includes travel: 3945.00
                        // / 50 = 78.90.
                        items.Add($"{(row.grossEarnings / (row.hourlyRate > 0 ? row.hourlyRate : 26.5m)):#,0.00}");
                        items.Add($"{row.grossEarnings:#,0.00}");
                        items.Add($"{row.travelPerDay:#,0.00}");
                        items.Add($"{row.travelTotal:#,0.00}");
                        // grossEarnings appears a second time here, so each row prints it in two
                        // cells.
                        items.Add($"{row.grossEarnings:#,0.00}");
                        items.Add($"{row.uifAmount:#,0.00}");
                        items.Add($"{row.netPay:#,0.00}");

                        // Each employee gets a separate small table. ShowEntire keeps the table
                        // whole and moves it to the next page rather than splitting it. The two
                        // Scale calls multiply, drawing it at 0.8 × 0.995 = 0.796 of full size.
                        col.Item().BorderBottom(1.2f).BorderColor("#cccccc").PaddingBottom(1).ShowEntire().Scale(0.8f).Scale(0.995f)
                            .Table(tbl =>
                            {
                                // The 26 widths are relative shares of the available width, not
                                // fixed sizes, and the trailing comments name each column.
                                tbl.ColumnsDefinition(cols =>
                                {
                                    cols.RelativeColumn(0.95f); // M1
                                    cols.RelativeColumn(0.90f); // T1
                                    cols.RelativeColumn(0.90f); // W1
                                    cols.RelativeColumn(0.90f); // T/H1
                                    cols.RelativeColumn(0.90f); // F1
                                    cols.RelativeColumn(0.95f); // S1
                                    cols.RelativeColumn(0.95f); // Su1
                                    cols.RelativeColumn(0.95f); // M2
                                    cols.RelativeColumn(0.90f); // T2
                                    cols.RelativeColumn(0.90f); // W2
                                    cols.RelativeColumn(0.90f); // T/H2
                                    cols.RelativeColumn(0.95f); // F2
                                    cols.RelativeColumn(0.95f); // S2
                                    cols.RelativeColumn(0.95f); // Su2
                                    cols.RelativeColumn(0.90f); // Ord
                                    cols.RelativeColumn(0.90f); // OT 1.5
                                    cols.RelativeColumn(0.90f); // OT 2.0
                                    cols.RelativeColumn(1.00f); // Days
                                    cols.RelativeColumn(1.00f); // Hrs
                                    cols.RelativeColumn(1.10f); // Basic
                                    cols.RelativeColumn(1.20f); // OT R
                                    cols.RelativeColumn(1.10f); // Travel Out
                                    cols.RelativeColumn(1.20f); // Total
                                    cols.RelativeColumn(1.10f); // Gross
                                    cols.RelativeColumn(1.10f); // UIF
                                    cols.RelativeColumn(1.20f); // Net
                                });

                                // QuestPDF places cells without explicit positions from left to
                                // right and starts a new table row when the current one fills. The
                                // name cell comes first and is left-aligned; every later cell is
                                // centred.
                                tbl.Cell().Element(c => CellStyle(c, false, false, leftAlign: true))
                                    .Text(row.name.ToUpperInvariant());

                                foreach (var item in items)
                                {
                                    tbl.Cell().Element(c => CellStyle(c, false, false))
                                        .Text(item).AlignCenter();
                                }
                            });

                        // totalTrips sums days worked into a decimal, totalBasic sums formulaBasic
                        // values, and totalGross sums the final gross of each row.
                        totalNormalHrs += row.normalHrs;
                        totalOt15 += row.ot15;
                        totalOt20 += row.ot20;
                        totalTrips += row.daysWorked;
                        totalBasic += row.basicPay;
                        totalOt += row.grossEarnings;
                        totalTravel += row.travelTotal;
                        totalGross += row.grossEarnings;
                        totalUif += row.uifAmount;
                        totalNet += row.netPay;
                    }

                    // The totals row has its own 15 relative widths, independent of the
                    // per-employee tables above.
                    col.Item().PaddingTop(6).Table(tbl =>
                    {
                        tbl.ColumnsDefinition(cols =>
                        {
                            cols.RelativeColumn(4.4f);
                            cols.RelativeColumn(4f);
                            cols.RelativeColumn(1.8f);
                            cols.RelativeColumn(1.8f);
                            cols.RelativeColumn(1.8f);
                            cols.RelativeColumn(1.8f);
                            cols.RelativeColumn(1.8f);
                            cols.RelativeColumn(1.8f);
                            cols.RelativeColumn(2.2f);
                            cols.RelativeColumn(2.2f);
                            cols.RelativeColumn(2.2f);
                            cols.RelativeColumn(2.2f);
                            cols.RelativeColumn(2.2f);
                            cols.RelativeColumn(2.2f);
                            cols.RelativeColumn(2.2f);
                        });

                        // The empty second cell shifts the hour totals one column to the right of
                        // the label.
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text("GRAND TOTALS").Bold();
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text("").Bold();
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{totalNormalHrs:#0.0}").Bold().AlignCenter();
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{totalOt15:#0.0}").Bold().AlignCenter();
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{totalOt20:#0.0}").Bold().AlignCenter();
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{totalTrips}").Bold().AlignCenter();
                        // These hours are an unweighted sum, 72 + 4 + 0 = 76.0, whereas the
                        // per-row weighted figure is 78.00.
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{(totalHrs(totalNormalHrs, totalOt15, totalOt20)):#0.0}").Bold().AlignCenter();
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{totalBasic:#,0.00}").Bold().AlignCenter();
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{totalOt:#,0.00}").Bold().AlignCenter();
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{totalTravel:#,0.00}").Bold().AlignCenter();
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{totalGross:#,0.00}").Bold().AlignCenter();
                        // The gross total is printed twice, matching the two grossEarnings cells
                        // in each row.
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{totalGross:#,0.00}").Bold().AlignCenter();
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{totalUif:#,0.00}").Bold().AlignCenter();
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{totalNet:#,0.00}").Bold().AlignCenter();
                    });

                    // Two equal-width blank signature blocks, side by side, close the section
                    // after the totals.
                    col.Item().PaddingTop(12).Row(row =>
                    {
                        row.RelativeItem().PaddingRight(10).Column(c =>
                        {
                            c.Item().Text("Approved By:").FontSize(9f).FontFamily("Arial");
                            c.Item().PaddingTop(20).LineHorizontal(0.6f).LineColor("#cccccc");
                            c.Item().Text("Signature").FontSize(8f).FontFamily("Arial");
                            c.Item().PaddingTop(4).Text("Date: __ / __ / ____").FontSize(8f).FontFamily("Arial");
                        });
                        row.RelativeItem().PaddingLeft(10).Column(c =>
                        {
                            c.Item().Text("Checked By:").FontSize(9f).FontFamily("Arial");
                            c.Item().PaddingTop(20).LineHorizontal(0.6f).LineColor("#cccccc");
                            c.Item().Text("Signature").FontSize(8f).FontFamily("Arial");
                            c.Item().PaddingTop(4).Text("Date: __ / __ / ____").FontSize(8f).FontFamily("Arial");
                        });
                    });
                });

                page.Footer().Column(col =>
                {
                    col.Item().AlignRight().Text(x =>
                    {
                        // CurrentPageNumber and TotalPages count across the whole document, so
                        // numbering runs continuously through all three sections.
                        x.CurrentPageNumber();
                        x.Span(" / ");
                        x.TotalPages();
                    });
                });
            });

            // This section has no totals or signatures. Each employee table holds only the name
            // and the day grid, in the leading columns of the same 26-column layout.
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(8);
                page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Courier New"));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(left =>
                        {
                            left.Item().Text(company.CompanyName).Bold().FontSize(12.5f).FontFamily("Arial");
                            left.Item().Text($"{cycleTitle} Time Sheet").Italic().FontSize(8.5f).FontFamily("Arial");
                            left.Item().Text($"Period: {period.StartDate:dd/MM/yyyy} to {period.EndDate:dd/MM/yyyy}").FontSize(8f).FontFamily("Arial");
                            left.Item().Text($"Pay Cycle: {cycleUpper}").Bold().FontSize(8f).FontFamily("Arial");
                        });
                        row.ConstantItem(240).AlignRight().Column(right =>
                        {
                            right.Item().Text($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(8f).FontFamily("Arial");
                        });
                    });
                    col.Item().LineHorizontal(0.6f).LineColor("#1f3864");
                    col.Item().PaddingTop(3);
                });

                page.Content().Column(col =>
                {
                    foreach (var row in paidRows)
                    {
                        // Only the grid strings are copied, so a weekly period fills 7 cells after
                        // the name and leaves the rest of the row empty.
                        var items = new List<string>();
                        foreach (var cell in row.grid) items.Add(cell);

                        col.Item().BorderBottom(1.2f).BorderColor("#cccccc").PaddingBottom(1).ShowEntire().Scale(0.8f).Scale(0.995f)
                            .Table(tbl =>
                            {
                                tbl.ColumnsDefinition(cols =>
                                {
                                    cols.RelativeColumn(0.95f); // M1
                                    cols.RelativeColumn(0.90f); // T1
                                    cols.RelativeColumn(0.90f); // W1
                                    cols.RelativeColumn(0.90f); // T/H1
                                    cols.RelativeColumn(0.90f); // F1
                                    cols.RelativeColumn(0.95f); // S1
                                    cols.RelativeColumn(0.95f); // Su1
                                    cols.RelativeColumn(0.95f); // M2
                                    cols.RelativeColumn(0.90f); // T2
                                    cols.RelativeColumn(0.90f); // W2
                                    cols.RelativeColumn(0.90f); // T/H2
                                    cols.RelativeColumn(0.95f); // F2
                                    cols.RelativeColumn(0.95f); // S2
                                    cols.RelativeColumn(0.95f); // Su2
                                    cols.RelativeColumn(0.90f); // Ord
                                    cols.RelativeColumn(0.90f); // OT 1.5
                                    cols.RelativeColumn(0.90f); // OT 2.0
                                    cols.RelativeColumn(1.00f); // Days
                                    cols.RelativeColumn(1.00f); // Hrs
                                    cols.RelativeColumn(1.10f); // Basic
                                    cols.RelativeColumn(1.20f); // OT R
                                    cols.RelativeColumn(1.10f); // Travel Out
                                    cols.RelativeColumn(1.20f); // Total
                                    cols.RelativeColumn(1.10f); // Gross
                                    cols.RelativeColumn(1.10f); // UIF
                                    cols.RelativeColumn(1.20f); // Net
                                });

                                tbl.Cell().Element(c => CellStyle(c, false, false, leftAlign: true))
                                    .Text(row.name.ToUpperInvariant());

                                foreach (var item in items)
                                {
                                    tbl.Cell().Element(c => CellStyle(c, false, false))
                                        .Text(item).AlignCenter();
                                }
                            });
                    }
                });

                // The footer text is attached directly rather than through a column, with the same
                // continuous page numbering as the other sections.
                page.Footer().AlignRight().Text(x =>
                {
                    x.CurrentPageNumber();
                    x.Span(" / ");
                    x.TotalPages();
                });
            });

            // Repeats the first section's header and full per-employee rows; only its totals row
            // differs.
            container.Page(page =>
            {
                page.Size(PageSizes.A4.Landscape());
                page.Margin(8);
                page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Courier New"));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(left =>
                        {
                            left.Item().Text(company.CompanyName).Bold().FontSize(12.5f).FontFamily("Arial");
                            left.Item().Text($"{cycleTitle} Trades Register").Italic().FontSize(8.5f).FontFamily("Arial");
                            left.Item().Text($"Period: {period.StartDate:dd/MM/yyyy} to {period.EndDate:dd/MM/yyyy}").FontSize(8f).FontFamily("Arial");
                            left.Item().Text($"Pay Cycle: {cycleUpper}").Bold().FontSize(8f).FontFamily("Arial");
                        });
                        row.ConstantItem(240).AlignRight().Column(right =>
                        {
                            right.Item().Text($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm}").FontSize(8f).FontFamily("Arial");
                        });
                    });
                    col.Item().LineHorizontal(0.6f).LineColor("#1f3864");
                    col.Item().PaddingTop(3);
                });

                page.Content().Column(col =>
                {
                    // These are fresh accumulators, because the first section's totals are locals
                    // of its own lambda and are not visible here. Only money totals are kept.
                    decimal totalBasic = 0, totalOt = 0, totalTravel = 0, totalGross = 0, totalUif = 0, totalNet = 0;

                    foreach (var row in paidRows)
                    {
                        // The cells are built exactly as in the first section, so each row here
                        // matches the first register cell for cell.
                        var items = new List<string>();
                        foreach (var cell in row.grid) items.Add(cell);
                        items.Add($"{row.normalHrs:#0.0}");
                        items.Add($"{row.ot15:#0.0}");
                        items.Add($"{row.ot20:#0.0}");
                        items.Add($"{row.daysWorked}");
                        items.Add($"{(row.basicPay / (row.hourlyRate > 0 ? row.hourlyRate : 26.5m)):#,0.00}");
                        items.Add($"{row.basicPay:#,0.00}");
                        items.Add($"{(row.grossEarnings / (row.hourlyRate > 0 ? row.hourlyRate : 26.5m)):#,0.00}");
                        items.Add($"{row.grossEarnings:#,0.00}");
                        items.Add($"{row.travelPerDay:#,0.00}");
                        items.Add($"{row.travelTotal:#,0.00}");
                        items.Add($"{row.grossEarnings:#,0.00}");
                        items.Add($"{row.uifAmount:#,0.00}");
                        items.Add($"{row.netPay:#,0.00}");

                        col.Item().BorderBottom(1.2f).BorderColor("#cccccc").PaddingBottom(1).ShowEntire().Scale(0.8f).Scale(0.995f)
                            .Table(tbl =>
                            {
                                tbl.ColumnsDefinition(cols =>
                                {
                                    cols.RelativeColumn(0.95f); // M1
                                    cols.RelativeColumn(0.90f); // T1
                                    cols.RelativeColumn(0.90f); // W1
                                    cols.RelativeColumn(0.90f); // T/H1
                                    cols.RelativeColumn(0.90f); // F1
                                    cols.RelativeColumn(0.95f); // S1
                                    cols.RelativeColumn(0.95f); // Su1
                                    cols.RelativeColumn(0.95f); // M2
                                    cols.RelativeColumn(0.90f); // T2
                                    cols.RelativeColumn(0.90f); // W2
                                    cols.RelativeColumn(0.90f); // T/H2
                                    cols.RelativeColumn(0.95f); // F2
                                    cols.RelativeColumn(0.95f); // S2
                                    cols.RelativeColumn(0.95f); // Su2
                                    cols.RelativeColumn(0.90f); // Ord
                                    cols.RelativeColumn(0.90f); // OT 1.5
                                    cols.RelativeColumn(0.90f); // OT 2.0
                                    cols.RelativeColumn(1.00f); // Days
                                    cols.RelativeColumn(1.00f); // Hrs
                                    cols.RelativeColumn(1.10f); // Basic
                                    cols.RelativeColumn(1.20f); // OT R
                                    cols.RelativeColumn(1.10f); // Travel Out
                                    cols.RelativeColumn(1.20f); // Total
                                    cols.RelativeColumn(1.10f); // Gross
                                    cols.RelativeColumn(1.10f); // UIF
                                    cols.RelativeColumn(1.20f); // Net
                                });

                                tbl.Cell().Element(c => CellStyle(c, false, false, leftAlign: true))
                                    .Text(row.name.ToUpperInvariant());

                                foreach (var item in items)
                                {
                                    tbl.Cell().Element(c => CellStyle(c, false, false))
                                        .Text(item).AlignCenter();
                                }
                            });

                        totalBasic += row.basicPay;
                        totalOt += row.grossEarnings;
                        totalTravel += row.travelTotal;
                        totalGross += row.grossEarnings;
                        totalUif += row.uifAmount;
                        totalNet += row.netPay;
                    }

                    // This totals row has 14 widths and carries only the label and seven money
                    // figures. It has none of the hours, days or weighted-hours totals of the
                    // first section.
                    col.Item().PaddingTop(6).Table(tbl =>
                    {
                        tbl.ColumnsDefinition(cols =>
                        {
                            cols.RelativeColumn(4f);
                            cols.RelativeColumn(1.8f);
                            cols.RelativeColumn(1.8f);
                            cols.RelativeColumn(1.8f);
                            cols.RelativeColumn(1.8f);
                            cols.RelativeColumn(1.8f);
                            cols.RelativeColumn(1.8f);
                            cols.RelativeColumn(2.2f);
                            cols.RelativeColumn(2.2f);
                            cols.RelativeColumn(2.2f);
                            cols.RelativeColumn(2.2f);
                            cols.RelativeColumn(2.2f);
                            cols.RelativeColumn(2.2f);
                            cols.RelativeColumn(2.2f);
                        });

                        tbl.Cell().Element(CellStyleTotals).Border(1).Text("GRAND TOTALS").Bold();

                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{totalBasic:#,0.00}").Bold().AlignCenter();
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{totalOt:#,0.00}").Bold().AlignCenter();
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{totalTravel:#,0.00}").Bold().AlignCenter();
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{totalGross:#,0.00}").Bold().AlignCenter();
                        // As in the first section, the gross total appears twice, matching the two
                        // gross cells per row.
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{totalGross:#,0.00}").Bold().AlignCenter();
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{totalUif:#,0.00}").Bold().AlignCenter();
                        tbl.Cell().Element(CellStyleTotals).Border(1).Text($"{totalNet:#,0.00}").Bold().AlignCenter();
                    });

                    // The same pair of signature blocks as the first section, placed after this
                    // section's totals.
                    col.Item().PaddingTop(12).Row(row =>
                    {
                        row.RelativeItem().PaddingRight(10).Column(c =>
                        {
                            c.Item().Text("Approved By:").FontSize(9f).FontFamily("Arial");
                            c.Item().PaddingTop(20).LineHorizontal(0.6f).LineColor("#cccccc");
                            c.Item().Text("Signature").FontSize(8f).FontFamily("Arial");
                            c.Item().PaddingTop(4).Text("Date: __ / __ / ____").FontSize(8f).FontFamily("Arial");
                        });
                        row.RelativeItem().PaddingLeft(10).Column(c =>
                        {
                            c.Item().Text("Checked By:").FontSize(9f).FontFamily("Arial");
                            c.Item().PaddingTop(20).LineHorizontal(0.6f).LineColor("#cccccc");
                            c.Item().Text("Signature").FontSize(8f).FontFamily("Arial");
                            c.Item().PaddingTop(4).Text("Date: __ / __ / ____").FontSize(8f).FontFamily("Arial");
                        });
                    });
                });

                page.Footer().Column(col =>
                {
                    col.Item().AlignRight().Text(x =>
                    {
                        x.CurrentPageNumber();
                        x.Span(" / ");
                        x.TotalPages();
                    });
                });
            });
        });

        // The layout lambdas run inside GeneratePdf, so any exception thrown while composing
        // surfaces here. ToArray copies the finished bytes before the stream is disposed at method
        // exit.
        using var ms = new MemoryStream();
        document.GeneratePdf(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Plain sum of the three hour buckets with no overtime weighting. The first section's
    /// grand-totals row uses it.
    /// </summary>
    static decimal totalHrs(decimal normal, decimal ot15, decimal ot20) => normal + ot15 + ot20;
}
