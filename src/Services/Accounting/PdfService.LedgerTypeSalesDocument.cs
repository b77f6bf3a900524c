/*
 * Builds the PDF bytes for a customer sales document (quote, tax invoice, credit note, receipt or
 * debit note) with QuestPDF. The method first works out everything it prints: company details with
 * placeholder fallbacks, the title, a client reference parsed from the memo, the billing address,
 * the display currency, and the totals in that currency. The synchronous layout lambdas then
 * capture those values and compose a repeating header, a content column (header box, addresses,
 * line table, signature, totals, notes) and a paged footer. GeneratePdf then renders the result.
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
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        /// <summary>
        /// Generates the PDF for a sales document.
        /// </summary>
        public async Task<byte[]> GenerateSalesDocumentPdfAsync(CustomerTransaction doc, bool showSheq, decimal vatRatePercentage)
        {
            // Fetch company information settings
            var company = await _db.CompanyInformation.FirstOrDefaultAsync() ?? new CompanyInformation();

            // Fallback values if empty
            var displayCompanyName = string.IsNullOrWhiteSpace(company.CompanyName) ? "TALNOMEX FLOORING" : company.CompanyName;
            // Each company field falls back to a fixed placeholder when blank, so the header and
            // delivery box never print an empty line. When no settings row is stored, an empty
            // CompanyInformation is used, which sends every field through these placeholders.
            var displayAddress1 = string.IsNullOrWhiteSpace(company.PostalAddressLine1) ? "1 Sample Street, Example Park" : company.PostalAddressLine1;
            var displayAddress2 = string.IsNullOrWhiteSpace(company.PostalAddressLine2) ? "Sampletown, 0000" : company.PostalAddressLine2;
            var displayVatNo = string.IsNullOrWhiteSpace(company.VATRegistrationNumber) ? "0000000000" : company.VATRegistrationNumber;
            var displayRegNo = string.IsNullOrWhiteSpace(company.CompanyRegistrationNumber) ? "0000/000000/00" : company.CompanyRegistrationNumber;

            // isQuote only selects the quote instruction line and the quote notes block further
            // down; receipts are tested separately against SalesDocumentType.Receipt.
            bool isQuote = doc.DocumentType == SalesDocumentType.Quote;
            // Any document type not listed, not just an explicit debit-note value, is titled as a
            // debit note by the discard arm.
            string docTitle = doc.DocumentType switch
            {
                SalesDocumentType.Quote => "QUOTE",
                SalesDocumentType.TaxInvoice => "TAX INVOICE",
                SalesDocumentType.CreditNote => "CREDIT NOTE",
                SalesDocumentType.Receipt => "RECEIPT",
                _ => "DEBIT NOTE"
            };

            var docNo = doc.DocumentNumber;
            // Formatted as zero-padded day/month/four-digit year and passed to the header box as
            // plain text.
            var docDate = doc.DocumentDate.ToString("dd/MM/yyyy");

            var clientRef = "";
            if (!string.IsNullOrWhiteSpace(doc.Memo))
            {
                // The client reference is the memo text before a '::' separator. The index of '::
                // ' is preferred when it is past position zero; otherwise the plain '::' index is
                // used. For example, 'PO-778 :: deliver Friday' gives marker 7 and the trimmed
                // reference 'PO-778'. A separator at index 0, or none at all, yields no reference
                // from this branch.
                int marker = doc.Memo.IndexOf(":: ") > 0 ? doc.Memo.IndexOf(":: ") : doc.Memo.IndexOf("::");
                if (marker > 0)
                {
                    clientRef = doc.Memo.Substring(0, marker).Trim();
                }
                else if (!doc.Memo.Contains("[SHOW_SHEQ]") && !doc.Memo.Contains("[TAX:"))
                {
                    // Without a usable separator, the whole memo becomes the reference only when
                    // it carries neither the [SHOW_SHEQ] tag nor a [TAX: tag. A tagged memo
                    // without a separator leaves the reference empty.
                    clientRef = doc.Memo.Replace("[SHOW_SHEQ]", "").Trim();
                }
            }
            if (string.IsNullOrWhiteSpace(clientRef))
            {
                // An empty reference falls back to the customer's contact, then to its name when
                // the contact is null, then to 'Cash Client' when there is no customer.
                clientRef = doc.Customer?.Contact ?? doc.Customer?.CustomerName ?? "Cash Client";
            }

            // Construct Billing Address
            var clientAddress = "";
            // Address lines are gathered in order: the customer name, then the contact unless it
            // duplicates a line already added, then each line of the stored address. An address of
            // '12 Main Rd\r\n\r\nSampletown' becomes two lines because the empty entries between
            // the CR/LF characters are dropped.
            var addrLines = new List<string>();
            if (doc.Customer != null)
            {
                if (!string.IsNullOrWhiteSpace(doc.Customer.CustomerName)) addrLines.Add(doc.Customer.CustomerName);
                if (!string.IsNullOrWhiteSpace(doc.Customer.Contact) && !addrLines.Contains(doc.Customer.Contact)) addrLines.Add(doc.Customer.Contact);
                if (!string.IsNullOrWhiteSpace(doc.Customer.Address))
                {
                    var addrParts = doc.Customer.Address.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var part in addrParts) addrLines.Add(part.Trim());
                }
            }
            // With no customer, or a customer whose name, contact and address are all blank, the
            // billing block prints 'Cash Client'. Otherwise the lines are joined with newlines so
            // QuestPDF renders each on its own line.
            if (addrLines.Count == 0)
            {
                clientAddress = "Cash Client";
            }
            else
            {
                clientAddress = string.Join("\n", addrLines);
            }

            // A missing customer or a null VAT number gives an empty string, which hides the VAT
            // row in the billing block.
            var clientVat = doc.Customer?.VatNumber ?? "";

            // Dynamic currency state checking
            var (currSymbol, exRate) = GetCurrencyDisplayInfo(doc.CurrencyCode, doc.ExchangeRateToZar);
            // isHome decides whether amounts print straight from the stored rand figures or are
            // converted. It is true for a blank currency code, for the codes ZAR, R, SAR and ZA in
            // any letter case, or when GetCurrencyDisplayInfo returns the symbol R.
            bool isHome = string.Equals(doc.CurrencyCode, "ZAR", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(doc.CurrencyCode, "R", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(currSymbol, "R", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(doc.CurrencyCode, "SAR", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(doc.CurrencyCode, "ZA", StringComparison.OrdinalIgnoreCase)
                          || string.IsNullOrWhiteSpace(doc.CurrencyCode);
            // Home documents print the R symbol and the ZAR code; foreign documents use the symbol
            // returned by GetCurrencyDisplayInfo and their own currency code.
            string docSym = isHome ? "R" : currSymbol;
            string docCode = isHome ? "ZAR" : doc.CurrencyCode;
            if (string.IsNullOrWhiteSpace(docCode)) docCode = "ZAR";

            // Quantized foreign currency totals
            decimal displayGross = QuantizeCurrency(isHome ? doc.TotalGross : (doc.TotalGross / exRate));
            // The material/labour split and the discount column appear only on foreign-currency
            // documents. The split needs at least one line with a positive material or labour
            // price (foreign or home); the discount column needs a positive DiscountPercent or
            // ForeignDiscountAmount. A null Lines collection counts as having none.
            bool showMaterialLabour = !isHome && ((doc.Lines?.Any(l => l.ForeignMaterialPrice > 0m || l.ForeignLabourPrice > 0m || l.MaterialPrice > 0m || l.LabourPrice > 0m)) ?? false);
            bool hasDiscounts = !isHome && ((doc.Lines?.Any(l => l.DiscountPercent > 0m || l.ForeignDiscountAmount > 0m)) ?? false);
            // Foreign totals divide the stored rand totals by exRate, which the ZAR box below
            // labels as rands per one unit of the document currency. A net of 1850 at a rate of
            // 18.5 therefore displays as 100 before QuantizeCurrency.
            decimal displayNet = QuantizeCurrency(isHome ? doc.TotalNet : (doc.TotalNet / exRate));

            // Normalise the VAT rate
            decimal vatRateDecimal = vatRatePercentage > 1m ? (vatRatePercentage / 100m) : vatRatePercentage;
            // The rate arrives either as a percentage or as a fraction: 15 becomes 0.15, while
            // 0.15 passes through unchanged. A zero rate is replaced by 0.15 for the Sales ledger
            // and 0.165 for any other ledger type.
            if (vatRateDecimal == 0m)
            {
                vatRateDecimal = doc.LedgerType == LedgerType.Sales ? 0.15m : 0.165m;
            }
            // Home VAT is the stored total. Foreign VAT is recomputed from the displayed net, so a
            // net of 100 at 0.15 gives 15.
            decimal displayVat = QuantizeCurrency(isHome ? doc.TotalVat : (displayNet * vatRateDecimal));

            // For foreign documents the gross is rebuilt as the quantized net plus the quantized
            // VAT, replacing the converted stored gross, so the printed total matches the two rows
            // above it. Continuing the example, 100 + 15 gives 115.
            if (!isHome)
            {
                displayGross = QuantizeCurrency(displayNet + displayVat);
            }

            var imagesDir = Path.Combine(_env.WebRootPath, "images");
            // The banner logo is read from the images folder under the web root when the file
            // exists. A null result switches the header to a bordered 'COMPANY LOGO' placeholder
            // of the same 45 by 16 mm size.
            var logoBytes = File.Exists(Path.Combine(imagesDir, "logo_banner.png")) ? File.ReadAllBytes(Path.Combine(imagesDir, "logo_banner.png")) : null;

            // Everything inside Document.Create runs synchronously during GeneratePdf and only
            // reads the locals computed above and the doc entity.
            return Document.Create(container =>
            {
                container.Page(page =>
                {
                    // The page is A4 with 10 mm top and side margins and a 12 mm bottom margin.
                    // Text not styled otherwise uses Arial at 8.5 pt.
                    page.Size(PageSizes.A4);
                    page.MarginTop(10f, Unit.Millimetre);
                    page.MarginBottom(12f, Unit.Millimetre);
                    page.MarginLeft(10f, Unit.Millimetre);
                    page.MarginRight(10f, Unit.Millimetre);
                    page.DefaultTextStyle(x => x.FontSize(8.5f).FontFamily("Arial"));

                    // Header (Repeats dynamically on each multi-page flow)
                    page.Header().Background(Colors.White).Padding(0f).Column(column =>
                    {
                        // The header row holds the fixed-width logo cell and two equal relative
                        // columns: company name and address on the left, registration and VAT
                        // numbers on the right. Because it sits in the page header, QuestPDF
                        // repeats it on every page.
                        column.Item().Row(row =>
                        {
                            if (logoBytes != null)
                            {
                                row.ConstantItem(45f, Unit.Millimetre).Height(16f, Unit.Millimetre)
                                    .Image(logoBytes).FitArea();
                            }
                            else
                            {
                                row.ConstantItem(45f, Unit.Millimetre).Height(16f, Unit.Millimetre)
                                    .Border(1).BorderColor(Color.FromHex("0D6EFD")).Padding(4)
                                    .AlignCenter().AlignMiddle().Text("COMPANY LOGO").FontColor(Color.FromHex("0D6EFD")).SemiBold().FontSize(9);
                            }

                            row.RelativeItem(1f).Column(left =>
                            {
                                left.Item().Column(addr =>
                                {
                                    addr.Item().Text(displayCompanyName).FontSize(7.5f).SemiBold()
                                       .FontColor(Color.FromHex("000000"));
                                    addr.Item().PaddingTop(0.5f, Unit.Millimetre).Text(displayAddress1).FontSize(7f).FontColor(Color.FromHex("333333"));
                                    addr.Item().Text(displayAddress2).FontSize(7f).FontColor(Color.FromHex("333333"));
                                    addr.Item().Text("https://www.company.example").FontSize(7f).FontColor(Color.FromHex("0000FF"));
                                    addr.Item().PaddingTop(0.5f, Unit.Millimetre).Text("Managing Director: Jane Doe").FontSize(6.5f).FontColor(Color.FromHex("333333"));
                                });
                            });

                            row.RelativeItem(1f).Column(right =>
                            {
                                right.Item().Column(reg =>
                                {
                                    reg.Item().Text($"Company Registration: {displayRegNo}").FontSize(6.5f).FontColor(Color.FromHex("333333")).AlignRight();
                                    reg.Item().PaddingTop(0.5f, Unit.Millimetre).Row(subRow =>
                                    {
                                        subRow.AutoItem().Text("VAT Registration:").FontSize(6.5f).FontColor(Color.FromHex("333333"));
                                        // A transparent space between the VAT label and its value
                                        // provides the gap between the two auto-sized items.
                                        subRow.AutoItem().Text(" ").FontSize(6.5f).FontColor(Colors.Transparent);
                                        subRow.AutoItem().Text(displayVatNo).FontSize(6.5f).FontColor(Color.FromHex("333333"));
                                    });
                                });
                            });
                        });

                        column.Item().Height(3f, Unit.Millimetre);

                        column.Item().Column(instruction =>
                        {
                            // The bold instruction line differs for receipts, quotes and every
                            // other type, checked in that order.
                            instruction.Item().Text(doc.DocumentType == SalesDocumentType.Receipt ? "Please provide this receipt for delivery of the goods." : (isQuote ? "Please complete the return slip below and email it to sales@company.example to authorize your quote and have the goods delivered." : "Please keep this statement for quote authorisation.")).FontSize(7.5f).SemiBold()
                                .FontColor(Color.FromHex("000000"));

                            // This empty item with a top border draws the separator rule under the
                            // instruction line.
                            instruction.Item().BorderTop(0.5f, Unit.Millimetre).BorderColor(Color.FromHex("333333")).PaddingTop(0.5f, Unit.Millimetre);
                        });
                    });


                    page.Content().PaddingVertical(1f, Unit.Millimetre).Column(mainCol =>
                    {
                        // RenderDocumentHeaderBox draws the title, number, date and client
                        // reference, and also receives the whole document.
                        mainCol.Item().Element(c => RenderDocumentHeaderBox(c, docTitle, docNo, docDate, clientRef, doc));

                        var addressBox = mainCol.Item().PaddingTop(4f).Border(0.75f).BorderColor(Color.FromHex("CBD5E1"));
                        addressBox.Row(row =>
                        {
                            // The left half is the client billing block; the right half, on a
                            // light background, repeats the company's own name and address.
                            // Receipts change both headings.
                            row.RelativeItem(1f).Padding(1.5f, Unit.Millimetre).Column(bill =>
                            {
                                bill.Item().Text(doc.DocumentType == SalesDocumentType.Receipt ? "Received By (Client)" : "Bill To (Client)").FontSize(7.5f).SemiBold()
                                    .FontColor(Color.FromHex("000000"));
                                bill.Item().PaddingTop(0.5f, Unit.Millimetre).Text(clientAddress).FontSize(8f);
                                if (!string.IsNullOrWhiteSpace(clientVat))
                                {
                                    bill.Item().PaddingTop(0.5f, Unit.Millimetre).Row(vr =>
                                    {
                                        vr.AutoItem().Text($"VAT No: {clientVat}").FontSize(8f).FontColor(Colors.Black).Bold();
                                    });
                                }
                            });

                            row.RelativeItem(1f).Background(Color.FromHex("F8FAFC")).Padding(1.5f, Unit.Millimetre).Column(ship =>
                            {
                                ship.Item().Text(doc.DocumentType == SalesDocumentType.Receipt ? "Received From (Company)" : "Delivered To (Client)").FontSize(7.5f).SemiBold()
                                    .FontColor(Color.FromHex("000000"));
                                ship.Item().PaddingTop(0.5f, Unit.Millimetre).Text(displayCompanyName).FontSize(8f);
                                ship.Item().Text(displayAddress1).FontSize(8f);
                                ship.Item().Text(displayAddress2).FontSize(8f);
                            });
                        });

                        mainCol.Item().Height(4f);

                        // The column definitions, header cells and per-line cells must stay in
                        // step. QuestPDF places cells left to right and wraps rows by column
                        // count, so adding a column in one place but not the others shifts every
                        // later cell. With both flags on there are seven columns (description,
                        // qty, material, labour, discount, VAT, total); with both off there are
                        // five.
                        mainCol.Item().Table(table =>
                        {
                            table.ColumnsDefinition(columns =>
                            {
                                // The description column narrows from 4.0 to 3.5 when the extra
                                // labour column is added.
                                columns.RelativeColumn(showMaterialLabour ? 3.5f : 4.0f);
                                columns.RelativeColumn(0.8f);

                                if (showMaterialLabour)
                                {
                                    columns.RelativeColumn(1.2f);
                                    columns.RelativeColumn(1.2f);
                                }
                                else
                                {
                                    columns.RelativeColumn(1.2f);
                                }

                                if (hasDiscounts)
                                {
                                    columns.RelativeColumn(0.9f);
                                }

                                columns.RelativeColumn(1.1f);
                                columns.RelativeColumn(1.3f);
                            });

                            // Header cells follow the same order as the column definitions, with
                            // the currency symbol in each amount heading.
                            table.Header(header =>
                            {
                                header.Cell().Element(CellStyle).Text("DESCRIPTION");
                                header.Cell().Element(CellStyle).AlignCenter().Text("QTY");

                                if (showMaterialLabour)
                                {
                                    header.Cell().Element(CellStyle).AlignRight().Text($"MATERIAL ({docSym})");
                                    header.Cell().Element(CellStyle).AlignRight().Text($"LABOUR ({docSym})");
                                }
                                else
                                {
                                    header.Cell().Element(CellStyle).AlignRight().Text($"PRICE ({docSym})");
                                }

                                if (hasDiscounts)
                                {
                                    header.Cell().Element(CellStyle).AlignRight().Text("DISC %");
                                }

                                header.Cell().Element(CellStyle).AlignRight().Text($"VAT ({docSym})");
                                header.Cell().Element(CellStyle).AlignRight().Text($"TOTAL ({docSym})");
                            });

                            // Lines print in LineNumber order; a null Lines collection prints a
                            // table with only its header.
                            foreach (var line in (doc.Lines ?? new List<CustomerTransactionLine>()).OrderBy(l => l.LineNumber))
                            {
                                // Each amount uses the line's foreign value only on foreign
                                // documents, and only when a related foreign field is non-zero;
                                // otherwise the home-currency field prints unconverted. A
                                // foreign-document line with ForeignUnitPrice 0 and
                                // ForeignLineTotal 0 therefore shows its rand UnitPrice.
                                decimal displayUnitPrice = !isHome && (line.ForeignUnitPrice != 0m || line.ForeignLineTotal != 0m) ? line.ForeignUnitPrice : line.UnitPrice;
                                // Material falls back through three sources: foreign material when
                                // either foreign split price is set, then home material when
                                // either home split price is set, and finally the display unit
                                // price. A line without any split therefore still shows its price
                                // in the material column.
                                decimal displayMaterial = !isHome && (line.ForeignMaterialPrice != 0m || line.ForeignLabourPrice != 0m) ? line.ForeignMaterialPrice : (line.MaterialPrice != 0m || line.LabourPrice != 0m ? line.MaterialPrice : displayUnitPrice);
                                decimal displayLabour = !isHome && (line.ForeignMaterialPrice != 0m || line.ForeignLabourPrice != 0m) ? line.ForeignLabourPrice : line.LabourPrice;
                                decimal displayVatAmt = !isHome && (line.ForeignVatAmount != 0m || line.ForeignLineTotal != 0m) ? line.ForeignVatAmount : line.VatAmount;
                                decimal displayLineTotal = !isHome && (line.ForeignLineTotal != 0m || line.ForeignUnitPrice != 0m) ? line.ForeignLineTotal : line.LineTotal;

                                table.Cell().Element(ItemCellStyle).Text(line.Description);
                                // Note lines keep every cell so the row stays aligned, but their
                                // quantity and amount cells are blank strings.
                                table.Cell().Element(ItemCellStyle).AlignCenter().Text(line.Type == SalesLineType.Note ? "" : FormatQty(line.Quantity));

                                if (showMaterialLabour)
                                {
                                    table.Cell().Element(ItemCellStyle).AlignRight().Text(line.Type == SalesLineType.Note ? "" : FormatNum(displayMaterial));
                                    table.Cell().Element(ItemCellStyle).AlignRight().Text(line.Type == SalesLineType.Note ? "" : FormatNum(displayLabour));
                                }
                                else
                                {
                                    table.Cell().Element(ItemCellStyle).AlignRight().Text(line.Type == SalesLineType.Note ? "" : FormatNum(displayUnitPrice));
                                }

                                if (hasDiscounts)
                                {
                                    // The discount cell is filled even for note lines. A positive
                                    // percent prints with up to two decimals, so 12.5 shows as
                                    // '12.5%'; zero or less prints '-'.
                                    table.Cell().Element(ItemCellStyle).AlignRight()
                                        .Text(line.DiscountPercent > 0 ? $"{line.DiscountPercent:0.##}%" : "-");
                                }

                                table.Cell().Element(ItemCellStyle).AlignRight().Text(line.Type == SalesLineType.Note ? "" : FormatNum(displayVatAmt));
                                table.Cell().Element(ItemCellStyle).AlignRight().Text(line.Type == SalesLineType.Note ? "" : FormatNum(displayLineTotal));
                            }
                        });

                        mainCol.Item().Element(c => c.ShowEntire());

                        // A 30 mm blank item leaves room above the signature block.
                        mainCol.Item().PaddingTop(0.5f, Unit.Millimetre).Height(30f, Unit.Millimetre);

                        // The signature area is a 12 mm gap followed by a top-bordered rule and
                        // its caption, confined to 120 mm on the left.
                        mainCol.Item().AlignLeft().Width(120f, Unit.Millimetre).Column(sig =>
                        {
                            sig.Item().Height(12f, Unit.Millimetre);
                            sig.Item().Element(c => c.ShowEntire());
                            sig.Item().BorderTop(0.5f, Unit.Millimetre).BorderColor(Color.FromHex("333333")).PaddingTop(0.5f, Unit.Millimetre);
                            sig.Item().Text("Authorised By (Signature)").FontSize(6f).FontColor(Color.FromHex("333333"));
                        });

                        // Banking details and totals
                        mainCol.Item().Row(row =>
                        {
                            // When banking details exist, they fill the flexible left part with 20
                            // pt row spacing. Otherwise an empty relative item takes that space,
                            // so the fixed 240 pt totals column still sits at the right edge.
                            if (!string.IsNullOrEmpty(company.BankingDetails))
                            {
                                row.RelativeItem().Background(Colors.Grey.Lighten4).Padding(8f).Column(bank =>
                                {
                                    bank.Item().Text("BANKING DETAILS").FontSize(8f).SemiBold().FontColor(Colors.Grey.Darken2);
                                    bank.Item().PaddingTop(2f).Text(company.BankingDetails).FontSize(7.5f).FontColor(Colors.Grey.Darken3);
                                });
                                row.Spacing(20f);
                            }
                            else
                            {
                                row.RelativeItem();
                            }

                            row.ConstantItem(240f).Column(totals =>
                            {
                                // Receipts show only the total line; every other type lists the
                                // net and VAT rows first.
                                if (doc.DocumentType != SalesDocumentType.Receipt)
                                {
                                    totals.Item().Row(r =>
                                    {
                                        r.RelativeItem().Text("Subtotal (Excl. VAT)").FontSize(9.5f).FontColor(Color.FromHex("1E293B"));
                                        r.RelativeItem().AlignRight().Text(FormatCurrency(displayNet)).FontSize(9.5f).FontColor(Color.FromHex("1E293B"));
                                    });
                                    totals.Item().Row(r =>
                                    {
                                        r.RelativeItem().Text($"VAT Total @ {vatRatePercentage:0.##}%").FontSize(9.5f).FontColor(Color.FromHex("1E293B"));
                                        r.RelativeItem().AlignRight().Text(FormatCurrency(displayVat)).FontSize(9.5f).FontColor(Color.FromHex("1E293B"));
                                    });
                                }

                                // The total heading uses docCode, so a home-currency document
                                // always reads ZAR here.
                                totals.Item().PaddingTop(4f).BorderTop(2f).BorderColor(Color.FromHex("0D6EFD")).Row(r =>
                                {
                                    r.RelativeItem().Text(doc.DocumentType == SalesDocumentType.Receipt ? $"Total Received ({docCode})" : $"Total ({docCode})").SemiBold().FontSize(13f).FontColor(Color.FromHex("0D6EFD"));
                                    r.RelativeItem().AlignRight().Text(FormatCurrency(displayGross)).SemiBold().FontSize(13f).FontColor(Color.FromHex("0D6EFD"));
                                });

                                // Foreign documents add a box that restates the stored rand
                                // totals, headed with the exchange rate to four decimals. Receipts
                                // again omit the net and VAT rows.
                                if (!isHome)
                                {
                                    totals.Item().PaddingTop(8f).Border(0.75f).BorderColor(Color.FromHex("CBD5E1")).Background(Color.FromHex("F8FAFC")).Padding(6f).Column(zarBox =>
                                    {
                                        zarBox.Item().Text($"SARS TAX EQUIVALENT IN ZAR (@ 1 {docCode} = R {exRate:N4})").FontSize(6.5f).Bold().FontColor(Color.FromHex("475569"));

                                        if (doc.DocumentType != SalesDocumentType.Receipt)
                                        {
                                            zarBox.Item().PaddingTop(2f).Row(zr =>
                                            {
                                                zr.RelativeItem().Text("Taxable Value (ZAR)").FontSize(7.5f).FontColor(Color.FromHex("334155"));
                                                // These values come straight from the entity and are
                                                // formatted with FormatZar rather than
                                                // FormatCurrency, so they are never divided by
                                                // exRate, unlike the totals above.
                                                zr.RelativeItem().AlignRight().Text(FormatZar(doc.TotalNet)).FontSize(7.5f).FontColor(Color.FromHex("334155"));
                                            });
                                            zarBox.Item().Row(zr =>
                                            {
                                                zr.RelativeItem().Text($"VAT @ {vatRatePercentage:0.##}% (ZAR)").FontSize(7.5f).FontColor(Color.FromHex("334155"));
                                                zr.RelativeItem().AlignRight().Text(FormatZar(doc.TotalVat)).FontSize(7.5f).FontColor(Color.FromHex("334155"));
                                            });
                                        }

                                        zarBox.Item().PaddingTop(2f).BorderTop(0.5f).BorderColor(Color.FromHex("CBD5E1")).Row(zr =>
                                        {
                                            zr.RelativeItem().Text("Total ZAR Equivalent").SemiBold().FontSize(8f).FontColor(Color.FromHex("0F172A"));
                                            zr.RelativeItem().AlignRight().Text(FormatZar(doc.TotalGross)).SemiBold().FontSize(8f).FontColor(Color.FromHex("0F172A"));
                                        });
                                    });
                                }
                            });
                        });

                        // Three text blocks are prepared as delegates, and one is chosen below by
                        // document type: the receipt block for receipts, the quote block for
                        // quotes, and the payment-terms block for everything else. Each block is a
                        // set of paragraphs separated by empty lines, all at 7.5 pt in dark grey.
                        Action<TextDescriptor> renderQuotesText = text =>
                        {
                            text.Span("I hereby declare that we have authorised this quote and authorise that the goods be delivered.").FontSize(7.5f).FontColor(Color.FromHex("333333"));
                            text.EmptyLine();
                            text.Span("I hebbende verklaar dat ons hierdie kwotasie gemagtig het en magtig dat die goedere afgelewer word.").FontSize(7.5f).FontColor(Color.FromHex("333333"));
                            text.EmptyLine();
                            text.Span("Ngifungiwe ukukhipha izimpahla kanye nokwamukela i-invoyisi yalesi sithembiso.").FontSize(7.5f).FontColor(Color.FromHex("333333"));
                        };

                        Action<TextDescriptor> renderReceiptText = text =>
                        {
                            text.Span("Thank you for doing business with Talnomex Flooring. We hope to welcome you back soon!").FontSize(7.5f).FontColor(Color.FromHex("333333"));
                            text.EmptyLine();
                            text.Span("Dankie dat u sake met Talnomex Flooring doen. Ons hoop om u binnekort weer te ontvang!").FontSize(7.5f).FontColor(Color.FromHex("333333"));
                            text.EmptyLine();
                            text.Span("Siyabonga ngokusebenzisana noTalnomex Flooring. Sithemba lokukubona futhi maduze!").FontSize(7.5f).FontColor(Color.FromHex("333333"));
                        };

                        Action<TextDescriptor> renderDocumentText = notes =>
                        {
                            notes.Span("Please ensure invoice is paid within contract side of risk gamed.").FontSize(7.5f).FontColor(Color.FromHex("333333"));
                            notes.EmptyLine();
                            notes.Span("Maak asseblief seker dat die faktuur binne 30 dae betaal word.").FontSize(7.5f).FontColor(Color.FromHex("333333"));
                            notes.EmptyLine();
                            notes.Span("Ngicela uqinisekise ukuthi amakhaza akhokhiwe kungakapheli izinsuku ezingu-30.").FontSize(7.5f).FontColor(Color.FromHex("333333"));
                            notes.EmptyLine();

                            notes.Span("A 12% per annum service/acceptance fee plus VAT is levied on overdue invoices. The buyer hereby hypothecates all fixtures, boards, and stock installed as security until full settlement. In case of dispute or non-payment, the buyer is liable for holding costs, surcharge fees, and legal fees.").FontSize(7.5f).FontColor(Color.FromHex("333333"));
                            notes.EmptyLine();
                            notes.Span("'n Rente- en diensfooi van 12% per jaar plus BTW word gehef op agterstallige fakture tot volle betaling is ontvang. Die koper verleen hiermee hipoteek op alle geïnstalleerde bestanddele, bordkoop, en voorraad as sekuriteit totdat die rekening ten volle betaal is. Indien daar 'n betwisting of wanbetaling is, is die koper aanspreeklik vir alle afbetalingskoste, addisionele rentefooie, en korttelefooie.").FontSize(7.5f).FontColor(Color.FromHex("333333"));
                            notes.EmptyLine();
                            notes.Span("Inkokhelo yesevisi/imvume yu-12% ngonyaka ihloswa kuyo yonke imikroso engakakhokhelwa ngesikhathi. Umthengi uyavuma ukunikela njengesibambiso zonke izinto ezifakiwe, ukufakwa kwamabhodi, kanye nezimpahla ezitholakalayo ukwebamba zize kube yilapho ikhasimende elibanz iko khokhile ngonke. Ukuphakathi kungqubuzana noma kungakhokheki, umthengi uba noxanduva lokuthunyelwa kwamalungelo esikweletu, iinyanga zokuzgcina.").FontSize(7.5f).FontColor(Color.FromHex("333333"));
                        };

                        mainCol.Item().Element(c => c.ShowEntire());

                        // Legal notice section
                        mainCol.Item().Height(1.5f, Unit.Millimetre);
                        mainCol.Item().Row(row =>
                        {
                            row.RelativeItem(1f).Column(notesCol =>
                            {
                                notesCol.Item().Text(doc.DocumentType == SalesDocumentType.Receipt ? "Payment Notes & Thank You:" : "Legal & Notes:").FontSize(7.5f).Bold()
                                    .FontColor(Color.FromHex("000000"));

                                // The same receipt-then-quote order used for the instruction line
                                // picks the notes heading and block.
                                if (doc.DocumentType == SalesDocumentType.Receipt)
                                {
                                    notesCol.Item().PaddingTop(0.3f, Unit.Millimetre).Text(renderReceiptText);
                                }
                                else if (isQuote)
                                {
                                    notesCol.Item().PaddingTop(0.3f, Unit.Millimetre).Text(renderQuotesText);
                                }
                                else
                                {
                                    notesCol.Item().PaddingTop(0.3f, Unit.Millimetre);
                                    notesCol.Item().PaddingTop(0.3f, Unit.Millimetre).Text(renderDocumentText);
                                }
                            });
                        });

                        // A thin horizontal rule separates the notes from the closing thank-you
                        // line.
                        mainCol.Item().PaddingTop(0.6f, Unit.Millimetre).LineHorizontal(0.5f).LineColor(Color.FromHex("CBD5E1"));

                        mainCol.Item().AlignCenter().Column(foot =>
                        {
                            foot.Item().Text("Thank you for your business!").FontSize(9f).Bold()
                                .FontColor(Color.FromHex("000000"));
                        });
                    });

                    // The footer repeats on each page, with the company name at both edges and
                    // 'current / total' page numbers in the centre, which QuestPDF fills in at
                    // render time.
                    page.Footer().PaddingTop(1f, Unit.Millimetre).AlignBottom().Column(footerCol =>
                    {
                        footerCol.Item().Row(row =>
                        {
                            row.RelativeItem().AlignLeft().Text(txt =>
                            {
                                txt.DefaultTextStyle(x => x.FontSize(6.5f).FontColor(Color.FromHex("333333")));
                                txt.Span(displayCompanyName);
                            });

                            row.RelativeItem().AlignCenter().Text(txt =>
                            {
                                txt.DefaultTextStyle(x => x.FontSize(6.5f).FontColor(Color.FromHex("333333")));
                                txt.CurrentPageNumber();
                                txt.Span(" / ");
                                txt.TotalPages();
                            });

                            row.RelativeItem().AlignRight().Text(txt =>
                            {
                                txt.DefaultTextStyle(x => x.FontSize(6.5f).FontColor(Color.FromHex("333333")));
                                txt.Span(displayCompanyName);
                            });
                        });
                    });
                });
            }).GeneratePdf();
        }

    }
}
