/*
 * Builds a landscape A4 PDF that reconciles payroll taxes for the tax year running from 1 March up
 * to a chosen payroll period, and returns it as a byte array. A single database load pulls every
 * payslip in that window, with its period, employee and lines, and all three report sections are
 * then computed in memory from that one list. Section 1 totals PAYE, SDL, UIF and ETI per payment
 * month and adds them into year totals held in local variables. Section 3 later compares those
 * year totals with sums taken straight from the slips. Section 2 pivots payslip lines into one
 * column per SARS code for each employee, and the static style helpers at the end format the table
 * cells.
 */
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        /// <summary>
        /// Throws a plain Exception when no period has the given id; otherwise it returns the
        /// complete rendered PDF.
        /// </summary>
        public async Task<byte[]> GenerateTaxReconciliationPdfAsync(int periodId)
        {
            var targetPeriod = await _context.PayrollPeriods.FirstOrDefaultAsync(p => p.PeriodId == periodId);
            if (targetPeriod == null) throw new Exception("Period not found");

            // The tax year begins on 1 March of the payment year, or of the previous year for
            // January and February payments. For example, a payment on 25 Feb 2024 gives 1 Mar
            // 2023, and one on 5 Mar 2024 gives 1 Mar 2024.
            var taxYearStart = targetPeriod.PaymentDate.Month >= 3
                ? new DateTime(targetPeriod.PaymentDate.Year, 3, 1)
                : new DateTime(targetPeriod.PaymentDate.Year - 1, 3, 1);

            // The label is built from the start year and the year after it, e.g. "2023/2024".
            var taxYear = $"{taxYearStart.Year}/{taxYearStart.AddYears(1).Year}";

            // Slips are included from the start of the tax year up to the target period's payment
            // date, inclusive. Period, employee and lines are eager-loaded because every section
            // reads them in memory.
            var ytdSlips = await _context.Payslips
                .Include(ps => ps.Period)
                .Include(ps => ps.PayrollEmployee)
                .Include(ps => ps.Lines)
                .Where(ps => ps.Period.PaymentDate >= taxYearStart && ps.Period.PaymentDate <= targetPeriod.PaymentDate)
                .ToListAsync();

            // These year totals are filled in while section 1's rows are composed, and the section
            // 1 footer and section 3 read them afterwards, so those parts must stay after the
            // monthly loop.
            decimal yearPaye = 0, yearSdl = 0, yearUif = 0, yearEti = 0;

            // Without a company row a default name is used and PayeReference stays null, so the
            // header prints "PAYE Ref: " with nothing after it.
            var company = await _context.CompanyInformation.FirstOrDefaultAsync() ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };

            var document = QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(1, Unit.Centimetre);
                    page.DefaultTextStyle(x => x.FontSize(7).FontFamily("Inter"));

                    page.Header().BorderBottom(1).PaddingBottom(5).Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text(t => t.Span(company.CompanyName).FontSize(14).SemiBold());
                            col.Item().Text(t => t.Span("EMPLOYEE TAX RECONCILIATION REPORT - " + taxYear).FontSize(10).SemiBold().FontColor(Colors.Blue.Medium));
                        });
                        row.RelativeItem().AlignRight().Column(col =>
                        {
                            // The header shows the period's EndDate, while the slip filter above
                            // uses PaymentDate.
                            col.Item().Text(t => t.Span($"Reconciliation up to: {targetPeriod.EndDate:dd/MM/yyyy}").SemiBold());
                            col.Item().Text("PAYE Ref: " + company.PayeReference);
                        });
                    });

                    page.Content().PaddingVertical(10).Column(col =>
                    {
                        col.Item().PaddingBottom(5).Text(t => t.Span("SECTION 1: MONTHLY LIABILITY DECLARATION SUMMARY (EMP201)").SemiBold().FontSize(9));
                        
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(2); // Month
                                columns.RelativeColumn();  // PAYE
                                columns.RelativeColumn();  // SDL
                                columns.RelativeColumn();  // UIF
                                columns.RelativeColumn();  // ETI
                                columns.RelativeColumn();  // Total
                            });

                            table.Header(header =>
                            {
                                header.Cell().Element(TaxRecHeaderStyle).Text("Month");
                                header.Cell().Element(TaxRecHeaderStyle).AlignRight().Text("PAYE");
                                header.Cell().Element(TaxRecHeaderStyle).AlignRight().Text("SDL");
                                header.Cell().Element(TaxRecHeaderStyle).AlignRight().Text("UIF (2%)");
                                header.Cell().Element(TaxRecHeaderStyle).AlignRight().Text("ETI Claimed");
                                header.Cell().Element(TaxRecHeaderStyle).AlignRight().Text("Net Payable");
                            });

                            // Groups by the calendar year and month of the payment date, so two
                            // periods paid in the same month share one row. Ordering by year and
                            // then month keeps the rows chronological across the March-to-February
                            // span.
                            var grouped = ytdSlips.GroupBy(s => new { s.Period.PaymentDate.Year, s.Period.PaymentDate.Month }).OrderBy(g => g.Key.Year).ThenBy(g => g.Key.Month);

                            foreach (var m in grouped)
                            {
                                var mPaye = m.Sum(s => s.PAYE);
                                var mSdl = m.Sum(s => s.SDL);
                                // Each slip's UIF is doubled to fill the "UIF (2%)" column; e.g.
                                // slip amounts of 177.12 and 100.00 give 554.24.
                                var mUif = m.Sum(s => s.UIF) * 2;
                                var mEti = m.Sum(s => s.ETI);
                                // Net payable subtracts ETI from the other three, e.g. 10,000 PAYE
                                // + 500 SDL + 354.24 UIF - 1,000 ETI = 9,854.24.
                                var mTotal = mPaye + mSdl + mUif - mEti;

                                yearPaye += mPaye; yearSdl += mSdl; yearUif += mUif; yearEti += mEti;

                                table.Cell().Element(TaxRecRowStyle).Text($"{m.Key.Year}-{m.Key.Month:D2}");
                                table.Cell().Element(TaxRecRowStyle).AlignRight().Text(mPaye.ToString("N2"));
                                table.Cell().Element(TaxRecRowStyle).AlignRight().Text(mSdl.ToString("N2"));
                                table.Cell().Element(TaxRecRowStyle).AlignRight().Text(mUif.ToString("N2"));
                                table.Cell().Element(TaxRecRowStyle).AlignRight().Text(mEti.ToString("N2"));
                                table.Cell().Element(TaxRecRowStyle).AlignRight().Text(t => t.Span(mTotal.ToString("N2")).SemiBold());
                            }

                            // The footer is declared after the loop, so the year totals it formats
                            // already include every month.
                            table.Footer(footer =>
                            {
                                footer.Cell().Element(TaxRecFooterStyle).Text("PERIOD TOTALS");
                                footer.Cell().Element(TaxRecFooterStyle).AlignRight().Text(yearPaye.ToString("N2"));
                                footer.Cell().Element(TaxRecFooterStyle).AlignRight().Text(yearSdl.ToString("N2"));
                                footer.Cell().Element(TaxRecFooterStyle).AlignRight().Text(yearUif.ToString("N2"));
                                footer.Cell().Element(TaxRecFooterStyle).AlignRight().Text(yearEti.ToString("N2"));
                                footer.Cell().Element(TaxRecFooterStyle).AlignRight().Text(t => t.Span((yearPaye + yearSdl + yearUif - yearEti).ToString("N2")).Underline());
                            });
                        });

                        // Sections 2 and 3 start on a new page.
                        col.Item().PageBreak();

                        col.Item().PaddingBottom(5).Text(t => t.Span("SECTION 2: EMPLOYEE CERTIFICATE DETAIL (SARS CODE BREAKDOWN)").SemiBold().FontSize(9));
                        
                        // Collects the distinct non-empty SARS codes found on any slip line in the
                        // window, sorted as strings. Each code becomes one column, so the table
                        // widens with the number of codes present.
                        var allCodes = ytdSlips.SelectMany(s => s.Lines).Where(l => !string.IsNullOrEmpty(l.SarsCode)).Select(l => l.SarsCode).Distinct().OrderBy(c => c).ToList();

                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(2.5f);
                                // Adds one equal-width column per code beside a wider name column.
                                // Every row below must write exactly 1 + allCodes.Count cells to
                                // stay aligned.
                                foreach(var c in allCodes) columns.RelativeColumn(1);
                            });

                            table.Header(header =>
                            {
                                header.Cell().Element(TaxRecCompactHeaderStyle).Text("Employee Name");
                                foreach(var code in allCodes) header.Cell().Element(TaxRecCompactHeaderStyle).AlignRight().Text(code);
                            });

                            // One row per employee id, ordered by the last name on that employee's
                            // first slip.
                            foreach (var empGroup in ytdSlips.GroupBy(s => s.PayrollEmployeeId).OrderBy(g => g.First().PayrollEmployee.LastName))
                            {
                                var e = empGroup.First().PayrollEmployee;
                                table.Cell().Element(TaxRecCompactRowStyle).Text(e.FirstName + " " + e.LastName);
                                
                                foreach(var code in allCodes)
                                {
                                    // Sums the employee's line amounts for this code across all
                                    // their slips in the window; a code they never had sums to
                                    // zero.
                                    var val = empGroup.SelectMany(s => s.Lines).Where(l => l.SarsCode == code).Sum(l => l.Amount);
                                    // Totals that are zero or negative print as "-", while
                                    // positive ones are rounded to whole units, e.g. 1,234.56
                                    // becomes "1,235".
                                    table.Cell().Element(TaxRecCompactRowStyle).AlignRight().Text(val > 0 ? val.ToString("N0") : "-");
                                }
                            }
                        });

                        col.Item().PaddingTop(20).PaddingBottom(5).Text(t => t.Span("SECTION 3: RECONCILIATION SUMMARY & VARIANCE").SemiBold().FontSize(9));
                        
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(4);
                                columns.RelativeColumn(2);
                                columns.RelativeColumn(2);
                                columns.RelativeColumn(2);
                            });

                            table.Header(h =>
                            {
                                h.Cell().Element(TaxRecHeaderStyle).Text("Component");
                                h.Cell().Element(TaxRecHeaderStyle).AlignRight().Text("EMP201 Declarations");
                                h.Cell().Element(TaxRecHeaderStyle).AlignRight().Text("Certificate Totals");
                                h.Cell().Element(TaxRecHeaderStyle).AlignRight().Text("Variance");
                            });

                            // Direct sums over the same slips, with UIF doubled as in section 1.
                            decimal sumPaye = ytdSlips.Sum(s => s.PAYE);
                            decimal sumSdl = ytdSlips.Sum(s => s.SDL);
                            decimal sumUif = ytdSlips.Sum(s => s.UIF) * 2;
                            decimal sumEti = ytdSlips.Sum(s => s.ETI);

                            // A local function that captures this table and writes four cells per
                            // call to match the four columns. Variance is declarations minus
                            // certificate total, e.g. 100.00 - 90.00 = 10.00, and it prints in red
                            // whatever its sign.
                            void AddVarianceRow(string label, decimal emp201, decimal certTotal)
                            {
                                var variance = emp201 - certTotal;
                                table.Cell().Element(e => e.Text(label));
                                table.Cell().Element(e => e.AlignRight().Text(emp201.ToString("N2")));
                                table.Cell().Element(e => e.AlignRight().Text(certTotal.ToString("N2")));
                                table.Cell().Element(e => e.AlignRight().Text(t => t.Span(variance.ToString("N2")).FontColor(Colors.Red.Medium).SemiBold()));
                            }

                            // The declaration figures are the year totals accumulated while
                            // section 1 was composed, so this table has to be composed after
                            // section 1.
                            AddVarianceRow("PAYE (4101)", yearPaye, sumPaye);
                            AddVarianceRow("SDL (4102)", yearSdl, sumSdl);
                            AddVarianceRow("UIF (4103)", yearUif, sumUif);
                            AddVarianceRow("ETI (4118)", yearEti, sumEti);
                        });
                    });

                    // The footer repeats on every page with the current page number.
                    page.Footer().AlignCenter().Text(x =>
                    {
                        x.Span("Comprehensive Tax Reconciliation Report - Page ");
                        x.CurrentPageNumber();
                    });
                });
            });

            // GeneratePdf runs the composition lambdas above and writes the document into the
            // stream; ToArray copies the bytes out before the stream is disposed.
            using var stream = new MemoryStream();
            document.GeneratePdf(stream);
            return stream.ToArray();
        }

        // Header, row and footer cells of the reconciliation tables; the compact ones are
        // for the wide SARS-code table.
        static IContainer TaxRecHeaderStyle(IContainer c) => c.Background(Colors.Grey.Lighten3).BorderBottom(1).PaddingVertical(4).PaddingHorizontal(2).DefaultTextStyle(x => x.SemiBold());
        /// <summary>
        /// Row cells get a thin light-grey rule beneath them to separate rows.
        /// </summary>
        static IContainer TaxRecRowStyle(IContainer c) => c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).PaddingVertical(3).PaddingHorizontal(2);
        static IContainer TaxRecFooterStyle(IContainer c) => c.BorderTop(1).PaddingVertical(4).PaddingHorizontal(2).DefaultTextStyle(x => x.SemiBold());
        /// <summary>
        /// Compact styles cut the padding and use 6-point text so that many code columns fit across
        /// the landscape page.
        /// </summary>
        static IContainer TaxRecCompactHeaderStyle(IContainer c) => c.Background(Colors.Grey.Lighten3).BorderBottom(1).PaddingVertical(3).PaddingHorizontal(1).DefaultTextStyle(x => x.SemiBold().FontSize(6));
        static IContainer TaxRecCompactRowStyle(IContainer c) => c.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).PaddingVertical(2).PaddingHorizontal(1).DefaultTextStyle(x => x.FontSize(6));
    }
}
