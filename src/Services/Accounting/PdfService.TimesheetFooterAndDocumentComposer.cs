/*
 * Lays out, with QuestPDF, the grand-totals footer row of a weekly timesheet table and a full A4
 * page for a customer sales document. CustomerDocumentComposer's public fields must be filled
 * before ComposeDocument is called, because every compose method reads them. ComposeDocument
 * passes ComposePage to QuestPDF, which then calls the header, content and footer methods back in
 * turn. Amount helpers format values in the document currency or in rands, and wrap negatives in
 * parentheses. Receipts without lines get a summary and allocation table in place of line items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        private sealed partial class WeeklyTimesheetFooter
        {
            /// <summary>
            /// Footer cells fill the table's columns left to right, so the count and order of cells
            /// here must match the column definitions: one label cell, then ten value cells.
            /// </summary>
            internal void ComposeBatchTotalsFooter(TableCellDescriptor footer)
            {
                // The label spans the three leading columns plus one per date. For example, 7
                // dates give a span of 10.
                footer.Cell().ColumnSpan((uint)(3 + obn.dates.Count)).Element(FCell).AlignRight().Text(obn.cycleUpper + " BATCH TOTALS:");
                footer.Cell().Element(FCell).AlignRight().Text($"{grandNormalHrs:#0.0}");
                footer.Cell().Element(FCell).AlignRight().Text($"{grandOt15Hrs:#0.0}");
                footer.Cell().Element(FCell).AlignRight().Text($"{grandOt20Hrs:#0.0}");
                footer.Cell().Element(FCell).AlignCenter().Text($"{grandFullDays}");
                // A dash fills this column because no grand total is shown for it.
                footer.Cell().Element(FCell).AlignRight().Text("-");
                footer.Cell().Element(FCell).AlignRight().Text($"R {grandTravelTotal:N2}");
                footer.Cell().Element(FCell).AlignRight().Text($"R {grandWagePay:N2}");
                footer.Cell().Element(FCell).AlignRight().Text($"R {grandGrossPay:N2}");
                footer.Cell().Element(FCell).AlignRight().Text($"R {grandDeductions:N2}");
                footer.Cell().Element(FCell).AlignRight().Text($"R {grandNetPay:N2}");
            }
        }

        private sealed partial class CustomerDocumentComposer
        {
            public Guid documentId;
            /// <summary>
            /// The transaction being rendered. Its DocumentType, Lines and CustomerAccountId drive
            /// the layout choices below.
            /// </summary>
            public CustomerTransaction doc;
            /// <summary>
            /// Number formats used by FormatDoc and FormatZar. They decide the separators and
            /// decimal places of every amount.
            /// </summary>
            public NumberFormatInfo docNfi;
            public NumberFormatInfo zarNfi;
            public string docSym;
            public string resolvedLogoPath;
            public CompanyInformation company;
            /// <summary>
            /// When false, the title row adds a badge with the document currency and its rand
            /// exchange rate.
            /// </summary>
            public bool isHome;
            public string docCode;
            /// <summary>
            /// Rands per one unit of the document currency, as printed in the badge.
            /// </summary>
            public decimal exRate;
            public decimal displayGross;
            /// <summary>
            /// Only checked with Any() here, so it must not be null when a receipt has no lines.
            /// </summary>
            public List<(string, DateTime, decimal, decimal)> receiptSettlements;
            public bool showMaterialLabour;
            public bool hasDiscounts;
            public decimal displayNet;
            public decimal vatRatePercentage;
            public decimal displayVat;
            /// <summary>
            /// Null, or empty Content, leaves out the terms box.
            /// </summary>
            public TermsAndConditions terms;

            /// <summary>
            /// True only for journal lines posted to this document's customer account that are not
            /// FX adjustments.
            /// </summary>
            internal bool IsCustomerLine(JournalLine l)
            {
                return l.CustomerAccountId == doc.CustomerAccountId && !l.IsFxAdjustment;
            }

            internal string FormatDoc(decimal val)
            {
                return val.ToString("N", docNfi);
            }

            internal string FormatZar(decimal val)
            {
                return val.ToString("N", zarNfi);
            }

            internal string FormatDocAmount(decimal val)
            {
                // The sign is moved into parentheses. With two-decimal, comma-grouped formatting,
                // -1234.5 and symbol "$" give "($ 1,234.50)".
                var text = docSym + " " + FormatDoc(Math.Abs(val));
                return val < 0 ? "(" + text + ")" : text;
            }

            internal string FormatZarAmount(decimal val)
            {
                // Same pattern as FormatDocAmount, but with a fixed "R" symbol and the rand
                // format.
                var text = "R " + FormatZar(Math.Abs(val));
                return val < 0 ? "(" + text + ")" : text;
            }

            internal void ComposeDocument(IDocumentContainer container)
            {
                // Only one page definition is registered; QuestPDF flows overflowing content onto
                // further pages that share this header and footer.
                container.Page(ComposePage);
            }

            internal void ComposePage(PageDescriptor page)
            {
                page.Size(PageSizes.A4);
                page.Margin(1, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(DefaultDocumentTextStyle);

                page.Header().Column(ComposeHeader);
                page.Content().PaddingVertical(10).Column(ComposeContent);
                page.Footer().AlignCenter().Text("Thank you for your business!").FontSize(7.5f).FontColor(Colors.Grey.Medium);
            }

            internal void ComposeHeader(ColumnDescriptor headerCol)
            {
                headerCol.Item().Row(ComposeLogoRow);
                // An item with only padding and no content acts as a 5-point vertical spacer
                // between rows.
                headerCol.Item().PaddingTop(5);
                headerCol.Item().Row(ComposeCompanyDetailsRow);
                headerCol.Item().PaddingTop(5);
                headerCol.Item().Row(ComposeTitleRow);
                // An empty item with a bottom border draws a blue rule under the title.
                headerCol.Item().PaddingVertical(5).BorderBottom(2).BorderColor(Color.FromHex("0D6EFD"));
            }

            internal void ComposeLogoRow(RowDescriptor logoRow)
            {
                // The logo and its spacing are added only when a path was resolved; otherwise the
                // company name takes the whole row.
                if (resolvedLogoPath != null)
                {
                    logoRow.ConstantItem(45).MaxHeight(40).Image(resolvedLogoPath).FitArea();
                    logoRow.Spacing(10);
                }
                logoRow.RelativeItem().Column(ComposeCompanyName);
            }

            internal void ComposeCompanyName(ColumnDescriptor col)
            {
                // A null company name renders as an empty line rather than failing.
                col.Item().Text((company.CompanyName ?? "").ToUpper()).FontSize(20).ExtraBold().FontColor(Color.FromHex("0D6EFD"));
            }

            internal void ComposeCompanyDetailsRow(RowDescriptor row)
            {
                row.RelativeItem().Column(ComposeCompanyAddress);
                row.RelativeItem().AlignRight().Column(ComposeCompanyContacts);
            }

            internal void ComposeCompanyAddress(ColumnDescriptor col)
            {
                col.Item().Text((company.AddressDetails ?? "").Trim()).FontSize(7.5f).FontColor(Color.FromHex("1E293B"));
            }

            internal void ComposeCompanyContacts(ColumnDescriptor col)
            {
                col.Item().Text("Tel: " + (company.PhoneNumber ?? "-")).FontSize(7.5f).FontColor(Color.FromHex("1E293B")).AlignRight();
                col.Item().Text("Email: " + (company.EmailAddress ?? "-")).FontSize(7.5f).FontColor(Color.FromHex("1E293B")).AlignRight();
                col.Item().Text("VAT No: " + (company.VatNo ?? "-")).FontSize(7.5f).FontColor(Color.FromHex("1E293B")).AlignRight();
                col.Item().Text("Reg No: " + (company.RegistrationNo ?? "-")).FontSize(7.5f).FontColor(Color.FromHex("1E293B")).AlignRight();
            }

            internal void ComposeTitleRow(RowDescriptor row)
            {
                // Any type not listed, invoices included, falls back to "TAX INVOICE".
                var title = doc.DocumentType switch
                {
                    SalesDocumentType.Quotation => "QUOTATION",
                    SalesDocumentType.Order => "SALES ORDER",
                    SalesDocumentType.CreditNote => "CREDIT NOTE",
                    SalesDocumentType.DebitNote => "DEBIT NOTE",
                    SalesDocumentType.Receipt => "OFFICIAL RECEIPT",
                    _ => "TAX INVOICE"
                };

                row.RelativeItem().Text(title).FontSize(18).ExtraBold().FontColor(Color.FromHex("0D6EFD"));

                // For example, docCode "USD", docSym "$" and exRate 18.25 give "USD ($) • 1 USD =
                // R 18.2500".
                if (!isHome)
                {
                    row.ConstantItem(140).AlignRight().AlignMiddle().Background(Color.FromHex("EFF6FF")).PaddingVertical(3).PaddingHorizontal(8)
                        .Text($"{docCode} ({docSym}) • 1 {docCode} = R {exRate:N4}").FontSize(8).SemiBold().FontColor(Color.FromHex("1D4ED8"));
                }
            }

            internal void ComposeContent(ColumnDescriptor col)
            {
                col.Item().Row(ComposeCustomerDetailsRow);

                // Only a receipt with null or empty Lines takes this branch. A receipt that has
                // lines is laid out with the line-items table like any other document.
                if (doc.DocumentType == SalesDocumentType.Receipt && (doc.Lines == null || doc.Lines.Count == 0))
                {
                    col.Item().PaddingTop(15).Table(ComposeReceiptSummaryTable);

                    if (receiptSettlements.Any())
                    {
                        col.Item().PaddingTop(12).Text("ALLOCATED TO INVOICES").FontSize(8.5f).Bold().FontColor(Color.FromHex("0D6EFD"));
                        col.Item().PaddingTop(4).Table(ComposeAllocationsTable);
                    }
                }
                else
                {
                    col.Item().PaddingTop(15).Table(ComposeLineItemsTable);
                }

                // The totals row follows either table, whatever the document type.
                col.Item().PaddingTop(15).Row(ComposeTotalsRow);

                if (terms != null && !string.IsNullOrEmpty(terms.Content))
                {
                    col.Item().PaddingTop(15).Border(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(8).Column(ComposeTerms);
                }
            }
        }
    }
}
