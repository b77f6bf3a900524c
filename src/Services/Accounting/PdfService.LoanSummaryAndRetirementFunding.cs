/*
 * Builds two payroll reports as PDF byte arrays, reading rows through the EF Core context and
 * laying them out with QuestPDF. Each public method first loads the payroll period by id and
 * throws if it is absent, then queries payslip lines by SARS code and a date window derived from
 * that period's payment date. It then groups the rows by employee and writes one table with a
 * header, per-employee rows and a totals row. Both tables use the HeaderStyle, RowStyle and
 * FooterStyle helpers, and each document is rendered into a memory stream whose bytes are
 * returned.
 */
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;



namespace Talnomex.Backend.Services.Accounting;

public partial class PdfService : IPdfService
{

    public async Task<byte[]> GenerateLoanSummaryPdfAsync(int periodId)
    {
        var period     = await _context.PayrollPeriods.FirstOrDefaultAsync(p => p.PeriodId == periodId)
                         ?? throw new Exception("Period not found");
        var payPeriodEnd = period.PaymentDate;
        // The window runs from the first day of the payment month up to the payment date itself. A
        // payment on the 25th therefore covers days 1 to 25 of that month.
        var payPeriodStart = new DateTime(payPeriodEnd.Year, payPeriodEnd.Month, 1);

        // Selects lines coded 4007 or 4008, plus any line whose lowercased description contains
        // "loan", from payslips of every period paid inside the window. The Include loads each
        // line's Payslip so that the employee id can be read in memory below.
        var lines = await _context.PayslipLines
            .Include(l => l.Payslip)
            .Join(_context.Payslips, l => l.PayslipId, p => p.PayslipId, (l, p) => new { l, p })
            .Join(_context.PayrollPeriods, x => x.p.PeriodId, pr => pr.PeriodId, (x, pr) => new { x.l, x.p, pr })
            .Where(x => x.pr.PaymentDate >= payPeriodStart && x.pr.PaymentDate <= payPeriodEnd)
            .Where(x => x.l.SarsCode == "4007" || x.l.SarsCode == "4008" ||
                        x.l.Description.ToLower().Contains("loan"))
            .Select(x => x.l)
            .ToListAsync();

        // The employee list comes only from the fetched lines, so staff without a loan line never
        // get a row. The employees are sorted by last name, then first name.
        var employeeIds = lines.Select(l => l.Payslip.PayrollEmployeeId).Distinct().ToList();
        var employees   = await _context.PayrollEmployees
            .Where(e => employeeIds.Contains(e.PayrollEmployeeId))
            .OrderBy(e => e.LastName).ThenBy(e => e.FirstName)
            .ToListAsync();

        var company = await _context.CompanyInformation.FirstOrDefaultAsync();

        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1.5f, Unit.Centimetre);
                page.PageColor(Colors.White);
                // Nine-point type on A4 portrait, the same header layout as the other generators.
                page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Inter"));

                page.Header().Row(row =>
                {
                    row.RelativeItem().Column(col =>
                    {
                        // Keeps header consistent with other generators
                        col.Item().Text(company?.CompanyName ?? "Talnomex Solutions")
                            .FontSize(12).SemiBold();
                        col.Item().Text("LOAN SUMMARY REPORT (EASYPAY: 4007 / 4008 / Other)")
                            .FontSize(9).SemiBold().FontColor(Colors.Blue.Medium);
                    });
                    row.RelativeItem().AlignRight().Column(col =>
                    {
                        col.Item().Text($"Processing Period: {period.PeriodName}").SemiBold();
                        col.Item().Text($"Generated: {DateTime.Now:dd/MM/yyyy}").FontSize(8).Italic();
                    });
                });

                page.Content().PaddingVertical(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // The four fixed columns take 72+60+45+45 = 222 points. The rest of the
                        // width is shared 2 : 1 : 1.5 : 2 among name, lender, agreement and
                        // description, so the name and description each get 2/6.5 of it.
                        columns.RelativeColumn(2);        // Employee name
                        columns.ConstantColumn(72);       // ID number
                        columns.ConstantColumn(60);       // Payroll #
                        columns.RelativeColumn(1);        // Lender
                        columns.RelativeColumn(1.5f);     // Agreement / ref
                        columns.RelativeColumn(2);        // Description
                        columns.ConstantColumn(45);       // Qty
                        columns.ConstantColumn(45);       // Amount
                    });

                    table.Header(header =>
                    {
                        header.Cell().Element(HeaderStyle).Text("Employee");
                        header.Cell().Element(HeaderStyle).Text("ID Number");
                        header.Cell().Element(HeaderStyle).Text("Payroll #");
                        header.Cell().Element(HeaderStyle).Text("Lender");
                        header.Cell().Element(HeaderStyle).Text("Loan Agreement");
                        header.Cell().Element(HeaderStyle).Text("Description");
                        header.Cell().Element(HeaderStyle).AlignRight().Text("Qty");
                        header.Cell().Element(HeaderStyle).AlignRight().Text("Amount");
                    });

                    // Both accumulators count only the lines actually written to the table, so the
                    // footer always agrees with the visible rows.
                    decimal grandTotal = 0;
                    int loanCount = 0;

                    foreach (var emp in employees)
                    {
                        // Runs a synchronous query for each employee to get that employee's
                        // payslip ids for periodId alone. Lines fetched from other periods in the
                        // same month therefore drop out here.
                        var empPayslipIds = _context.Payslips
                            .Where(p => p.PeriodId == periodId && p.PayrollEmployeeId == emp.PayrollEmployeeId)
                            .Select(p => p.PayslipId)
                            .ToList();

                        // Keeps the employee's lines from this period and sorts them by SARS code,
                        // so 4007 rows come before 4008 rows.
                        var empLines = lines
                            .Where(l => empPayslipIds.Contains(l.PayslipId))
                            .OrderBy(l => l.SarsCode)
                            .ToList();

                        // Skips an employee whose loan lines all belong to other periods, so no
                        // empty name rows appear.
                        if (empLines.Count == 0) continue;

                        foreach (var line in empLines)
                        {
                            loanCount++;
                            grandTotal += line.Amount;

                            var empFull = emp.FirstName + " " + emp.LastName;
                            table.Cell().Element(RowStyle).Text(empFull);
                            table.Cell().Element(RowStyle).Text(emp.SA_ID);
                            table.Cell().Element(RowStyle).Text(emp.EmployeeCode);
                            table.Cell().Element(RowStyle).Text(GetLenderName(line));
                            table.Cell().Element(RowStyle).Text(GetAgreementRef(line));
                            table.Cell().Element(RowStyle).Text(line.Description);
                            // Quantity is shown with two fixed decimals and no grouping. Amount
                            // uses N2, which adds thousands separators from the current culture.
                            table.Cell().Element(RowStyle).AlignRight().Text(line.Quantity.ToString("0.00"));
                            table.Cell().Element(RowStyle).AlignRight().Text($"{line.Amount:N2}");
                        }
                    }

                    // Grand total row spanning all 8 columns
                    table.Cell().ColumnSpan(7).Element(FooterStyle).Text(
                        $"GRAND TOTAL: LOAN DEDUCTIONS ({loanCount} Batch Item(s))"
                    ).ExtraBold();
                    // The footer is one cell spanning seven columns plus this amount cell, which
                    // fills the eighth.
                    table.Cell().Element(FooterStyle).AlignRight()
                        .Text($"{grandTotal:N2}").SemiBold();
                });

                page.Footer().AlignCenter().Text(x =>
                {
                    x.Span("Loan Summary Report - Page ");
                    x.CurrentPageNumber();
                });
            });
        });

        using var stream = new MemoryStream();
        document.GeneratePdf(stream);
        // The using declaration disposes the stream at the end of the method, after ToArray has
        // copied its bytes out.
        return stream.ToArray();
    }

    // Loan lines hold no lender or agreement fields: the EasyPay codes 4007/4008 name both.
    private static string GetLenderName(PayslipLine line) => line.SarsCode == "4007" || line.SarsCode == "4008" ? "EasyPay" : "Other";
    /// <summary>
    /// Uses the SARS code itself as the agreement reference and shows "-" when the code is null or
    /// empty.
    /// </summary>
    private static string GetAgreementRef(PayslipLine line) => string.IsNullOrEmpty(line.SarsCode) ? "-" : line.SarsCode;

    public async Task<byte[]> GenerateRetirementFundingReportPdfAsync(int periodId)
    {
        var period = await _context.PayrollPeriods.FirstOrDefaultAsync(p => p.PeriodId == periodId)
                     ?? throw new Exception("Period not found");

        // Tax year runs from 1 March to the end of February
        DateTime taxYearStart = period.PaymentDate.Month >= 3
            ? new DateTime(period.PaymentDate.Year, 3, 1)
            : new DateTime(period.PaymentDate.Year - 1, 3, 1);

        // The end is the day before the next 1 March. For a January payment in year Y, the start
        // is 1 March of Y−1 and the end is the last day of February of Y, which is 28 or 29
        // depending on the leap year.
        DateTime taxYearEnd = taxYearStart.AddYears(1).AddDays(-1);

        // Loads every 4001 line paid within the tax year. It eagerly loads both the employee and
        // the period so that the monthly grouping below can run in memory without further queries.
        var lines = await _context.PayslipLines
            .Include(l => l.Payslip)
                .ThenInclude(ps => ps.PayrollEmployee)
            .Include(l => l.Payslip)
                .ThenInclude(ps => ps.Period)
            .Where(l => l.SarsCode == "4001" &&
                        l.Payslip.Period.PaymentDate >= taxYearStart &&
                        l.Payslip.Period.PaymentDate <= taxYearEnd)
            .ToListAsync();

        // A default company object replaces a missing row, so the header can read CompanyName
        // without a null check.
        var company = await _context.CompanyInformation.FirstOrDefaultAsync()
                      ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };

        // Finding all employees who had a 4001 line in this tax year
        var employees = lines.Select(l => l.Payslip.PayrollEmployee)
                            .DistinctBy(e => e.PayrollEmployeeId)
                            .OrderBy(e => e.LastName).ToList();

        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape A4 with seven-point text fits fourteen columns. The name column gets 3
                // of 16 width shares and each month and the total get 1 share each.
                page.Size(PageSizes.A4.Landscape());
                page.Margin(1, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(7).FontFamily("Inter"));

                page.Header().Row(row =>
                {
                    row.RelativeItem().Column(col =>
                    {
                        col.Item().Text(company.CompanyName).FontSize(12).SemiBold();
                        col.Item().Text("RETIREMENT FUNDING REPORT (SARS 4001)").FontSize(9).SemiBold().FontColor(Colors.Blue.Medium);
                    });

                    row.RelativeItem().AlignRight().Column(col =>
                    {
                        col.Item().Text($"Tax Year: {taxYearStart.Year} / {taxYearEnd.Year}").SemiBold();
                        col.Item().Text($"Generated: {DateTime.Now:dd/MM/yyyy}").FontSize(6).Italic();
                    });
                });

                page.Content().PaddingVertical(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn(3); // Name
                        for (int i = 0; i < 12; i++) columns.RelativeColumn(1); // Months
                        columns.RelativeColumn(1); // Total YTD
                    });

                    table.Header(header =>
                    {
                        header.Cell().Element(HeaderStyle).Text("Employee Name");
                        // Months from March to February
                        var months = new[] { "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec", "Jan", "Feb" };
                        foreach (var m in months) header.Cell().Element(HeaderStyle).AlignRight().Text(m);
                        header.Cell().Element(HeaderStyle).AlignRight().Text("YTD Total");
                    });

                    foreach (var emp in employees)
                    {
                        table.Cell().Element(RowStyle).Text(emp.FirstName + " " + emp.LastName);

                        decimal rowTotal = 0;

                        // Loop through exactly 12 months starting from March to fill the table row
                        for (int m = 0; m < 12; m++)
                        {
                            // Adding m months to 1 March keeps the day at 1. Month and year then
                            // identify a unique calendar month; for example, m = 10 gives January
                            // of the next year.
                            DateTime currentMonth = taxYearStart.AddMonths(m);

                            // Filter sum specifically for this month and year
                            var monthlySum = lines
                                .Where(l => l.Payslip.PayrollEmployeeId == emp.PayrollEmployeeId &&
                                            l.Payslip.Period.PaymentDate.Month == currentMonth.Month &&
                                            l.Payslip.Period.PaymentDate.Year == currentMonth.Year)
                                .Sum(l => l.Amount);

                            // A zero or negative sum displays as "-", but the value is still added
                            // to the row total, so the displayed months may not add up to the YTD
                            // figure.
                            table.Cell().Element(RowStyle).AlignRight().Text(monthlySum > 0 ? $"{monthlySum:N2}" : "-");
                            rowTotal += monthlySum;
                        }

                        // Employee YTD Total
                        table.Cell().Element(RowStyle).AlignRight().Text($"{rowTotal:N2}").SemiBold();
                    }

                    // --- Grand Totals Footer ---
                    table.Cell().Element(FooterStyle).Text("GRAND TOTALS").ExtraBold();
                    // Each column total sums that month across all employees, so the grand total
                    // equals the sum of the employee YTD totals.
                    decimal grandTotal = 0;
                    for (int m = 0; m < 12; m++)
                    {
                        DateTime currentMonth = taxYearStart.AddMonths(m);
                        var colTotal = lines
                            .Where(l => l.Payslip.Period.PaymentDate.Month == currentMonth.Month &&
                                        l.Payslip.Period.PaymentDate.Year == currentMonth.Year)
                            .Sum(l => l.Amount);

                        // Unlike the employee cells, footer month cells always print a number,
                        // including 0.00.
                        table.Cell().Element(FooterStyle).AlignRight().Text($"{colTotal:N2}").SemiBold();
                        grandTotal += colTotal;
                    }
                    table.Cell().Element(FooterStyle).AlignRight().Text($"{grandTotal:N2}").ExtraBold();
                });

                page.Footer().AlignCenter().Text(x =>
                {
                    x.Span("Retirement Funding Report - Page ");
                    x.CurrentPageNumber();
                });
            });
        });

        using var stream = new MemoryStream();
        // The PDF is produced in memory, and the returned array is the complete file content.
        document.GeneratePdf(stream);
        return stream.ToArray();
    }
}
