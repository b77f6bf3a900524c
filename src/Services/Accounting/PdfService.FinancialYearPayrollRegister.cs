/*
 * Builds a landscape PDF payroll register for the whole tax year that contains a chosen payroll
 * period, with one row per employee. The period's payment date fixes a March-to-February tax year.
 * Every payslip paid in that window is loaded with its employee, period and lines. The lines are
 * then summed per employee into five money columns, and the QuestPDF document is rendered to a
 * byte array.
 */
using System.Security.Claims;
using System.Security.Cryptography;
using System.IO.Compression;

using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services.Security;

namespace Talnomex.Backend.Services.Accounting;

public partial class PdfService : IPdfService
{
    /// <summary>
    /// Returns the finished PDF bytes; throws if the period id does not match a stored period.
    /// </summary>
    public async Task<byte[]> GenerateFinancialYearPayrollRegisterAsync(int periodId)
    {
        var period = await _context.PayrollPeriods.FirstOrDefaultAsync(p => p.PeriodId == periodId);
        if (period == null) throw new Exception("Period not found");

        DateTime taxYearStart, taxYearEnd;
        var pd = period.PaymentDate;
        // Months March onward belong to the tax year starting that March; January and February
        // belong to the previous one, e.g. a payment date of 15 Jan 2024 gives a start of 1 Mar
        // 2023.
        taxYearStart = pd.Month >= 3
            ? new DateTime(pd.Year, 3, 1)
            : new DateTime(pd.Year - 1, 3, 1);
        // One year after the start, minus a day, gives the last day of February, e.g. 1 Mar 2024
        // minus one day is 29 Feb 2024, so leap years need no special case.
        taxYearEnd = taxYearStart.AddYears(1).AddDays(-1);

        // Lines must be included because every total below is computed in memory from them; the
        // employee include supplies the row's name and type.
        var allSlips = await _context.Payslips
            .Include(ps => ps.PayrollEmployee)
            .Include(ps => ps.Period)
            .Include(ps => ps.Lines)
            .Where(ps => ps.Period.PaymentDate >= taxYearStart && ps.Period.PaymentDate <= taxYearEnd)
            .ToListAsync();

        // If no company row exists, a fixed name is used so the header still has a value.
        var company = await _context.CompanyInformation.FirstOrDefaultAsync()
            ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };

        // An employee with several payslips in the year appears once, and rows are sorted by last
        // name only; with no payslips the table has just its header.
        var employees = allSlips.Select(s => s.PayrollEmployee).DistinctBy(e => e.PayrollEmployeeId).OrderBy(e => e.LastName).ToList();

        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A3.Landscape());
                page.Margin(30);
                page.Header().Row(row =>
                {
                    row.RelativeItem().Column(col =>
                    {
                        col.Item()
                            .Text("PAYROLL REGISTER - FINANCIAL YEAR")
                            .Bold()
                            .FontSize(16);
                        col.Item()
                            .Text(company.CompanyName)
                            .SemiBold()
                            .FontSize(13);
                        col.Item()
                            .Text($"Tax Year: {taxYearStart:dd MMM yyyy} to {taxYearEnd:dd MMM yyyy}")
                            .FontSize(10);
                    });
                });

                // The table has eight columns, and the header and each employee row add exactly
                // eight cells in the same order, so cells wrap into rows correctly.
                page.Content().PaddingVertical(10).Table(table =>
                {
                    table.ColumnsDefinition(columns =>
                    {
                        // A fixed-width narrow first column, with the remaining seven sharing the
                        // leftover width equally.
                        columns.ConstantColumn(30);
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                    });

                    // As a QuestPDF table header, these cells repeat at the top of each page when
                    // the table spans pages.
                    table.Header(header =>
                    {
                        header.Cell().Element(CellStyle).Text("#");
                        header.Cell().Element(CellStyle).Text("Employee");
                        header.Cell().Element(CellStyle).Text("Type");
                        header.Cell().Element(CellStyle).AlignRight().Text("Basic");
                        header.Cell().Element(CellStyle).AlignRight().Text("Gross");
                        header.Cell().Element(CellStyle).AlignRight().Text("FWT");
                        header.Cell().Element(CellStyle).AlignRight().Text("UIF");
                        header.Cell().Element(CellStyle).AlignRight().Text("Net");

                        // A local function, so every header cell gets the same border, background,
                        // padding and bold 9pt text.
                        QuestPDF.Infrastructure.IContainer CellStyle(QuestPDF.Infrastructure.IContainer cntr) =>
                            cntr.Border(0.5f).BorderColor(QuestPDF.Helpers.Colors.Blue.Medium)
                                .Background(QuestPDF.Helpers.Colors.Blue.Lighten3).Padding(4).DefaultTextStyle(t => t.Bold().FontSize(9));
                    });

                    foreach (var emp in employees)
                    {
                        // Re-scans the full payslip list for each employee to pick out only that
                        // employee's slips for the year.
                        var empSlips = allSlips.Where(s => s.PayrollEmployeeId == emp.PayrollEmployeeId).ToList();
                        decimal totalBasic = 0, totalGross = 0, totalFwt = 0, totalUif = 0, totalNet = 0;
                        foreach (var slip in empSlips)
                        {
                            var lines = slip.Lines;
                            // Basic sums lines whose label contains "Basic" in any letter case,
                            // and a null label never matches.
                            totalBasic += lines.Where(l =>
                                l.Label?.Contains("Basic", StringComparison.OrdinalIgnoreCase) == true)
                                .Sum(l => l.Amount);
                            // Gross is the sum of lines whose category is exactly "*".
                            totalGross += lines.Where(l => l.Category == "*")
                                .Sum(l => l.Amount);
                            // FWT adds lines labelled with "Paye" or "Fwt". Unlike the Basic
                            // match, this comparison is case-sensitive, as is the UIF match below.
                            totalFwt += lines.Where(l => l.Label?.Contains("Paye") == true
                                || l.Label?.Contains("Fwt") == true)
                                .Sum(l => l.Amount);
                            totalUif += lines.Where(l => l.Label?.Contains("UIF") == true)
                                .Sum(l => l.Amount);
                            // Net is taken from lines whose DrCr value is "N", not derived from
                            // gross minus deductions.
                            totalNet += lines.Where(l => l.DrCr == "N")
                                .Sum(l => l.Amount);
                        }

                        // The "#" column shows the personnel number, or an empty string when it is
                        // null.
                        table.Cell().Border(0.5f).BorderColor(QuestPDF.Helpers.Colors.Blue.Lighten4).Padding(3)
                            .Text(emp.PersonnelNumber ?? "").FontSize(8);
                        table.Cell().Border(0.5f).BorderColor(QuestPDF.Helpers.Colors.Blue.Lighten4).Padding(3)
                            .Text($"{emp.FirstName} {emp.LastName}").FontSize(8);
                        table.Cell().Border(0.5f).BorderColor(QuestPDF.Helpers.Colors.Blue.Lighten4).Padding(3)
                            .Text(emp.EmployeeType).FontSize(8);
                        table.Cell().Border(0.5f).BorderColor(QuestPDF.Helpers.Colors.Blue.Lighten4).Padding(3)
                            .AlignRight().Text($"R {totalBasic:N2}").FontSize(8);
                        table.Cell().Border(0.5f).BorderColor(QuestPDF.Helpers.Colors.Blue.Lighten4).Padding(3)
                            .AlignRight().Text($"R {totalGross:N2}").FontSize(8);
                        table.Cell().Border(0.5f).BorderColor(QuestPDF.Helpers.Colors.Blue.Lighten4).Padding(3)
                            .AlignRight().Text($"R {totalFwt:N2}").FontSize(8);
                        table.Cell().Border(0.5f).BorderColor(QuestPDF.Helpers.Colors.Blue.Lighten4).Padding(3)
                            .AlignRight().Text($"R {totalUif:N2}").FontSize(8);
                        table.Cell().Border(0.5f).BorderColor(QuestPDF.Helpers.Colors.Blue.Lighten4).Padding(3)
                            .AlignRight().Text($"R {totalNet:N2}").FontSize(8);
                    }
                });

                // The footer prints "Page X of Y", with QuestPDF filling in both numbers when it
                // lays out the pages.
                page.Footer().AlignCenter().Text(text =>
                {
                    text.Span("Page ").FontSize(8);
                    text.CurrentPageNumber().FontSize(8);
                    text.Span(" of ").FontSize(8);
                    text.TotalPages().FontSize(8);
                });
            });
        });

        // The PDF is rendered fully into memory before its bytes are copied out and returned.
        using var stream = new MemoryStream();
        document.GeneratePdf(stream);
        return stream.ToArray();
    }
}
