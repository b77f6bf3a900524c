/*
 * Renders one supplier transaction as an A4 PDF with QuestPDF and returns the bytes. It loads the
 * transaction and a company-information row, finds a logo file under wwwroot, decides whether
 * amounts are shown in rand or in the supplier's foreign currency, and collects the documents this
 * transaction settled from its lines. Local formatting functions and layout delegates for the
 * header, title, supplier card, metadata and content are nested inside one page delegate. None of
 * them run until GeneratePdf is called, and they read the locals computed beforehand. A static
 * helper writes a terms heading and body into a column.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuestPDF.Infrastructure;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        /// <summary>
        /// Throws a plain Exception when no transaction matches documentId; otherwise returns the
        /// finished PDF bytes.
        /// </summary>
        public byte[] GenerateSupplierTransactionPdf(Guid documentId)
        {
            var doc = _db.SupplierTransactions.FirstOrDefault(t => t.Id == documentId);
            if (doc == null) throw new Exception("Transaction not found");

            // The fallback company has only a name, so the address, phone, email and registration
            // fields below print as empty text or "-".
            var company = _db.CompanyInformation.FirstOrDefault() ?? new CompanyInformation { CompanyName = "Talnomex ERP" };
            // Both formats fix two decimals, comma grouping and a dot separator, so output does
            // not depend on the server culture; 12345.6 prints as "12,345.60".
            var docNfi = new NumberFormatInfo { NumberDecimalDigits = 2, NumberGroupSeparator = ",", NumberDecimalSeparator = "." };
            var zarNfi = new NumberFormatInfo { NumberDecimalDigits = 2, NumberGroupSeparator = ",", NumberDecimalSeparator = "." };

            // Resolve logo
            string? resolvedLogoPath = null;
            var logoPath = company.CompanyLogo;
            if (!string.IsNullOrWhiteSpace(logoPath))
            {
                var uploadsPath = _env.ContentRootPath + "/wwwroot";
                // A leading slash is removed because Path.Combine would otherwise treat the logo
                // path as rooted and drop the wwwroot base; "/uploads/logo.png" becomes <content
                // root>/wwwroot/uploads/logo.png, and it is used only if the file exists.
                var cleanupPath = logoPath.StartsWith("/") ? logoPath.Substring(1) : logoPath;
                var filePath = System.IO.Path.Combine(uploadsPath, cleanupPath);
                if (System.IO.File.Exists(filePath)) resolvedLogoPath = filePath;
            }

            // FX Configurations & Home Currency resolution
            var isHome = string.IsNullOrWhiteSpace(doc.SupplierCurrencyCode) || doc.SupplierCurrencyCode.Equals("ZAR", StringComparison.OrdinalIgnoreCase) || doc.SupplierExchangeRate <= 0 || Math.Abs(doc.SupplierExchangeRate - 1.0m) < 0.000001m;
            // isHome is true for a blank code, "ZAR" in any letter case, a rate of zero or less,
            // or a rate within 0.000001 of 1; the document then shows "ZAR", symbol "R" and rate
            // 1. A USD document at 18.5 keeps "USD" as both code and symbol, with exRate 18.5.
            string docCode = isHome ? "ZAR" : (doc.SupplierCurrencyCode ?? "ZAR");
            string docSym = isHome ? "R" : docCode;
            decimal exRate = isHome ? 1.0m : (doc.SupplierExchangeRate > 0 ? doc.SupplierExchangeRate : 1.0m);

            decimal displayGross = Math.Abs(doc.GrossAmount);

            // Aggregate settlements (Supplier Payment & Debit Note Advances)
            var paymentSettlements = new List<(string DocNumber, DateTime DocDate, decimal GrossAmount, decimal Allocated)>();
            if (doc.Lines != null)
            {
                // Only lines on this transaction's supplier account that are not FX adjustments
                // count toward settlements.
                foreach (var l in doc.Lines.Where(line => line.SupplierAccountId == doc.SupplierAccountId && !line.IsFxAdjustment))
                {
                    decimal absCredit = Math.Abs(l.HomeCredit);
                    decimal absDebit = Math.Abs(l.HomeDebit);
                    // The credit side wins when it is non-zero; a line with HomeCredit -250 and
                    // HomeDebit 0 applies 250, and a line with both zero is skipped.
                    decimal appliedAmount = absCredit > 0 ? absCredit : absDebit;
                    if (appliedAmount > 0)
                    {
                        // Each qualifying line triggers its own lookup of the linked transaction;
                        // linked payments are left out, so the list holds the other documents
                        // together with their absolute gross and the amount applied.
                        var settledDoc = _db.SupplierTransactions.FirstOrDefault(s => s.Id == l.SupplierTransactionId);
                        if (settledDoc != null && settledDoc.DocumentType != PurchaseDocumentType.SupplierPayment)
                        {
                            paymentSettlements.Add((settledDoc.DocumentNumber, settledDoc.DocumentDate, Math.Abs(settledDoc.GrossAmount), appliedAmount));
                        }
                    }
                }
            }

            bool hasDiscounts = doc.DiscountRate > 0 || doc.DiscountAmount > 0;

            // Absolute values keep negatively signed documents such as returns printing as
            // positive figures.
            decimal displayNet = Math.Abs(doc.NetAmount);
            decimal vatRatePercentage = Math.Abs(doc.VatRate);
            decimal displayVat = Math.Abs(doc.VatAmount);

            string FormatDoc(decimal val) => val.ToString("N", docNfi);
            string FormatZar(decimal val) => val.ToString("N", zarNfi);
            // Negative values are wrapped in brackets after the symbol is added; -1500 on a USD
            // document prints "(USD 1,500.00)", while FormatZarMoney always uses "R".
            string FormatDocMoney(decimal val)
            {
                var formatted = docSym + " " + FormatDoc(Math.Abs(val));
                return val < 0 ? "(" + formatted + ")" : formatted;
            }
            string FormatZarMoney(decimal val)
            {
                var formatted = "R " + FormatZar(Math.Abs(val));
                return val < 0 ? "(" + formatted + ")" : formatted;
            }

            // The company name is upper-cased, and a null name prints as empty text.
            Action<ColumnDescriptor> logoTextStyle = col => col.Item().Text((company.CompanyName ?? "").ToUpper()).FontSize(20).ExtraBold().FontColor(Color.FromHex("0F766E"));
            // Two equal-width halves: free-text address on the left, right-aligned contact and
            // registration details on the right.
            Action<RowDescriptor> companyInfoStyle = row =>
            {
                row.RelativeItem(1).Column(col => col.Item().Text((company.AddressDetails ?? "").Trim()).FontSize(7.5f).FontColor(Color.FromHex("1E293B")));
                row.RelativeItem(1).AlignRight().Column(col =>
                {
                    col.Item().Text("Tel: " + (company.PhoneNumber ?? "-")).FontSize(7.5f).FontColor(Color.FromHex("1E293B")).AlignRight();
                    col.Item().Text("Email: " + (company.EmailAddress ?? "-")).FontSize(7.5f).FontColor(Color.FromHex("1E293B")).AlignRight();
                    col.Item().Text("VAT No: " + (company.VatNo ?? "-")).FontSize(7.5f).FontColor(Color.FromHex("1E293B")).AlignRight();
                    col.Item().Text("Reg No: " + (company.RegistrationNo ?? "-")).FontSize(7.5f).FontColor(Color.FromHex("1E293B")).AlignRight();
                });
            };

            Action<RowDescriptor> docTitleStyle = row =>
            {
                // Each purchase document type maps to its own heading; any other value gets the
                // generic "PURCHASE DOCUMENT".
                string docTitle = doc.DocumentType switch
                {
                    PurchaseDocumentType.SupplierQuotation => "REQUEST FOR QUOTATION / SUPPLIER QUOTE",
                    PurchaseDocumentType.PurchaseOrder => "PURCHASE ORDER",
                    PurchaseDocumentType.SupplierGRN => "GOODS RECEIVED NOTE",
                    PurchaseDocumentType.SupplierInvoice => "SUPPLIER TAX INVOICE",
                    PurchaseDocumentType.ReturnToSupplier => "SUPPLIER CREDIT NOTE / RETURN",
                    PurchaseDocumentType.SupplierDebitNote => "SUPPLIER DEBIT NOTE",
                    PurchaseDocumentType.SupplierPayment => "REMITTANCE ADVICE / PAYMENT VOUCHER",
                    _ => "PURCHASE DOCUMENT"
                };
                row.RelativeItem(1).Text(docTitle).FontSize(16).ExtraBold().FontColor(Color.FromHex("0F766E"));
                // The currency badge appears only for foreign documents and shows the rate to four
                // decimals, for example "USD (USD) • 1 USD = R 18.5000".
                if (!isHome)
                {
                    row.ConstantItem(145).AlignRight().AlignMiddle().Background(Color.FromHex("F0FDFA")).PaddingVertical(3).PaddingHorizontal(8).Text($"{docCode} ({docSym}) • 1 {docCode} = R {exRate:N4}").FontSize(8).SemiBold().FontColor(Color.FromHex("0F766E"));
                }
            };

            Action<RowDescriptor> supplierMetaDetailsStyle = row =>
            {
                // The label reads "PAID TO SUPPLIER" for payments; the address is split on CRLF or
                // LF with empty lines dropped, and each trimmed line becomes a separate item.
                Action<ColumnDescriptor> bilToCol = c =>
                {
                    c.Item().Text(doc.DocumentType == PurchaseDocumentType.SupplierPayment ? "PAID TO SUPPLIER" : "SUPPLIER").FontSize(7).SemiBold().FontColor(Colors.Grey.Medium);
                    c.Item().PaddingTop(2).Text(doc.Supplier?.SupplierName ?? "Unknown Supplier").FontSize(10.5f).Bold().FontColor(Color.FromHex("1E293B"));
                    if (!string.IsNullOrEmpty(doc.Supplier?.AddressInformation))
                    {
                        var addrLines = doc.Supplier.AddressInformation.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var line in addrLines)
                        {
                            c.Item().Text(line.Trim()).FontSize(8).FontColor(Colors.Grey.Darken3);
                        }
                    }
                    c.Item().Text(!string.IsNullOrEmpty(doc.Supplier?.VatNumber) ? "VAT No: " + doc.Supplier.VatNumber : "VAT No: -").FontSize(8).FontColor(Colors.Grey.Darken3);
                };

                // Number, date, stock-control and currency rows always appear; due date, expiry
                // date and reference appear only when set. Expiry shows the date without a time.
                Action<ColumnDescriptor> metaCol = metaCol =>
                {
                    Action<TextDescriptor> docNumbers = x =>
                    {
                        x.Span("Number: ").FontSize(8.5f).Bold().FontColor(Colors.Grey.Darken3);
                        x.Span(doc.DocumentNumber).FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                    };
                    metaCol.Item().AlignRight().Text(docNumbers);

                    Action<TextDescriptor> docDate = x =>
                    {
                        x.Span("Date: ").FontSize(8.5f).Bold().FontColor(Colors.Grey.Darken3);
                        x.Span(doc.DocumentDate.ToString("dd MMM yyyy HH:mm")).FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                    };
                    metaCol.Item().AlignRight().Text(docDate);

                    if (doc.DueDate.HasValue)
                    {
                        Action<TextDescriptor> dueDate = x =>
                        {
                            x.Span("Due Date: ").FontSize(8.5f).Bold().FontColor(Colors.Grey.Darken3);
                            x.Span(doc.DueDate!.Value.ToString("dd MMM yyyy HH:mm")).FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                        };
                        metaCol.Item().AlignRight().Text(dueDate);
                    }

                    if (doc.ExpiryDate.HasValue)
                    {
                        Action<TextDescriptor> expiryDate = x =>
                        {
                            x.Span("Expiry Date: ").FontSize(8.5f).Bold().FontColor(Colors.Grey.Darken3);
                            x.Span(doc.ExpiryDate!.Value.ToString("dd MMM yyyy")).FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                        };
                        metaCol.Item().AlignRight().Text(expiryDate);
                    }

                    if (!string.IsNullOrEmpty(doc.Reference))
                    {
                        Action<TextDescriptor> refText = x =>
                        {
                            x.Span("Ref: ").FontSize(8.5f).Bold().FontColor(Colors.Grey.Darken3);
                            x.Span(doc.Reference).FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                        };
                        metaCol.Item().AlignRight().Text(refText);
                    }

                    Action<TextDescriptor> stockCtrl = x =>
                    {
                        x.Span("Stock Control: ").FontSize(8.5f).Bold().FontColor(Colors.Grey.Darken3);
                        x.Span(doc.IsStockControlled ? "Stock Controlled" : "Non-Stock Item").FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                    };
                    metaCol.Item().AlignRight().Text(stockCtrl);

                    metaCol.Item().AlignRight().Text(t =>
                    {
                        t.Span("Currency: ").FontSize(8.5f).Bold().FontColor(Colors.Grey.Darken3);
                        t.Span(docCode).FontSize(8.5f).SemiBold().FontColor(Color.FromHex("0F766E"));
                    });
                };

                // The supplier card takes three of five relative width units and the metadata
                // column the other two, with a thin teal strip on the card's left edge.
                row.RelativeItem(3).Border(0.5f).BorderColor(Color.FromHex("E2E8F0")).Background(Colors.White).Row(cardRow =>
                {
                    cardRow.ConstantItem(4).Background(Color.FromHex("0F766E")); // Accent line on left edge
                    cardRow.RelativeItem(1).Background(Color.FromHex("F8FAFC")).Padding(8).Column(bilToCol);
                });

                row.Spacing(20);

                row.RelativeItem(2).AlignRight().Column(metaCol);
            };

            Action<ColumnDescriptor> lineItemsTableStyle = col =>
            {
                col.Item().Row(supplierMetaDetailsStyle);

                // Only a payment with no lines takes this branch, which shows totals and, when
                // paymentSettlements has entries, a settled-invoices table; every other document
                // gets the full line-items table.
                if (doc.DocumentType == PurchaseDocumentType.SupplierPayment && (doc.Lines == null || doc.Lines.Count == 0))
                {
                    col.Item().PaddingTop(15).Table(totalsTableStyle);
                    if (paymentSettlements.Any())
                    {
                        col.Item().PaddingTop(12).Text("SETTLED SUPPLIER INVOICES").FontSize(8.5f).Bold().FontColor(Color.FromHex("0F766E"));
                        col.Item().PaddingTop(4).Table(settledInvoicesTableStyle);
                    }
                }
                else
                {
                    col.Item().PaddingTop(15).Table(lineItemsTableFullStyle);
                }

                // The notes row follows whichever branch ran.
                col.Item().PaddingTop(15).Row(notesRowStyle);
            };

            // A4 page with 1 cm margins and 9 pt default text; the header, content and footer
            // slots are filled below.
            Action<PageDescriptor> pageStyle = page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(9).FontColor(Color.FromHex("1E293B")));

                page.Header().Column(headerCol =>
                {
                    headerCol.Item().Row(logoRow =>
                    {
                        // The logo is drawn only when a file was resolved, scaled to fit a 45-wide
                        // by 40-high box, with spacing before the company name.
                        if (resolvedLogoPath != null)
                        {
                            logoRow.ConstantItem(45).MaxHeight(40).Image(resolvedLogoPath!).FitArea();
                            logoRow.Spacing(10);
                        }

                        logoRow.RelativeItem(1).Column(logoTextStyle);
                    });

                    headerCol.Item().PaddingTop(5);
                    headerCol.Item().Row(companyInfoStyle);
                    headerCol.Item().PaddingTop(5);
                    headerCol.Item().Row(docTitleStyle);
                    // An empty padded item with a 2-point bottom border acts as the divider under
                    // the header.
                    headerCol.Item().PaddingVertical(5).BorderBottom(2).BorderColor(Color.FromHex("0F766E"));
                });

                page.Content().PaddingVertical(10).Column(lineItemsTableStyle);

                page.Footer().AlignCenter().Text("Generated by " + company.CompanyName).FontSize(7.5f).FontColor(Colors.Grey.Medium);
            };

            // Document.Create only registers the page delegate; every lambda above executes during
            // GeneratePdf.
            return Document.Create(container => container.Page(pageStyle)).GeneratePdf();
        }

        /// <summary>
        /// Writes a small "TERMS &amp; CONDITIONS" heading and then the terms content as body text
        /// into the given column.
        /// </summary>
        private static void ComposeTermsColumn(ColumnDescriptor termsCol, TermsAndConditions terms)
        {
            termsCol.Item().Text("TERMS & CONDITIONS").FontSize(8).SemiBold().FontColor(Colors.Grey.Darken2);
            termsCol.Item().PaddingTop(2).Text(terms.Content).FontSize(7.5f).FontColor(Colors.Grey.Darken3);
        }
    }
}
