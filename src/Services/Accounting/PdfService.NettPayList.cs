/*
 * Builds an A4 PDF disbursement list for one payroll period and returns it as bytes. It loads the
 * period, throwing if none matches, then all of that period's payslips with their employees, and
 * the first company record or a fallback name. QuestPDF then lays out a header, a table of
 * employees sorted by last name with a batch total, a subtotal table per payment method, and
 * signature lines. The document is rendered into memory. It uses the class's _context and the
 * HeaderStyle and RowStyle helpers.
 */
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {

        /// <summary>
        /// A period with no payslips still produces a document: the table is empty, and every Sum
        /// over an empty list gives R 0.00. The periodId is printed as the batch ID.
        /// </summary>
        public async Task<byte[]> GenerateNettPayListPdfAsync(int periodId)
        {
            var period = await _context.PayrollPeriods.FirstOrDefaultAsync(p => p.PeriodId == periodId);
            if (period == null)
            {
                throw new Exception("Period not found");
            }

            // Each row reads name, payment method and bank fields from PayrollEmployee, so the
            // Include must load it here; sorting happens later in memory.
            var payslips = await _context.Payslips
                .Include(ps => ps.PayrollEmployee)
                .Where(ps => ps.PeriodId == periodId)
                .ToListAsync();

            // Only the first company row is used. If the table is empty, the fallback object
            // supplies just the name shown in the header.
            var company = await _context.CompanyInformation.FirstOrDefaultAsync()
                          ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };

            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1, Unit.Centimetre);
                    // Every piece of text defaults to Inter at 8 points; individual items below
                    // raise the size or weight.
                    page.DefaultTextStyle(x => x.FontSize(8).FontFamily("Inter"));

                    // HEADER
                    page.Header().BorderBottom(1).PaddingBottom(5).Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text(company.CompanyName).FontSize(14).SemiBold();
                            col.Item().Text("NETT PAY LIST (DISBURSEMENT)").FontSize(10).SemiBold().FontColor(Colors.Blue.Medium);
                        });
                        row.RelativeItem().AlignRight().Column(col =>
                        {
                            col.Item().Text($"Batch ID: {periodId}").SemiBold();
                            col.Item().Text($"Period: {period.StartDate:dd/MM/yyyy} to {period.EndDate:dd/MM/yyyy}");
                            col.Item().Text($"Pay Date: {period.PaymentDate:dd/MM/yyyy}").SemiBold();
                        });
                    });

                    // CONTENT: DISBURSEMENT TABLE
                    page.Content().PaddingVertical(10).Column(col =>
                    {
                        col.Item().Table(table =>
                        {
                            // Define Columns: Name, Method, Bank, Account, Branch, Nett Pay
                            table.ColumnsDefinition(columns =>
                            {
                                // The relative widths add up to 12.5, so Name gets 3/12.5 = 24% of
                                // the table width and Branch gets 1.5/12.5 = 12%.
                                columns.RelativeColumn(3); // Name
                                columns.RelativeColumn(2); // Method
                                columns.RelativeColumn(2); // Bank
                                columns.RelativeColumn(2); // Account
                                columns.RelativeColumn(1.5f); // Branch
                                columns.RelativeColumn(2); // Nett Pay
                            });

                            // QuestPDF repeats a table header on each page, so column titles
                            // reappear when the list runs past one page.
                            table.Header(header =>
                            {
                                header.Cell().Element(HeaderStyle).Text("Employee Name");
                                header.Cell().Element(HeaderStyle).Text("Method");
                                header.Cell().Element(HeaderStyle).Text("Bank Name");
                                header.Cell().Element(HeaderStyle).Text("Account No");
                                header.Cell().Element(HeaderStyle).Text("Branch");
                                header.Cell().Element(HeaderStyle).AlignRight().Text("Nett Pay");
                            });

                            // Each pass adds six cells, which fill exactly one row of the
                            // six-column table. OrderBy is stable, so employees with the same last
                            // name keep the order the query returned.
                            foreach (var ps in payslips.OrderBy(p => p.PayrollEmployee.LastName))
                            {
                                table.Cell().Element(RowStyle).Text(ps.PayrollEmployee.FirstName + " " + ps.PayrollEmployee.LastName);
                                table.Cell().Element(RowStyle).Text(ps.PayrollEmployee.PaymentMethod.ToString());
                                // Bank details print only for EFT. Other methods, and EFT
                                // employees with a null field, both show "-".
                                table.Cell().Element(RowStyle).Text(ps.PayrollEmployee.PaymentMethod == Models.PaymentMethod.EFT ? (ps.PayrollEmployee.BankName ?? "-") : "-");
                                table.Cell().Element(RowStyle).Text(ps.PayrollEmployee.PaymentMethod == Models.PaymentMethod.EFT ? (ps.PayrollEmployee.AccountNumber ?? "-") : "-");
                                table.Cell().Element(RowStyle).Text(ps.PayrollEmployee.PaymentMethod == Models.PaymentMethod.EFT ? (ps.PayrollEmployee.BranchCode ?? "-") : "-");
                                // N2 gives two decimals with culture-dependent group separators,
                                // and the rand prefix is fixed text; for example, 12500 prints as
                                // "R 12,500.00" under an English culture.
                                table.Cell().Element(RowStyle).AlignRight().Text($"R {ps.NetPay:N2}").SemiBold();
                            }

                            // Total Footer
                            table.Footer(footer =>
                            {
                                // Five spanned columns plus one cell fill the six-column row, so
                                // the total sits under the Nett Pay column.
                                footer.Cell().ColumnSpan(5).AlignRight().PaddingVertical(10).Text("BATCH TOTAL:").SemiBold();
                                footer.Cell().AlignRight().PaddingVertical(10).Text($"R {payslips.Sum(p => p.NetPay):N2}").ExtraBold().FontSize(10).Underline();
                            });
                        });

                        col.Item().PaddingTop(30).Row(row =>
                        {
                            // Left: Payment Method Summary
                            row.RelativeItem(2).Column(summaryCol =>
                            {
                                summaryCol.Item().Text("PAYMENT METHOD SUMMARY").FontSize(9).SemiBold().Underline();
                                summaryCol.Item().PaddingTop(5).Table(summaryTable =>
                                {
                                    summaryTable.ColumnsDefinition(cols =>
                                    {
                                        cols.RelativeColumn();
                                        cols.RelativeColumn();
                                    });

                                    // Only methods that actually occur get a row, sorted by the
                                    // enum key's order. For example, EFT payslips summing to 10000
                                    // and Cash summing to 2500 give two rows and a grand total of
                                    // R 12,500.00. That matches the batch total, because both sum
                                    // every payslip.
                                    var groups = payslips.GroupBy(p => p.PayrollEmployee.PaymentMethod).OrderBy(g => g.Key);
                                    foreach (var group in groups)
                                    {
                                        summaryTable.Cell().Element(SummaryRowStyle).Text(group.Key.ToString());
                                        summaryTable.Cell().Element(SummaryRowStyle).AlignRight().Text($"R {group.Sum(p => p.NetPay):N2}");
                                    }
                                    
                                    // These two cells complete the final row of the two-column
                                    // summary table.
                                    summaryTable.Cell().BorderTop(1).PaddingVertical(5).Text("GRAND TOTAL").SemiBold();
                                    summaryTable.Cell().BorderTop(1).PaddingVertical(5).AlignRight().Text($"R {payslips.Sum(p => p.NetPay):N2}").SemiBold();
                                });
                            });

                            // Right: Signatures
                            row.RelativeItem(3).PaddingLeft(50).Column(sigCol =>
                            {
                                // The top border drawn above the padded blank space forms the line
                                // on which to sign.
                                sigCol.Item().PaddingTop(40).BorderTop(0.5f).AlignCenter().Text("Authorized Signature").FontSize(7).Italic();
                                sigCol.Item().PaddingTop(30).BorderTop(0.5f).AlignCenter().Text("Finance Manager Approval").FontSize(7).Italic();
                            });
                        });
                    });

                    // FOOTER
                    page.Footer().AlignCenter().Text(x =>
                    {
                        x.Span("Disbursement List - Page ");
                        // Only the current page number is shown, with no total page count.
                        x.CurrentPageNumber();
                    });
                });
            });

            using (var stream = new MemoryStream())
            {
                // GeneratePdf writes the whole document into the stream; ToArray copies the bytes
                // out so they remain valid after the using block disposes the stream.
                document.GeneratePdf(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Cell style for each payment-method row: a thin light grey bottom border and 3 points of
        /// vertical padding.
        /// </summary>
        private static IContainer SummaryRowStyle(IContainer container) =>
            container.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).PaddingVertical(3);
    }
}
