/*
 * Builds PDF files with QuestPDF. One kind is a single sales or purchase document read from the
 * database. The other is a set of customer statements or supplier remittances, taken from a report
 * that has already been computed. Every public method first loads the first company record, or a
 * placeholder with only a name, and turns its logo setting into an existing file path or null.
 * Each then passes both to the shared letterhead renderer and returns the finished PDF as a byte
 * array. The layout lambdas only describe the page. They run when GeneratePdf is called, so all
 * the data must already be loaded by then.
 */
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Models;
using Microsoft.AspNetCore.Hosting;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        /// <summary>
        /// Renders one customer transaction on a page. The header is date, number, customer name
        /// and tax id, followed by a four-column line table and the gross total. The header fields
        /// use null-conditional access, so a missing customer prints as empty text rather than
        /// throwing.
        /// </summary>
        public async Task<byte[]> GenerateSalesDocumentPdfAsync(Guid documentId)
        {
            // Customer and Lines are eagerly included because the layout lambdas read them later,
            // during GeneratePdf, after this query has finished.
            var doc = await _context.CustomerTransactions
                .Include(d => d.Customer)
                .Include(d => d.Lines)
                .FirstOrDefaultAsync(d => d.DocumentId == documentId);

            // Takes the first row of the company table. If the table is empty, a new object with
            // only CompanyName set is used, so the letterhead shows that name and blank
            // registration, VAT and contact fields.
            var company = await _context.CompanyInformation.FirstOrDefaultAsync() ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };
            // Null when the company has no logo setting or no candidate file exists; the
            // letterhead then leaves out the image slot entirely.
            var logoPath = ResolveCompanyLogoPath(company.LogoPath);

            // Only builds the document description; none of these lambdas runs until GeneratePdf
            // is called on the returned document below.
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Margin(40);
                    page.Header().Element(h => MigaDocStyle.RenderCompanyHeader(h, company, logoPath));
                    page.Content().Column(col =>
                    {
                        col.Item().Text($"Fecha: {doc?.DocumentDate.ToShortDateString()}");
                        col.Item().Text($"Doc: {doc?.DocumentNumber}");
                        col.Item().PaddingTop(10).Text($"Cliente: {doc?.Customer?.CustomerName}");
                        col.Item().Text($"RNC/Cédula: {doc?.Customer?.VatNumber}");
                        col.Item().PaddingTop(20).Table(table =>
                        {
                            // Relative widths add up to 2.9, so the description gets 1/2.9 ≈ 34%
                            // of the row, quantity ≈ 10%, and price and total ≈ 28% each.
                            table.ColumnsDefinition(c => {
                                c.RelativeColumn();
                                c.RelativeColumn(0.3f);
                                c.RelativeColumn(0.8f);
                                c.RelativeColumn(0.8f);
                            });
                            table.Header(h => {
                                h.Cell().Text("Descripción");
                                h.Cell().Text("Cant.");
                                h.Cell().Text("Precio");
                                h.Cell().Text("Total");
                            });
                            // Cells are placed left to right and wrap after four, so the four
                            // cells added here make exactly one row per line.
                            foreach (var item in doc?.Lines) {
                                table.Cell().Text(item.Description);
                                // N0 prints the quantity with no decimals and the current
                                // culture's group separator, for example 1234 as "1,234" under
                                // en-US.
                                table.Cell().Text(item.Quantity.ToString("N0"));
                                table.Cell().Text($"$ {item.UnitPrice:N2}");
                                table.Cell().Text($"$ {item.LineTotal:N2}");
                            }
                        });
                        // The total shown is the TotalGross stored on the transaction, not a sum
                        // of the LineTotal values rendered above.
                        col.Item().AlignRight().Text($"TOTAL: $ {doc?.TotalGross:N2}").FontSize(14).Bold();
                    });
                    page.Footer().AlignCenter().Text(x => {
                        x.Span("Gracias por su compra").FontColor(Colors.Grey.Medium);
                    });
                });
            });

            return document.GeneratePdf();
        }

        /// <summary>
        /// Same layout as the sales document, but it reads a supplier transaction with its Supplier
        /// and Lines. The labels read "Factura", "Proveedor" and "Costo", and the footer is a fixed
        /// line of text.
        /// </summary>
        public async Task<byte[]> GeneratePurchaseDocumentPdfAsync(Guid documentId)
        {
            var doc = await _context.SupplierTransactions
                .Include(d => d.Supplier)
                .Include(d => d.Lines)
                .FirstOrDefaultAsync(d => d.DocumentId == documentId);

            // Same fallback as the sales document: first company row, or a placeholder holding
            // only the name.
            var company = await _context.CompanyInformation.FirstOrDefaultAsync() ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };
            var logoPath = ResolveCompanyLogoPath(company.LogoPath);

            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Margin(40);
                    page.Header().Element(h => MigaDocStyle.RenderCompanyHeader(h, company, logoPath));
                    page.Content().Column(col =>
                    {
                        col.Item().Text($"Fecha: {doc?.DocumentDate.ToShortDateString()}");
                        col.Item().Text($"Factura: {doc?.DocumentNumber}");
                        col.Item().PaddingTop(10).Text($"Proveedor: {doc?.Supplier?.SupplierName}");
                        col.Item().Text($"RNC/Cédula: {doc?.Supplier?.VatNumber}");
                        col.Item().PaddingTop(20).Table(table =>
                        {
                            table.ColumnsDefinition(c => {
                                c.RelativeColumn();
                                c.RelativeColumn(0.3f);
                                c.RelativeColumn(0.8f);
                                c.RelativeColumn(0.8f);
                            });
                            table.Header(h => {
                                h.Cell().Text("Descripción");
                                h.Cell().Text("Cant.");
                                h.Cell().Text("Costo");
                                h.Cell().Text("Total");
                            });
                            // Four cells per line again fill one row of the four-column table.
                            foreach (var item in doc?.Lines) {
                                table.Cell().Text(item.Description);
                                table.Cell().Text(item.Quantity.ToString("N0"));
                                table.Cell().Text($"$ {item.UnitPrice:N2}");
                                table.Cell().Text($"$ {item.LineTotal:N2}");
                            }
                        });
                        // Shows the stored TotalGross of the supplier transaction rather than a
                        // total recomputed from the lines.
                        col.Item().AlignRight().Text($"TOTAL: $ {doc?.TotalGross:N2}").FontSize(14).Bold();
                    });
                    page.Footer().AlignCenter().Text("Documento de Compra TalnoMex");
                });
            });

            return document.GeneratePdf();
        }

        /// <summary>
        /// Turns the stored logo setting into an absolute path of a file that exists. It returns
        /// null for a null or empty setting, and also when no candidate file is found.
        /// </summary>
        private string? ResolveCompanyLogoPath(string? companyLogoPath)
        {
            if (string.IsNullOrEmpty(companyLogoPath))
            {
                return null;
            }

            // Leading slashes are removed because Path.Combine returns its second argument
            // unchanged when that argument is rooted. For example, "/uploads/logo.png" becomes
            // "uploads/logo.png" before it is joined to each base folder.
            var relativePath = companyLogoPath.TrimStart('/');
            // Tried in this order: content root, application base directory, current working
            // directory, then the working directory's parent. The first existing file wins, so a
            // copy under the content root hides one in the other folders.
            var candidates = new[]
            {
                Path.Combine(_env.ContentRootPath, relativePath),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, relativePath),
                Path.Combine(Directory.GetCurrentDirectory(), relativePath),
                Path.Combine(Directory.GetCurrentDirectory(), "..", relativePath)
            };

            foreach (var candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Letterhead of the document and statement PDFs: the logo when one was found, then the
        /// company name, address, registration and VAT numbers and contacts.
        /// </summary>
        private static class MigaDocStyle
        {
            internal static void RenderCompanyHeader(IContainer container, CompanyInformation company, string? logoPath)
            {
                // One row under a 1-point bottom border: an optional fixed 80-point logo slot,
                // then a text column that takes the rest of the width.
                container.PaddingBottom(10).BorderBottom(1).Row(row =>
                {
                    // FitArea scales the image to fit inside the 80-point slot without needing its
                    // own size.
                    if (logoPath != null) row.ConstantItem(80).Image(logoPath).FitArea();
                    row.RelativeItem().Column(col =>
                    {
                        col.Item().Text(company.CompanyName).FontSize(16).Bold();
                        // The address line is skipped when empty, but the registration/VAT and
                        // phone/email lines below are printed even when their values are blank.
                        if (!string.IsNullOrEmpty(company.AddressDetails)) col.Item().Text(company.AddressDetails);
                        col.Item().Text($"Reg: {company.RegistrationNo}  VAT: {company.VatNo}").FontSize(9);
                        col.Item().Text($"{company.PhoneNumber}  {company.EmailAddress}").FontSize(9);
                    });
                });
            }
        }

        /// <summary>
        /// Renders customer statements from the given report and does not query any transactions
        /// itself. A null or empty customerId selects every statement in the report. Start and end
        /// are only printed, in the opening-balance label and in the footer.
        /// </summary>
        public async Task<byte[]> GenerateStatementPdfAsync(Guid? customerId, DateTime start, DateTime end, StatementReport statementData)
        {
            var company = await _context.CompanyInformation.FirstOrDefaultAsync() ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };
            var resolvedLogoPath = ResolveCompanyLogoPath(company.LogoPath);

            var statementsToRender = new List<CustomerStatementDto>();
            // With a specific id, the first statement whose CustomerAccountId matches is kept. If
            // none matches, or Statements is null, the list stays empty and the "no movements"
            // message is rendered instead.
            if (customerId.HasValue && customerId.Value != Guid.Empty)
            {
                var stmt = statementData.Statements?.FirstOrDefault(s => s.CustomerAccountId == customerId.Value);
                if (stmt != null) statementsToRender.Add(stmt);
            }
            else if (statementData.Statements != null)
            {
                statementsToRender.AddRange(statementData.Statements);
            }

            // One page definition whose content flows onto further pages as needed. The letterhead
            // and period footer repeat on each page.
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Margin(40);
                    page.Header().Element(h => MigaDocStyle.RenderCompanyHeader(h, company, resolvedLogoPath));
                    page.Content()
                        .PaddingVertical(10)
                        .Column(column =>
                        {
                            // An empty selection still produces a valid PDF, containing only the
                            // letterhead, this centred message and the footer.
                            if (statementsToRender.Count == 0)
                            {
                                column.Item().Text("No se encontraron movimientos en el período o cliente seleccionado.").AlignCenter();
                            }
                            else
                            {
                                foreach (var statement in statementsToRender)
                                {
                                    // A light grey block identifies each customer before its
                                    // table. A missing tax id shows as "-".
                                    column.Item().Background(Colors.Grey.Lighten3).Padding(10).Column(c =>
                                    {
                                        c.Item().Text($"Cliente: {statement.CustomerName}").FontSize(14).Bold();
                                        c.Item().Text($"Cédula / RNC: {statement.VatNumber ?? "-"}");
                                        // The beginning balance is labelled with the start date.
                                        // The statement lines carry no opening balance: the
                                        // reporting service runs each customer's lines from zero.
                                        c.Item().Text($"Saldo a la fecha de corte ({start.ToShortDateString()}): {0m:C2}").Bold();
                                    });

                                    column.Item().PaddingTop(10).Table(table =>
                                    {
                                        table.ColumnsDefinition(c => {
                                            c.ConstantColumn(65); // Fecha
                                            c.ConstantColumn(50); // Doc
                                            c.RelativeColumn();   // Descripcion
                                            c.ConstantColumn(65); // Debe
                                            c.ConstantColumn(65); // Haber
                                            c.ConstantColumn(75); // Saldo
                                        });

                                        table.Header(h =>
                                        {
                                            // Six header cells match the six column definitions,
                                            // and the three amount headings are right-aligned like
                                            // their values.
                                            h.Cell().Text("Fecha"); h.Cell().Text("Doc."); h.Cell().Text("Descripción"); h.Cell().AlignRight().Text("Cargo (Debe)"); h.Cell().AlignRight().Text("Abono (Haber)"); h.Cell().AlignRight().Text("Saldo");
                                        });

                                        // The running balance starts again from zero for each
                                        // customer, so totals never carry over from one customer
                                        // to the next.
                                        var runningBalance = 0m;
                                        foreach (var tx in statement.Lines)
                                        {
                                            // Debits raise the balance and credits lower it, in
                                            // list order. For example, a debit of 100 gives 100,
                                            // and a following credit of 30 gives 70. The lines
                                            // must already be in date order for this column to
                                            // read as a ledger.
                                            runningBalance += tx.Debit - tx.Credit;
                                            table.Cell().Text(tx.Date.ToShortDateString()).FontSize(9);
                                            table.Cell().Text(tx.Reference).FontSize(9);
                                            table.Cell().Text(tx.Description ?? "").FontSize(9);
                                            // Only a positive debit or credit is printed; zero or
                                            // negative values leave the cell blank, although they
                                            // still change the running balance.
                                            table.Cell().AlignRight().Text(tx.Debit > 0 ? tx.Debit.ToString("C2") : "").FontSize(9);
                                            table.Cell().AlignRight().Text(tx.Credit > 0 ? tx.Credit.ToString("C2") : "").FontSize(9);
                                            table.Cell().AlignRight().Text(runningBalance.ToString("C2")).FontSize(9).Bold();
                                        }
                                    });
                                    // An empty item whose only content is top padding, adding
                                    // space between one customer's table and the next grey block.
                                    column.Item().PaddingTop(15); // spacing between customers
                                }
                            }
                        });
                    // Both dates use the current culture's short date format, the same as the
                    // transaction dates in the tables.
                    page.Footer().AlignCenter().Text($"Período: Del {start.ToShortDateString()} al {end.ToShortDateString()}").FontSize(10);
                });
            });

            // Writes the PDF into a memory stream and copies it out as an array, giving the same
            // byte[] result as the overload used by the document methods.
            using var stream = new MemoryStream();
            document.GeneratePdf(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// Supplier counterpart of the statement method. It reads Remittances from the same report
        /// type and selects by SupplierAccountId, and a null or empty supplierId selects every
        /// remittance.
        /// </summary>
        public async Task<byte[]> GenerateRemittancePdfAsync(Guid? supplierId, DateTime start, DateTime end, StatementReport remittanceData)
        {
            var company = await _context.CompanyInformation.FirstOrDefaultAsync() ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };
            var resolvedLogoPath = ResolveCompanyLogoPath(company.LogoPath);

            var remittancesToRender = new List<SupplierRemittanceDto>();
            // A specific id keeps the first matching remittance; no match, or a null list, leads
            // to the "no movements" message.
            if (supplierId.HasValue && supplierId.Value != Guid.Empty)
            {
                var stmt = remittanceData.Remittances?.FirstOrDefault(s => s.SupplierAccountId == supplierId.Value);
                if (stmt != null) remittancesToRender.Add(stmt);
            }
            else if (remittanceData.Remittances != null)
            {
                remittancesToRender.AddRange(remittanceData.Remittances);
            }

            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Margin(40);
                    page.Header().Element(h => MigaDocStyle.RenderCompanyHeader(h, company, resolvedLogoPath));
                    page.Content()
                        .PaddingVertical(10)
                        .Column(column =>
                        {
                            if (remittancesToRender.Count == 0)
                            {
                                column.Item().Text("No se encontraron movimientos en el período o proveedor seleccionado.").AlignCenter();
                            }
                            else
                            {
                                foreach (var remittance in remittancesToRender)
                                {
                                    column.Item().Background(Colors.Grey.Lighten3).Padding(10).Column(c =>
                                    {
                                        c.Item().Text($"Proveedor: {remittance.SupplierName}").FontSize(14).Bold();
                                        c.Item().Text($"Cédula / RNC: {remittance.VatNumber ?? "-"}");
                                        // Labelled with the start date like the customer
                                        // statement, but shows a zero amount rather than a value
                                        // from the remittance.
                                        c.Item().Text($"Saldo a la fecha de corte ({start.ToShortDateString()}): {0m:C2}").Bold();
                                    });

                                    column.Item().PaddingTop(10).Table(table =>
                                    {
                                        table.ColumnsDefinition(c => {
                                            c.ConstantColumn(65); // Fecha
                                            c.ConstantColumn(50); // Doc
                                            c.RelativeColumn();   // Descripcion
                                            c.ConstantColumn(65); // Debe
                                            c.ConstantColumn(65); // Haber
                                            c.ConstantColumn(75); // Saldo
                                        });

                                        table.Header(h =>
                                        {
                                            h.Cell().Text("Fecha"); h.Cell().Text("Doc."); h.Cell().Text("Descripción"); h.Cell().AlignRight().Text("Cargo (Debe)"); h.Cell().AlignRight().Text("Abono (Haber)"); h.Cell().AlignRight().Text("Saldo");
                                        });

                                        // The running balance starts again from zero for each supplier.
                                        var runningBalance = 0m;
                                        foreach (var tx in remittance.Lines)
                                        {
                                            // Same rule as the customer statement: debit minus
                                            // credit, added in the order the lines appear in the
                                            // remittance.
                                            runningBalance += tx.Debit - tx.Credit;
                                            table.Cell().Text(tx.Date.ToShortDateString()).FontSize(9);
                                            table.Cell().Text(tx.Reference).FontSize(9);
                                            table.Cell().Text(tx.Description ?? "").FontSize(9);
                                            // Blank when the debit is zero or negative; the amount
                                            // still counts in the running balance.
                                            table.Cell().AlignRight().Text(tx.Debit > 0 ? tx.Debit.ToString("C2") : "").FontSize(9);
                                            table.Cell().AlignRight().Text(tx.Credit > 0 ? tx.Credit.ToString("C2") : "").FontSize(9);
                                            table.Cell().AlignRight().Text(runningBalance.ToString("C2")).FontSize(9).Bold();
                                        }
                                    });
                                    // Padding-only item that separates one supplier's section from
                                    // the next.
                                    column.Item().PaddingTop(15); // spacing between suppliers
                                }
                            }
                        });
                    page.Footer().AlignCenter().Text($"Período: Del {start.ToShortDateString()} al {end.ToShortDateString()}").FontSize(10);
                });
            });

            // The stream is disposed when the method returns; ToArray copies its contents out
            // before then.
            using var stream = new MemoryStream();
            document.GeneratePdf(stream);
            return stream.ToArray();
        }
    }
}
