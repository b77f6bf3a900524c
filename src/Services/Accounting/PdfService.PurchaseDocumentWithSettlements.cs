/*
 * Renders a supplier-side accounting document into an A4 PDF byte array with QuestPDF. It first
 * settles the currency display: a symbol fallback, whether home or foreign figures print, and a
 * headline gross amount. It then builds one page top to bottom: a title, a supplier and metadata
 * block, a body table, and a notes and totals row. Supplier payments get a one-row payment table
 * and a settled-documents table, while other types get an itemised line table whose discount
 * column appears only when some line is discounted. A foreign figure replaces its home figure only
 * when the document is not in home currency and one of the paired foreign fields is non-zero.
 */
using Talnomex.Backend.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Backend.Services.Accounting;

public partial class PdfService : IPdfService
{
    /// <summary>
    /// The exchangeRate is only printed in the header and is never multiplied into an amount.
    /// Foreign values come from the document's own Foreign* properties, and currencyCode only feeds
    /// labels and the home-currency test.
    /// </summary>
    public async Task<byte[]> GeneratePurchaseDocumentPdfAsync(SupplierTransaction doc, string currencySymbol, string currencyCode = "ZAR", decimal exchangeRate = 1m)
    {
        // A blank or whitespace symbol falls back to "R", so the column headings below never show
        // an empty "()".
        var docSym = string.IsNullOrWhiteSpace(currencySymbol) ? "R" : currencySymbol;
        var docCode = currencyCode;
        var exRate = exchangeRate;
        // When this is true, every amount comes from the home-currency properties and the header
        // prints the fixed label "ZAR (R)". A rate of 0 or exactly 1 sets it whatever the code,
        // while for example code "EUR" at 19.5 is foreign.
        var isHome = currencyCode == "ZAR" || currencyCode == " ZAR" || exchangeRate == 0m || exchangeRate == 1.0m;

        // For SupplierPayment we want to show the gross amount including any discount.
        // paid amount = AmountLinkedToDocument + DiscountAmount.
        var displayGross = doc.DocumentType == PurchaseDocumentType.SupplierPayment
            ? (doc.AmountLinkedToDocument + (doc.DiscountAmount ?? 0m))
            : (!isHome && (doc.ForeignGrossTotal != decimal.Zero || doc.ForeignLinkedAmount != decimal.Zero)
                ? (doc.ForeignGrossTotal != decimal.Zero ? doc.ForeignGrossTotal : doc.ForeignLinkedAmount)
                : doc.GrossTotal);

        // Document.Create stores the layout lambdas, and they run when GeneratePdf is called at
        // the end. They read doc, displayGross and the currency locals captured here.
        var document = QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1, Unit.Centimetre);
                page.PageColor(Colors.White);
                // Every text element below inherits this size and colour unless it sets its own.
                page.DefaultTextStyle(x => x.FontSize(9).FontColor(Colors.Grey.Darken4));

                // One column stacks all sections vertically, and QuestPDF continues the content on
                // further A4 pages if it overflows.
                page.Content().Column(col =>
                {
                    // HEADER
                    col.Item().Row(row =>
                    {
                        // Invoices and credit notes get their own titles, and every other document
                        // type, SupplierPayment included, falls to the default title.
                        var message = doc.DocumentType switch
                        {
                            PurchaseDocumentType.SupplierInvoice => "TAX INVOICE",
                            PurchaseDocumentType.SupplierCreditNote => "SUPPLIER CREDIT NOTE",
                            _ => "PURCHASE ORDER"
                        };
                        row.RelativeItem()
                            .Text(message)
                            .FontSize(26).Bold().FontColor(Colors.Blue.Medium);
                    });

                    // Empty padded items act as vertical spacers, and the bordered item between
                    // them draws a full-width divider line.
                    col.Item().PaddingTop(20);
                    col.Item().BorderBottom(1).BorderColor(Colors.Grey.Lighten2);
                    col.Item().PaddingTop(20);

                    // SUPPLIER & METADATA
                    col.Item().Row(row =>
                    {
                        // The relative item takes whatever width is left beside the fixed
                        // 240-point metadata column.
                        row.RelativeItem(2).Column(left =>
                        {
                            left.Item().Text("Supplier").FontSize(11).Bold().FontColor(Colors.Blue.Medium);
                            left.Item().PaddingTop(6).Text("Supplier: " + doc.SupplierName).FontSize(9).FontColor(Colors.Grey.Darken4);
                            // The email row is left out when the address is blank, so the block
                            // shrinks rather than showing an empty label.
                            if (!string.IsNullOrWhiteSpace(doc.SupplierEmail))
                                left.Item().PaddingTop(4).Text("Email: " + doc.SupplierEmail).FontSize(9).FontColor(Colors.Grey.Darken4);
                        });

                        row.ConstantItem(240).Column(right =>
                        {
                            right.Spacing(4);
                            // Spans let the bold label and the plain value share one line with
                            // different styles.
                            right.Item().Text(x =>
                            {
                                x.Span("Date: ").Bold().FontSize(8.5f).FontColor(Colors.Grey.Darken3);
                                // In a custom date format "/" is the culture's date separator, so
                                // the printed separator follows the current culture.
                                x.Span($"{doc.DocumentDate:dd/MM/yyyy}").FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                            });

                            // Due date, expiry and reference each add a row only when present, so
                            // the right column's height varies per document.
                            if (doc.DueDate != null)
                            {
                                right.Item().Text(x =>
                                {
                                    x.Span("Due Date: ").Bold().FontSize(8.5f).FontColor(Colors.Grey.Darken3);
                                    x.Span($"{doc.DueDate.Value:dd/MM/yyyy}").FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                                });
                            }

                            if (doc.ExpiryDate != null)
                            {
                                right.Item().Text(x =>
                                {
                                    x.Span("Valid Until: ").Bold().FontSize(8.5f).FontColor(Colors.Grey.Darken3);
                                    x.Span($"{doc.ExpiryDate.Value:dd/MM/yyyy}").FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                                });
                            }

                            if (!string.IsNullOrWhiteSpace(doc.Reference))
                            {
                                right.Item().Text(x =>
                                {
                                    x.Span("Supplier Ref: ").Bold().FontSize(8.5f).FontColor(Colors.Grey.Darken3);
                                    x.Span(doc.Reference).FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                                });
                            }

                            right.Item().Text(x =>
                            {
                                x.Span("Currency: ").Bold().FontSize(8.5f).FontColor(Colors.Grey.Darken3);
                                // A foreign document shows code, symbol and rate to four decimals,
                                // for example "EUR (€) @ 19.5000".
                                x.Span(isHome ? "ZAR (R)" : $"{docCode} ({docSym}) @ {exRate:N4}").FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                            });
                        });
                    });

                    col.Item().PaddingTop(24);

                    // DIRECT PAYMENT TABLE FOR SUPPLIER PAYMENTS
                    if (doc.DocumentType == PurchaseDocumentType.SupplierPayment)
                    {
                        // Payments replace the item table with a three-column table (4 : 1.5 :
                        // 1.5) holding a single data row.
                        col.Item().Table(table =>
                        {
                            table.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(4);
                                c.RelativeColumn(1.5f);
                                c.RelativeColumn(1.5f);
                            });

                            // A QuestPDF table header is repeated at the top of each page if the
                            // table breaks across pages.
                            table.Header(header =>
                            {
                                header.Cell().Element(HStyle).Text("PAYMENT DESCRIPTION");
                                header.Cell().Element(HStyle).Text("REFERENCE");
                                header.Cell().Element(HStyle).AlignRight().Text("AMOUNT (" + docCode + ")");

                                // The style helper is a static local function, so it captures
                                // nothing and only chains container settings.
                                static IContainer HStyle(IContainer container) => container
                                    .Background(Colors.Blue.Medium)
                                    .Padding(9)
                                    .DefaultTextStyle(x => x.FontColor(Colors.White).Bold().FontSize(9));
                            });

                            static IContainer RStyle(IContainer container) => container
                                .BorderBottom(1).BorderColor(Colors.Grey.Lighten3)
                                .PaddingVertical(8).PaddingHorizontal(6);
    
                            // A blank description falls back to "Supplier Payment " followed by
                            // the document number.
                            table.Cell().Element(RStyle).Text(!string.IsNullOrWhiteSpace(doc.Description) ? doc.Description : "Supplier Payment " + doc.DocumentNumber);
                            // Only a null reference becomes "-"; an empty or whitespace string is
                            // printed as it stands.
                            table.Cell().Element(RStyle).Text(doc.Reference ?? "-");
                            // displayGross is the linked amount plus any discount, so a 950 link
                            // with a 50 discount shows 1000.
                            table.Cell().Element(RStyle).AlignRight().Text(FormatAmount(displayGross));
                        });

                        // SETTLED INVOICES (if any AR allocations exist)
                        var paymentSettlements = new List<(string DocNo, DateTime DocDate, decimal Allocated, decimal Discount)>();
                        // The list gets at most one row, and only when the description is
                        // non-blank. That row uses the counter account code (or "AR INVOICE" when
                        // null), the payment's own date and displayGross.
                        if (!string.IsNullOrWhiteSpace(doc.Description))
                        {
                            paymentSettlements.Add((doc.CounterAccountCode ?? "AR INVOICE", doc.DocumentDate, displayGross, 0));
                        }

                        // The heading and table are emitted only when there is a row, so a payment
                        // with a blank description shows no settled section.
                        if (paymentSettlements.Any())
                        {
                            col.Item().PaddingTop(16);
                            col.Item().Text("INVOICES SETTLED").Bold().FontSize(10).FontColor(Colors.Blue.Medium);
                            col.Item().PaddingTop(6);
                            col.Item().Table(allocTable =>
                            {
                                allocTable.ColumnsDefinition(c =>
                                {
                                    c.RelativeColumn(4);
                                    c.RelativeColumn(2);
                                    c.RelativeColumn(2);
                                });

                                static IContainer SettledHeaderStyle(IContainer container) => container
                                    .Background(Colors.Blue.Medium)
                                    .Padding(6)
                                    .DefaultTextStyle(x => x.FontColor(Colors.White).Bold());

                                allocTable.Header(h =>
                                {
                                    h.Cell().Element(SettledHeaderStyle).Text("INVOICE / REF NO");
                                    h.Cell().Element(SettledHeaderStyle).Text("INVOICE DATE");
                                    h.Cell().Element(SettledHeaderStyle).AlignRight().Text("SETTLED (" + docCode + ")");
                                });

                                static IContainer SettledRowStyle(IContainer container) => container
                                    .BorderBottom(1).BorderColor(Colors.Grey.Lighten3)
                                    .PaddingVertical(6).PaddingHorizontal(5);
                                // Each tuple emits exactly three cells, matching the three defined
                                // columns, so rows stay aligned.
                                foreach (var al in paymentSettlements)
                                {
                                    allocTable.Cell().Element(SettledRowStyle).Text(al.DocNo);
                                    allocTable.Cell().Element(SettledRowStyle).Text($"{al.DocDate:dd/MM/yyyy}");
                                    allocTable.Cell().Element(SettledRowStyle).AlignRight().Text(FormatAmount(al.Allocated));
                                }
                            });
                        }
                    }
                    else
                    {
                        // ITEMS TABLE
                        var hasDiscounts = doc.Lines?.Any(l => l.DiscountPercent > 0) == true;

                        // A null Lines collection counts as having no discounts. The same
                        // hasDiscounts test must guard the column, the header cell and each row
                        // cell, because the table fills cells left to right and any mismatch would
                        // shift values into the wrong columns.
                        col.Item().Table(table =>
                        {
                            // Widths are shares of the total. With discounts the units sum to 9.5,
                            // so the description gets 4/9.5, about 42%; without them they sum to
                            // 8.6, about 46.5%.
                            table.ColumnsDefinition(columns =>
                            {
                                columns.RelativeColumn(4); // Description
                                columns.RelativeColumn(1); // Qty
                                columns.RelativeColumn(1.2f); // Unit Price
                                if (hasDiscounts) columns.RelativeColumn(0.9f); // Discount %
                                columns.RelativeColumn(1.1f); // VAT
                                columns.RelativeColumn(1.3f); // Line Total
                            });

                            // HEADER ROW
                            table.Header(header =>
                            {
                                header.Cell().Element(CellStyle).Text("DESCRIPTION");
                                header.Cell().Element(CellStyle).AlignCenter().Text("QTY");
                                // Line headings use the symbol, while the payment tables above
                                // label amounts with the currency code.
                                header.Cell().Element(CellStyle).AlignRight().Text("UNIT COST (" + docSym + ")");
                                if (hasDiscounts) header.Cell().Element(CellStyle).AlignRight().Text("DISC %");
                                header.Cell().Element(CellStyle).AlignRight().Text("VAT (" + docSym + ")");
                                header.Cell().Element(CellStyle).AlignRight().Text("TOTAL (" + docSym + ")");

                                static IContainer CellStyle(IContainer container) => container
                                    .Background(Colors.Blue.Medium)
                                    .Padding(9)
                                    .DefaultTextStyle(x => x.FontColor(Colors.White).Bold().FontSize(9));
                            });

                            static IContainer ItemCellStyle(IContainer container) => container
                                .BorderBottom(1).BorderColor(Colors.Grey.Lighten3)
                                .PaddingVertical(8).PaddingHorizontal(6);

                            // A null Lines collection becomes an empty list, leaving a header-only
                            // table. OrderBy is stable, so lines with equal DisplayOrder keep
                            // their stored order.
                            foreach (var line in (doc.Lines ?? new List<SupplierTransactionLine>()).OrderBy(x => x.DisplayOrder))
                            {
                                // Each figure is chosen separately from its own pair of foreign
                                // fields. On a EUR document with foreign unit 10, VAT 1.5 and
                                // total 11.5, those three print instead of the home values.
                                var dUnit = !isHome && (line.ForeignUnitPrice != decimal.Zero || line.ForeignLineTotal != decimal.Zero) ? line.ForeignUnitPrice : line.UnitPrice;
                                var dVat = !isHome && (line.ForeignVatAmount != decimal.Zero || line.ForeignLineTotal != decimal.Zero) ? line.ForeignVatAmount : line.VatAmount;
                                var dTotal = !isHome && (line.ForeignLineTotal != decimal.Zero || line.ForeignUnitPrice != decimal.Zero) ? line.ForeignLineTotal : line.LineTotal;

                                table.Cell().Element(ItemCellStyle).Text(line.Description);
                                // Note lines still emit every cell so the row stays aligned, but
                                // quantity, price, VAT and total are left blank.
                                table.Cell().Element(ItemCellStyle).AlignCenter().Text(line.Type == SalesLineType.Note ? "" : FmtQty(line.Quantity));
                                table.Cell().Element(ItemCellStyle).AlignRight().Text(line.Type == SalesLineType.Note ? "" : FormatAmount(dUnit));
                                // The "0.##" format trims trailing zeros, so 12.5 prints "12.5%"
                                // and 10 prints "10%". A zero discount, including on note lines,
                                // shows "-".
                                if (hasDiscounts) table.Cell().Element(ItemCellStyle).AlignRight().Text(line.DiscountPercent > 0 ? $"{line.DiscountPercent:0.##}%" : "-");
                                table.Cell().Element(ItemCellStyle).AlignRight().Text(line.Type == SalesLineType.Note ? "" : FormatAmount(dVat));
                                table.Cell().Element(ItemCellStyle).AlignRight().Text(line.Type == SalesLineType.Note ? "" : FormatAmount(dTotal));
                            }
                        });
                    }

                    col.Item().PaddingTop(20);

                    // NOTES (left) & TOTALS (right)
                    col.Item().Row(row =>
                    {
                        // Notes
                        if (!string.IsNullOrEmpty(doc.Description) && doc.DocumentType != PurchaseDocumentType.SupplierPayment)
                        {
                            // The notes box appears only for non-payment documents with a
                            // non-empty description, since a payment already shows its description
                            // in the payment table.
                            row.RelativeItem(1)
                                .Background(Colors.Grey.Lighten4)
                                .Padding(8)
                                .Column(notes =>
                                {
                                    notes.Item().Text("NOTES / INSTRUCTIONS").FontSize(8).SemiBold().FontColor(Colors.Grey.Darken2);
                                    notes.Item().PaddingTop(2).Text(doc.Description).FontSize(7.5f).FontColor(Colors.Grey.Darken3);
                                });
                            // The 20-point gap between notes and totals is set only when a notes
                            // box is present.
                            row.Spacing(20);
                        }
                        else
                        {
                            // An empty relative item fills the left side, so the fixed-width
                            // totals block stays pushed to the right edge.
                            row.RelativeItem(1);
                        }

                        // Totals
                        row.ConstantItem(240).Column(col2 =>
                        {
                            // Payments show a single total band, while other documents show
                            // subtotal, VAT and a total band.
                            if (doc.DocumentType == PurchaseDocumentType.SupplierPayment)
                            {
                                col2.Item().Background(Colors.Blue.Medium).PaddingVertical(8).PaddingHorizontal(12).Row(row =>
                                {
                                    row.RelativeItem().Text("TOTAL AMOUNT").Bold().FontSize(12).FontColor(Colors.White);
                                    // A zero or negative displayGross prints the literal "0.00"
                                    // instead of going through FormatAmount.
                                    row.ConstantItem(90).AlignRight().Text(displayGross > decimal.Zero ? FormatAmount(displayGross) : "0.00").Bold().FontSize(12).FontColor(Colors.White);
                                });
                            }
                            else
                            {
                                // These use the same foreign-or-home test as the lines. A foreign
                                // document with 100 excluding tax, 15 VAT and 115 gross prints
                                // those values, and a home document prints TotalExcludingTax,
                                // VatAmount and GrossTotal.
                                var subDisplay = !isHome && (doc.ForeignTotalExcludingTax != decimal.Zero || doc.ForeignGrossTotal != decimal.Zero) ? doc.ForeignTotalExcludingTax : doc.TotalExcludingTax;
                                var vatDisplay = !isHome && (doc.ForeignVatAmount != decimal.Zero || doc.ForeignGrossTotal != decimal.Zero) ? doc.ForeignVatAmount : doc.VatAmount;
                                var grossDisplay = !isHome && (doc.ForeignGrossTotal != decimal.Zero || doc.ForeignVatAmount != decimal.Zero) ? doc.ForeignGrossTotal : doc.GrossTotal;

                                // TotalRow is a helper on this partial class that appends one
                                // labelled amount row to col2.
                                TotalRow(col2, "Subtotal", FormatAmount(subDisplay));
                                TotalRow(col2, "VAT", FormatAmount(vatDisplay));

                                col2.Item().PaddingTop(4);
                                // A thicker blue rule separates the subtotal rows from the total
                                // band.
                                col2.Item().BorderBottom(2).BorderColor(Colors.Blue.Medium);
                                col2.Item().Background(Colors.Blue.Medium).PaddingVertical(8).PaddingHorizontal(12).Row(row =>
                                {
                                    row.RelativeItem().Text("TOTAL").Bold().FontSize(12).FontColor(Colors.White);
                                    row.ConstantItem(90).AlignRight().Text(FormatAmount(grossDisplay)).Bold().FontSize(12).FontColor(Colors.White);
                                });
                            }
                        });
                    });
                });
            });
        });

        // GeneratePdf runs the layout and rendering synchronously, so Task.Run moves that
        // CPU-bound work to the thread pool. Any layout exception surfaces when the returned task
        // is awaited.
        return await Task.Run(() => document.GeneratePdf());
    }
}
