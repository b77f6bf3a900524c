/*
 * Builds an A4 PDF for one payroll period with QuestPDF and returns it as a byte array. The
 * period, its payslips that carry a positive ETI and the company record are loaded through EF Core
 * first. The page then gets a header with the company and period details and a footer with two
 * currency bank boxes. A nested remittance layout adds helpers that draw a six-column statement
 * table and a one-row supplier aging table from its `remit`, `remitSym` and `remitCode` values.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        public async Task<byte[]> GeneratePayslipPdfAsync(int periodId)
        {
            // An unknown period id stops the method here with a plain Exception before any query
            // for payslips or company data runs.
            var period = await _context.PayrollPeriods.FirstOrDefaultAsync(p => p.PeriodId == periodId)
                         ?? throw new Exception("Period not found");

            // The filter keeps only slips of this period whose ETI is above zero, so a slip with
            // ETI 0 or a negative ETI is left out. Include loads each slip's PayrollEmployee in
            // the same query.
            var allSlips = await _context.Payslips
                .Include(ps => ps.PayrollEmployee)
                .Where(ps => ps.PeriodId == periodId && ps.ETI > 0)
                .ToListAsync();

            // If no company row exists, a new object is built with only the name set, so the TIN
            // and VAT text in the header falls back to whatever defaults the model gives.
            var company = await _context.CompanyInformation.FirstOrDefaultAsync()
                          ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };

            // Document.Create only records the layout. Nothing is drawn until GeneratePdf runs
            // below.
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1.5f, Unit.Centimetre); 
                    // This style applies to every Text call on the page unless a call overrides
                    // size, colour or weight itself.
                    page.DefaultTextStyle(x => x.FontSize(9).FontColor("#334155").LineHeight(1.3f));

                    // The relative column takes whatever width is left after the fixed 120-point
                    // column on the right.
                    page.Header().Row(row =>
                    {
                        row.RelativeItem().Column(col =>
                        {
                            col.Item().Text(company.CompanyName).FontSize(16).ExtraBold().FontColor("#1e3a8a"); 
                            col.Item().PaddingTop(2).Text("Email: accounts@company.example | Tel: +000 000 000 000").FontSize(8).FontColor("#64748b");
                            col.Item().Text($"TIN: {company.Tin} | VAT: {company.VatNumber}").FontSize(8).FontColor("#64748b");
                        });

                        row.ConstantItem(120).Column(col =>
                        {
                            col.Item().Text(period.Month.ToUpper()).FontSize(18).ExtraBold().FontColor("#1e3a8a").AlignRight();
                            col.Item().Text($"{period.CreatedYear}").FontSize(11).FontColor("#64748b").AlignRight();
                        });
                    });

                    page.Content().PaddingTop(15).Column(col =>
                    {
                        col.Spacing(10);
                    });

                    // A QuestPDF footer repeats on every page, so the bank boxes appear on each
                    // page of the document.
                    page.Footer().Column(col =>
                    {
                        col.Item().PaddingVertical(10).Row(row =>
                        {
                            // Each call adds one relative column to the footer row, so the two
                            // calls below split the free width equally beside the fixed 120-point
                            // note.
                            void AddBankBox(string currency)
                            {
                                // The first bank whose Currency, upper-cased, contains the
                                // requested code is used. For example, "usd nostro" matches "USD".
                                // A null Banks list or no match leaves bank null, and the
                                // fallbacks below apply.
                                var bank = company.Banks?.FirstOrDefault(b => b.Currency != null && b.Currency.ToUpper().Contains(currency.ToUpper()));
                                // The fallback name and account number depend on the code: "USD"
                                // gets one pair and any other code gets the other.
                                string name = bank?.BankName ?? (currency == "USD" ? "FBC Bank" : "Stanbic Bank");
                                string acct = bank?.AccountNumber ?? (currency == "USD" ? "0000000000-0" : "0000000000000");

                                row.RelativeItem().Element(c => c.Border(0.5f).BorderColor("#CBD5E1").Padding(8).Column(bankCol =>
                                {
                                    bankCol.Item().Text($"{currency} ACCOUNT DETAILS").FontSize(8).Bold().FontColor("#1E293B");
                                    bankCol.Item().Text(text =>
                                    {
                                        text.Span("Bank Name: ").FontSize(8.5f).FontColor("#64748b");
                                        text.Span(name).FontSize(8.5f).Bold().FontColor("#1E293B");
                                    });
                                    bankCol.Item().Text(text =>
                                    {
                                        text.Span("Branch: ").FontSize(8.5f).FontColor("#64748b");
                                        text.Span("Main Branch").FontSize(8.5f).FontColor("#1E293B");
                                    });
                                    bankCol.Item().Text(text =>
                                    {
                                        text.Span("Account Name: ").FontSize(8.5f).FontColor("#64748b");
                                        // A null CompanyName falls back to a fixed account name.
                                        text.Span(company.CompanyName ?? "Talnomex Solutions").FontSize(8.5f).Bold().FontColor("#1E293B");
                                    });
                                    bankCol.Item().Text(text =>
                                    {
                                        text.Span("Account No: ").FontSize(8.5f).FontColor("#64748b");
                                        text.Span(acct).FontSize(8.5f).Bold().FontColor("#1E293B");
                                    });
                                }));
                            }
                            // The order of these calls sets the left-to-right order of the boxes.
                            AddBankBox("USD");
                            AddBankBox("ZWG");

                            row.ConstantItem(120).AlignCenter().AlignStart().Text("Prepared by Finance Manager").FontSize(10).Italic().FontColor("#64748b");
                        });
                    });
                });
            });
            
            // ToArray copies the buffer, so the returned array stays valid after the using
            // statement disposes the stream.
            using var stream = new MemoryStream();
            document.GeneratePdf(stream);
            return stream.ToArray();
        }

        private sealed partial class RemittanceLayout
        {
            /// <summary>
            /// Writes the six column titles. The amount columns show `remitSym` and align right to
            /// match the data cells from AddStatementRow.
            /// </summary>
            internal void ComposeStatementHeader(TableCellDescriptor header)
            {
                header.Cell().Element(CellStyleLeft).Text("DATE");
                header.Cell().Element(CellStyleMiddle).Text("REFERENCE");
                header.Cell().Element(CellStyleMiddle).Text("DESCRIPTION");
                header.Cell().Element(CellStyleMiddle).AlignRight().Text($"DEBIT ({remitSym})");
                header.Cell().Element(CellStyleMiddle).AlignRight().Text($"CREDIT ({remitSym})");
                header.Cell().Element(CellStyleRight).AlignRight().Text($"REMAINING ({remitSym})");
            }

            /// <summary>
            /// Adds exactly six cells in header order, so the row stays aligned with
            /// ComposeStatementHeader. When isChild is true, the line is drawn as an indented
            /// sub-line of the row above.
            /// </summary>
            internal void AddStatementRow(TableDescriptor table, StatementLine line, string background, Func<IContainer, IContainer> style, bool isChild)
            {
                // A zero debit or credit is left blank instead of printing a formatted zero.
                string debit = line.Debit != 0 ? FormatAmount(line.Debit) : "";
                string credit = line.Credit != 0 ? FormatAmount(line.Credit) : "";
                string remaining = "";
                // The remaining balance is shown only on parent rows for which
                // HasUnallocatedAmount returns true. Child rows always leave that column empty.
                if (!isChild && HasUnallocatedAmount(line))
                {
                    remaining = FormatAmount(line.UnallocatedAmount);
                }

                // Child rows prefix "↳ ", and a null description becomes an empty string after
                // concatenation. Parent rows show "-" for a null description.
                string description = isChild ? "↳ " + line.Description : line.Description ?? "-";
                // Child rows ignore the passed background and use a fixed pale fill, so
                // alternating parent colours do not carry into sub-lines.
                string rowBackground = isChild ? "#FCFDFE" : background;

                // In a custom format, "/" is the current culture's date separator, so the printed
                // separator can differ by culture.
                table.Cell().Background(rowBackground).Element(style).Text($"{line.Date:dd/MM/yyyy}");
                table.Cell().Background(rowBackground).Element(style).Text(line.Reference ?? "-");
                table.Cell().Background(rowBackground).Element(style).Text(description);
                table.Cell().Background(rowBackground).Element(style).AlignRight().Text(debit);
                table.Cell().Background(rowBackground).Element(style).AlignRight().Text(credit);
                table.Cell().Background(rowBackground).Element(style).AlignRight().Text(remaining);
            }

            /// <summary>
            /// Seven equal columns hold a label, five age buckets and the total. The header and the
            /// data row must each keep seven cells in this order.
            /// </summary>
            internal void DrawSupplierAging(ColumnDescriptor bottomCol)
            {
                bottomCol.Item().Border(0.5f).BorderColor("#E2E8F0").Table(agingTable =>
                {
                    agingTable.ColumnsDefinition(columns =>
                    {
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                        columns.RelativeColumn();
                    });

                    agingTable.Header(header =>
                    {
                        header.Cell().Element(HeadCellStyleLeft).Text($"AGING SUMMARY ({remitCode})");
                        header.Cell().Element(HeadCellStyleRight).Text("CURRENT");
                        header.Cell().Element(HeadCellStyleRight).Text("30 DAYS");
                        header.Cell().Element(HeadCellStyleRight).Text("60 DAYS");
                        header.Cell().Element(HeadCellStyleRight).Text("90 DAYS");
                        header.Cell().Element(HeadCellStyleRight).Text("120 DAYS+");
                        header.Cell().Element(HeadCellStyleTotal).Text("TOTAL DUE");
                    });

                    // There is only one data row. Every bucket and the total are read straight
                    // from `remit` and are not summed here.
                    agingTable.Cell().Element(CellLabelStyle).Text("Outstanding");
                    agingTable.Cell().Element(CellValStyle).Text(FormatAmount(remit.AgeCurrent));
                    agingTable.Cell().Element(CellValStyle).Text(FormatAmount(remit.Age30));
                    agingTable.Cell().Element(CellValStyle).Text(FormatAmount(remit.Age60));
                    agingTable.Cell().Element(CellValStyle).Text(FormatAmount(remit.Age90));
                    agingTable.Cell().Element(CellValStyle).Text(FormatAmount(remit.Age120Plus));
                    agingTable.Cell().Element(CellTotalStyle).Text(FormatAmount(remit.TotalDue));
                });
            }
        }
    }
}
