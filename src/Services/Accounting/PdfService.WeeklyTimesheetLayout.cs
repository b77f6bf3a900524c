/*
 * Builds a landscape A3 PDF that sums up one payroll period, with a row per employee showing a
 * code per day, hour totals and pay figures, and a totals footer. The method lists every calendar
 * day from periodStart to periodEnd, then reads the shared allEntries list once per employee to
 * build per-day text, summed hours and summed pay values. Those tuples feed a QuestPDF table whose
 * width depends on the number of days. The column definitions, header, rows and footer must
 * therefore each add one cell per date, in the same order.
 */
namespace Talnomex.Backend.Services.Accounting;

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.Models;

public partial class PdfService : IPdfService
{
    /// <summary>
    /// Returns the rendered PDF bytes; employees and allEntries are matched only through
    /// PayrollEmployeeId, so entries with no matching employee are ignored.
    /// </summary>
    public async Task<byte[]> GenerateWeeklyTimesheetPdfAsync(
        List<PayrollEmployee> employees,
        List<PayrollTimesheetEntry> allEntries,
        DateTime periodStart,
        DateTime periodEnd)
    {
        // Get all dates in the period.
        var dates = new List<DateTime>();
        // Inclusive day walk that compares full DateTime values: a 1st-to-15th span yields 15
        // dates, and if periodStart is later than periodEnd the list is empty and only the 13
        // fixed columns remain.
        for (var d = periodStart; d <= periodEnd; d = d.AddDays(1))
            dates.Add(d);

        // Determine the cycle label from the period.
        var isHalfMonth = periodStart.Month != periodEnd.Month
            || (periodStart.Day == 16 && periodEnd.Day != 31);

        // A span that crosses months, or starts on the 16th and ends on any day but the 31st, gets
        // a "dd MMM - dd MMM yyyy" range title. Every other span, including the 1st to the 15th of
        // one month, gets the month name and year.
        var cycleTitle = isHalfMonth
            ? $"{periodStart:dd MMM} - {periodEnd:dd MMM yyyy}"
            : periodStart.ToString("MMMM yyyy");

        // Sort employees by surname, then name.
        var sortedEmployees = employees
            .OrderBy(e => e.Surname)
            .ThenBy(e => e.Name)
            .ToList();

        // For each employee, compute aggregated timesheet and pay metrics.
        var paidRows = new List<(
            string EmployeeName,
            decimal Rate,
            decimal Dec4DailyRate,
            List<string> DailyValues,
            decimal TotalNormalHours,
            decimal TotalOvertime15Hours,
            decimal TotalOvertime20Hours,
            (int FullDays, decimal Travel, decimal TravelTotal, decimal WagePay, decimal GrossPay, decimal Deductions, decimal NetPay) PayMetrics)>();

        // Rows are built in surname-then-name order, and that order carries straight through to
        // the table.
        foreach (var emp in sortedEmployees)
        {
            // Get all timesheet entries for this employee in the period.
            var empEntries = allEntries
                .Where(t => t.PayrollEmployeeId == emp.PayrollEmployeeId)
                .ToList();

            // Build per-day values.
            var dailyValues = new List<string>();
            // These three totals reset for each employee and count only the hour types matched in
            // the switch below.
            decimal totalNormalHours = 0;
            decimal totalOvertime15Hours = 0;
            decimal totalOvertime20Hours = 0;

            // Exactly one daily value is added per date, so each row's DailyValues count equals
            // the number of date columns.
            foreach (var d in dates)
            {
                // Matching on .Date ignores time of day, so entries at any hour of the same day
                // land in one cell.
                var dayEntries = empEntries.Where(x => x.WorkDate.Date == d.Date).ToList();

                if (dayEntries.Count == 0)
                {
                    // The "-" placeholder keeps the row's cell count aligned with the date columns
                    // on days without entries.
                    dailyValues.Add("-");
                    continue;
                }

                // Hour types are joined in entry order, with "Annual" and "AA" both shown as "A";
                // for example, a Normal and an OT15 entry on one day give "Normal, OT15".
                var dailyBreakdown = string.Join(", ", dayEntries.Select(x => x.HourType is "Annual" or "AA" ? "A" : x.HourType));
                dailyValues.Add(dailyBreakdown);

                foreach (var entry in dayEntries)
                {
                    // Types other than these three still show in the day cell but add nothing to
                    // any hour total.
                    switch (entry.HourType)
                    {
                        case "Normal":
                            totalNormalHours += entry.Hours;
                            break;
                        case "OT15":
                            totalOvertime15Hours += entry.Hours;
                            break;
                        case "OT20":
                            totalOvertime20Hours += entry.Hours;
                            break;
                    }
                }
            }

            // Calculate metrics from payroll entries.
            var empPayroll = allEntries.Where(t => t.PayrollEmployeeId == emp.PayrollEmployeeId).ToList();
            // These pay sums use every entry for the employee, with no check that WorkDate falls
            // inside the period dates.
            var gross = empPayroll.Sum(t => t.GrossPay);
            var deductions = empPayroll.Sum(t => t.Deductions);
            var net = empPayroll.Sum(t => t.NetPay);
            // Wage is the per-entry BasePay times Hours, so 8 hours at 25 adds 200.
            var wagePay = empPayroll.Sum(t => t.BasePay * t.Hours);
            // Counts Normal entries of at least 8 hours, so two such entries on the same date
            // count as 2.
            var fullDays = empPayroll.Count(t => t.HourType == "Normal" && t.Hours >= 8);
            // Travel/Day gets one figure only when there is at least one positive allowance, all
            // positive allowances are equal and no two entries share a work date; otherwise it is
            // 0. Entries on three days at 50, 50 and 0 give 50, while two entries on one day give
            // 0.
            var travelAll = empPayroll.Select(t => t.TravelAllowance).Where(t => t > 0).ToList();
            var uniqueTravelDaily =
                travelAll.Count > 0
                && travelAll.All(t => t == travelAll[0])
                && empPayroll.Select(t => t.WorkDate.Date).Distinct().Count() == empPayroll.Count
                    ? travelAll[0]
                    : 0;
            // The total sums every allowance, zeros included, so it can be non-zero even when
            // Travel/Day is 0.
            var travelTotal = empPayroll.Sum(t => t.TravelAllowance);

            // Positional tuple: the values must follow the order of the named fields in the
            // paidRows declaration.
            paidRows.Add((
                emp.FullName,
                emp.DailyRate,
                emp.DailyRate4Dp,
                dailyValues,
                totalNormalHours,
                totalOvertime15Hours,
                totalOvertime20Hours,
                (fullDays, uniqueTravelDaily, travelTotal, wagePay, gross, deductions, net)
            ));
        }

        // Document.Create only describes the layout; nothing is rendered until GeneratePdf is
        // called.
        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                // Every page uses A3 landscape with 15 mm margins and 7-point default text; later
                // cells override the size where needed.
                page.Size(PageSizes.A3.Landscape());
                page.Margin(15, Unit.Millimetre);
                page.DefaultTextStyle(x => x.FontSize(7));

                page.Header()
                    .PaddingBottom(10)
                    .Text($"{cycleTitle} Payroll Timesheet & Wage Summary Report")
                    .SemiBold().FontSize(16).FontColor(Colors.Blue.Darken4);

                page.Content().Table(table =>
                {
                    // Column definitions.
                    table.ColumnsDefinition(columns =>
                    {
                        // Three fixed columns come before the dates and ten after, so a 15-day
                        // period gives 28 columns; the header, rows and footer must fill them in
                        // this order.
                        columns.RelativeColumn(2.2f);   // Employee name.
                        columns.RelativeColumn(1.05f);  // Daily rate.
                        columns.RelativeColumn(1.10f);  // 4-decimal rate.
                        foreach (var d in dates)
                            columns.RelativeColumn(0.95f);  // Each date.
                        columns.RelativeColumn(0.85f);  // NP Hours.
                        columns.RelativeColumn(0.80f);  // OT1 Hrs.
                        columns.RelativeColumn(0.80f);  // OT2 Hrs.
                        columns.RelativeColumn(0.75f);  // Full Days.
                        columns.RelativeColumn(0.90f);  // Travel/Day.
                        columns.RelativeColumn(1.00f);  // Travel Total.
                        columns.RelativeColumn(1.20f);  // Wage Payable.
                        columns.RelativeColumn(1.20f);  // Gross Pay.
                        columns.RelativeColumn(1.05f);  // Less.
                        columns.RelativeColumn(1.20f);  // Net Pay.
                    });

                    // Table header.
                    table.Header(header =>
                    {
                        header.Cell().Element(HCell).Text("Pay No / Employee");
                        // The period title is repeated inside the rate header, stacked above
                        // "Rate" by the line break.
                        header.Cell().Element(HCell).AlignRight().Text($"{cycleTitle}\nRate");
                        header.Cell().Element(HCell).AlignRight().Text("Rate/Hr\n(4 Dec)");
                        foreach (var d in dates)
                            header.Cell().Element(HCell).AlignCenter().Text($"{d:ddd}\n{d:dd/MM}");
                        header.Cell().Element(HCell).AlignRight().Text("Norm\nHrs");
                        header.Cell().Element(HCell).AlignRight().Text("OT 1.5x\nHrs");
                        header.Cell().Element(HCell).AlignRight().Text("OT 2.0x\nHrs");
                        header.Cell().Element(HCell).AlignCenter().Text("Full\nDays");
                        header.Cell().Element(HCell).AlignRight().Text("Travel\n/Day");
                        header.Cell().Element(HCell).AlignRight().Text("Travel\nTotal");
                        header.Cell().Element(HCell).AlignRight().Text("Wage\n(N+OT)");
                        header.Cell().Element(HCell).AlignRight().Text("Gross\nPay");
                        header.Cell().Element(HCell).AlignRight().Text("Ded.\n(UIF/Tax)");
                        header.Cell().Element(HCell).AlignRight().Text("Net\nPay");
                    });

                    // Data rows.
                    decimal grandNormalHrs = 0;
                    // Grand totals grow inside the row loop, which finishes before the Footer
                    // call, so the footer reads complete sums.
                    decimal grandOt15Hrs = 0;
                    decimal grandOt20Hrs = 0;
                    int grandFullDays = 0;
                    decimal grandTravelTotal = 0;
                    decimal grandWagePay = 0;
                    decimal grandGrossPay = 0;
                    decimal grandDeductions = 0;
                    decimal grandNetPay = 0;

                    // Each pass adds its employee's figures to the grand totals and then writes
                    // exactly 13 cells plus one per date.
                    foreach (var e in paidRows)
                    {
                        grandNormalHrs += e.TotalNormalHours;
                        grandOt15Hrs += e.TotalOvertime15Hours;
                        grandOt20Hrs += e.TotalOvertime20Hours;
                        grandFullDays += e.PayMetrics.FullDays;
                        grandTravelTotal += e.PayMetrics.TravelTotal;
                        grandWagePay += e.PayMetrics.WagePay;
                        grandGrossPay += e.PayMetrics.GrossPay;
                        grandDeductions += e.PayMetrics.Deductions;
                        grandNetPay += e.PayMetrics.NetPay;

                        table.Cell().Element(BCell).Text(e.EmployeeName).SemiBold();
                        // N2 and N4 round to two and four decimals with culture group separators,
                        // so 123.45678 shows as "R 123.4568" in the four-decimal column.
                        table.Cell().Element(BCell).AlignRight().Text($"R {e.Rate:N2}");
                        table.Cell().Element(BCell).AlignRight().Text($"R {e.Dec4DailyRate:N4}");
                        foreach (var dv in e.DailyValues)
                            table.Cell().Element(BCell).AlignCenter().Text(dv).FontSize(6.5f);
                        // "#0.0" always shows one decimal, so 40 hours shows "40.0" and none shows
                        // "0.0".
                        table.Cell().Element(BCell).AlignRight().Text($"{e.TotalNormalHours:#0.0}").SemiBold();
                        table.Cell().Element(BCell).AlignRight().Text($"{e.TotalOvertime15Hours:#0.0}");
                        table.Cell().Element(BCell).AlignRight().Text($"{e.TotalOvertime20Hours:#0.0}");
                        table.Cell().Element(BCell).AlignCenter().Text($"{e.PayMetrics.FullDays}");
                        // When no single daily travel figure was found this column shows "R 0.00".
                        table.Cell().Element(BCell).AlignRight().Text($"R {e.PayMetrics.Travel:N2}");
                        table.Cell().Element(BCell).AlignRight().Text($"R {e.PayMetrics.TravelTotal:N2}");
                        table.Cell().Element(BCell).AlignRight().Text($"R {e.PayMetrics.WagePay:N2}");
                        table.Cell().Element(BCell).AlignRight().Text($"R {e.PayMetrics.GrossPay:N2}").SemiBold();
                        table.Cell().Element(BCell).AlignRight().Text($"R {e.PayMetrics.Deductions:N2}");
                        table.Cell().Element(BCell).AlignRight().Text($"R {e.PayMetrics.NetPay:N2}").SemiBold().FontColor(Colors.Green.Darken2);
                    }

                    // Totals footer.
                    table.Footer(footer =>
                    {
                        // The label and two blank cells fill the name and rate columns.
                        footer.Cell().Element(FCell).Text("TOTALS");
                        footer.Cell().Element(FCell).Text("");
                        footer.Cell().Element(FCell).Text("");
                        // One blank per date keeps the totals under their matching columns.
                        foreach (var _ in dates)
                            footer.Cell().Element(FCell).Text("");
                        footer.Cell().Element(FCell).AlignRight().Text($"{grandNormalHrs:#0.0}");
                        footer.Cell().Element(FCell).AlignRight().Text($"{grandOt15Hrs:#0.0}");
                        footer.Cell().Element(FCell).AlignRight().Text($"{grandOt20Hrs:#0.0}");
                        footer.Cell().Element(FCell).AlignCenter().Text($"{grandFullDays}");
                        // The Travel/Day column gets an empty cell rather than a sum.
                        footer.Cell().Element(FCell).AlignRight().Text("");
                        footer.Cell().Element(FCell).AlignRight().Text($"R {grandTravelTotal:N2}");
                        footer.Cell().Element(FCell).AlignRight().Text($"R {grandWagePay:N2}");
                        footer.Cell().Element(FCell).AlignRight().Text($"R {grandGrossPay:N2}");
                        footer.Cell().Element(FCell).AlignRight().Text($"R {grandDeductions:N2}");
                        footer.Cell().Element(FCell).AlignRight().Text($"R {grandNetPay:N2}")
                            .SemiBold().FontColor(Colors.Green.Darken2);
                    });
                });

                page.Footer().AlignCenter().Text(x =>
                {
                    // The page footer repeats the title with "Page n of m", filled in by QuestPDF
                    // during layout.
                    x.Span($"{cycleTitle} Payroll Timesheet & Wage Summary Report — Page ");
                    x.CurrentPageNumber();
                    x.Span(" of ");
                    x.TotalPages();
                });
            });
        });

        // The whole document is laid out and rendered here, and the array holds the complete PDF
        // file.
        return document.GeneratePdf();
    }
}
