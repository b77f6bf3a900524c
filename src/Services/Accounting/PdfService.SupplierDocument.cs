/*
 * Builds a PDF for one supplier document, such as a purchase order, invoice or payment, and
 * returns its bytes. It loads the document with its lines, supplier, currency and posted journal,
 * and works out whether the document is in the home currency. From that it picks the symbol,
 * decimals, number format and exchange rate. For a posted supplier payment it also gathers the
 * invoices the payment settled. It then lays out a header, a line table, totals, an optional
 * settlement table and a footer with QuestPDF, and renders the page into memory.
 */
using Microsoft.EntityFrameworkCore;
using Talnomex.Backend.Models;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Globalization;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        /// <summary>
        /// Does every database read before `Document.Create`, so the layout callbacks only read the
        /// local values gathered here. Throws if no supplier transaction has the given
        /// `DocumentId`.
        /// </summary>
        public async Task<byte[]> GenerateSupplierDocumentPdfAsync(Guid documentId)
        {
            // `PostedJournal.Lines` is included because the settlement lookup below filters those
            // journal lines in memory.
            var doc = await _context.SupplierTransactions
                .Include(t => t.Lines)
                .Include(t => t.Supplier)
                .Include(t => t.Currency)
                .Include(t => t.PostedJournal)
                    .ThenInclude(j => j.Lines)
                .FirstOrDefaultAsync(t => t.DocumentId == documentId);
            if (doc == null) throw new Exception("Supplier document not found");

            // With no company row saved, a fallback with only a name is used. Logo, banking
            // details and the footer then rely on that name.
            var company = await _context.CompanyInformation.FirstOrDefaultAsync()
                          ?? new CompanyInformation { CompanyName = "TalnoMex Solutions" };

            var homeCurrency = await _context.Currencies
                .FirstOrDefaultAsync(c => c.IsHome);

            // The document counts as home currency when it has no currency, its currency is
            // flagged home, or its currency id equals the home currency's id. Every home branch
            // below forces "R", "ZAR", 2 decimals and a rate of 1.
            var isHome = doc.Currency == null || doc.Currency.IsHome ||
                         (homeCurrency != null && doc.CurrencyId == homeCurrency.CurrencyId);
            var docSym = isHome ? "R" : (string.IsNullOrWhiteSpace(doc.Currency?.Symbol) ? "R" : doc.Currency.Symbol);
            var docCode = isHome ? "ZAR" : (string.IsNullOrWhiteSpace(doc.Currency?.Code) ? "ZAR" : doc.Currency.Code);
            // Foreign decimals are clamped to 0–4, so a currency stored with 6 places prints 4 and
            // one stored with -1 prints 0.
            var docDp = isHome ? 2 : (doc.Currency != null ? Math.Clamp(doc.Currency.DecimalPlaces, 0, 4) : 2);
            // A foreign document with a zero or negative rate falls back to 1, which keeps the
            // divisions and the `1m / exRate` below from dividing by zero.
            var exRate = !isHome && doc.ExchangeRate > 0 ? doc.ExchangeRate : 1m;

            var paymentSettlements = new List<(string Ref, DateTime Date, decimal DocAmt, decimal FxGainLoss)>();
            // Settlements are looked up only for supplier payments that have a posted journal.
            // Other documents leave the list empty, so the settlement table is never drawn for
            // them.
            if (doc.DocumentType == PurchaseDocumentType.SupplierPayment && doc.PostedJournalId.HasValue)
            {
                // Keeps the journal's credit lines that are memorandum-type accounts or are linked
                // to a supplier transaction. Lines described exactly "FX Rounding Difference" are
                // excluded, so they never yield a settlement row.
                var creditorLineIds = doc.PostedJournal?.Lines?
                    .Where(l => l.Credit > 0 && (l.AccountType == GeneralLedgerAccountType.Memorandum || (l.SupplierTransactionId != null && l.LineDescription != "FX Rounding Difference")))
                    .Select(l => l.JournalLineId).ToList() ?? new List<Guid>();

                if (creditorLineIds.Any())
                {
                    // Each allocation whose source is one of those credit lines is one settled
                    // invoice. The target line's journal supplies the invoice reference and date.
                    var settlements = await _context.Set<SubLedgerAllocation>()
                        .Include(a => a.TargetLine).ThenInclude(tl => tl.Journal)
                        .Where(a => creditorLineIds.Contains(a.SourceLineId))
                        .ToListAsync();
                    
                    foreach (var st in settlements)
                    {
                        // A missing target journal still gives a row, labelled "Supplier Invoice"
                        // and dated with the payment's own date.
                        var invRef = st.TargetLine?.Journal?.Reference ?? "Supplier Invoice";
                        var invDate = st.TargetLine?.Journal?.JournalDate ?? doc.DocumentDate;
                        // Foreign documents show the allocation's foreign amount when it is
                        // positive. Otherwise, and always for home documents, the home amount is
                        // shown.
                        var invAmt = !isHome && st.ForeignAmount > 0 ? st.ForeignAmount : st.Amount;
                        paymentSettlements.Add((invRef, invDate, invAmt, st.RealizedFxGainLoss));
                    }
                }
            }

            var resolvedLogoPath = ResolveCompanyLogoPath(company.LogoPath);

            // Extract VAT Rate dynamically from the document lines
            decimal vatRatePercentage = 15m; // Standard SA default fallback
            // With no lines the rate stays 15.
            if (doc.Lines != null && doc.Lines.Count > 0)
            {
                // The label uses the rate of the first line that carries VAT and a rate id. If no
                // line carries VAT the label shows 0%. If VAT exists only on lines without a rate
                // id, 15 stays.
                var line = doc.Lines.FirstOrDefault(l => (l.VatAmount != 0 || l.ForeignVatAmount != 0) && l.VatRateId.HasValue);
                if (line != null)
                {
                    var vatRate = await _context.VatRates.FindAsync(line.VatRateId.Value);
                    if (vatRate != null) vatRatePercentage = vatRate.Percentage;
                }
                else if (doc.Lines.All(l => l.VatAmount == 0 && l.ForeignVatAmount == 0))
                {
                    vatRatePercentage = 0m;
                }
            }

            // The document format groups thousands with a space and uses a comma decimal for home
            // documents and a point for foreign ones. 12345.6 prints "12 345,60" at home and "12
            // 345.60" in a two-decimal foreign currency.
            var docNfi = new NumberFormatInfo
            {
                NumberGroupSeparator = " ",
                NumberDecimalSeparator = isHome ? "," : ".",
                NumberDecimalDigits = docDp
            };
            // Always ZAR style with a comma decimal and 2 places. It is used only for the ZAR
            // total beneath a foreign document's totals.
            var zarNfi = new NumberFormatInfo
            {
                NumberGroupSeparator = " ",
                NumberDecimalSeparator = ",",
                NumberDecimalDigits = 2
            };

            // Decides whether the "Disc %" column exists. The column definitions, header and each
            // row below all test this same flag so their cell counts match.
            var hasDiscounts = doc.Lines != null && doc.Lines.Any(l => l.DiscountPercent > 0);

            // A foreign document whose foreign gross is non-zero shows its stored foreign totals.
            // If the foreign figure is zero, the home total is converted at the rate: TotalNet
            // 1850 at exRate 18.5 gives 100.00. Home documents show the home totals.
            var displayNet = !isHome && doc.ForeignTotalGross != 0
                ? doc.ForeignTotalNet
                : (!isHome && exRate > 0 && doc.TotalNet != 0 && doc.ForeignTotalNet == 0
                    ? Math.Round(doc.TotalNet / exRate, docDp)
                    : doc.TotalNet);
            var displayVat = !isHome && doc.ForeignTotalGross != 0
                ? doc.ForeignTotalVat
                : (!isHome && exRate > 0 && doc.TotalVat != 0 && doc.ForeignTotalVat == 0
                    ? Math.Round(doc.TotalVat / exRate, docDp)
                    : doc.TotalVat);
            var displayGross = !isHome && doc.ForeignTotalGross != 0
                ? doc.ForeignTotalGross
                : (!isHome && exRate > 0 && doc.TotalGross != 0 && doc.ForeignTotalGross == 0
                    ? Math.Round(doc.TotalGross / exRate, docDp)
                    : doc.TotalGross);

            // Everything inside this lambda only describes the layout. It runs when `GeneratePdf`
            // is called at the end.
            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Margin(50);
                    page.PageColor(Colors.White);
                    page.ContentFromLeftToRight();
                    page.DefaultTextStyle(x => x.FontSize(10).FontColor(Colors.Grey.Darken3));
                    page.Header().PaddingBottom(15).Row(row =>
                    {
                        // The logo file's existence is checked when rendering. A missing or
                        // unresolved path prints the company name in its place.
                        row.ConstantColumn(120).Height(70).AlignMiddle().Element(c =>
                        {
                            if (!string.IsNullOrEmpty(resolvedLogoPath) && System.IO.File.Exists(resolvedLogoPath))
                                c.Image(resolvedLogoPath);
                            else
                                c.Text(company.CompanyName ?? "").FontSize(16).Bold().FontColor(Colors.Blue.Medium);
                        });
                        // Shows the text from the document type's `GetDocumentTitle`, upper-cased.
                        row.RelativeItem().AlignRight().AlignMiddle().Text(doc.DocumentType.GetDocumentTitle().ToUpper())
                            .FontSize(28).Bold().FontColor(Colors.Blue.Medium);
                    });

                    page.Content().PaddingVertical(10).Column(col =>
                    {
                        col.Spacing(6);

                        col.Item().Row(row =>
                        {
                            row.RelativeItem(1).Text(t =>
                            {
                                t.Span("SUPPLIER\n").FontSize(9).Bold().FontColor(Colors.Blue.Medium);
                                t.Span(doc.Supplier?.Name ?? doc.SupplierCode ?? "Unknown").Bold().FontSize(13);
                            });
                            row.RelativeItem(1).AlignRight().Text(t =>
                            {
                                t.Span("DOCUMENT # ").Bold().FontSize(18);
                                t.Span(doc.DocumentNumber).FontSize(12);
                                // `Line("")` ends the current line, so each label and value pair
                                // sits on its own row.
                                t.Line("");
                                t.Span("Date: ").Bold(); t.Span(doc.DocumentDate.ToString("yyyy-MM-dd")); t.Line("");
                                if (doc.DueDate.HasValue)
                                {
                                    t.Span("Due: ").Bold().FontColor(Colors.Red.Medium);
                                    t.Span(doc.DueDate.Value.ToString("yyyy-MM-dd")).Bold().FontColor(Colors.Red.Medium);
                                    t.Line("");
                                }
                                if (!isHome)
                                {
                                    // Shows the reciprocal of the stored rate at 2 decimals with
                                    // the document's separators. A rate of 18.5 gives 1/18.5 ≈
                                    // 0.054, printed as "0.05".
                                    t.Span($"Exchange Rate: 1 ZAR = {FormatAmount(1m / exRate, 2)} {docCode}")
                                        .FontSize(9).Italic();
                                    t.Line("");
                                }
                            });
                        });

                        if (!string.IsNullOrWhiteSpace(doc.Reference))
                            col.Item().Text(t => { t.Span("Ref: ").Bold(); t.Span(doc.Reference); });

                        col.Item().PaddingTop(6).Table(table =>
                        {
                            // Four or five columns. Table cells fill left to right, so every row
                            // must add exactly one cell per column in this order or later cells
                            // shift into the wrong columns.
                            table.ColumnsDefinition(c =>
                            {
                                c.RelativeColumn(3f);
                                c.ConstantColumn(60);
                                if (hasDiscounts) c.ConstantColumn(55);
                                c.ConstantColumn(120);
                                c.ConstantColumn(120);
                            });

                            table.Header(h =>
                            {
                                h.Cell().Background(Colors.Blue.Medium).Padding(5).Text("Description").FontColor(Colors.White).FontSize(9).Bold();
                                h.Cell().Background(Colors.Blue.Medium).Padding(5).AlignRight().Text("Qty").FontColor(Colors.White).FontSize(9).Bold();
                                if (hasDiscounts) h.Cell().Background(Colors.Blue.Medium).Padding(5).AlignRight().Text("Disc %").FontColor(Colors.White).FontSize(9).Bold();
                                h.Cell().Background(Colors.Blue.Medium).Padding(5).AlignRight().Text("Unit Price").FontColor(Colors.White).FontSize(9).Bold();
                                h.Cell().Background(Colors.Blue.Medium).Padding(5).AlignRight().Text("Amount").FontColor(Colors.White).FontSize(9).Bold();
                            });

                            bool isPurchaseOrder = doc.DocumentType == PurchaseDocumentType.PurchaseOrder;
                            foreach (var line in doc.Lines)
                            {
                                // Purchase orders always show the home price and gross. Other
                                // documents prefer the foreign values when they are positive and
                                // fall back to home values. All are formatted with the document's
                                // format, whatever currency the figure is in.
                                var unitPrice = isPurchaseOrder ? line.PricePerUnit : (line.ForeignPricePerUnit > 0 ? line.ForeignPricePerUnit : line.PricePerUnit);
                                var grossAmt = isPurchaseOrder ? line.LineGross : (line.ForeignLineGross > 0 ? line.ForeignLineGross : line.LineGross);

                                table.Cell().Padding(4).Text(line.ItemDescription);
                                // Prints up to two decimals and drops trailing zeros: 2 prints "2"
                                // and 2.505 prints about "2.51".
                                table.Cell().Padding(4).AlignRight().Text(line.Quantity.ToString("0.##"));
                                if (hasDiscounts) table.Cell().Padding(4).AlignRight().Text(line.DiscountPercent > 0 ? line.DiscountPercent.ToString("0.##") + "%" : "-");
                                table.Cell().Padding(4).AlignRight().Text(FormatDocumentAmount(unitPrice));
                                table.Cell().Padding(4).AlignRight().Text(FormatDocumentAmount(grossAmt));
                            }
                        });

                        // The totals block is a right-aligned two-column table. Each label cell is
                        // followed by its value cell.
                        col.Item().AlignRight().Table(t =>
                        {
                            t.ColumnsDefinition(c => { c.ConstantColumn(120); c.ConstantColumn(100); });
                            t.Cell().PaddingTop(10).PaddingRight(4).Text("Net (s/total)").FontSize(8).Bold();
                            t.Cell().PaddingTop(10).PaddingLeft(4).AlignRight().Text(FormatDocumentAmount(displayNet)).FontSize(9);
                            // The VAT rate shown is the one found above, not a rate derived from
                            // the totals.
                            t.Cell().PaddingRight(4).Text($"VAT ({vatRatePercentage:0.##}%)").FontSize(8).Bold();
                            t.Cell().PaddingLeft(4).AlignRight().Text(FormatDocumentAmount(displayVat)).FontSize(9);
                            t.Cell().BorderTop(1).BorderColor(Colors.Grey.Medium).PaddingTop(4).PaddingBottom(4).PaddingRight(4).Text("TOTAL").FontSize(9).Bold();
                            t.Cell().BorderTop(1).BorderColor(Colors.Grey.Medium).PaddingTop(4).PaddingBottom(4).PaddingLeft(4).AlignRight().Text(FormatDocumentAmount(displayGross)).FontSize(9);
                            
                            // Foreign documents with a positive home gross add the home total,
                            // formatted with the fixed ZAR format: 1850 prints "R 1 850,00".
                            if (!isHome && doc.TotalGross > 0)
                            {
                                t.Cell().PaddingRight(4).Text("Total Amount (ZAR)").FontSize(8).Bold().FontColor(Colors.Grey.Medium);
                                t.Cell().PaddingLeft(4).AlignRight().Text($"R {doc.TotalGross.ToString("N2", zarNfi)}").FontSize(9).FontColor(Colors.Grey.Medium);
                            }
                        });
                        
                        // Needs both a supplier payment and at least one settlement, so a payment
                        // with no allocations shows no empty table.
                        if (doc.DocumentType == Models.PurchaseDocumentType.SupplierPayment && paymentSettlements.Count > 0)
                        {
                            col.Item().PaddingTop(10).Table(table =>
                            {
                                table.ColumnsDefinition(c =>
                                {
                                    c.RelativeColumn(2f);
                                    c.RelativeColumn();
                                    c.RelativeColumn(1.3f);
                                    c.RelativeColumn(1.2f);
                                });

                                table.Header(h =>
                                {
                                    h.Cell().Background(Colors.Blue.Medium).Padding(5).Text("Settled Invoice").FontColor(Colors.White).FontSize(9).Bold();
                                    h.Cell().Background(Colors.Blue.Medium).Padding(5).AlignRight().Text("Date").FontColor(Colors.White).FontSize(9).Bold();
                                    h.Cell().Background(Colors.Blue.Medium).Padding(5).AlignRight().Text("Document Amt").FontColor(Colors.White).FontSize(9).Bold();
                                    h.Cell().Background(Colors.Blue.Medium).Padding(5).AlignRight().Text("FX Gain/Loss").FontColor(Colors.White).FontSize(9).Bold();
                                });

                                foreach (var s in paymentSettlements)
                                {
                                    table.Cell().Padding(4).Text(s.Ref);
                                    table.Cell().Padding(4).AlignRight().Text(s.Date.ToString("yyyy-MM-dd"));
                                    table.Cell().Padding(4).AlignRight().Text(FormatDocumentAmount(s.DocAmt));
                                    // Home payments show each realised FX gain or loss in green
                                    // with "+" when zero or positive, else in red. Foreign
                                    // payments show the home equivalent instead: DocAmt 100 at
                                    // 18.5 gives "(R 1 850.00)", using the document's point
                                    // decimal.
                                    if (isHome)
                                    {
                                        table.Cell().Padding(4).AlignRight().Text(s.FxGainLoss >= 0 ? "+" + FormatAmount(s.FxGainLoss, 2) : FormatAmount(s.FxGainLoss, 2)).FontColor(s.FxGainLoss >= 0 ? Colors.Green.Medium : Colors.Red.Medium);
                                    }
                                    else
                                    {
                                        var zarAmount = Math.Round(s.DocAmt * exRate, 2);
                                        table.Cell().Padding(4).AlignRight().Text($"(R {FormatAmount(zarAmount, 2)})").FontColor(Colors.Grey.Medium).FontSize(8);
                                    }
                                }
                            });
                        }
                    });

                    page.Footer().Column(footerCol =>
                    {
                        // Terms are printed only when they have visible text.
                        if (!string.IsNullOrWhiteSpace(doc.TermsAndConditions))
                        {
                            footerCol.Item().PaddingBottom(10).Text("Terms & Conditions:").FontSize(8).Bold().FontColor(Colors.Grey.Darken2);
                            footerCol.Item().PaddingBottom(15).Text(doc.TermsAndConditions).FontSize(7).FontColor(Colors.Grey.Darken1);
                        }
                        
                        footerCol.Item().AlignCenter().Text(x =>
                        {
                            // Banking details are shown when present, otherwise the company name,
                            // then a page number for each rendered page.
                            x.Span(company.BankingDetails ?? company.CompanyName).FontSize(8);
                            x.Span("  |  ").FontSize(8).FontColor(Colors.Grey.Medium);
                            x.Span("Page ").FontSize(8).FontColor(Colors.Grey.Medium);
                            x.CurrentPageNumber().FontSize(8).FontColor(Colors.Grey.Medium);
                        });
                    });
                });
            });

            // The PDF is rendered into memory and copied out as a byte array. The stream is
            // disposed when the method returns.
            using var stream = new MemoryStream();
            document.GeneratePdf(stream);
            return stream.ToArray();

            // Local functions capture `docNfi`, so every amount shares the document's separators.
            // Plain "N" takes its digit count from `docDp`.
            string FormatDocumentAmount(decimal amount) => amount.ToString("N", docNfi);
            // Same separators as the document amounts, but with an explicit digit count. It is
            // used for the rate line and the FX and ZAR columns.
            string FormatAmount(decimal amount, int dp) => amount.ToString($"N{dp}", docNfi);
        }
    }
}
