/*
 * Builds an EMP201 monthly employer declaration as a PDF byte array for one payroll period. It
 * loads the period and derives the March-to-February tax year from the period's payment date. It
 * then reads two payslip sets: the period's own slips with their employees, and every slip whose
 * period was paid from the tax-year start up to the target payment date. Company references fill
 * the header block, and the first page sums the period's slips into a declaration ending in a net
 * amount payable. After a page break, a per-employee table sets each current figure beside its
 * year-to-date total, and the QuestPDF document is rendered to memory and returned.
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
    public async Task<byte[]> GenerateEmp201ReturnPdfAsync(int periodId)
    {
        // Fetch the target period by ID
        var targetPeriod = await _context.PayrollPeriods.FirstOrDefaultAsync(p => p.PeriodId == periodId);
        // An unknown period ID stops the method here, before any payslip or company data is read.
        if (targetPeriod == null)
        {
            throw new Exception("Period not found");
        }

        // Determine Tax Year (March to Feb)
        var paymentDate = targetPeriod.PaymentDate;
        // A payment month of March or later keeps the same calendar year. For example, a payment
        // in February of year Y gives a start of 1 March of Y-1, while a payment in March of Y
        // gives 1 March of Y.
        var taxYearStart = paymentDate.Month >= 3
            ? new DateTime(paymentDate.Year, 3, 1)
            : new DateTime(paymentDate.Year - 1, 3, 1);
        // Adding one year and stepping back one day lands on the last day of February, whether
        // that is the 28th or the 29th. This value only feeds the "Tax Year" label in the header.
        var taxYearEnd = taxYearStart.AddYears(1).AddDays(-1);

        // 1. Get Payslips for CURRENT Period (The specific Batch, e.g., July)
        var batchSlips = await _context.Payslips
            .Include(ps => ps.PayrollEmployee)
            .Where(ps => ps.PeriodId == periodId)
            .ToListAsync();

        // 2. Get ALL Payslips for the YTD period (Tax Year up to target period date)
        var ytdSlips = await _context.Payslips
            .Include(ps => ps.Period)
            .Where(ps => ps.Period.PaymentDate >= taxYearStart && ps.Period.PaymentDate <= targetPeriod.PaymentDate)
            .ToListAsync();

        // Fetch Company Info
        var company = await _context.CompanyInformation.FirstOrDefaultAsync() ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };

        // The whole layout is described as nested lambdas that capture the query results above;
        // nothing is drawn until GeneratePdf runs at the end.
        var document = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1, Unit.Centimetre);
                page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Inter"));

                page.Header().BorderBottom(1).PaddingBottom(5).Row(row =>
                {
                    row.RelativeItem().Column(col =>
                    {
                        col.Item().Text(company.CompanyName).SemiBold().FontSize(14);
                        col.Item().Text("EMP201 - MONTHLY EMPLOYER DECLARATION").SemiBold().FontSize(10).FontColor(Colors.Blue.Medium);
                    });

                    row.RelativeItem().AlignRight().Column(col =>
                    {
                        // The period label uses EndDate, while the tax year comes from
                        // PaymentDate, so the two can name different months when a period is paid
                        // after it ends.
                        col.Item().Text($"Period: {targetPeriod.EndDate:yyyy/MM}").SemiBold().FontSize(12);
                        col.Item().Text($"Tax Year: {taxYearStart.Year}/{taxYearEnd.Year}");
                    });
                });

                page.Content().PaddingVertical(10).Column(col =>
                {
                    // Company Details
                    col.Item().Background(Colors.Grey.Lighten4).Padding(10).Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("PAYE Reference:").FontSize(7).SemiBold();
                            // Missing references print a placeholder, so the declaration still
                            // renders when company setup is incomplete.
                            c.Item().Text(company.PayeReference ?? "NOT SET").FontSize(9);
                            c.Item().PaddingTop(5).Text("SDL Reference:").FontSize(7).SemiBold();
                            c.Item().Text(company.SdlReference ?? "NOT SET").FontSize(9);
                        });
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text("UIF Reference:").FontSize(7).SemiBold();
                            c.Item().Text(company.UifReference ?? "NOT SET").FontSize(9);
                            c.Item().PaddingTop(5).Text("SIC7 Code:").FontSize(7).SemiBold();
                            c.Item().Text(company.Sic7Code ?? "N/A").FontSize(9);
                        });
                    });

                    // Section 1: Declaration Summary (For Current Period)
                    col.Item().PaddingTop(20).Text("DECLARATION SUMMARY").SemiBold().FontSize(10).Underline();

                    col.Item().PaddingTop(10).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(3);
                            columns.RelativeColumn(1);
                        });

                        // This is a local helper shared by every cell of the summary table, giving
                        // each row a light bottom rule and vertical spacing.
                        static IContainer CellStyle(IContainer container) => container.BorderBottom(1).BorderColor(Colors.Grey.Lighten3).PaddingVertical(5);

                        // PAYE, SDL, UIF based on current batch
                        var totalPaye = batchSlips.Sum(p => p.PAYE);
                        var totalSdl = batchSlips.Sum(p => p.SDL);
                        var totalUifEmp = batchSlips.Sum(p => p.UIF);
                        // The employer UIF share is taken as equal to the employee total, so the
                        // UIF row and the net amount both count the summed UIF twice.
                        var totalUifEmpl = totalUifEmp;
                        var totalEti = batchSlips.Sum(p => p.ETI);

                        // Each call adds exactly two cells. Because the table has two columns,
                        // each call fills one full row, and rows appear in call order.
                        void AddRow(string desc, decimal amount, bool isBold = false)
                        {
                            var cellDesc = table.Cell().Element(CellStyle).Text(desc);
                            if (isBold) cellDesc.Bold();

                            var cellAmt = table.Cell().Element(CellStyle).AlignRight().Text(amount.ToString("N2"));
                            if (isBold) cellAmt.Bold();
                        }

                        AddRow("Total PAYE (Tax)", totalPaye);
                        AddRow("Total SDL (Levy)", totalSdl);
                        // For example, employee UIF of 400.00 across the batch is shown here as
                        // 800.00.
                        AddRow("Total UIF (Contribution 2%)", totalUifEmp + totalUifEmpl);
                        AddRow("Total ETI Claimed", totalEti);

                        // Net Payable
                        table.Cell().PaddingVertical(10).Text("NET AMOUNT PAYABLE").ExtraBold().FontSize(11);
                        // Net is PAYE + SDL + both UIF shares − ETI. For example, PAYE 10,000, SDL
                        // 500, UIF 400 and ETI 1,000 give 10,000 + 500 + 800 − 1,000 = R
                        // 10,300.00.
                        table.Cell().PaddingVertical(10).AlignRight().Text($"R {(totalPaye + totalSdl + totalUifEmp + totalUifEmpl - totalEti):N2}").ExtraBold().FontSize(11).Underline();
                    });

                    // Signature
                    col.Item().PaddingTop(40).AlignCenter().Column(c =>
                    {
                        c.Item().Width(200).BorderTop(1).PaddingTop(5).AlignCenter().Text("Authorized Signature").FontSize(8);
                        // This is the date the PDF is generated, not a date taken from the payroll
                        // period.
                        c.Item().PaddingTop(5).AlignCenter().Text($"Date: {DateTime.Now:dd/MM/yyyy}").FontSize(7).Italic();
                    });

                    // Breakout Section: Detailed Current vs YTD
                    col.Item().PageBreak();
                    // The page break above puts this heading and its table on a fresh page after
                    // the signature block.
                    col.Item().PaddingBottom(10).Text(t => t.Span("EMPLOYEE RECONCILIATION (CURRENT VS YTD)").SemiBold().FontSize(10));

                    col.Item().Table(table =>
                    {
                        // There are nine columns here, which must match the nine header cells and
                        // the nine cells written per employee row; otherwise cells wrap into the
                        // wrong columns.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(2.5f);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                        });

                        // A QuestPDF table header repeats at the top of each page the table spans.
                        table.Header(header =>
                        {
                            static IContainer HStyle(IContainer c) => c.DefaultTextStyle(x => x.SemiBold()).Padding(4).Background(Colors.Grey.Lighten3);
                            header.Cell().Element(HStyle).Text("Employee");
                            header.Cell().Element(HStyle).AlignRight().Text("PAYE(C)");
                            header.Cell().Element(HStyle).AlignRight().Text("PAYE(Y)");
                            header.Cell().Element(HStyle).AlignRight().Text("UIF(C)");
                            header.Cell().Element(HStyle).AlignRight().Text("UIF(Y)");
                            header.Cell().Element(HStyle).AlignRight().Text("SDL(C)");
                            header.Cell().Element(HStyle).AlignRight().Text("SDL(Y)");
                            header.Cell().Element(HStyle).AlignRight().Text("ETI(C)");
                            header.Cell().Element(HStyle).AlignRight().Text("ETI(Y)");
                        });

                        // Iterate through all employees who processed in this batch
                        foreach (var empSlip in batchSlips.OrderBy(s => s.PayrollEmployee.LastName))
                        {
                            // The year-to-date set includes the current period, because its
                            // payment date equals the upper bound. Each batch slip yields one row,
                            // so an employee with two slips in the period gets two rows that
                            // repeat the same year-to-date totals.
                            var empYtd = ytdSlips.Where(s => s.PayrollEmployeeId == empSlip.PayrollEmployeeId).ToList();

                            static IContainer RStyle(IContainer c) => c.PaddingVertical(5).BorderBottom(1).BorderColor(Colors.Grey.Lighten4);

                            table.Cell().Element(RStyle).Text(empSlip.PayrollEmployee.FirstName + " " + empSlip.PayrollEmployee.LastName);

                            table.Cell().Element(RStyle).AlignRight().Text(empSlip.PAYE.ToString("N2"));
                            table.Cell().Element(RStyle).AlignRight().Text(empYtd.Sum(s => s.PAYE).ToString("N2"));

                            // UIF is doubled in the same way as on the declaration page, so the
                            // columns reconcile with the summary total.
                            table.Cell().Element(RStyle).AlignRight().Text((empSlip.UIF * 2).ToString("N2")); // Total UIF contribution
                            // The year-to-date UIF is summed first and then doubled, which gives
                            // the same result as doubling each slip.
                            table.Cell().Element(RStyle).AlignRight().Text((empYtd.Sum(s => s.UIF) * 2).ToString("N2"));

                            table.Cell().Element(RStyle).AlignRight().Text(empSlip.SDL.ToString("N2"));
                            table.Cell().Element(RStyle).AlignRight().Text(empYtd.Sum(s => s.SDL).ToString("N2"));

                            table.Cell().Element(RStyle).AlignRight().Text(empSlip.ETI.ToString("N2"));
                            table.Cell().Element(RStyle).AlignRight().Text(empYtd.Sum(s => s.ETI).ToString("N2"));
                        }
                    });
                });

                page.Footer().AlignCenter().Text(x =>
                {
                    x.Span("EMP201 Return Report - Page ");
                    // The page number is filled in per page at render time, so every page of the
                    // output gets its own footer number.
                    x.CurrentPageNumber();
                });
            });
        });

        using var stream = new MemoryStream();
        // The PDF is written into the memory stream, and ToArray copies the stream's contents into
        // the returned array before the stream is disposed.
        document.GeneratePdf(stream);
        return stream.ToArray();
    }
}
