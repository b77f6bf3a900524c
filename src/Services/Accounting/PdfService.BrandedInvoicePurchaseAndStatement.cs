/*
 * Produces PDF byte arrays for supplier documents and customer statements with QuestPDF, and
 * passes sales invoices straight to the branded invoice renderer. The purchase method first fixes
 * the display totals, currency code and a VAT rate. It then lays out the header, a party, delivery
 * and document-info table, the line table and the totals inside Task.Run. The statement method
 * filters statements by customer and picks a logo. For each statement it rebuilds the journal
 * lines so that fully allocated lines appear nested under the lines they were allocated to, then
 * draws a ledger table and ends with a page break unless it is the last statement.
 * ProcessedStatementLine is the working record for that nesting.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.FastPrints.Branded;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Models.Entities.Tenant;
using Talnomex.Backend.Services.Finance;
using Talnomex.Backend.Services.Interfaces;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        /// <summary>
        /// Passes every argument through unchanged to the branded renderer and returns its bytes.
        /// </summary>
        public async Task<byte[]> GenerateInvoicePdfAsync(SalesTransaction transaction, CompanyInformation company, bool isHomeCurrency, string line1, string line2, TenantProfile? tenant = null)
        {
            return await BrandedInvoicePrints.ViewInvoices(transaction, company, isHomeCurrency, line1, line2, tenant);
        }

        /// <summary>
        /// Builds a single A4 page for a supplier document. Supplier payments get a simpler layout
        /// with no VAT lines, isHome set to false adds a base-equivalent box, and a non-null line2
        /// replaces the default footer sentence.
        /// </summary>
        public async Task<byte[]> GeneratePurchasePdfAsync(SupplierTransaction doc, CompanyInformation company, bool isHome, string line1, string line2)
        {
            // QuestPDF's licence is a process-wide static setting and must be set before
            // GeneratePdf is called.
            QuestPDF.Settings.License = LicenseType.Community;

            // Falls back to "ZAR" when the master currency or its code is missing. Throughout this
            // method "ZAR" prints as the symbol "R", and any other code prints as the code
            // followed by a space.
            string docCode = doc.MasterCurrency?.CurrencyCode ?? "ZAR";
            // exRate stays 1.00 in this method and is only printed in the heading of the
            // base-equivalent box.
            decimal exRate = 1.00m;

            // The printed totals are the document's own totals, unchanged.
            decimal displayGross = doc.TotalGross;
            decimal displayNet = doc.TotalNet;
            decimal displayVat = doc.TotalVat;
            // Starts at 15 and is kept for supplier payments, and whenever no positive-net rate
            // can be derived below.
            decimal vatRatePercentage = 15.00m;

            if (doc.DocumentType != PurchaseDocumentType.SupplierPayment)
            {
                if (doc.Lines != null && doc.Lines.Any())
                {
                    // The sample is the first line whose unit price rounds above zero. Its rounded
                    // VAT over its rounded net is rounded to 4 places and then multiplied by 100.
                    // For example, VAT 14.29 over net 95.24 is about 0.150042, which becomes
                    // 0.1500 and so 15.
                    var sampleRateLine = doc.Lines.FirstOrDefault(l => decimal.Round(l.UnitPrice, 2) > 0.00m);
                    if (sampleRateLine != null)
                    {
                        decimal lineTotalVat = decimal.Round(sampleRateLine.VatAmount, 2);
                        decimal lineTotalNet = decimal.Round(sampleRateLine.NetAmount, 2);
                        // If the sample line's net is zero or negative, the rate stays at 15 and
                        // the header totals are not tried.
                        if (lineTotalNet > 0m)
                        {
                            decimal exactLineRate = lineTotalVat / lineTotalNet;
                            vatRatePercentage = decimal.Round(exactLineRate, 4) * 100;
                        }
                    }
                    else if (doc.TotalNet != 0)
                    {
                        // With no priced line, the rate comes straight from the header totals
                        // without rounding. For example, VAT 7.5 over net 50 gives 15.
                        vatRatePercentage = doc.TotalVat / doc.TotalNet * 100;
                    }
                }
                else if (doc.TotalNet != 0)
                {
                    // Uses the same header-total rate when the document has no lines at all. A
                    // zero header net leaves the default.
                    vatRatePercentage = doc.TotalVat / doc.TotalNet * 100;
                }
            }

            // Task.Run puts the synchronous layout and GeneratePdf work on the thread pool, so the
            // awaiting caller is not blocked.
            return await Task.Run(() =>
            {
                var document = QuestPDF.Fluent.Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        page.Size(PageSizes.A4);
                        page.Margin(30);
                        page.PageColor(Colors.White);
                        page.DefaultTextStyle(x => x.FontFamily(Fonts.Calibri).FontSize(9));

                        // The hospital logo takes precedence over the company logo, and only a
                        // file that exists on disk is used. If neither exists, the header is drawn
                        // without an image and no error is raised.
                        string? resolvedLogoPath = null;
                        if (doc.Hospital != null && !string.IsNullOrWhiteSpace(doc.Hospital.CompanyLogo))
                        {
                            // Leading separators are stripped because Path.Combine returns a
                            // rooted second argument as is. Stripping them keeps the stored path
                            // relative to the current working directory.
                            var hospitalLogoFullPath = Path.Combine(Directory.GetCurrentDirectory(), doc.Hospital.CompanyLogo.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                            if (File.Exists(hospitalLogoFullPath))
                            {
                                resolvedLogoPath = hospitalLogoFullPath;
                            }
                        }
                        if (resolvedLogoPath == null && !string.IsNullOrWhiteSpace(company.CompanyLogo))
                        {
                            var fullCompanyLogoPath = Path.Combine(Directory.GetCurrentDirectory(), company.CompanyLogo.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                            if (File.Exists(fullCompanyLogoPath))
                            {
                                resolvedLogoPath = fullCompanyLogoPath;
                            }
                        }

                        page.Header().Column(headerCol =>
                        {
                            headerCol.Item().Row(row =>
                            {
                                if (resolvedLogoPath != null)
                                {
                                    // The logo is held to a 55-point-wide box no more than 40
                                    // points high. FitArea scales it to fit while keeping its
                                    // aspect ratio.
                                    row.ConstantItem(55).MaxHeight(40).Image(resolvedLogoPath).FitArea();
                                    row.Spacing(10);
                                }

                                row.RelativeItem().Column(col =>
                                {
                                    col.Item().Text(company.CompanyName).SemiBold().FontSize(14).FontColor("56137C");
                                    // The hospital name is only shown when FacilityType equals
                                    // "Hospital" exactly, with case sensitivity, and a Hospital is
                                    // loaded.
                                    if (doc.FacilityType == "Hospital" && doc.Hospital != null)
                                    {
                                        col.Item().Text(hospitalName =>
                                        {
                                            hospitalName.Span(doc.Hospital.HospitalName).FontSize(12).Bold().FontColor("0F766E");
                                            if (!string.IsNullOrWhiteSpace(doc.Hospital.HospitalCode))
                                            {
                                                hospitalName.Span($" ({doc.Hospital.HospitalCode})").FontSize(10).FontColor("64748B");
                                            }
                                        });
                                    }
                                });
                            });

                            headerCol.Item().PaddingTop(4).Row(row =>
                            {
                                row.RelativeItem().Column(col =>
                                {
                                    col.Item().Text((company.AddressDetails ?? "").Trim()).FontSize(7.5f).FontColor(Colors.Grey.Medium);
                                    // Unlike the name line, the hospital address, contact and
                                    // compliance lines depend only on Hospital being present, not
                                    // on FacilityType.
                                    if (doc.Hospital != null)
                                    {
                                        // The guard checks five fields, but the joined address
                                        // also includes AddressLine2 and PostalCode. Blank parts
                                        // are dropped and the rest are joined with commas.
                                        if (doc.Hospital.AddressLine1 != null || doc.Hospital.City != null || doc.Hospital.Province != null || doc.Hospital.Suburb != null || doc.Hospital.Country != null)
                                        {
                                            var addrParts = new List<string?>
                                            {
                                                doc.Hospital.AddressLine1,
                                                doc.Hospital.AddressLine2,
                                                doc.Hospital.Suburb,
                                                doc.Hospital.City,
                                                doc.Hospital.Province,
                                                doc.Hospital.PostalCode,
                                                doc.Hospital.Country
                                            }.Where(p => !string.IsNullOrWhiteSpace(p));
                                            // The null-forgiving operator only satisfies the
                                            // compiler, because the Where above has already
                                            // removed null and blank parts.
                                            var formattedAddr = string.Join(", ", addrParts!).Trim();
                                            if (!string.IsNullOrWhiteSpace(formattedAddr))
                                            {
                                                col.Item().PaddingTop(2).Text("Hospital Address: " + formattedAddr).FontSize(7.5f).FontColor("0F766E");
                                            }
                                        }
                                        if (!string.IsNullOrWhiteSpace(doc.Hospital.ContactNumber))
                                        {
                                            col.Item().Text("Hospital Tel: " + doc.Hospital.ContactNumber).FontSize(7.5f).FontColor("0F766E");
                                        }
                                        if (!string.IsNullOrWhiteSpace(doc.Hospital.Email))
                                        {
                                            col.Item().Text("Hospital Email: " + doc.Hospital.Email).FontSize(7.5f).FontColor("0F766E");
                                        }
                                        // Each compliance item is included when its field is
                                        // non-null and is prefixed with its label. The items are
                                        // joined with " | ".
                                        if (doc.Hospital.TaxNumber != null || doc.Hospital.VatRegistrationNumber != null || doc.Hospital.BranchNumber != null)
                                        {
                                            var vatInfo = new List<string?>
                                            {
                                                doc.Hospital.TaxNumber == null ? null : "Tax No: " + doc.Hospital.TaxNumber,
                                                doc.Hospital.VatRegistrationNumber == null ? null : "VAT No: " + doc.Hospital.VatRegistrationNumber,
                                                doc.Hospital.BranchNumber == null ? null : "Branch No: " + doc.Hospital.BranchNumber
                                            }.Where(p => !string.IsNullOrWhiteSpace(p));
                                            var joinedVatInfo = string.Join(" | ", vatInfo!).Trim();
                                            if (!string.IsNullOrWhiteSpace(joinedVatInfo))
                                            {
                                                col.Item().Text("Compliance: " + joinedVatInfo).FontSize(7.5f).FontColor("0F766E").Bold();
                                            }
                                        }
                                    }
                                });
                            });

                            // An empty item with a bottom border draws the divider under the
                            // header block.
                            headerCol.Item().PaddingVertical(3).BorderBottom(1).BorderColor("CBD5E1");
                        });

                        page.Content().PaddingVertical(12).Column(col =>
                        {
                            // Uses the same FacilityType and Hospital test as the header name
                            // line, so the facility box and the hospital name always appear
                            // together.
                            if (doc.FacilityType == "Hospital" && doc.Hospital != null)
                            {
                                col.Item().Background("F0F9FF").Border(1).BorderColor("BAE6FD").Padding(10).Column(hCol =>
                                {
                                    hCol.Item().Text("DELIVERY / BILLING FACILITY DETAILS").FontSize(8.5f).Bold().FontColor("0F766E");
                                    hCol.Item().PaddingTop(4).Row(hRow =>
                                    {
                                        hRow.RelativeItem().Column(cLeft =>
                                        {
                                            cLeft.Item().Text(text =>
                                            {
                                                // The code is printed in parentheses after the name
                                                // without checking it, unlike in the page header.
                                                text.Span($"{doc.Hospital.HospitalName} ({doc.Hospital.HospitalCode})").FontSize(9).Bold();
                                            });
                                            var addrParts = new List<string?>
                                            {
                                                doc.Hospital.AddressLine1,
                                                doc.Hospital.Suburb,
                                                doc.Hospital.City,
                                                doc.Hospital.Province
                                            }.Where(p => !string.IsNullOrWhiteSpace(p));
                                            var compAddr = string.Join(", ", addrParts!).Trim();
                                            if (!string.IsNullOrWhiteSpace(compAddr))
                                            {
                                                cLeft.Item().Text(compAddr).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                                            }
                                        });
                                        hRow.RelativeItem().AlignRight().Column(cRight =>
                                        {
                                            if (!string.IsNullOrWhiteSpace(doc.Hospital.ContactNumber))
                                            {
                                                cRight.Item().Text("Tel: " + doc.Hospital.ContactNumber).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                                            }
                                            if (!string.IsNullOrWhiteSpace(doc.Hospital.Email))
                                            {
                                                cRight.Item().Text("Email: " + doc.Hospital.Email).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                                            }
                                            if (!string.IsNullOrWhiteSpace(doc.Hospital.Fax))
                                            {
                                                cRight.Item().Text("Fax: " + doc.Hospital.Fax).FontSize(8.5f).FontColor(Colors.Grey.Darken2);
                                            }
                                        });
                                    });
                                });
                                // An empty padded item adds vertical space between the facility
                                // box and the info table.
                                col.Item().PaddingVertical(8);
                            }

                            // Sets three bordered cells at relative widths 2.6 : 2.1 : 2.1, for
                            // the party, delivery and document info.
                            col.Item().Table(table =>
                            {
                                table.ColumnsDefinition(cols =>
                                {
                                    cols.RelativeColumn(2.6f);
                                    cols.RelativeColumn(2.1f);
                                    cols.RelativeColumn(2.1f);
                                });

                                table.Cell().Border(1).BorderColor(Colors.Grey.Lighten2).Column(leftCol =>
                                {
                                    // The same cell is labelled SUPPLIER for supplier payments and
                                    // BILL TO for all other types, but it always shows the
                                    // supplier.
                                    leftCol.Item().Background(Colors.Grey.Lighten4).Padding(6).Text(doc.DocumentType == PurchaseDocumentType.SupplierPayment ? "SUPPLIER" : "BILL TO").FontSize(7.5f).Bold().FontColor(Colors.Grey.Darken2);
                                    leftCol.Item().Padding(6).Column(bInfo =>
                                    {
                                        // Supplier may be null: the name then prints "-" and every
                                        // optional field is skipped through the null-conditional
                                        // checks.
                                        var b = doc.Supplier;
                                        bInfo.Item().Text(b?.SupplierName ?? "-").Bold().FontSize(10);
                                        if (!string.IsNullOrWhiteSpace(b?.RegistrationNo))
                                        {
                                            bInfo.Item().Text("Reg: " + b.RegistrationNo);
                                        }
                                        if (!string.IsNullOrWhiteSpace(b?.ContactPerson))
                                        {
                                            bInfo.Item().Text("Contact: " + b.ContactPerson);
                                        }
                                        if (!string.IsNullOrWhiteSpace(b?.TelNo))
                                        {
                                            bInfo.Item().Text("Tel: " + b.TelNo);
                                        }
                                        if (!string.IsNullOrWhiteSpace(b?.CellNo))
                                        {
                                            bInfo.Item().Text("Cell: " + b.CellNo);
                                        }
                                        if (!string.IsNullOrWhiteSpace(b?.Email))
                                        {
                                            bInfo.Item().Text("Email: " + b.Email);
                                        }
                                        var addrParts = new List<string?>
                                        {
                                            b?.AddressLine1,
                                            b?.AddressLine2,
                                            b?.Suburb,
                                            b?.City,
                                            b?.PostalCode
                                        }.Where(p => !string.IsNullOrWhiteSpace(p));
                                        var cityFull = string.Join(", ", addrParts!).Trim();
                                        if (!string.IsNullOrWhiteSpace(cityFull))
                                        {
                                            bInfo.Item().Text(cityFull);
                                        }
                                        if (!string.IsNullOrWhiteSpace(b?.VatNo))
                                        {
                                            bInfo.Item().Text("VAT No: " + b.VatNo).SemiBold().FontColor(Colors.Grey.Darken2);
                                        }
                                    });
                                });

                                table.Cell().Border(1).BorderColor(Colors.Grey.Lighten2).Column(centerCol =>
                                {
                                    centerCol.Item().Background(Colors.Grey.Lighten4).Padding(6).Text("DELIVER TO").FontSize(8).Bold().FontColor(Colors.Grey.Darken2);
                                    centerCol.Item().Padding(6).Column(dInfo =>
                                    {
                                        // hasDelivery records whether anything was printed, so the
                                        // supplier fallback and the final "-" only appear when
                                        // nothing was printed before them.
                                        var hasDelivery = false;
                                        var dAddrParts = new List<string?>
                                        {
                                            doc.DeliveryAddressLine1,
                                            doc.DeliverySuburb,
                                            doc.DeliveryCity,
                                            doc.DeliveryPostalCode
                                        }.Where(p => !string.IsNullOrWhiteSpace(p));
                                        var dAddr = string.Join(", ", dAddrParts!).Trim();
                                        if (!string.IsNullOrWhiteSpace(doc.DeliveryCompanyName))
                                        {
                                            dInfo.Item().Text(doc.DeliveryCompanyName).Bold().FontSize(9.5f);
                                            hasDelivery = true;
                                        }
                                        if (!string.IsNullOrWhiteSpace(doc.DeliveryContactPerson))
                                        {
                                            dInfo.Item().Text("Attn: " + doc.DeliveryContactPerson);
                                            hasDelivery = true;
                                        }
                                        if (!string.IsNullOrWhiteSpace(dAddr))
                                        {
                                            dInfo.Item().Text(dAddr);
                                            hasDelivery = true;
                                        }
                                        if (!hasDelivery)
                                        {
                                            // Falls back to the supplier's default delivery entry,
                                            // or to its first entry if none is marked default.
                                            var fallback = doc.Supplier?.Deliveries?.FirstOrDefault(d => d.IsDefault) ?? doc.Supplier?.Deliveries?.FirstOrDefault();
                                            if (fallback != null)
                                            {
                                                if (!string.IsNullOrWhiteSpace(fallback.CompanyName))
                                                {
                                                    dInfo.Item().Text(fallback.CompanyName).Bold().FontSize(9.5f);
                                                    hasDelivery = true;
                                                }
                                                if (!string.IsNullOrWhiteSpace(fallback.ContactPerson))
                                                {
                                                    dInfo.Item().Text("Attn: " + fallback.ContactPerson);
                                                    hasDelivery = true;
                                                }
                                                var fbAddrParts = new List<string?>
                                                {
                                                    fallback.DeliveryAddressLine1,
                                                    fallback.DeliverySuburb,
                                                    fallback.DeliveryCity,
                                                    fallback.DeliveryPostalCode
                                                }.Where(p => !string.IsNullOrWhiteSpace(p));
                                                var fbAddr = string.Join(", ", fbAddrParts!).Trim();
                                                if (!string.IsNullOrWhiteSpace(fbAddr))
                                                {
                                                    dInfo.Item().Text(fbAddr);
                                                    hasDelivery = true;
                                                }
                                            }
                                        }
                                        // Shows "-" when neither the document nor the fallback
                                        // entry gave a company, contact or address.
                                        if (!hasDelivery)
                                        {
                                            dInfo.Item().Text("-");
                                        }
                                    });
                                });

                                table.Cell().Border(1).BorderColor(Colors.Grey.Lighten2).Column(rightCol =>
                                {
                                    rightCol.Item().Background(Colors.Grey.Lighten4).Padding(6).Text(doc.DocumentType == PurchaseDocumentType.SupplierPayment ? "PAYMENT INFO" : "DOCUMENT INFO").FontSize(8).Bold().FontColor(Colors.Grey.Darken2);
                                    rightCol.Item().Padding(6).Column(dInfo =>
                                    {
                                        // Payment documents list payment number, date and
                                        // reference. Every other type lists document number,
                                        // supplier invoice number, date and due date.
                                        if (doc.DocumentType == PurchaseDocumentType.SupplierPayment)
                                        {
                                            dInfo.Item().Row(r => r.RelativeItem(12).Text("Payment No:").SemiBold());
                                            dInfo.Item().Row(r => r.RelativeItem(12).Text(doc.DocumentNo));
                                            dInfo.Item().PaddingTop(2).Row(r => r.RelativeItem(12).Text("Date:").SemiBold());
                                            dInfo.Item().Row(r => r.RelativeItem(12).Text(doc.Date.ToString("dd MMM yyyy")));
                                            dInfo.Item().PaddingTop(2).Row(r => r.RelativeItem(12).Text("Ref No:").SemiBold());
                                            // The reference falls back to SupplierInvoiceNo, then
                                            // to "-".
                                            dInfo.Item().Row(r => r.RelativeItem(12).Text(doc.Reference ?? doc.SupplierInvoiceNo ?? "-"));
                                        }
                                        else
                                        {
                                            // Known types get fixed labels, adjustments and
                                            // tenders are also matched by enum name, and any other
                                            // type prints its enum name followed by " No:".
                                            dInfo.Item().Row(r => r.RelativeItem(12).Text(doc.DocumentType == PurchaseDocumentType.PurchaseInvoice ? "Purchase Invoice No:" : doc.DocumentType == PurchaseDocumentType.CashPurchase ? "Cash Purchase No:" : doc.DocumentType == PurchaseDocumentType.CreditNote ? "Credit Note No:" : (doc.DocumentType.ToString().ToUpperInvariant() == "ADJUSTMENT" || doc.DocumentType.ToString().ToUpperInvariant() == "ADJ") ? "Adjustment No:" : (doc.DocumentType == PurchaseDocumentType.Tender || doc.DocumentType.ToString().ToUpperInvariant() == "TENDER") ? "Tender No:" : doc.DocumentType == PurchaseDocumentType.Quotation ? "Quotation No:" : doc.DocumentType.ToString() + " No:").SemiBold());
                                            dInfo.Item().Row(r => r.RelativeItem(12).Text(doc.DocumentNo));
                                            dInfo.Item().PaddingTop(2).Row(r => r.RelativeItem(12).Text("Supplier Invoice No:").SemiBold());
                                            dInfo.Item().Row(r => r.RelativeItem(12).Text(doc.SupplierInvoiceNo ?? "-"));
                                            dInfo.Item().PaddingTop(2).Row(r => r.RelativeItem(12).Text("Document Date:").SemiBold());
                                            dInfo.Item().Row(r => r.RelativeItem(12).Text(doc.Date.ToString("dd MMM yyyy")));
                                            dInfo.Item().PaddingTop(2).Row(r => r.RelativeItem(12).Text("Due Date:").SemiBold());
                                            // A null due date prints "-".
                                            dInfo.Item().Row(r => r.RelativeItem(12).Text(doc.DueDate?.ToString("dd MMM yyyy") ?? "-"));
                                        }
                                    });
                                });
                            });

                            col.Item().PaddingTop(15).Table(table =>
                            {
                                // A supplier payment gets a single-row, five-column table built
                                // from the header fields alone.
                                if (doc.DocumentType == PurchaseDocumentType.SupplierPayment)
                                {
                                    table.ColumnsDefinition(cols =>
                                    {
                                        cols.RelativeColumn(1.2f);
                                        cols.RelativeColumn(3.2f);
                                        cols.RelativeColumn(1.2f);
                                        cols.RelativeColumn(1.4f);
                                        cols.RelativeColumn(1.3f);
                                    });
                                    table.Header(header =>
                                    {
                                        void HS(IContainer c) => c.Background(Colors.Grey.Lighten3).Border(1).BorderColor(Colors.Grey.Lighten1).Padding(4).DefaultTextStyle(x => x.Bold().FontSize(8.2f));
                                        header.Cell().Element(HS).Text("Date");
                                        header.Cell().Element(HS).Text("Invoice No / Description");
                                        header.Cell().Element(HS).Text("Ref");
                                        header.Cell().Element(HS).Text("Order No");
                                        header.Cell().Element(HS).AlignRight().Text("Amount");
                                    });

                                    void BodySPCell(IContainer c) => c.Border(1).BorderColor(Colors.Grey.Lighten2).Padding(4);
                                    table.Cell().Element(BodySPCell).Text(doc.Date.ToString("dd MMM yyyy"));
                                    // The first non-null of InvNo, SupplierInvoiceNo and
                                    // DocumentNo is shown, followed by the description on a new
                                    // line when the description is not blank.
                                    table.Cell().Element(BodySPCell).Text((doc.InvNo ?? doc.SupplierInvoiceNo ?? doc.DocumentNo) + (string.IsNullOrWhiteSpace(doc.Description) ? "" : Environment.NewLine + doc.Description));
                                    table.Cell().Element(BodySPCell).Text(doc.Reference ?? "-");
                                    table.Cell().Element(BodySPCell).Text(doc.OrderNo ?? "-");
                                    // The amount is the document gross with the same currency
                                    // prefix rule as elsewhere, for example "R1,234.50" for ZAR or
                                    // "USD 1,234.50" otherwise. The N2 format follows the current
                                    // culture.
                                    table.Cell().Element(BodySPCell).AlignRight().Text((docCode == "ZAR" ? "R" : docCode + " ") + doc.TotalGross.ToString("N2"));
                                }
                                else
                                {
                                    table.ColumnsDefinition(cols =>
                                    {
                                        cols.RelativeColumn(3.6f);
                                        cols.RelativeColumn(0.8f);
                                        cols.RelativeColumn(1.2f);
                                        cols.RelativeColumn(1.4f);
                                        cols.RelativeColumn(1.0f);
                                        cols.RelativeColumn(1.6f);
                                    });

                                    table.Header(header =>
                                    {
                                        void HS(IContainer c) => c.Background(Colors.Grey.Lighten3).Border(1).BorderColor(Colors.Grey.Lighten1).Padding(2.5f).DefaultTextStyle(x => x.Bold().FontSize(8.2f));
                                        header.Cell().Element(HS).Text("Description");
                                        header.Cell().Element(HS).AlignRight().Text("Qty");
                                        header.Cell().Element(HS).AlignRight().Text("Unit Price");
                                        header.Cell().Element(HS).AlignRight().Text("Net Amt");
                                        header.Cell().Element(HS).AlignRight().Text("VAT");
                                        header.Cell().Element(HS).AlignRight().Text("Line Total");
                                    });

                                    // Each document line becomes a six-cell row in column order.
                                    // Only the gross cell carries the currency prefix.
                                    if (doc.Lines != null && doc.Lines.Any())
                                    {
                                        foreach (var line in doc.Lines)
                                        {
                                            void BodyCell(IContainer c) => c.Border(1).BorderColor(Colors.Grey.Lighten2).Padding(2.5f);

                                            // A non-null SKU is placed in brackets before the line
                                            // description.
                                            table.Cell().Element(BodyCell).Text(line.ProductSku != null ? $"[{line.ProductSku}] {line.Description}" : line.Description);
                                            table.Cell().Element(BodyCell).AlignRight().Text(line.Quantity.ToString("N2"));
                                            table.Cell().Element(BodyCell).AlignRight().Text(line.UnitPrice.ToString("N2"));
                                            table.Cell().Element(BodyCell).AlignRight().Text(line.NetAmount.ToString("N2"));
                                            table.Cell().Element(BodyCell).AlignRight().Text(line.VatAmount.ToString("N2"));
                                            table.Cell().Element(BodyCell).AlignRight().Text((docCode == "ZAR" ? "R" : docCode + " ") + line.GrossAmount.ToString("N2"));
                                        }
                                    }
                                    else
                                    {
                                        // With no lines, a single synthetic row stands in for the
                                        // document: quantity 1.00, unit price and net both set to
                                        // the document net, and the document VAT and gross.
                                        void BodyCell(IContainer c) => c.Border(1).BorderColor(Colors.Grey.Lighten2).Padding(2.5f);
                                        // A null or blank description prints "Goods/Services
                                        // Billed".
                                        table.Cell().Element(BodyCell).Text(doc.Description == null || string.IsNullOrWhiteSpace(doc.Description) ? "Goods/Services Billed" : doc.Description);
                                        table.Cell().Element(BodyCell).AlignRight().Text("1.00");
                                        table.Cell().Element(BodyCell).AlignRight().Text(displayNet.ToString("N2"));
                                        table.Cell().Element(BodyCell).AlignRight().Text(displayNet.ToString("N2"));
                                        table.Cell().Element(BodyCell).AlignRight().Text(displayVat.ToString("N2"));
                                        table.Cell().Element(BodyCell).AlignRight().Text((docCode == "ZAR" ? "R" : docCode + " ") + displayGross.ToString("N2"));
                                    }
                                }
                            });

                            // ShowEntire keeps the totals block on one page instead of splitting
                            // it across a page break. The 8 : 4 row puts it in the right third.
                            col.Item().ShowEntire().PaddingTop(15).Row(row =>
                            {
                                row.RelativeItem(8);
                                row.RelativeItem(4).Column(totals =>
                                {
                                    if (doc.DocumentType != PurchaseDocumentType.SupplierPayment)
                                    {
                                        totals.Item().Row(r =>
                                        {
                                            r.RelativeItem(1).Text("Subtotal (Excl. VAT)").FontSize(9.5f).FontColor("1E293B");
                                            r.RelativeItem(1).AlignRight().Text((docCode == "ZAR" ? "R" : docCode + " ") + displayNet.ToString("N2")).FontSize(9.5f).FontColor("1E293B");
                                        });
                                        totals.Item().Row(r =>
                                        {
                                            // The "0.##" format drops trailing zeros, so a rate of
                                            // 15.00 prints as 15 and 14.2857 prints as 14.29.
                                            r.RelativeItem(1).Text($"VAT Total @ {vatRatePercentage:0.##}%").FontSize(9.5f).FontColor("1E293B");
                                            r.RelativeItem(1).AlignRight().Text((docCode == "ZAR" ? "R" : docCode + " ") + displayVat.ToString("N2")).FontSize(9.5f).FontColor("1E293B");
                                        });
                                    }

                                    totals.Item().PaddingTop(4).BorderTop(2).BorderColor("0F766E").Row(r =>
                                    {
                                        r.RelativeItem(1).Text(doc.DocumentType == PurchaseDocumentType.SupplierPayment ? "Total Paid (" + docCode + ")" : "Total (" + docCode + ")").SemiBold().FontSize(13).FontColor("0F766E");
                                        r.RelativeItem(1).AlignRight().Text((docCode == "ZAR" ? "R" : docCode + " ") + displayGross.ToString("N2")).SemiBold().FontSize(13).FontColor("0F766E");
                                    });

                                    // The box is shown only when isHome is false. Its ZAR figures
                                    // are the document's own TotalNet, TotalVat and TotalGross,
                                    // and the heading shows exRate.
                                    if (!isHome)
                                    {
                                        totals.Item().PaddingTop(8).Border(0.75f).BorderColor("CBD5E1").Background("F8FAFC").Padding(6).Column(zarBox =>
                                        {
                                            zarBox.Item().Text($"GL / SARS BASE EQUIVALENT IN ZAR (@ 1 {docCode} = R {exRate:N4})").FontSize(6.5f).Bold().FontColor("475569");
                                            if (doc.DocumentType != PurchaseDocumentType.SupplierPayment)
                                            {
                                                zarBox.Item().PaddingTop(2).Row(zr =>
                                                {
                                                    zr.RelativeItem(1).Text("Net Cost (ZAR)").FontSize(7.5f).FontColor("334155");
                                                    zr.RelativeItem(1).AlignRight().Text("R " + doc.TotalNet.ToString("N2")).FontSize(7.5f).FontColor("334155");
                                                });
                                                zarBox.Item().Row(zr =>
                                                {
                                                    zr.RelativeItem(1).Text($"Input VAT @ {vatRatePercentage:0.##}% (ZAR)").FontSize(7.5f).FontColor("334155");
                                                    zr.RelativeItem(1).AlignRight().Text("R " + doc.TotalVat.ToString("N2")).FontSize(7.5f).FontColor("334155");
                                                });
                                            }
                                            zarBox.Item().PaddingTop(2).BorderTop(0.5f).BorderColor("CBD5E1").Row(zr =>
                                            {
                                                zr.RelativeItem(1).Text("Total ZAR Equivalent").SemiBold().FontSize(8f).FontColor("0F172A");
                                                zr.RelativeItem(1).AlignRight().Text("R " + doc.TotalGross.ToString("N2")).SemiBold().FontSize(8f).FontColor("0F172A");
                                            });
                                        });
                                    }
                                });
                            });
                        });

                        page.Footer().AlignCenter().Text(txt =>
                        {
                            // Only a null line2 gets the default sentence. An empty line2 is used
                            // as is, which prints nothing.
                            txt.Span(line2 ?? $"Thank you for choosing {company.CompanyName}. Please ensure payments match document references.").FontSize(7.5f).Italic().FontColor(Colors.Grey.Medium);
                            if (!string.IsNullOrWhiteSpace(company.BankingDetails))
                            {
                                // Banking details are appended to the same footer text run after a
                                // separator, and only when they are not blank.
                                txt.Span($"   ‣   Bank Details: {company.BankingDetails}").FontSize(7.5f).Bold().FontColor(Colors.Grey.Darken2);
                            }
                        });
                    });
                });

                // Lays out and renders the whole document synchronously inside the Task.Run
                // delegate and returns the PDF bytes.
                return document.GeneratePdf();
            });
        }

        /// <summary>
        /// Builds landscape statement pages, one block per customer statement, with each block's
        /// own currency symbol and number format.
        /// </summary>
        public async Task<byte[]> GenerateCustomerStatementPdfAsync(
            StatementReport statementData, 
            CompanyInformation company, 
            Guid? customerId = null,
            string? periodLabel = null,
            string? filterReport = null,
            string? filterDate = null,
            string? customFilter1 = null,
            string? customFilter2 = null,
            string? customFilter3 = null,
            string? customFilter4 = null,
            bool suppressBanking = false,
            bool isMfc = false,
            byte[]? invoiceAttachmentBytes = null,
            string? invoiceAttachmentFileName = null)
        {

            // With a customerId, only statements for that account are kept. Otherwise all
            // statements are kept, and a null list becomes an empty one, in which case the loop
            // below adds no statement blocks.
            var statementsToRender = customerId.HasValue && statementData.Statements != null
                ? statementData.Statements.Where(s => s.CustomerAccountId == customerId.Value).ToList()
                : statementData.Statements ?? new List<CustomerStatementDto>();

            var start = periodLabel != null ? DateTime.MinValue : DateTime.UtcNow;
            var end = periodLabel != null ? DateTime.MinValue : DateTime.UtcNow;

            // Resolve Company Physical Path
            string? resolvedLogoPath = null;
            // The logo is chosen in this order: customer logo, the statement's company logo, then
            // the company record's logo.
            string logoToUse = !string.IsNullOrWhiteSpace(statementData.CustomerLogo)
                ? statementData.CustomerLogo
                : !string.IsNullOrWhiteSpace(statementData.CompanyLogo)
                    ? statementData.CompanyLogo
                    : company.CompanyLogo;

            if (!string.IsNullOrWhiteSpace(logoToUse))
            {
                // Uses the same relative-path handling as the purchase PDF. A logo file that does
                // not exist simply leaves the header without an image.
                var fullLogoPath = Path.Combine(Directory.GetCurrentDirectory(), logoToUse.TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (System.IO.File.Exists(fullLogoPath))
                {
                    resolvedLogoPath = fullLogoPath;
                }
            }

            return await Task.Run(() =>
            {
                // Here the licence is set inside the background task, still before Document.Create
                // and GeneratePdf.
                QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

                var document = QuestPDF.Fluent.Document.Create(container =>
                {
                    container.Page(page =>
                    {
                        // Uses landscape A4 with a 40-point margin to fit the six-column ledger.
                        page.Size(PageSizes.A4.Landscape());
                        page.Margin(40);
                        page.PageColor(Colors.White);
                        page.DefaultTextStyle(x => x.FontFamily(Fonts.Calibri).FontSize(9));

                        // Header: Original Statement Format
                        page.Header().Column(headerCol =>
                        {
                            headerCol.Item().Row(row =>
                            {
                                if (resolvedLogoPath != null)
                                {
                                    row.ConstantItem(45).MaxHeight(40).Image(resolvedLogoPath).FitArea();
                                    row.Spacing(10);
                                }

                                row.RelativeItem().Column(col =>
                                {
                                    col.Item().Text(company.CompanyName).Bold().FontSize(14).FontColor("002D62");
                                });
                            });

                            headerCol.Item().PaddingTop(5);
                            headerCol.Item().Row(row =>
                            {
                                row.RelativeItem().Column(col =>
                                {
                                    col.Item().Text((company.AddressDetails ?? "").Trim()).FontSize(7.5f).FontColor(Colors.Grey.Medium);
                                });
                                row.RelativeItem().AlignRight().Column(col =>
                                {
                                    // Missing contact and registration fields print "-" so each
                                    // label still appears.
                                    col.Item().Text("Tel: " + (company.PhoneNumber ?? "-")).FontSize(7.5f).FontColor(Colors.Grey.Medium).AlignRight();
                                    col.Item().Text("Email: " + (company.EmailAddress ?? "-")).FontSize(7.5f).FontColor(Colors.Grey.Medium).AlignRight();
                                    col.Item().Text("VAT No: " + (company.VatNo ?? "-")).FontSize(7.5f).FontColor(Colors.Grey.Medium).AlignRight();
                                    col.Item().Text("Reg No: " + (company.RegistrationNo ?? "-")).FontSize(7.5f).FontColor(Colors.Grey.Medium).AlignRight();
                                });
                            });
                            headerCol.Item().PaddingVertical(5).BorderBottom(1).BorderColor("CBD5E1");
                        });

                        // Content: Repeating Customer Statement Blocks
                        page.Content().PaddingVertical(15).Column(col =>
                        {
                            // Index-based so the loop can tell the last statement and skip its
                            // trailing page break.
                            for (int s = 0; s < statementsToRender.Count; s++)
                            {
                                var stmt = statementsToRender[s];

                                // Capture local statement currency configuration parameters
                                var stmtSym = !string.IsNullOrWhiteSpace(stmt.CurrencySymbol) ? stmt.CurrencySymbol : (!string.IsNullOrWhiteSpace(statementData.CurrencySymbol) ? statementData.CurrencySymbol : "R");
                                var stmtCode = !string.IsNullOrWhiteSpace(stmt.CurrencyCode) ? stmt.CurrencyCode : (!string.IsNullOrWhiteSpace(statementData.CurrencyCode) ? statementData.CurrencyCode : "ZAR");
                                // A positive decimal-places setting is capped at 4, and zero or a
                                // negative value gives 2. For example, 6 becomes 4 and 0 becomes
                                // 2.
                                int decPl = stmt.CurrencyDecimalPlaces > 0 ? Math.Clamp(stmt.CurrencyDecimalPlaces, 0, 4) : 2;
                                // Groups thousands with a space and uses a comma decimal separator
                                // for ZAR, otherwise a point. For example, 1234.5 in ZAR with 2
                                // places formats as "1 234,50".
                                var nfi = new System.Globalization.NumberFormatInfo
                                {
                                    NumberGroupSeparator = " ",
                                    NumberDecimalSeparator = stmtCode == "ZAR" ? "," : ".",
                                    NumberDecimalDigits = decPl
                                };

                                // Formats the absolute value with the statement symbol and puts
                                // negatives in parentheses. For example, -1234.5 in ZAR gives "(R
                                // 1 234,50)" and 0 gives "R 0,00".
                                string FormatBackendAmount(decimal val)
                                {
                                    var absVal = Math.Abs(val);
                                    var formatted = stmtSym + " " + absVal.ToString("N", nfi);
                                    return val < 0 ? $"({formatted})" : formatted;
                                }


                                // --- BUILD ORIENTABLE HIERARCHICAL STATEMENT MODEL ---
                                var consolidatedLines = new Dictionary<Guid, ProcessedStatementLine>();
                                // Entries are keyed by JournalLineId, so a later line with the
                                // same id replaces an earlier one. The standalone amounts start at
                                // the line's full debit and credit.
                                foreach (var line in stmt.Lines)
                                {
                                    consolidatedLines[line.JournalLineId] = new ProcessedStatementLine
                                    {
                                        Line = line,
                                        StandaloneDebit = line.Debit,
                                        StandaloneCredit = line.Credit,
                                        IsNestedChild = false
                                    };
                                }

                                if (stmt.Allocations != null && stmt.Allocations.Count > 0)
                                {
                                    foreach (var alloc in stmt.Allocations)
                                    {
                                        // The foreign amount is used only when the report uses
                                        // account currency, the statement is foreign and the
                                        // allocation's foreign amount is positive. Otherwise the
                                        // base amount is used.
                                        decimal allocatedAmt = (statementData.UseAccountCurrency && stmt.IsForeignCurrency && alloc.ForeignAmount > 0) ? alloc.ForeignAmount : alloc.Amount;
                                        // Because ProcessedStatementLine is a record class,
                                        // sourceProc is the instance stored in the dictionary, and
                                        // the reductions below change that stored entry.
                                        if (consolidatedLines.TryGetValue(alloc.SourceLineId, out var sourceProc))
                                        {
                                            // Each positive side is reduced by the allocation and
                                            // floored at zero. For example, a credit of 500 with
                                            // allocations of 300 and then 200 drops to 200 and
                                            // then to 0.
                                            if (sourceProc.StandaloneCredit > 0)
                                                sourceProc.StandaloneCredit = Math.Max(0, sourceProc.StandaloneCredit - allocatedAmt);
                                            if (sourceProc.StandaloneDebit > 0)
                                                sourceProc.StandaloneDebit = Math.Max(0, sourceProc.StandaloneDebit - allocatedAmt);

                                            // Any remainder of half a cent or less on both sides
                                            // counts as fully allocated. Such a line is hidden
                                            // from the top-level rows and shown only nested.
                                            if (sourceProc.StandaloneCredit <= 0.005m && sourceProc.StandaloneDebit <= 0.005m)
                                            {
                                                sourceProc.IsNestedChild = true;
                                            }
                                        }

                                        // A nested copy is added under the target only when both
                                        // the source and the target lines are on this statement. A
                                        // source allocated to two targets appears under each, with
                                        // that allocation's amount.
                                        if (consolidatedLines.TryGetValue(alloc.TargetLineId, out var targetProc) && consolidatedLines.TryGetValue(alloc.SourceLineId, out var srcProc))
                                        {
                                            // The copy keeps the source's date, reference and
                                            // description. It puts the allocated amount on
                                            // whichever side the source line had and sets its own
                                            // running balance to 0.
                                            var nestedChildWrapper = new ProcessedStatementLine
                                            {
                                                Line = new StatementLine
                                                {
                                                    JournalLineId = srcProc.Line.JournalLineId,
                                                    Date = srcProc.Line.Date,
                                                    Reference = srcProc.Line.Reference,
                                                    Description = srcProc.Line.Description,
                                                    Debit = srcProc.Line.Debit > 0 ? allocatedAmt : 0,
                                                    Credit = srcProc.Line.Credit > 0 ? allocatedAmt : 0,
                                                    UnallocatedAmount = 0,
                                                    RunningBalance = 0,
                                                    PeriodName = srcProc.Line.PeriodName,
                                                    DocumentId = srcProc.Line.DocumentId,
                                                    DocumentType = srcProc.Line.DocumentType
                                                },
                                                StandaloneDebit = srcProc.Line.Debit > 0 ? allocatedAmt : 0,
                                                StandaloneCredit = srcProc.Line.Credit > 0 ? allocatedAmt : 0,
                                                IsNestedChild = true
                                            };
                                            targetProc.AllocatedChildren.Add(nestedChildWrapper);
                                        }
                                    }
                                }

                                // Only lines that are not fully allocated become rows. Fully
                                // allocated source lines appear only as nested rows under targets.
                                var rootLines = consolidatedLines.Values
                                    .Where(l => !l.IsNestedChild)
                                    .ToList();

                                // For each statement, a bordered empty cell is placed beside the
                                // company banking details.
                                col.Item().Row(row =>
                                {
                                    row.RelativeItem().Border(0.5f).BorderColor("E2E8F0").Background(Colors.White).Row(overviewRow =>
                                    {
                                    });
                                    row.Spacing(20);
                                    row.RelativeItem().Column(bank =>
                                    {
                                        bank.Item().Text("BANKING DETAILS").FontSize(8).SemiBold().FontColor(Colors.Grey.Darken2);
                                        bank.Item().PaddingTop(2).Text(company.BankingDetails).FontSize(8).FontColor(Colors.Grey.Darken3);
                                    });
                                });

                                col.Item().PaddingTop(15);
                                // Builds the six-column ledger of rows, nested allocations and a
                                // closing Outstanding Balance row.
                                col.Item().Table(table =>
                                {
                                    table.ColumnsDefinition(columns =>
                                    {
                                        columns.RelativeColumn(1.2f); // Date
                                        columns.RelativeColumn(2.5f); // Ref
                                        columns.RelativeColumn(5.5f); // Description
                                        columns.RelativeColumn(1.5f); // Debit
                                        columns.RelativeColumn(1.5f); // Credit
                                        columns.RelativeColumn(1.7f); // Balance
                                    });

                                    table.Header(header =>
                                    {
                                        void HeaderCell(IContainer c) => c.Background(Colors.White).BorderBottom(1).BorderColor(Colors.Grey.Darken1).Padding(4).DefaultTextStyle(x => x.Bold().FontSize(8).FontColor(Colors.Grey.Darken3));
                                        header.Cell().Element(HeaderCell).Text("Date");
                                        header.Cell().Element(HeaderCell).Text("Ref.");
                                        header.Cell().Element(HeaderCell).Text("Description");
                                        header.Cell().Element(HeaderCell).AlignRight().Text("Debit");
                                        header.Cell().Element(HeaderCell).AlignRight().Text("Credit");
                                        header.Cell().Element(HeaderCell).AlignRight().Text("Balance");
                                    });

                                    // Resolve effective FacilityName mapping for this specific statement card
                                    var refNames = new HashSet<string>();
                                    // Facility names are split on '|', trimmed and de-duplicated
                                    // by the HashSet. A value such as "Ward A | Ward A|Ward B"
                                    // gives two names.
                                    if (!string.IsNullOrWhiteSpace(stmt.FacilityName))
                                    {
                                        var parts = stmt.FacilityName.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                                        foreach (var p in parts)
                                        {
                                            if (!string.IsNullOrWhiteSpace(p))
                                            {
                                                refNames.Add(p.Trim());
                                            }
                                        }
                                    }
                                    // When the statement has no facility names, the report's names
                                    // are used, then the report's CustomerLogo text, and finally
                                    // "Customer".
                                    if (refNames.Count == 0)
                                    {
                                        if (!string.IsNullOrWhiteSpace(statementData.FacilityName))
                                        {
                                            var parts = statementData.FacilityName.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                                            foreach (var p in parts)
                                            {
                                                if (!string.IsNullOrWhiteSpace(p))
                                                {
                                                    refNames.Add(p.Trim());
                                                }
                                            }
                                        }
                                        else if (!string.IsNullOrWhiteSpace(statementData.CustomerLogo))
                                        {
                                            refNames.Add(statementData.CustomerLogo.Trim());
                                        }
                                        else
                                        {
                                            refNames.Add("Customer");
                                        }
                                    }
                                    // Joins the names with " | "; this text is used later in the
                                    // reference cell of invoice-like rows.
                                    var effectiveFacilityName = string.Join(" | ", refNames);


                                    // Writes exactly six cells per call to fill one table row, or
                                    // none for a closing-balance line. This keeps the cells
                                    // aligned to the columns.
                                    void RenderReconcilableLine(PdfService.ProcessedStatementLine processedLine, bool isChildNested, string parentRef)
                                    {
                                        var line = processedLine.Line;
                                        // A line is a closing balance only if both its amounts are
                                        // zero and its description is non-null and mentions
                                        // "Closing balance" or its period is "End of Statement".
                                        // Such lines are skipped, because the table adds its own
                                        // Outstanding Balance row.
                                        var isClosingBalance = line.Debit == 0m && line.Credit == 0m && line.Description != null &&
                                            (line.Description.Contains("Closing balance", StringComparison.OrdinalIgnoreCase) || line.PeriodName == "End of Statement");

                                        if (isClosingBalance)
                                        {
                                            return;
                                        }

                                        var descText = line.Description ?? "-";
                                        var descUpper = descText.ToUpperInvariant();

                                        bool isWhiteBackground = descUpper.Contains("RECEIPT") ||
                                                                 descUpper.Contains("CUSTOMER PAYMENT") ||
                                                                 descUpper.Contains("CASH SALE") ||
                                                                 descUpper.Contains("CASHSALE") ||
                                                                 descUpper.Contains("CREDIT NOTE") ||
                                                                 descUpper.Contains("CREDITNOTE");

                                        // Nested allocation rows get a pale orange background and
                                        // top-level rows are white.
                                        var rowBg = isChildNested ? "FFF7ED" : "FFFFFF";
                                        if (isWhiteBackground && !isChildNested) rowBg = "FFFFFF";

                                        void StmtCell(IContainer c) => c.Background(rowBg).BorderBottom(0.5f).BorderColor("E2E8F0").Padding(4);
                                        // The first column shows StatementRef when set, otherwise
                                        // the line date as dd-MM-yyyy.
                                        table.Cell().Element(StmtCell).Text(!string.IsNullOrWhiteSpace(line.StatementRef) ? line.StatementRef : line.Date.ToString("dd-MM-yyyy"));

                                        // The reference column starts as "Invoice" for top-level
                                        // rows and as the parent line's reference for nested rows.
                                        var refColText = parentRef;
                                        // Invoice- and cash-sale-like descriptions get a richer
                                        // reference: the facility or account name, followed by
                                        // whatever text the description carries after the line
                                        // reference.
                                        bool isTaxInvoice = descUpper.Contains("TAX INVOICE") || descUpper.Contains("TAX INV") || descUpper.Contains("SALES INVOICE") || descUpper.Contains("CASH SALE") || descUpper.Contains("CASHSALE");
                                        if (isTaxInvoice)
                                        {
                                            string rawRef = line.Reference;
                                            string rawDesc = line.Description ?? "";
                                            string afterDesc = rawRef;

                                            // If the reference appears in the description, the
                                            // text after its first occurrence is kept. Otherwise
                                            // the reference itself is the starting text.
                                            if (rawDesc.Contains(rawRef, StringComparison.OrdinalIgnoreCase))
                                            {
                                                int refIndex = rawDesc.IndexOf(rawRef, StringComparison.OrdinalIgnoreCase);
                                                afterDesc = rawDesc.Substring(refIndex + rawRef.Length);
                                            }

                                            // Removes at most one leading prefix: the first one in
                                            // array order that matches wins, compared without
                                            // regard to case. For example, reference "INV001" and
                                            // description "Tax Invoice INV001 SI Added Ward 3"
                                            // leave " SI Added Ward 3", which becomes "Ward 3".
                                            var prefixes = new[] { "SI Added", "SI Crn", "SI Credit", "Tax Inv", "Tax Invoice", "Sales Invoice", "SIX", "SIY", "Si Credit", "CN Added", "Credit Note", "Cash Sale", "CashSale" };
                                            foreach (var prefix in prefixes)
                                            {
                                                var cleaned = afterDesc.TrimStart();
                                                if (cleaned.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                                                {
                                                    afterDesc = cleaned.Substring(prefix.Length);
                                                    break;
                                                }
                                                afterDesc = cleaned;
                                            }
                                            // Drops a leading pipe left after removing the prefix,
                                            // so the text does not start with a separator.
                                            afterDesc = afterDesc.Trim().TrimStart('|').Trim();

                                            // The facility text is used unless it is exactly
                                            // "Customer" or "Invoice", in which case the account
                                            // name is used. The trailing text is added unless it
                                            // is blank or equals the account name exactly, giving
                                            // for example "Invoice | Ward A  |  Ward 3".
                                            refColText = refColText + " | " + (!string.IsNullOrWhiteSpace(effectiveFacilityName) ? ((effectiveFacilityName == "Customer" || effectiveFacilityName == "Invoice") ? stmt.CustomerAccount.AccountName : effectiveFacilityName) : stmt.CustomerAccount.AccountName) + ((!string.IsNullOrWhiteSpace(afterDesc) && !afterDesc.Equals(stmt.CustomerAccount.AccountName, StringComparison.Ordinal)) ? "  |  " + afterDesc : "");
                                        }

                                        table.Cell().Element(StmtCell).Text(refColText);

                                        // Nested rows are indented with an arrow label so they
                                        // read as allocations against the row above.
                                        var backendDesc = isChildNested ? ("    ↳ Allocated Against: " + descText) : descText;
                                        table.Cell().Element(StmtCell).Text(backendDesc);
                                        table.Cell().Element(StmtCell).AlignRight().Text(FormatBackendAmount(line.Debit));
                                        table.Cell().Element(StmtCell).AlignRight().Text(FormatBackendAmount(line.Credit));
                                        // Shows the running balance carried on the line. Nested
                                        // copies carry 0, so they print "R 0,00" in ZAR.
                                        table.Cell().Element(StmtCell).AlignRight().Text(FormatBackendAmount(line.RunningBalance));
                                    }


                                    // Each top-level row is followed directly by the copies
                                    // allocated against it, and each nested row shows its parent's
                                    // reference.
                                    foreach (var parentLine in rootLines)
                                    {
                                        RenderReconcilableLine(parentLine, false, "Invoice");
                                        foreach (var childLine in parentLine.AllocatedChildren)
                                        {
                                            RenderReconcilableLine(childLine, true, parentLine.Line.Reference);
                                        }
                                    }

                                    void BodyCell(IContainer c) => c.Padding(4);
                                    // The label spans the first three columns, so the three amount
                                    // cells that follow line up under Debit, Credit and Balance.
                                    table.Cell().ColumnSpan(3).Element(BodyCell).AlignRight().Text("Outstanding Balance").SemiBold().FontSize(9);
                                    // The closing balance is split by sign: a negative value
                                    // prints in the debit column and a positive one in the credit
                                    // column. Both come from this customer's own statement total.
                                    var fallbackTailDebit = stmt.TotalDue < 0 ? Math.Abs(stmt.TotalDue) : 0m;
                                    var fallbackTailCredit = stmt.TotalDue > 0 ? stmt.TotalDue : 0m;
                                    table.Cell().Element(BodyCell).AlignRight().Text(FormatBackendAmount(fallbackTailDebit));
                                    table.Cell().Element(BodyCell).AlignRight().Text(FormatBackendAmount(fallbackTailCredit));
                                    // The balance cell shows the signed total. For example, a
                                    // TotalDue of -250 shows "R 250,00" under Debit and "(R
                                    // 250,00)" as the balance.
                                    table.Cell().Element(BodyCell).AlignRight().Text(FormatBackendAmount(stmt.TotalDue)).SemiBold();
                                });

                                col.Item().PaddingTop(15).ShowEntire().Column(summary =>
                                {
                                });

                                // A page break is added between statements but not after the last
                                // one, so no blank page is added at the end.
                                if (s < statementsToRender.Count - 1)
                                {
                                    col.Item().PageBreak();
                                }
                            }
                        });

                        // Footer: Original Statement Format
                        page.Footer().AlignCenter().Text(txt =>
                        {
                            // The footer text is fixed and is the same for every statement page.
                            txt.Span("Thank you for your business. Please ensure payments match statement references.").FontSize(7.5f).Italic().FontColor(Colors.Grey.Medium);
                        });
                    });
                });

                return document.GeneratePdf();
            });
        }

        /// <summary>
        /// Working copy of a statement line during nesting. The standalone amounts hold what is
        /// left after allocations, IsNestedChild keeps the line out of the top-level rows, and
        /// AllocatedChildren holds copies allocated against it. As a record class it is shared by
        /// reference, so changes made through the dictionary persist.
        /// </summary>
        private sealed record ProcessedStatementLine
        {
            /// <summary>
            /// Every creator in this file sets Line. The null! initialiser only silences the
            /// nullable warning.
            /// </summary>
            public StatementLine Line { get; set; } = null!;
            public decimal StandaloneDebit { get; set; }
            public decimal StandaloneCredit { get; set; }
            public bool IsNestedChild { get; set; } = false;
            /// <summary>
            /// Each instance starts with its own empty list, so children added to one line never
            /// appear under another.
            /// </summary>
            public List<ProcessedStatementLine> AllocatedChildren { get; set; } = new();
        }
    }
}
