/*
 * Builds a PDF for one customer transaction (a quotation, a receipt or, for any other type, a tax
 * invoice) and returns it as a byte array. GenerateSalesDocumentPdfAsync loads the transaction
 * with its customer, currency, price list and warehouse movements, reads the first settings row
 * for branding, and for receipts joins the allocations to the invoices they settle. It then works
 * out one set of currency values (isHome, docCode, exRate, displayGross) that every later section
 * reads, and lays out header, content and footer with QuestPDF. NumberToWords and the four static
 * style helpers are called only while that layout is built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Accounting
{
    /// <summary>
    /// Turns one stored transaction into PDF bytes; the database context passed to the constructor
    /// is its only dependency and is shared by every query in a call.
    /// </summary>
    public class PdfService : IPdfService
    {
        /// <summary>
        /// Used for the transaction, settings and allocation queries; the service never disposes
        /// it, so its lifetime belongs to whoever supplies it.
        /// </summary>
        private readonly AppDbContext _context;

        public PdfService(AppDbContext context)
        {
            // QuestPDF.Settings is static, so setting the licence here applies to the whole
            // process and must happen before any Document.Create call; each construction sets the
            // same value again.
            _context = context;
            
            // Set QuestPDF Community Licence
            QuestPDF.Settings.License = LicenseType.Community;
        }

        /// <summary>
        /// Spells the whole-number part of a value in upper-case English by splitting it into
        /// billion, million, thousand and unit blocks of three digits. The cast to long truncates
        /// toward zero, so 1234.56 becomes ONE THOUSAND TWO HUNDRED THIRTY FOUR and the cents never
        /// appear. A decimal beyond the range of long makes the cast throw OverflowException.
        /// </summary>
        private string NumberToWords(decimal numberValue)
        {
            // Indexed directly by a value from 0 to 19, so index 0 maps to an empty string and a
            // block with no units adds no word.
            string[] units = { "", "ONE", "TWO", "THREE", "FOUR", "FIVE", "SIX", "SEVEN", "EIGHT", "NINE", "TEN", "ELEVEN", "TWELVE", "THIRTEEN", "FOURTEEN", "FIFTEEN", "SIXTEEN", "SEVENTEEN", "EIGHTEEN", "NINETEEN" };
            // Indexed by the tens digit; slots 0 and 1 stay empty because values below 20 are read
            // from units instead.
            string[] tens = { "", "", "TWENTY", "THIRTY", "FORTY", "FIFTY", "SIXTY", "SEVENTY", "EIGHTY", "NINETY" };

            // Spells a block from 1 to 999 and returns a trailing space so the scale word can be
            // appended straight after it. For 234: the hundreds digit gives "TWO HUNDRED ", n
            // becomes 34, and 34 falls into the tens branch as "THIRTY FOUR ".
            string ConvertBlock(long n)
            {
                // A zero block gives nothing, so a value such as 1000000 prints no words for its
                // empty lower blocks.
                if (n == 0) return "";
                string res = "";
                if (n >= 100)
                {
                    res += units[n / 100] + " HUNDRED ";
                    n %= 100;
                }
                // Values 1 to 19 have their own words, so they skip the tens split; after the
                // hundreds step, 112 leaves 12 and prints TWELVE rather than TEN TWO.
                if (n < 20)
                {
                    res += units[n] + " ";
                }
                else
                {
                    res += tens[n / 10] + " " + (n % 10 > 0 ? units[n % 10] : "") + " ";
                }
                return res;
            }

            // Each division below takes the highest remaining block and each modulo keeps the
            // rest, so the blocks are read from most to least significant.
            long l = (long)numberValue;
            string result = "";

            long billions = l / 1000000000;
            l %= 1000000000;

            long millions = l / 1000000;
            l %= 1000000;

            long thousands = l / 1000;
            l %= 1000;

            // What is left after removing thousands is the last block of 0 to 999, even though the
            // variable is called hundreds.
            long hundreds = l;

            // A block is written only when it is non-zero, so 1000005 gives ONE MILLION FIVE with
            // no THOUSAND word.
            if (billions > 0)
                result += ConvertBlock(billions) + "BILLION ";

            if (millions > 0)
                result += ConvertBlock(millions) + "MILLION ";

            if (thousands > 0)
                result += ConvertBlock(thousands) + "THOUSAND ";

            if (hundreds > 0)
                result += ConvertBlock(hundreds);

            // Trim strips the trailing space every block leaves behind; when every block is zero
            // the string is empty and ZERO is returned, so 0 and 0.75 both read ZERO.
            result = result.Trim();
            return string.IsNullOrEmpty(result) ? "ZERO" : result;
        }

        /// <summary>
        /// Loads the transaction, works out the display currency values once, gathers receipt
        /// settlements when needed, then renders a single A4 page into a memory stream. The
        /// QuestPDF layout closures read the local variables captured here, so every figure they
        /// print must be computed before Document.Create is called.
        /// </summary>
        public async Task<byte[]> GenerateSalesDocumentPdfAsync(int id)
        {
            // The Include calls load the navigation properties the layout reads (Customer,
            // Currency, WarehouseMovements) in the same query, so those parts are filled in before
            // rendering starts.
            var doc = await _context.CustomerTransactions
                .Include(d => d.Customer)
                .Include(d => d.Currency)
                .Include(d => d.PriceList)
                .Include(d => d.WarehouseMovements)
                .FirstOrDefaultAsync(d => d.Id == id);

            // An unknown id returns an empty array rather than throwing, so callers have to check
            // the length to tell a missing document from a real PDF.
            if (doc == null) return Array.Empty<byte>();

            // A null movements collection becomes an empty list, which sends non-receipt documents
            // to the single summary row in the line table.
            var lines = doc.WarehouseMovements ?? new List<WarehouseMovement>();

            // 1. Load System Settings for Branding (Dynamic)
            var sysSettings = await _context.SalesSettings.OrderBy(s => s.SettingId).FirstOrDefaultAsync();
            // Each company field falls back to a fixed placeholder when no settings row exists or
            // the field is null; an empty string in the row is kept as it is and prints blank.
            var companyName = sysSettings?.CompanyName ?? "Contoso Accounting";
            var companyAddress = sysSettings?.CompanyAddress ?? "1 Sample Street, Example Park\nSample City 0000";
            var companyContact = sysSettings?.CompanyContact ?? "+27 00 000 0000";
            var companyEmail = sysSettings?.CompanyEmail ?? "finance@contoso.example";
            var companyVat = sysSettings?.CompanyVatNumber ?? "0000 000 000";
            var companyReg = sysSettings?.CompanyRegNumber ?? "0000/000000/00";

            // 2. Resolve Multi-Currency Symbol & Details
            var sym = doc.Currency?.CurrencySymbol ?? doc.Currency?.CurrencyCode ?? "R";
            if (sym.ToUpper() == "ZAR") sym = "R";

            // A document counts as home currency when CurrencyId is 1 or the stored rate is at
            // most 1.0001. A foreign document at rate 18.5 is not home; one whose rate is 0 or 1
            // is treated as home whatever its currency.
            bool isHome = doc.CurrencyId == 1 || doc.ExchangeRate <= 1.0001m;
            // Home documents are always labelled ZAR; foreign ones use the currency code in upper
            // case, or CUR when the code is blank. This code heads the rate, total and applied
            // columns.
            string docCode = isHome ? "ZAR" : (string.IsNullOrWhiteSpace(doc.Currency?.CurrencyCode) ? "CUR" : doc.Currency!.CurrencyCode.ToUpper());
            // A rate at or below 0.0001 is replaced by 1, so the divisions below never divide by
            // zero; with that guard a foreign document's Amount is shown unchanged.
            decimal exRate = doc.ExchangeRate <= 0.0001m ? 1.0000m : doc.ExchangeRate;
            // Home documents show GrossAmount, and foreign documents show Amount divided by the
            // rate. This one value feeds the receipt table, the footer totals and the amount in
            // words, so changing it changes all three.
            decimal displayGross = isHome ? doc.GrossAmount : doc.Amount / exRate;

            // Fetch allocations clean from the database
            var receiptSettlements = new List<(string InvoiceNo, DateTime InvoiceDate, decimal Applied, decimal Rate)>();
            // Settlement rows are built only for receipts; for every other document type the list
            // stays empty and the settled-invoices table is never drawn.
            if (doc.DocumentType == SalesDocumentType.Receipt)
            {
                // Joins the receipt's allocation rows to the invoices they point at and runs as
                // one database query; an allocation whose InvoiceId matches no transaction is
                // dropped by the inner join.
                var allocations = await _context.CustomerTransactionAllocations
                    .Where(a => a.ReceiptId == doc.Id)
                    .Join(_context.CustomerTransactions,
                        a => a.InvoiceId,
                        inv => inv.Id,
                        (a, inv) => new
                        {
                            InvoiceNumber = inv.DocumentNumber,
                            InvoiceDate = inv.DocumentDate,
                            InvNumber = inv.InvoiceNumber,
                            FacNumber = inv.FacNumber,
                            GrossAmount = inv.GrossAmount,
                            Amount = inv.Amount,
                            AllocatedAmount = a.AllocatedAmount
                        }).ToListAsync();

                // With no allocation rows, one row is made from the receipt's own fields so the
                // settled table is never empty for a receipt.
                if (allocations.Count == 0)
                {
                    // Backwards compatible fallback mapping for legacy receipts
                    var fbInv = doc.Fac ?? doc.Invnumber ?? "-";
                    // This anonymous object has the same property names, types and order as the
                    // one the query projects, so C# treats it as the same type and the Add call
                    // compiles; changing any property in either place breaks that.
                    allocations.Add(new
                    {
                        InvoiceNumber = fbInv,
                        InvoiceDate = doc.InvoiceDate ?? doc.DocumentDate,
                        InvNumber = doc.Invnumber,
                        FacNumber = doc.Fac,
                        GrossAmount = isHome ? doc.GrossAmount : doc.Amount,
                        Amount = isHome ? doc.Amount : doc.Amount,  // In legacy backend configurations, Amount is always written in Home Currency (ZMW/ZAR)
                        AllocatedAmount = isHome ? doc.Amount : doc.Amount
                    });
                }

                // Turns each allocation into one display tuple in the order returned, which is the
                // order the settlement rows appear on the page.
                foreach (var row in allocations)
                {
                    decimal rate = row.GrossAmount >= 0 ? Math.Abs(row.Amount / (row.GrossAmount != 0 ? row.GrossAmount : 1)) : 1.0m;
                    
                    // In legacy databases, doc.Amount is stored in Home Currency (ZMW).
                    // Therefore, we must scale down by the exchange rate to match the Customer Currency (ZAR) display.
                    decimal displayAmount = isHome 
                        ? row.AllocatedAmount 
                        : (exRate > 0.0001m ? row.AllocatedAmount / exRate : row.AllocatedAmount);

                    // Starts with the InvNumber field, or a dash when it is null.
                    string displayNum = row.InvNumber ?? "-";
                    // When FacNumber is set, the InvoiceNumber field replaces it; for joined rows
                    // that field holds the invoice's DocumentNumber.
                    if (!string.IsNullOrEmpty(row.FacNumber))
                    {
                        displayNum = row.InvoiceNumber;
                    }

                    receiptSettlements.Add((displayNum, row.InvoiceDate, displayAmount, rate));
                }
            }

            // hasLogo is decided only by whether the returned array is null, and it then decides
            // both whether the image is drawn and how wide the company block is.
            byte[] logoBytes = await EmbeddedAssetsService.GetLogoBytesAsync(sysSettings?.CompanyLogoPath);
            bool hasLogo = logoBytes != null;

            // 3. Design document with realistic layout scaling
            var pdfStream = new MemoryStream();
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    // A fixed A4 page with 40-point margins; QuestPDF moves Content that overflows
                    // onto further pages while repeating the same header and footer.
                    page.Size(PageSizes.A4);
                    page.Margin(40);
                    page.DefaultTextStyle(x => x.FontSize(10).FontFamily(Fonts.Arial));

                    // Header
                    page.Header().Element(header =>
                    {
                        header.Row(row =>
                        {
                            row.RelativeItem().Column(col =>
                            {
                                col.Item().Grid(grid =>
                                {
                                    grid.Columns(3);
                                    // The grid has three columns: with a logo the company block
                                    // takes two and the image the third, without one the block
                                    // spans all three.
                                    grid.Item(hasLogo ? 2 : 3).Column(nameAddressCol =>
                                    {
                                        nameAddressCol.Item().Text(companyName).FontSize(18).Bold().FontColor("1E293B");
                                        // Splits on Windows or Unix line breaks and drops empty
                                        // pieces, so blank lines in the stored address do not
                                        // leave gaps.
                                        foreach (var line in companyAddress.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                                        {
                                            nameAddressCol.Item().Text(line.Trim()).FontSize(8).FontColor(Colors.Grey.Medium);
                                        }
                                        nameAddressCol.Item().Text($"Tel: {companyContact} | {companyEmail}").FontSize(8).FontColor(Colors.Grey.Medium);
                                        nameAddressCol.Item().Text($"VAT: {companyVat} | Reg: {companyReg}").FontSize(8).FontColor(Colors.Grey.Medium);
                                    });
                                    if (hasLogo)
                                    {
                                        // FitArea scales the image to fit its cell, so logos of
                                        // any size fit in one grid column.
                                        grid.Item(1).AlignRight().AlignCenter().Image(logoBytes).FitArea();
                                    }
                                });
                            });

                            // A fixed 20-point gap between the company block and the document
                            // title.
                            row.ConstantItem(20);

                            row.RelativeItem().Column(col =>
                            {
                                // Quotation and Receipt get their own title; every other document
                                // type, including any added later, prints TAX INVOICE.
                                col.Item().Text(doc.DocumentType == SalesDocumentType.Quotation ? "QUOTATION" : (doc.DocumentType == SalesDocumentType.Receipt ? "RECEIPT" : "TAX INVOICE")).FontSize(24).Bold().FontColor("0D6EFD");
                                // The subtitle uses the same three-way choice, with receipts
                                // checked first here, so any type that is neither gets the invoice
                                // wording.
                                col.Item().Text(doc.DocumentType == SalesDocumentType.Receipt ? "Payment Confirmation Voucher" : (doc.DocumentType == SalesDocumentType.Quotation ? "Commercial Estimate" : "Operating Tax Voucher")).FontSize(9).Italic().FontColor("64748B");
                            });
                        });
                    });

                    // Vertical padding separates the content from the header and footer;
                    // everything below is one column of stacked items.
                    page.Content().PaddingVertical(20).Column(col =>
                    {
                        // Card-based Header layout for document meta
                        col.Item().Row(row =>
                        {
                            // Left Card (Billing Details)
                            row.RelativeItem(3).Border(0.5f).BorderColor("E2E8F0").Background(Colors.White).Row(cardRow =>
                            {
                                // A 4-point coloured strip drawn as its own fixed-width item gives
                                // the card its left accent; the same pattern is used for the
                                // receipt and total cards.
                                cardRow.ConstantItem(4).Background("0D6EFD");
                                cardRow.RelativeItem(1).Background("F8FAFC").Padding(8).Column(c =>
                                {
                                    // Receipts label the customer as the payer; all other types
                                    // use the billing label.
                                    c.Item().Text(doc.DocumentType == SalesDocumentType.Receipt ? "RECEIVED FROM" : "BILL TO").FontSize(7).SemiBold().FontColor(Colors.Grey.Medium);
                                    // A missing Customer prints a placeholder instead of failing,
                                    // since the navigation may be null.
                                    c.Item().PaddingTop(2).Text(doc.Customer?.CustomerName ?? "Unknown Customer").FontSize(10.5f).Bold().FontColor("1E293B");
                                    if (!string.IsNullOrEmpty(doc.Customer?.AddressInformation))
                                    {
                                        // The address is split the same way as the company
                                        // address, so each stored line becomes its own text item.
                                        foreach (var line in doc.Customer.AddressInformation.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
                                        {
                                            c.Item().Text(line.Trim()).FontSize(8).FontColor(Colors.Grey.Darken3);
                                        }
                                    }
                                    // Shows a dash when the customer or its VAT number is missing
                                    // or empty.
                                    c.Item().Text(!string.IsNullOrEmpty(doc.Customer?.VatNumber) ? $"VAT No: {doc.Customer.VatNumber}" : "VAT No: -").FontSize(8.0f).FontColor(Colors.Grey.Darken3);
                                });
                            });

                            // Sets the gap between the billing card and the meta column; the 3:2
                            // relative weights decide their widths.
                            row.Spacing(20);

                            // Right Card (Meta Reference Details)
                            row.RelativeItem(2).AlignRight().Column(metaCol =>
                            {
                                metaCol.Item().AlignRight().Text(x =>
                                {
                                    x.Span("Number: ").FontSize(8.5f).Bold().FontColor(Colors.Grey.Darken3);
                                    x.Span(doc.DocumentNumber).FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                                });
                                metaCol.Item().AlignRight().Text(x =>
                                {
                                    x.Span("Date: ").FontSize(8.5f).Bold().FontColor(Colors.Grey.Darken3);
                                    // Dates on this page use the day/month/year pattern.
                                    x.Span($"{doc.DocumentDate:dd/MM/yyyy}").FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                                });
                                // Due date, expiry date and reference print only when present, so
                                // the meta column has as few or as many lines as the document has
                                // data.
                                if (doc.DueDate.HasValue)
                                {
                                    metaCol.Item().AlignRight().Text(x =>
                                    {
                                        x.Span("Due Date: ").FontSize(8.5f).Bold().FontColor(Colors.Grey.Darken3);
                                        x.Span($"{doc.DueDate.Value:dd/MM/yyyy}").FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                                    });
                                }
                                if (doc.ExpiryDate.HasValue)
                                {
                                    metaCol.Item().AlignRight().Text(x =>
                                    {
                                        x.Span("Valid Until: ").FontSize(8.5f).Bold().FontColor(Colors.Grey.Darken3);
                                        x.Span($"{doc.ExpiryDate.Value:dd/MM/yyyy}").FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                                    });
                                }
                                if (!string.IsNullOrEmpty(doc.Reference))
                                {
                                    metaCol.Item().AlignRight().Text(x =>
                                    {
                                        x.Span("Ref: ").FontSize(8.5f).Bold().FontColor(Colors.Grey.Darken3);
                                        x.Span(doc.Reference).FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                                    });
                                }
                                metaCol.Item().AlignRight().Text(x =>
                                {
                                    x.Span("Currency: ").FontSize(8.5f).Bold().FontColor(Colors.Grey.Darken3);
                                    // Home documents print a fixed label; foreign ones show the
                                    // code, symbol and the guarded rate to four decimals, e.g. CUR
                                    // (X) @ 18.5000.
                                    x.Span(isHome ? "ZAR (R)" : $"{docCode} ({sym}) @ {exRate:N4}").FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                                });
                                // An empty text item adds one blank line of spacing below the meta
                                // details.
                                metaCol.Item().AlignRight().Text("");
                            });
                        });


                        // Transaction Content Line Items or Allocations
                        if (doc.DocumentType == SalesDocumentType.Receipt)
                        {
                            // Display Receipt/Payment settlements using card layout
                            col.Item().Border(0.5f).BorderColor("E2E8F0").Row(row =>
                            {
                                // A green accent strip marks the receipt card, unlike the blue
                                // used on invoice cards.
                                row.ConstantItem(4).Background("10B981");
                                row.RelativeItem(1).Background("ECFDF5").Padding(12).Column(layout =>
                                {
                                    layout.Item().Text("PAYMENT SETTLEMENT STATEMENT").FontSize(11).Bold().FontColor("047857");
                                    layout.Item().PaddingTop(8).Table(table =>
                                    {
                                        table.ColumnsDefinition(columns =>
                                        {
                                            // Both receipt tables use the same 3:3:2 column
                                            // weights, so their amount columns line up.
                                            columns.RelativeColumn(3f);
                                            columns.RelativeColumn(3f);
                                            columns.RelativeColumn(2f);
                                        });

                                        table.Header(header =>
                                        {
                                            header.Cell().Element(HStyle).Text("PAYMENT DESCRIPTION");
                                            header.Cell().Element(HStyle).Text("REFERENCE");
                                            header.Cell().Element(HStyle).AlignRight().Text($"AMOUNT ({docCode})");
                                        });

                                        // Uses the description when it has text; otherwise builds
                                        // a label from the document number.
                                        table.Cell().Element(RStyle).Text(string.IsNullOrWhiteSpace(doc.Description) ? $"Customer Receipt {doc.DocumentNumber}" : doc.Description);
                                        table.Cell().Element(RStyle).Text(doc.Reference ?? "-");
                                        // Shows displayGross, the same figure as the footer; the
                                        // settlement rows below come from the allocations and are
                                        // not summed against it.
                                        table.Cell().Element(RStyle).AlignRight().Text($"{displayGross:N2}");
                                    });
                                });
                            });

                            // Allocation details (Invoices settled, if present)
                            col.Item().PaddingTop(10).Text("SETTLED INVOICES & OFFSETS").FontSize(10).Bold().FontColor(Colors.Grey.Darken3);
                            // One row per entry in receiptSettlements, each with its number, date
                            // and amount already converted to the display currency.
                            col.Item().PaddingTop(8).Table(allocTable =>
                            {
                                allocTable.ColumnsDefinition(columns =>
                                {
                                    columns.RelativeColumn(3f);
                                    columns.RelativeColumn(3f);
                                    columns.RelativeColumn(2f);
                                });

                                allocTable.Header(header =>
                                {
                                    header.Cell().Element(SettledHeaderStyle).Text("INVOICE NO");
                                    header.Cell().Element(SettledHeaderStyle).Text("INVOICE DATE");
                                    header.Cell().Element(SettledHeaderStyle).AlignRight().Text($"APPLIED ({docCode})");
                                });

                                foreach (var row in receiptSettlements)
                                {
                                    allocTable.Cell().Element(SettledRowStyle).Text(row.InvoiceNo);
                                    // Dates are formatted with the same day/month/year pattern as
                                    // the header.
                                    allocTable.Cell().Element(SettledRowStyle).Text($"{row.InvoiceDate:dd/MM/yyyy}");
                                    allocTable.Cell().Element(SettledRowStyle).AlignRight().Text($"{row.Applied:N2}");
                                }
                            });
                        }
                        else
                        {
                            // Standard Sales Invoice / Quotation Line Items Table
                            col.Item().PaddingTop(10).Text("TRANSACTION DETAILS").FontSize(10).Bold().FontColor(Colors.Grey.Darken3);
                            // Seven columns: code and details share the free width 1:3.2, while
                            // quantity, rate, discount, tax and total have fixed widths in points.
                            col.Item().PaddingTop(8).Table(table =>
                            {
                                table.ColumnsDefinition(columns =>
                                {
                                    columns.RelativeColumn(1f); // Code
                                    columns.RelativeColumn(3.2f); // Details
                                    columns.ConstantColumn(40); // Qty
                                    columns.ConstantColumn(75); // Unit/Rate
                                    columns.ConstantColumn(65); // Discount
                                    columns.ConstantColumn(45); // Tax
                                    columns.ConstantColumn(85); // Total
                                });

                                table.Header(header =>
                                {
                                    header.Cell().Element(HStyle).Text("CODE");
                                    header.Cell().Element(HStyle).Text("ITEM DESCRIPTION");
                                    header.Cell().Element(HStyle).Text("QTY");
                                    header.Cell().Element(HStyle).Text($"RATE ({docCode})");
                                    header.Cell().Element(HStyle).AlignRight().Text("DISC");
                                    header.Cell().Element(HStyle).AlignRight().Text("TAX");
                                    header.Cell().Element(HStyle).AlignRight().Text($"TOTAL ({docCode})");
                                });

                                // With no movement lines, one summary row stands in for the whole
                                // document.
                                if (lines.Count == 0)
                                {
                                    // Home documents split the summary into Amount plus Tax.
                                    // Foreign documents show displayGross as the net figure and
                                    // zero VAT, matching the footer totals.
                                    var displayNet = isHome ? doc.Amount : displayGross;
                                    var displayTax = isHome ? doc.Tax : 0m;

                                    table.Cell().Element(RStyle).Text("-");
                                    table.Cell().Element(RStyle).Text(string.IsNullOrWhiteSpace(doc.Description) ? "Consolidated Commercial Invoice" : doc.Description);
                                    table.Cell().Element(RStyle).Text("1.00");
                                    table.Cell().Element(RStyle).Text($"{displayNet:N2}");
                                    // Discount on the summary row is printed as a fixed 0.00
                                    // rather than read from the document.
                                    table.Cell().Element(RStyle).AlignRight().Text("0.00");
                                    table.Cell().Element(RStyle).AlignRight().Text($"{displayTax:N2}");
                                    table.Cell().Element(RStyle).AlignRight().Text($"{displayNet + displayTax:N2}");
                                }
                                else
                                {
                                    // Each movement line is converted on its own; the footer does
                                    // not add these rows up, so line totals and footer totals come
                                    // from separate fields.
                                    foreach (var l in lines)
                                    {
                                        // Classic ERP/Xero correction:
                                        // Standard Unit Price (Rate) is Net of Tax, while LineTotal is VAT-inclusive Gross.
                                        // To isolate the pure Net of Tax (Rate) in both currencies, we calculate it cleanly
                                        // from the Home Currency RowTotal and scale it down by the True Exchange Rate:
                                        decimal lineRateNet = (l.RowTotal - l.TaxAmount) / (l.Qty != 0 ? l.Qty : 1);
                                        // Foreign documents divide the net unit rate by exRate: 50
                                        // at rate 18.5 shows as 2.70.
                                        decimal displayRateNet = isHome ? lineRateNet : (exRate > 0.0001m ? lineRateNet / exRate : lineRateNet);

                                        // The discount is scaled the same way, so every money
                                        // column on a foreign line is divided by the same rate.
                                        decimal lineDisc = isHome ? l.DiscountAmount : (exRate > 0.0001m ? l.DiscountAmount / exRate : l.DiscountAmount);
                                        
                                        // Calculate pure line tax exclusively from RowTotal in home currency,
                                        // scaled down by the True Exchange Rate to match Customer Currency entirely.
                                        decimal lineTax = isHome ? l.TaxAmount : (exRate > 0.0001m ? l.TaxAmount / exRate : l.TaxAmount);
                                        
                                        // RowTotal is printed as the line total, so the tax it
                                        // already contains is not added again.
                                        decimal lineTotalGross = isHome ? l.RowTotal : (exRate > 0.0001m ? l.RowTotal / exRate : l.RowTotal);

                                        // Prints the SKU, then the product code, then a dash.
                                        table.Cell().Element(RStyle).Text(l.Sku ?? l.ProductCode ?? "-");
                                        // Picks the first description with text, from customer
                                        // description to long description to movement description,
                                        // ending with a default label.
                                        var descText = !string.IsNullOrWhiteSpace(l.CustomerDescription) ? l.CustomerDescription : 
                                                       !string.IsNullOrWhiteSpace(l.LongDescription) ? l.LongDescription : 
                                                       l.MvtDescription ?? "Inventory item line";
                                        
                                        table.Cell().Element(RStyle).DefaultTextStyle(x => x.FontColor(Colors.Grey.Darken3)).Text(descText);
                                        // Quantity uses a fixed two-decimal format without group
                                        // separators, unlike the N2 money columns.
                                        table.Cell().Element(RStyle).Text($"{l.Qty:0.00}");
                                        table.Cell().Element(RStyle).Text($"{displayRateNet:N2}");
                                        table.Cell().Element(RStyle).AlignRight().Text($"{lineDisc:N2}");
                                        table.Cell().Element(RStyle).AlignRight().Text($"{lineTax:N2}");
                                        // Only the line total is coloured and bold, so it stands
                                        // out from the other columns.
                                        table.Cell().Element(RStyle).AlignRight().Text($"{lineTotalGross:N2}").FontColor("0D6EFD").Bold();
                                    }
                                }
                            });
                        }
                    });

                    // Footer with prominent bold tax card totals
                    page.Footer().PaddingTop(12).Element(footer =>
                    {
                        // The footer has a notes column weighted 2 and a totals card weighted 1,
                        // separated by a fixed 20-point gap.
                        footer.Row(row =>
                        {
                            // Left: Notes and Bank details
                            row.RelativeItem(2).Column(col =>
                            {
                                // Both notes are fixed text; unlike the header, nothing here reads
                                // from the settings row.
                                col.Item().Text("Thank you for doing business with Contoso. Our team appreciates your trust.").FontSize(8).FontColor(Colors.Grey.Darken3);
                                col.Item().PaddingTop(4).Text("Payment must reference the invoice number upon settlement.").FontSize(7).FontColor(Colors.Grey.Medium);
                            });

                            row.ConstantItem(20);

                            // Right: Prominent bold tax card
                            row.RelativeItem().Border(0.5f).BorderColor("E2E8F0").Row(taxRow =>
                            {
                                taxRow.ConstantItem(4).Background("0D6EFD");
                                taxRow.RelativeItem().Background(Colors.White).Padding(8).Column(taxCol =>
                                {
                                    // Receipts show the received value and its words; all other
                                    // types show the sub-total, VAT and grand total breakdown.
                                    if (doc.DocumentType == SalesDocumentType.Receipt)
                                    {
                                        taxCol.Item().Row(r =>
                                        {
                                            r.RelativeItem().Text("Gross Receipt Value:").FontSize(7).Bold().FontColor(Colors.Grey.Darken3);
                                            // The symbol comes from the currency resolution above
                                            // and is printed before the N2 value, with a space
                                            // between them.
                                            r.ConstantItem(80).AlignRight().Text($"{sym} {displayGross:N2}").FontSize(8).Bold().FontColor(Colors.Grey.Darken4);
                                        });
                                        taxCol.Item().Row(r =>
                                        {
                                            r.RelativeItem().Text("Amount in Words:").FontSize(7).Bold().FontColor(Colors.Grey.Darken3);
                                            // The words come from NumberToWords, so only the whole
                                            // units of displayGross are spelled out; the 160-point
                                            // cell is wider than the 80-point amount cells to fit
                                            // long phrases.
                                            r.ConstantItem(160).AlignRight().Text($"{NumberToWords(displayGross)}").FontSize(7).Italic().FontColor(Colors.Grey.Darken4);
                                        });
                                        taxCol.Item().PaddingTop(4).Row(r =>
                                        {
                                            r.RelativeItem().Text("AMOUNT RECEIVED:").FontSize(8).Bold().FontColor("1E293B");
                                            // The same displayGross value repeats as the
                                            // highlighted final line, so both receipt figures
                                            // always match.
                                            r.ConstantItem(80).AlignRight().Text($"{sym} {displayGross:N2}").FontSize(8).Bold().FontColor("0D6EFD");
                                        });
                                    }
                                    else
                                    {
                                        // Foreign documents show the grand total as the sub-total
                                        // and zero VAT, while the grand total is always
                                        // displayGross.
                                        var displayNetTotal = isHome ? doc.Amount : displayGross;
                                        var displayTaxAmount = isHome ? doc.Tax : 0.0m;

                                        taxCol.Item().Row(r =>
                                        {
                                            r.RelativeItem().Text("Sub-Total (VAT Exclusive):").FontSize(7).Bold().FontColor(Colors.Grey.Darken3);
                                            r.ConstantItem(80).AlignRight().Text($"{sym} {displayNetTotal:N2}").FontSize(8).Bold().FontColor(Colors.Grey.Darken4);
                                        });
                                        taxCol.Item().Row(r =>
                                        {
                                            r.RelativeItem().Text("VAT Amount:").FontSize(7).Bold().FontColor(Colors.Grey.Darken3);
                                            r.ConstantItem(80).AlignRight().Text($"{sym} {displayTaxAmount:N2}").FontSize(8).Bold().FontColor(Colors.Grey.Darken4);
                                        });
                                        taxCol.Item().Row(r =>
                                        {
                                            r.RelativeItem().Text("Total Inc VAT:").FontSize(8).Bold().FontColor(Colors.Grey.Darken3);
                                            // The grand total here, the words and the final due
                                            // line all read displayGross, so they cannot differ
                                            // from each other.
                                            r.ConstantItem(80).AlignRight().Text($"{sym} {displayGross:N2}").FontSize(8).Bold().FontColor(Colors.Grey.Darken4);
                                        });
                                        taxCol.Item().Row(r =>
                                        {
                                            r.RelativeItem().Text("Amount in Words:").FontSize(7).Bold().FontColor(Colors.Grey.Darken3);
                                            r.ConstantItem(160).AlignRight().Text($"{NumberToWords(displayGross)}").FontSize(7).Italic().FontColor(Colors.Grey.Darken4);
                                        });
                                        taxCol.Item().PaddingTop(4).Row(r =>
                                        {
                                            // Only quotations get the estimate label; invoices and
                                            // any other non-receipt type are shown as an amount
                                            // due.
                                            r.RelativeItem().Text(doc.DocumentType == SalesDocumentType.Quotation ? "ESTIMATED TOTAL:" : "TOTAL DUE:").FontSize(8).Bold().FontColor("1E293B");
                                            r.ConstantItem(80).AlignRight().Text($"{sym} {displayGross:N2}").FontSize(8).Bold().FontColor("0D6EFD");
                                        });
                                    }
                                });
                            });
                        });
                    });
                });
            })
            .GeneratePdf(pdfStream);

            // ToArray copies the whole stream, whatever its current position.
            return pdfStream.ToArray();
        }

        // --- Styles for Line Items and Allocations ---
        static IContainer HStyle(IContainer container) => container
            .PaddingVertical(8)
            .PaddingHorizontal(4)
            .Background("F1F5F9")
            .BorderBottom(2)
            .BorderColor("CBD5E1")
            .DefaultTextStyle(x => x.FontSize(8).SemiBold());

        /// <summary>
        /// Row cells of the receipt summary table and the line item table; the padding and thin
        /// bottom border set the row height and divider.
        /// </summary>
        static IContainer RStyle(IContainer container) => container
            .PaddingVertical(10)
            .PaddingHorizontal(4)
            .BorderBottom(0.5f)
            .BorderColor("E2E8F0")
            .DefaultTextStyle(x => x.FontSize(8.5f));

        /// <summary>
        /// Header cells of the settled-invoices table, kept apart from HStyle so that table can use
        /// its own background colour.
        /// </summary>
        static IContainer SettledHeaderStyle(IContainer container) => container
            .PaddingVertical(8)
            .PaddingHorizontal(4)
            .Background("F8FAFC")
            .BorderBottom(2)
            .BorderColor("CBD5E1")
            .DefaultTextStyle(x => x.FontSize(8).SemiBold());

        /// <summary>
        /// Rows of the settled-invoices table, with less vertical padding than RStyle so settlement
        /// lists take less height.
        /// </summary>
        static IContainer SettledRowStyle(IContainer container) => container
            .PaddingVertical(8)
            .PaddingHorizontal(4)
            .BorderBottom(0.5f)
            .BorderColor("F1F5F9")
            .DefaultTextStyle(x => x.FontSize(8.5f));
    }
}
