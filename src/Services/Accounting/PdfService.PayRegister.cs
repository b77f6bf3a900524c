/*
 * Builds a landscape pay register PDF for one payroll period and returns it as a byte array. One
 * query loads the period with its payslips, each payslip's employee and its lines. Company details
 * come from the first CompanyInformation row, or a default name when none exists. The QuestPDF
 * layout then writes a header, a seven-column table with one row per payslip, and a grand totals
 * row. The totals are summed from the payslip fields, not from the lines. Styling of header, body
 * and footer cells goes through HeaderStyle, RowStyle and FooterStyle.
 */
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        /// <summary>
        /// Payslips is included twice because each ThenInclude chain loads only one path. Both
        /// PayrollEmployee and Lines must be loaded before the loops below read them.
        /// </summary>
        public async Task<byte[]> GeneratePayRegisterPdfAsync(int periodId)
        {
            // 1. Find Payroll Period and its payslips
            var period = await _context.PayrollPeriods
                .Include(p => p.Payslips)
                .ThenInclude(ps => ps.PayrollEmployee)
                .Include(p => p.Payslips)
                .ThenInclude(ps => ps.Lines)
                .FirstOrDefaultAsync(p => p.PeriodId == periodId);

            // Null means no period has this id. The exception is a plain Exception, so callers
            // cannot tell it apart from other failures by type.
            if (period == null) throw new Exception("Payroll period not found");

            // 2. Find Company Info
            var company = await _context.CompanyInformation.FirstOrDefaultAsync() ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };

            // Document.Create only describes the layout. Nothing is rendered until GeneratePdf
            // runs at the end.
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A3.Landscape()); // A3 Landscape for many columns
                    page.Margin(1f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Inter"));

                    // Header
                    page.Header().Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text(company.CompanyName).FontSize(14).SemiBold();
                            col.Item().Text("PAY REGISTER REPORT").FontSize(10).SemiBold().FontColor(Colors.Blue.Medium);
                        });

                        row.RelativeItem().AlignRight().Column(col =>
                        {
                            col.Item().Text($"Payroll Cycle: {period.PeriodName}").SemiBold();
                            col.Item().Text($"Period: {period.StartDate:dd/MM/yyyy} to {period.EndDate:dd/MM/yyyy}").FontSize(7);
                            // DateTime.Now is the server's local time, so the printed timestamp
                            // follows the server's time zone.
                            col.Item().Text($"Generated: {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(7);
                        });
                    });

                    // Main Content Table
                    page.Content().PaddingVertical(10).Table(table =>
                    {
                        // Table cells fill left to right and wrap every seven cells. Each payslip
                        // must therefore add exactly seven cells, and the totals row must span
                        // seven columns in total, or later cells shift into the wrong columns.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(20); // #
                            columns.RelativeColumn(2);  // Name & Details
                            columns.RelativeColumn(1);  // Rate
                            columns.RelativeColumn(2);  // Earnings
                            columns.RelativeColumn(2);  // Deductions
                            columns.RelativeColumn(2);  // Statutory
                            columns.RelativeColumn(1);  // Net Pay
                        });

                        // Header Row
                        table.Header(header =>
                        {
                            header.Cell().Element(HeaderStyle).Text("#");
                            header.Cell().Element(HeaderStyle).Text("Employee / Engagement");
                            header.Cell().Element(HeaderStyle).Text("Rate Basis");
                            header.Cell().Element(HeaderStyle).Text("Earnings Breakdown");
                            header.Cell().Element(HeaderStyle).Text("Deductions Breakdown");
                            header.Cell().Element(HeaderStyle).Text("Co. Contributions");
                            header.Cell().Element(HeaderStyle).AlignRight().Text("Net & CTC");
                        });

                        // Row numbers start at 1 and follow the order of the Payslips collection,
                        // which this query does not sort.
                        int count = 1;
                        foreach (var ps in period.Payslips)
                        {
                            var emp = ps.PayrollEmployee;
                            // Daily rate is the hourly rate times standard daily hours. For
                            // example, 150.00 × 8 gives 1,200.00, shown as "R1,200.00 /day". The
                            // N2 separators follow the current culture.
                            var ratePerDay = emp.HourlyRate * emp.StandardDailyHours;

                            // The post-increment prints the current number and then advances it
                            // for the next payslip.
                            table.Cell().Element(RowStyle).Text((count++).ToString());
                            
                            table.Cell().Element(RowStyle).Column(c => {
                                c.Item().Text(emp.FirstName + " " + emp.LastName).SemiBold();
                                c.Item().Text($"Engaged: {emp.EmploymentDate:dd/MM/yyyy}").FontSize(7);
                                c.Item().Text($"Method: {emp.PaymentMethod}").FontSize(7).Italic();
                            });

                            table.Cell().Element(RowStyle).Column(c => {
                                c.Item().Text($"R{emp.HourlyRate:N2} /hr");
                                c.Item().Text($"R{ratePerDay:N2} /day");
                                c.Item().Text($"{emp.Frequency}").FontSize(7);
                            });

                            table.Cell().Element(RowStyle).Column(c => {
                                // Only lines whose LineType is exactly "Earnings" or "Allowance"
                                // are listed, and the comparison is case-sensitive. Lines of any
                                // other type are left out of this cell.
                                foreach (var line in ps.Lines.Where(l => l.LineType == "Earnings" || l.LineType == "Allowance"))
                                {
                                    c.Item().Row(r => {
                                        r.RelativeItem().Text(line.Description).FontSize(7);
                                        r.RelativeItem().AlignRight().Text($"{line.Amount:N2}").FontSize(7);
                                    });
                                }
                                // Total Gross prints the stored GrossEarnings, not the sum of the
                                // lines above it. The two can differ if any earnings line has
                                // another LineType.
                                c.Item().PaddingTop(2).BorderTop(0.5f).Row(r => {
                                     r.RelativeItem().Text("Total Gross").SemiBold();
                                     r.RelativeItem().AlignRight().Text($"{ps.GrossEarnings:N2}").SemiBold();
                                });
                            });

                            table.Cell().Element(RowStyle).Column(c => {
                                // Deductions, statutory items and loans are grouped together here,
                                // again by exact LineType match.
                                foreach (var line in ps.Lines.Where(l => l.LineType == "Deduction" || l.LineType == "Statutory" || l.LineType == "Loan"))
                                {
                                    c.Item().Row(r => {
                                        r.RelativeItem().Text(line.Description).FontSize(7);
                                        r.RelativeItem().AlignRight().Text($"{line.Amount:N2}").FontSize(7);
                                    });
                                }
                                c.Item().PaddingTop(2).BorderTop(0.5f).Row(r => {
                                     r.RelativeItem().Text("Total Ded.").SemiBold().FontColor(Colors.Red.Medium);
                                     // The minus sign is added only in the text. The value printed
                                     // is TotalDeductions as stored.
                                     r.RelativeItem().AlignRight().Text($"-{ps.TotalDeductions:N2}").SemiBold().FontColor(Colors.Red.Medium);
                                });
                            });

                            table.Cell().Element(RowStyle).Column(c => {
                                // Company contributions come straight from the payslip's UIF and
                                // SDL fields rather than from its lines.
                                var uifEr = ps.UIF; 
                                c.Item().Row(r => {
                                    r.RelativeItem().Text("UIF (ER)").FontSize(7);
                                    r.RelativeItem().AlignRight().Text($"{uifEr:N2}").FontSize(7);
                                });
                                var sdl = ps.SDL;
                                c.Item().Row(r => {
                                    r.RelativeItem().Text("SDL").FontSize(7);
                                    r.RelativeItem().AlignRight().Text($"{sdl:N2}").FontSize(7);
                                });
                                // For example, UIF 177.12 plus SDL 250.00 gives a Total ERP of
                                // 427.12.
                                var coContribs = uifEr + sdl;
                                c.Item().PaddingTop(2).BorderTop(0.5f).Row(r => {
                                     r.RelativeItem().Text("Total ERP").SemiBold().FontColor(Colors.Green.Medium);
                                     r.RelativeItem().AlignRight().Text($"{coContribs:N2}").SemiBold().FontColor(Colors.Green.Medium);
                                });
                            });

                            table.Cell().Element(RowStyle).AlignRight().Column(c => {
                                c.Item().Text("NET PAY").FontSize(7).SemiBold().FontColor(Colors.Blue.Medium);
                                // Net pay is read from the stored NetPay field, not recomputed
                                // here as gross minus deductions.
                                c.Item().Text($"R{ps.NetPay:N2}").FontSize(10).ExtraBold().FontColor(Colors.Blue.Medium);
                                c.Item().PaddingTop(5).Text("TOTAL COST").FontSize(7).SemiBold();
                                // Cost to company is gross plus UIF plus SDL. For example,
                                // 25,000.00 + 177.12 + 250.00 prints as R25,427.12.
                                c.Item().Text($"R{ps.GrossEarnings + ps.UIF + ps.SDL:N2}").FontSize(9).SemiBold();
                            });
                        }

                        // Grand Totals Row
                        table.Cell().ColumnSpan(3).Element(FooterStyle).AlignCenter().Text("GRAND TOTALS").ExtraBold();
                        // The label cell before this one spans three columns, so these four cells
                        // line up under Earnings, Deductions, Statutory and Net. Each total
                        // enumerates Payslips again. With no payslips, every sum is 0.00 and the
                        // table holds only the header and this row.
                        table.Cell().Element(FooterStyle).AlignRight().Text($"R{period.Payslips.Sum(p => p.GrossEarnings):N2}").ExtraBold();
                        table.Cell().Element(FooterStyle).AlignRight().Text($"R{period.Payslips.Sum(p => p.TotalDeductions):N2}").ExtraBold().FontColor(Colors.Red.Medium);
                        table.Cell().Element(FooterStyle).AlignRight().Text($"R{period.Payslips.Sum(p => p.UIF + p.SDL):N2}").ExtraBold().FontColor(Colors.Green.Medium);
                        table.Cell().Element(FooterStyle).AlignRight().Column(c => {
                            c.Item().Text($"NET: R{period.Payslips.Sum(p => p.NetPay):N2}").ExtraBold().FontColor(Colors.Blue.Medium);
                            // The CTC grand total uses the same formula as the per-row total cost,
                            // so it equals the sum of the TOTAL COST values printed in the rows.
                            c.Item().Text($"CTC: R{period.Payslips.Sum(p => p.GrossEarnings + p.UIF + p.SDL):N2}").SemiBold();
                        });
                    });
                });
            });

            // The stream is disposed when the method returns. ToArray copies the rendered bytes
            // out first, so the returned array stays valid.
            using var ms = new MemoryStream();
            document.GeneratePdf(ms);
            return ms.ToArray();
        }
    }
}
