/*
 * Builds a landscape PDF that compares each employee's payslip in one payroll period with the most
 * recent processed period that ended before it. Payslips are loaded with their employees, then
 * paired by PayrollEmployeeId into VarianceItem rows for changed, newly appearing and departed
 * employees. Those rows are rendered as a QuestPDF table sorted by name, with a totals row at the
 * end. The finished document is returned as a byte array.
 */
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.Models;
using Talnomex.Backend.Data;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        /// <summary>
        /// Throws a plain Exception when periodId matches no period. Otherwise it returns a PDF
        /// even when nothing changed; in that case the table holds only the header and a totals row
        /// of zeros.
        /// </summary>
        public async Task<byte[]> GenerateEmployeeVariancePdfAsync(int periodId)
        {
            var currentPeriod = await _context.PayrollPeriods
                .Include(p => p.Payslips)
                    .ThenInclude(ps => ps.PayrollEmployee)
                .Include(p => p.Payslips)
                    .ThenInclude(ps => ps.Lines)
                .FirstOrDefaultAsync(p => p.PeriodId == periodId);

            if (currentPeriod == null) throw new Exception("Period not found");

            // The baseline is the processed period with the latest EndDate that is still strictly
            // before the current StartDate, so unprocessed or overlapping periods are never
            // compared.
            var prevPeriod = await _context.PayrollPeriods
                .Include(p => p.Payslips)
                    .ThenInclude(ps => ps.PayrollEmployee)
                .Include(p => p.Payslips)
                    .ThenInclude(ps => ps.Lines)
                .Where(p => p.IsProcessed && p.EndDate < currentPeriod.StartDate)
                .OrderByDescending(p => p.EndDate)
                .FirstOrDefaultAsync();

            // When no company record is stored, an unsaved CompanyInformation with a fixed name is
            // used so the header always has a title.
            var company = await _context.CompanyInformation.FirstOrDefaultAsync() ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };

            var comparison = new List<VarianceItem>();
            var currentPayslips = currentPeriod.Payslips.ToList();
            // With no earlier period this list is empty, so every current employee is reported as
            // new and no row is marked terminated.
            var prevPayslips = prevPeriod?.Payslips.ToList() ?? new List<Payslip>();

            foreach (var ps in currentPayslips)
            {
                // If the previous period holds several payslips for the same employee, only the
                // first match is compared.
                var pp = prevPayslips.FirstOrDefault(p => p.PayrollEmployeeId == ps.PayrollEmployeeId);
                // Cost to company is gross plus UIF plus 2% of gross; for example, gross 10000 and
                // UIF 100 give 10000 + 100 + 200 = 10300.
                var currCtc = ps.GrossEarnings + ps.UIF + (ps.GrossEarnings * 0.02m);
                var prevCtc = pp != null ? pp.GrossEarnings + pp.UIF + (pp.GrossEarnings * 0.02m) : 0;

                // A difference must exceed 0.01 to count, so a change of exactly one cent is
                // treated as no change. An unmatched employee counts as changed on every measure.
                bool hasPay = pp == null || Math.Abs(ps.GrossEarnings - pp.GrossEarnings) > 0.01m;
                bool hasDed = pp == null || Math.Abs(ps.TotalDeductions - pp.TotalDeductions) > 0.01m;
                bool hasNet = pp == null || Math.Abs(ps.NetPay - pp.NetPay) > 0.01m;

                // Employees whose gross, deductions and net all match within tolerance get no row,
                // so they are also left out of the totals.
                if (hasPay || hasDed || hasNet)
                {
                    comparison.Add(new VarianceItem
                    {
                        EmployeeName = ps.PayrollEmployee.FirstName + " " + ps.PayrollEmployee.LastName,
                        IsNew = pp == null,
                        PrevGross = pp?.GrossEarnings ?? 0,
                        CurrGross = ps.GrossEarnings,
                        PrevDed = pp?.TotalDeductions ?? 0,
                        CurrDed = ps.TotalDeductions,
                        PrevNet = pp?.NetPay ?? 0,
                        CurrNet = ps.NetPay,
                        PrevCtc = prevCtc,
                        CurrCtc = currCtc
                    });
                }
            }

            // Previous payslips with no current counterpart become terminated rows with all
            // current values at zero, so their variances equal the negated previous amounts.
            foreach (var pp in prevPayslips.Where(pp => !currentPayslips.Any(cp => cp.PayrollEmployeeId == pp.PayrollEmployeeId)))
            {
                 comparison.Add(new VarianceItem
                 {
                     EmployeeName = pp.PayrollEmployee.FirstName + " " + pp.PayrollEmployee.LastName,
                     IsTerminated = true,
                     PrevGross = pp.GrossEarnings,
                     CurrGross = 0,
                     PrevDed = pp.TotalDeductions,
                     CurrDed = 0,
                     PrevNet = pp.NetPay,
                     CurrNet = 0,
                     PrevCtc = pp.GrossEarnings + pp.UIF + (pp.GrossEarnings * 0.02m),
                     CurrCtc = 0
                 });
            }

            var doc = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(1, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily("Inter"));

                    page.Header().Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text(company.CompanyName).FontSize(14).SemiBold();
                            col.Item().Text("EMPLOYEE PAYROLL VARIANCE REPORT").FontSize(10).SemiBold().FontColor(Colors.Blue.Medium);
                        });

                        row.RelativeItem().AlignRight().Column(col =>
                        {
                            col.Item().Text("Current: " + currentPeriod.PeriodName).SemiBold();
                            col.Item().Text("Previous: " + (prevPeriod?.PeriodName ?? "None")).FontSize(8);
                            col.Item().Text($"Generated: {DateTime.Now:dd/MM/yyyy}").FontSize(7).Italic();
                        });
                    });

                    page.Content().PaddingVertical(10).Table(table =>
                    {
                        table.ColumnsDefinition(columns =>
                        {
                            // The first column is three times the width of each of the five
                            // numeric columns. Every header and body row must add exactly six
                            // cells to stay aligned.
                            columns.RelativeColumn(3);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                            columns.RelativeColumn(1);
                        });

                        table.Header(header =>
                        {
                            header.Cell().Element(CellStyle).Text("Employee Status");
                            header.Cell().Element(CellStyle).AlignRight().Text("Prev Gross");
                            header.Cell().Element(CellStyle).AlignRight().Text("Curr Gross");
                            header.Cell().Element(CellStyle).AlignRight().Text("Gross Var");
                            header.Cell().Element(CellStyle).AlignRight().Text("Net Var");
                            header.Cell().Element(CellStyle).AlignRight().Text("CTC Var");

                            static IContainer CellStyle(IContainer container) => container.DefaultTextStyle(x => x.SemiBold()).PaddingVertical(5).BorderBottom(1).BorderColor(Colors.Grey.Lighten2);
                        });

                        // The unordered list is sorted only here, so the report is alphabetical by
                        // the concatenated first and last name.
                        foreach (var item in comparison.OrderBy(i => i.EmployeeName))
                        {
                            table.Cell().Element(RowStyle).Column(c => {
                                c.Item().Text(item.EmployeeName).SemiBold();
                                if (item.IsNew) c.Item().Text("NEW HIRE").FontSize(7).Bold().FontColor(Colors.Green.Medium);
                                if (item.IsTerminated) c.Item().Text("TERMINATED / ABSENT").FontSize(7).Bold().FontColor(Colors.Red.Medium);
                            });
                            table.Cell().Element(RowStyle).AlignRight().Text($"{item.PrevGross:N2}");
                            table.Cell().Element(RowStyle).AlignRight().Text($"{item.CurrGross:N2}");
                            
                            var grossVar = item.CurrGross - item.PrevGross;
                            // A gross increase shows red and a decrease shows green; an exact zero
                            // stays black.
                            table.Cell().Element(RowStyle).AlignRight().Text($"{grossVar:N2}").FontColor(grossVar > 0 ? Colors.Red.Medium : grossVar < 0 ? Colors.Green.Medium : Colors.Black);
                            
                            var netVar = item.CurrNet - item.PrevNet;
                            // Net pay uses a separate scheme: an increase is blue and a decrease
                            // is orange.
                            table.Cell().Element(RowStyle).AlignRight().Text($"{netVar:N2}").FontColor(netVar > 0 ? Colors.Blue.Medium : netVar < 0 ? Colors.Orange.Medium : Colors.Black);
                            
                            var ctcVar = item.CurrCtc - item.PrevCtc;
                            // The CTC variance of a terminated row is minus its whole previous
                            // CTC, because CurrCtc is zero.
                            table.Cell().Element(RowStyle).AlignRight().Text($"{ctcVar:N2}").SemiBold();
                        }

                        table.Cell().Element(FooterStyle).Text("TOTAL VARIANCES").ExtraBold();
                        // These totals sum only the rows listed above, not the full payroll of
                        // either period.
                        table.Cell().Element(FooterStyle).AlignRight().Text($"{comparison.Sum(i => i.PrevGross):N2}").SemiBold();
                        table.Cell().Element(FooterStyle).AlignRight().Text($"{comparison.Sum(i => i.CurrGross):N2}").SemiBold();
                        table.Cell().Element(FooterStyle).AlignRight().Text($"{comparison.Sum(i => i.CurrGross - i.PrevGross):N2}").ExtraBold();
                        table.Cell().Element(FooterStyle).AlignRight().Text($"{comparison.Sum(i => i.CurrNet - i.PrevNet):N2}").ExtraBold();
                        table.Cell().Element(FooterStyle).AlignRight().Text($"{comparison.Sum(i => i.CurrCtc - i.PrevCtc):N2}").ExtraBold();
                    });

                    page.Footer().AlignCenter().Text(x => { x.Span("Variance Report - Page "); x.CurrentPageNumber(); });
                });
            });

            // ToArray copies the rendered bytes out, so the stream can be disposed when the method
            // returns.
            using var stream = new MemoryStream();
            doc.GeneratePdf(stream);
            return stream.ToArray();
        }
    }
}
