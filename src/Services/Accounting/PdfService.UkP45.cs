/*
 * Builds a PDF of P45-style leaver summaries for the 6 April to 5 April year that contains a given
 * payroll period's payment date. It loads the period, works out the year's bounds and pulls every
 * payslip paid in that window, along with each slip's employee, period and lines. It gives each
 * distinct employee their own page. The tax code, Week 1/Month 1 flag, year-to-date totals and
 * leaving details come from that employee's latest slip in the year, and a table below lists each
 * slip. The rendered document is written to a memory stream and returned as bytes.
 */
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Talnomex.Backend.Services.Accounting;

public partial class PdfService : IPdfService
{
    /// <summary>
    /// The period id only chooses the year. Slips for all employees across that whole year are
    /// included, not just those paid in this period. An id that matches no row raises a plain
    /// Exception.
    /// </summary>
    public async Task<byte[]> GenerateP45(int periodId)
    {
        var period = await _context.PayrollPeriods.FirstOrDefaultAsync(p => p.PeriodId == periodId);
        if (period == null) throw new Exception("Period not found");

        // The year is taken as 6 April to 5 April. A payment date before 6 April belongs to the
        // year that began the previous April. For example, 15 Feb 2025 gives a start of
        // 6 Apr 2024.
        var taxYearStart = period.PaymentDate.Date >= new DateTime(period.PaymentDate.Year, 4, 6) ? new DateTime(period.PaymentDate.Year, 4, 6) : new DateTime(period.PaymentDate.Year - 1, 4, 6);
        // Subtracting one day from the next 6 April lands on 5 April. For example, a start of
        // 6 Apr 2024 gives an end of 5 Apr 2025.
        var taxYearEnd = taxYearStart.AddYears(1).AddDays(-1);
        
        // Both bounds are inclusive and are compared as full date-time values. The end bound is
        // midnight at the start of 5 April.
        var allSlips = await _context.Payslips
            .Include(ps => ps.PayrollEmployee)
            .Include(ps => ps.Period)
            .Include(ps => ps.Lines)
            .Where(ps => ps.Period.PaymentDate >= taxYearStart && ps.Period.PaymentDate <= taxYearEnd)
            .ToListAsync();

        // Only the first company row is read. When the table has none, a fixed name is used so the
        // footer still has text.
        var company = await _context.CompanyInformation.FirstOrDefaultAsync() ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };
        // Each employee appears once per slip, so they are de-duplicated by id. They are then
        // sorted by surname, which sets the order of pages in the PDF.
        var employees = allSlips.Select(s => s.PayrollEmployee).DistinctBy(e => e.PayrollEmployeeId).OrderBy(e => e.LastName).ToList();

        var document = QuestPDF.Fluent.Document.Create(container =>
        {
            foreach (var employee in employees)
            {
                var slips = allSlips.Where(s => s.PayrollEmployeeId == employee.PayrollEmployeeId).ToList();
                if (!slips.Any()) continue;

                // Calculate YTD from last slip
                var lastSlip = slips.OrderByDescending(s => s.Period.PaymentDate).First();

                // Each employee gets their own page call. QuestPDF carries content onto further
                // pages if the history table grows past one A4 sheet.
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1, Unit.Centimetre);
                    page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Courier New"));
                    
                    page.Content().Column(col =>
                    {
                        col.Item().Text("FORM P45").Bold().FontSize(16).AlignCenter();
                        col.Item().Text("Details of Employee").Bold().AlignCenter();
                        
                        col.Item().PaddingVertical(10).Row(row =>
                        {
                            row.RelativeItem().Column(c =>
                            {
                                c.Item().Text("DETAILS OF LEAVER");
                                c.Item().Text($"Surname: {employee.LastName}");
                                c.Item().Text($"Forenames: {employee.FirstName}");
                                c.Item().Text($"NI Number: {employee.NiNumber}");
                            });
                            // The student loan block is fixed text and reads no slip data.
                            row.ConstantItem(200).Column(c =>
                            {
                                c.Item().Text("STUDENT LOAN");
                                c.Item().Text("Deduction in this period: NO");
                            });
                        });

                        col.Item().PaddingTop(20).Text("TAX DETAILS").Bold();
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Text($"Tax Code: {lastSlip.TaxCode}");
                            // The flag reflects only the method stored on the latest slip, not on
                            // any earlier slip in the year.
                            row.RelativeItem().Text($"Week 1/Month 1: {(lastSlip.Method == PayMethod.Week1Month1 ? "YES" : "NO")}");
                        });

                        col.Item().PaddingTop(20).Text("YEAR TO DATE FIGURES").Bold();
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                                columns.RelativeColumn();
                            });

                            table.Header(header =>
                            {
                                header.Cell().BorderBottom(1).Text("Pay");
                                header.Cell().BorderBottom(1).Text("Tax");
                                header.Cell().BorderBottom(1).Text("NIC");
                            });

                            // These cells show the running totals stored on the latest slip. They
                            // are not a sum of the history rows printed below.
                            table.Cell().Text($"£{lastSlip.YtdGross:N2}");
                            table.Cell().Text($"£{lastSlip.YtdTax:N2}");
                            table.Cell().Text($"£{lastSlip.YtdEmployeeNi:N2}");
                        });

                        // This section appears only when the latest slip is marked as a leaver.
                        // The date and reason come from the employee record, and a null leaving
                        // date prints as empty text.
                        if (lastSlip.IsLeaverInPeriod)
                        {
                            col.Item().PaddingTop(20).Background(Colors.Grey.Lighten2).Padding(10).Column(leaverCol =>
                            {
                                leaverCol.Item().Text("LEAVING DETAILS THIS EMPLOYMENT ONLY").Bold();
                                leaverCol.Item().Text($"Last Date of Employment: {lastSlip.PayrollEmployee.LeavingDate?.ToShortDateString()}");
                                leaverCol.Item().Text($"Reason for Leaving: {lastSlip.PayrollEmployee.LeavingReasonCode}");
                            });
                        }

                        col.Item().PaddingTop(20).Text("HISTORY (Month by Month)").Bold();
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                for (int i = 0; i < 4; i++) columns.RelativeColumn();
                            });

                            table.Header(header =>
                            {
                                header.Cell().Text("Period");
                                header.Cell().Text("Pay");
                                header.Cell().Text("Tax");
                                header.Cell().Text("NIC");
                            });

                            // Rows are ordered by payment date but labelled by period end date.
                            // For example, a period ending 30 Apr 2024 shows as "Apr 24" under an
                            // English culture.
                            foreach (var s in slips.OrderBy(s => s.Period.PaymentDate))
                            {
                                table.Cell().Text(s.Period.PayPeriodEndDate.ToString("MMM yy"));
                                table.Cell().Text($"£{s.GrossPay:N2}");
                                table.Cell().Text($"£{s.IncomeTaxPaid:N2}");
                                table.Cell().Text($"£{s.EmployeeNiContribution:N2}");
                            }
                        });

                        col.Item().PaddingTop(60).Column(leaverCol =>
                        {
                            leaverCol.Item().Text("This form issued by: " + company.CompanyName);
                            // The issue date is the server's current date when the PDF is
                            // generated, not a payroll date. It is formatted with the current
                            // culture.
                            leaverCol.Item().Text("Date: " + DateTime.Today.ToShortDateString());
                        });
                    });
                });
            }
        });

        // GeneratePdf renders the whole document into the stream. ToArray copies the buffer, so
        // the returned bytes stay valid after the stream is disposed.
        using var stream = new MemoryStream();
        document.GeneratePdf(stream);
        return stream.ToArray();
    }
}
