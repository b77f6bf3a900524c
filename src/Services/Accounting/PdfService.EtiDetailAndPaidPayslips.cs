/*
 * Builds two landscape A4 PDF reports for a payroll period with QuestPDF and returns them as byte
 * arrays, or null when the period is not found. The ETI detail method reads the period's payslips
 * with their employees and writes one row per payslip, summing the ETI column into a footer total.
 * The paid payslips method opens a scoped AppDbContext and builds a list of non-Sunday dates. It
 * then asks _calculationService for one row per employee and lays the rows out as a timesheet grid
 * with totals. In both reports the column definitions, header cells, row cells and footer cells
 * must agree in count, because QuestPDF tables fill cells left to right and wrap by position.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        // --------------------------------------------------------------------------------
        // ETI DETAIL REPORT
        // --------------------------------------------------------------------------------
        public async Task<byte[]?> GenerateEtiDetailPdfAsync(int periodId)
        {
            // The context comes from _dbFactory and is disposed when the method returns, after the
            // document bytes have been produced.
            using var db = _dbFactory.Create();
            var period = await db.PayrollPeriods.FindAsync(periodId);
            // The company record is looked up by the fixed key 1; a missing row makes the whole
            // method return null rather than render a report without a company name.
            var company = await db.CompanyInformation.FindAsync(1);

            if (period == null || company == null) return null;

            // Every payslip of the period is loaded, not only those with a non-zero ETI. Include
            // pulls in PayrollEmployee because each row reads names, ID, birth date, employment
            // date and EtiMonthsClaimed from it.
            var allSlips = await db.Payslips
                .Where(p => p.PayrollPeriodId == periodId)
                .Include(p => p.PayrollEmployee)
                .ToListAsync();

            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(1, Unit.Centimetre);
                    page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Arial"));

                    // HEADER
                    page.Header().Row(row =>
                    {
                        // The two RelativeItem calls split the header width equally, with company
                        // and title on the left and batch and dates on the right.
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text(company.CompanyName).FontSize(14).SemiBold();
                            col.Item().Text("EMPLOYMENT TAX INCENTIVE (ETI) DETAIL").FontSize(10).FontColor(Colors.Blue.Medium).SemiBold();
                        });
                        row.RelativeItem().AlignRight().Column(col =>
                        {
                            col.Item().Text($"Batch ID: {periodId}").SemiBold();
                            col.Item().Text($"Period: {period.StartDate:dd/MM/yyyy} to {period.EndDate:dd/MM/yyyy}");
                            col.Item().Text($"Pay Date: {period.PaymentDate:dd/MM/yyyy}").SemiBold();
                        });
                    });

                    // CONTENT
                    page.Content().Column(col =>
                    {
                        // The placeholder text appears only when the period has no payslips at
                        // all; the return skips both the table and the shaded block below it.
                        if (!allSlips.Any())
                        {
                            col.Item().PaddingTop(50).AlignCenter().Text("No ETI claims recorded for this period.").FontSize(12).Italic().FontColor(Colors.Grey.Medium);
                            return;
                        }

                        // TABLE
                        col.Item().Table(table =>
                        {
                            // Columns: Name, ID, Age, Start, Earnings, Month, Amount
                            table.ColumnsDefinition(columns =>
                            {
                                // Seven relative widths with a sum of 14, so the name column gets
                                // 3/14 of the table width. The header and every body row must add
                                // exactly seven cells in this order, or cells wrap into the next
                                // row.
                                columns.RelativeColumn(3); // Name
                                columns.RelativeColumn(2); // ID
                                columns.RelativeColumn(1); // Age
                                columns.RelativeColumn(2); // Appt Date
                                columns.RelativeColumn(2); // Earnings
                                columns.RelativeColumn(2); // Month
                                columns.RelativeColumn(2); // Amount
                            });

                            table.Header(header =>
                            {
                                header.Cell().Element(HStyle).Text("Employee Name");
                                header.Cell().Element(HStyle).Text("ID Number");
                                header.Cell().Element(HStyle).AlignCenter().Text("Age");
                                header.Cell().Element(HStyle).Text("Appt. Date");
                                header.Cell().Element(HStyle).AlignRight().Text("Remuneration");
                                header.Cell().Element(HStyle).AlignCenter().Text("Monthly Phase");
                                header.Cell().Element(HStyle).AlignRight().Text("ETI Claim");
                            });

                            // The row loop feeds this running total. The loop finishes before
                            // table.Footer is called, so the footer string is built from the full
                            // sum.
                            decimal totalEti = 0;

                            // Rows are sorted by last name only, so employees sharing a surname
                            // keep the order the query returned.
                            foreach (var ps in allSlips.OrderBy(p => p.PayrollEmployee.LastName))
                            {
                                table.Cell().Element(RStyle).Text(ps.PayrollEmployee.FirstName + " " + ps.PayrollEmployee.LastName);
                                // The ID column falls back from SA_ID to the birth date formatted
                                // dd/MM/yyyy, and then to "N/A" when both are null.
                                table.Cell().Element(RStyle).Text(ps.PayrollEmployee.SA_ID ?? ps.PayrollEmployee.BirthDate?.ToString("dd/MM/yyyy") ?? "N/A");

                                // Estimate Age
                                var age = _statutoryCalculator.CalculateAgeFromID(ps.PayrollEmployee.SA_ID);
                                // The age always comes from SA_ID through _statutoryCalculator,
                                // even on rows whose ID column shows a birth date instead.
                                table.Cell().Element(RStyle).AlignCenter().Text(age.ToString());

                                table.Cell().Element(RStyle).Text(ps.PayrollEmployee.EmploymentDate.ToString("dd/MM/yyyy"));
                                table.Cell().Element(RStyle).AlignRight().Text($"R {ps.GrossEarnings:N2}");

                                // The phase is only a label. Any count up to 12 shows (100%), so
                                // 12 gives "Month 12 (100%)" while 13 gives "Month 13 (50%)". The
                                // claimed amount comes from ps.ETI as stored, not from this label.
                                var month = ps.PayrollEmployee.EtiMonthsClaimed;
                                string phase = month <= 12 ? $"Month {month} (100%)" : $"Month {month} (50%)";
                                table.Cell().Element(RStyle).AlignCenter().Text(phase);

                                // N2 formats with group separators and two decimals in the current
                                // culture; for example, 1234.5 shows as "R 1,234.50" under an
                                // English culture.
                                table.Cell().Element(RStyle).AlignRight().Text(t => t.Span($"R {ps.ETI:N2}").SemiBold());
                                totalEti += ps.ETI;
                            }

                            // FOOTER ROW
                            table.Footer(footer =>
                            {
                                // Spanning six columns leaves the seventh free, so the total sits
                                // directly under the ETI Claim column.
                                footer.Cell().ColumnSpan(6)
                                      .AlignRight().PaddingVertical(10)
                                      .Text("TOTAL ETI FOR BATCH:").SemiBold();

                                footer.Cell()
                                      .AlignRight().PaddingVertical(10)
                                      .Text($"R {totalEti:N2}")
                                      .FontSize(10).ExtraBold().Underline();
                            });
                        });

                        col.Item().PaddingTop(20).Background(Colors.Blue.Lighten5).Padding(10).Column(note =>
                        {
                        });
                    });
                });
            });

            // GeneratePdf runs the layout lambdas and returns the rendered file as a byte array.
            return document.GeneratePdf();
        }

        public async Task<byte[]?> GeneratePaidPayslipsPdfAsync(int periodId, string? cycle = null)
        {
            // Here the context is resolved from a new DI scope rather than the factory. The scope
            // lives until the method returns, and disposing it disposes the scoped AppDbContext it
            // created.
            using var scope = _services.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            var period = await db.PayrollPeriods.FirstOrDefaultAsync(p => p.Id == periodId);
            if (period == null) return null;

            // When no CompanyInformation row exists, an unsaved placeholder supplies the company
            // name so the report still renders.
            var company = await db.CompanyInformation.FirstOrDefaultAsync() ?? new CompanyInformation { CompanyName = "Talnomex" };

            // A null cycle defaults to MONTHLY. Any other value must contain a non-blank
            // character, because a blank string leaves cycleUpper empty and cycleUpper[0] throws
            // IndexOutOfRangeException.
            var cycleUpper = (cycle ?? "MONTHLY").Trim().ToUpperInvariant();
            // This converts the cycle to title case for display, so " weekly " becomes "WEEKLY"
            // and then "Weekly".
            var cycleTitle = char.ToUpperInvariant(cycleUpper[0]) + cycleUpper[1..].ToLowerInvariant();

            // Gather all days in the period minus Sundays
            var dates = new List<DateTime>();
            // Both ends are inclusive. For a Monday 1st to Sunday 14th period, the Sundays on the
            // 7th and 14th are dropped, giving 12 date columns. An EndDate before StartDate leaves
            // the list empty.
            for (var d = period.StartDate; d <= period.EndDate; d = d.AddDays(1))
            {
                if (d.DayOfWeek != DayOfWeek.Sunday)
                    dates.Add(d);
            }

            // Each entry holds the value returned by CalculatePaidRow; of the Breakdown tuple,
            // only adj and adv are read below.
            var paidRows = new List<(string EmployeeName, decimal Gross, decimal NetPay, List<string> DailyStatuses, decimal Absent, decimal DailySequence, decimal WeeklyLocationBonus, (int sc, decimal ra, decimal rt, decimal ot1, decimal ot2, decimal adj, decimal adv) Breakdown)>();

            // Every employee is loaded and passed to the calculation service. A null result leaves
            // that employee off the grid, out of the Employees Paid count and out of the totals.
            foreach (var pe in await db.PayrollEmployees.ToListAsync())
            {
                // The raw cycle argument, possibly null, is passed on here rather than the
                // normalised cycleUpper.
                var result = _calculationService.CalculatePaidRow(pe, period, cycle, pe.Location);
                if (result == null) continue;
                paidRows.Add(result.Value);
            }

            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(0.8f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(7.2f).FontFamily("Calibri"));

                    page.Header().BorderBottom(1).PaddingBottom(5).Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text(company.CompanyName).FontSize(13).SemiBold();
                            col.Item().Text(cycleUpper + " PAYROLL TIMESHEET, TRAVELING & WAGE REPORT — " + period.PeriodName.ToUpperInvariant())
                                .FontSize(9.5f).FontColor(Colors.Indigo.Medium).SemiBold();
                            col.Item().Text($"{cycleTitle} Period: {period.StartDate:dd MMM yyyy} to {period.EndDate:dd MMM yyyy}   |   Payment Date: {period.PaymentDate:dd MMM yyyy}")
                                .FontSize(8).FontColor(Colors.Grey.Darken2);
                        });

                        // ConstantItem fixes the right block at 180 points, so the left column
                        // takes the remaining width.
                        row.ConstantItem(180).AlignRight().Column(col =>
                        {
                            // IsProcessed chooses both the label and its colour: green FINALIZED,
                            // or orange draft text.
                            col.Item().Text("Status: " + (period.IsProcessed ? "FINALIZED" : "DRAFT / IN PROGRESS"))
                                .FontSize(8.5f).SemiBold().FontColor(period.IsProcessed ? Colors.Green.Darken2 : Colors.Orange.Darken2);
                            // DateTime.Now reads the server's local clock, so the timestamp
                            // differs on each print run.
                            col.Item().Text($"Printed: {DateTime.Now:dd/MM/yyyy HH:mm}").FontSize(7.5f).FontColor(Colors.Grey.Darken1);
                            col.Item().Text($"Employees Paid: {paidRows.Count}").FontSize(7.5f).SemiBold();
                        });
                    });

                    page.Content().PaddingVertical(8).Column(col =>
                    {
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(2.6f); // Name
                                // The table gets one 0.7 column per non-Sunday date, so the grid
                                // widens with the period, giving 1 + dates.Count + 8 columns in
                                // total.
                                for (int i = 0; i < dates.Count; i++)
                                    columns.RelativeColumn(0.7f); // Date columns

                                columns.RelativeColumn(0.5f); // WK
                                columns.RelativeColumn(0.5f); // DAB
                                columns.RelativeColumn(0.6f); // BON
                                columns.RelativeColumn(0.6f); // ADV
                                columns.RelativeColumn(0.7f); // DED
                                columns.RelativeColumn(0.8f); // GROSS
                                columns.RelativeColumn(0.8f); // NET
                                columns.RelativeColumn(0.9f); // SIGN
                            });

                            table.Header(header =>
                            {
                                header.Cell().Element(HStyle).Text("Employee Name");
                                foreach (var d in dates)
                                    header.Cell().Element(HStyle).AlignCenter().Text($"{d:dd}\n{d:ddd}");
                                header.Cell().Element(HStyle).AlignCenter().Text("WK");
                                header.Cell().Element(HStyle).AlignCenter().Text("DAB");
                                header.Cell().Element(HStyle).AlignCenter().Text("BON");
                                header.Cell().Element(HStyle).AlignCenter().Text("ADV");
                                header.Cell().Element(HStyle).AlignRight().Text("DED");
                                header.Cell().Element(HStyle).AlignRight().Text("GROSS");
                                header.Cell().Element(HStyle).AlignRight().Text("NET");
                                header.Cell().Element(HStyle).AlignCenter().Text("SIGN");
                            });

                            // Deconstruction is positional: weekBonus receives
                            // WeeklyLocationBonus, dailySeq receives DailySequence and bd receives
                            // Breakdown.
                            foreach (var (name, gross, netPay, statuses, absent, dailySeq, weekBonus, bd) in paidRows)
                            {
                                table.Cell().Element(RStyle).Text(name).FontSize(7.5f).SemiBold();

                                decimal weekValue = weekBonus;
                                decimal dabValue = absent;
                                decimal bonValue = dailySeq;
                                decimal advValue = bd.adv;

                                // One cell is written per status. DailyStatuses must hold exactly
                                // dates.Count entries, or every later cell in this row shifts into
                                // the wrong column.
                                foreach (var st in statuses)
                                    table.Cell().Element(RStyle).AlignCenter().Text(st).FontSize(7f);

                                // Zero or negative values print as a dash, and positive ones print
                                // with F0, so 3 prints as "3".
                                table.Cell().Element(RStyle).AlignCenter().Text(weekValue > 0 ? weekValue.ToString("F0") : "-").FontSize(7f);
                                table.Cell().Element(RStyle).AlignCenter().Text(dabValue > 0 ? dabValue.ToString("F0") : "-").FontSize(7f);
                                table.Cell().Element(RStyle).AlignCenter().Text(bonValue > 0 ? bonValue.ToString("F0") : "-").FontSize(7f);
                                table.Cell().Element(RStyle).AlignCenter().Text(advValue > 0 ? advValue.ToString("F0") : "-").FontSize(7f);
                                // The DED column shows the adj figure from Breakdown with no dash
                                // substitution, so a zero prints as "R 0".
                                table.Cell().Element(RStyle).AlignRight().Text("R " + bd.adj.ToString("F0")).FontSize(7f);
                                table.Cell().Element(RStyle).AlignRight().Text("R " + gross.ToString("F0")).FontSize(7f).Bold();
                                table.Cell().Element(RStyle).AlignRight().Text("R " + netPay.ToString("F0")).FontSize(7f).Bold();
                                // This blank cell is left for a handwritten signature.
                                table.Cell().Element(RStyle).AlignCenter().Text("").FontSize(7f);
                            }

                            table.Footer(footer =>
                            {
                                footer.Cell().Element(HStyle).Text("TOTALS:");
                                // One blank cell per date column keeps the footer aligned with the
                                // 1 + dates.Count + 8 layout.
                                for (int i = 0; i < dates.Count; i++)
                                    footer.Cell().Element(HStyle).Text("");

                                // Only DAB, DED, GROSS and NET get totals; WK, BON, ADV and SIGN
                                // get blank footer cells.
                                footer.Cell().Element(HStyle).Text("");
                                footer.Cell().Element(HStyle).AlignCenter().Text(paidRows.Sum(x => x.Absent).ToString("F0"));
                                footer.Cell().Element(HStyle).Text("");
                                footer.Cell().Element(HStyle).Text("");
                                footer.Cell().Element(HStyle).AlignRight().Text("R " + paidRows.Sum(x => x.Breakdown.adj).ToString("F0"));
                                footer.Cell().Element(HStyle).AlignRight().Text("R " + paidRows.Sum(x => x.Gross).ToString("F0"));
                                footer.Cell().Element(HStyle).AlignRight().Text("R " + paidRows.Sum(x => x.NetPay).ToString("F0"));
                                footer.Cell().Element(HStyle).Text("");
                            });
                        });

                        col.Item().PaddingTop(12).Row(row =>
                        {
                        });

                        col.Item().PaddingTop(22).Row(row =>
                        {
                        });
                    });

                    page.Footer().AlignCenter().Text(text =>
                    {
                        // Both spans sit on one line: the product name, then the cycle title and
                        // the print date taken from the server's local clock.
                        text.Span("Talnomex Payroll Software").FontSize(8).FontColor(Colors.Grey.Darken1);
                        text.Span($" — {cycleTitle} Report executed on {DateTime.Now:dd MMM yyyy}").FontSize(8).FontColor(Colors.Grey.Darken1);
                    });
                });
            });

            return document.GeneratePdf();
        }
    }
}
