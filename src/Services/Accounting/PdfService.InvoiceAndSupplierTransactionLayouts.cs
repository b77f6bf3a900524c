/*
 * Turns a customer transaction (invoice, credit note, receipt or any other customer document type)
 * or a supplier transaction into A4 PDF bytes with QuestPDF. Each method first scans the
 * transaction lines to decide which optional columns to show. It then composes a header with
 * company details, document title and a "Page x of y" counter, a two-column address row, the line
 * table with its totals, and a run of conditional notes. The optional-column flags drive the
 * column definitions, the header cells, every data row and the column spans of the spacer and
 * total rows. They must therefore change together, or cells shift into the wrong columns.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Accounting;

public partial class PdfService : IPdfService
{
    // ═══════════════════════════════════════════════════════════════════════════
    // INVOICE / CREDIT NOTE PDF
    // ═══════════════════════════════════════════════════════════════════════════

    public byte[] GenerateInvoicePdf(
        CustomerTransaction doc,
        CompanyInformation? company,
        string? documentPreviewWatermark = null,
        bool hasUserPreviewOverride = false)
    {
        // Shows the Disc% column if any line carries a positive discount percent. A single 5% line
        // is enough to give every row a Disc% cell, and rows without a discount print that cell
        // blank.
        var disc    = doc.CustomerTransactionLines.Any(l => l.DiscountPercent > 0);
        // Shows the Labours/Hr column if any line has a non-zero labour price in either currency.
        // A line with only a foreign labour price still switches the column on.
        var labour  = doc.CustomerTransactionLines.Any(l => l.LabourPrice != 0 || l.ForeignLabourPrice != 0);
        // True if at least one line has no VAT in both currencies. It is used only to narrow the
        // VAT Rate column when zero-VAT lines sit beside VAT-bearing ones, not to decide whether
        // that column exists.
        var zeroVat = doc.CustomerTransactionLines.Any(l => l.VatAmount == 0 && l.ForeignVatAmount == 0);
        // Shows the VAT Rate column only if some line has non-zero VAT in either currency and also
        // references a VAT rate record. A document whose lines are all zero-VAT therefore gets no
        // VAT column at all.
        var vat     = doc.CustomerTransactionLines.Any(l => (l.VatAmount != 0 || l.ForeignVatAmount != 0) && l.VatRateId.HasValue);

        // The document type is upper-cased before matching, so "Customer Receipt" and "customer
        // rec" both count as receipts. Types such as "Quotation" or "Sales Order" leave all three
        // flags false and take the non-invoice, non-receipt paths below.
        var (isInvoice, isCreditNote, isReceipt) = doc.DocumentType.ToUpperInvariant() switch
        {
            "INVOICE"      => (true,  false, false),
            "CREDIT NOTE"  => (false, true,  false),
            "CUSTOMER REC" or "CUSTOMER RECEIPT" => (false, false, true),
            _              => (false, false, false)
        };

        // The ordering by SortOrder is done once here and reused for the data rows, so row order
        // matches the stored sort order and not the order of the collection.
        var orderedLines = doc.CustomerTransactionLines
            .OrderBy(l => l.SortOrder)
            .ToList();

        // Document.Create only records the composition callbacks; GeneratePdf at the end lays out
        // and renders them and returns the finished PDF as a byte array.
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                // The settings here form the page template, so the margin, background and default
                // Inter 10pt font apply to every page that the table overflows onto.
                page.Size(PageSizes.A4);
                page.Margin(1, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Inter"));

                // The header is repeated on every rendered page: company and branch details on the
                // left, the document title and references on the right.
                page.Header().Row(row =>
                {
                    // Company / branch details
                    row.RelativeItem().Column(col =>
                    {
                        // Falls back to a fixed literal name when no company record is passed or
                        // its name is null. Each address and contact line after this is printed
                        // only when it holds non-blank text, so empty fields leave no gap.
                        col.Item().Text(company?.CompanyName ?? "BWC").FontSize(13).SemiBold();
                        if (!string.IsNullOrWhiteSpace(company?.AddressLine1))
                            col.Item().Text(company.AddressLine1);
                        if (!string.IsNullOrWhiteSpace(company?.AddressLine2))
                            col.Item().Text(company.AddressLine2);
                        if (!string.IsNullOrWhiteSpace(company?.AddressLine3))
                            col.Item().Text(company.AddressLine3);
                        if (!string.IsNullOrWhiteSpace(company?.City))
                            col.Item().Text(company.City);
                        if (!string.IsNullOrWhiteSpace(company?.PostalCode))
                            col.Item().Text(company.PostalCode);
                        if (!string.IsNullOrWhiteSpace(company?.TelephoneNumber))
                            col.Item().Text("Tel: " + company.TelephoneNumber);
                        if (!string.IsNullOrWhiteSpace(company?.FaxNumber))
                            col.Item().Text("Fax: " + company.FaxNumber);
                        if (!string.IsNullOrWhiteSpace(company?.CellularNumber))
                            col.Item().Text("Cell: " + company.CellularNumber);
                        // Branch-level contact details (EmailAddress1/2 are on the branch, not CompanyInformation)
                        var branch = doc.Branch;
                        // At most one email is printed: the first non-blank of branch email 1,
                        // then branch email 2, then the company's invoice email.
                        if (!string.IsNullOrWhiteSpace(branch?.EmailAddress1))
                            col.Item().Text("Email: " + branch.EmailAddress1);
                        else if (!string.IsNullOrWhiteSpace(branch?.EmailAddress2))
                            col.Item().Text("Email: " + branch.EmailAddress2);
                        else if (!string.IsNullOrWhiteSpace(company?.EmailAddressForInvoices))
                            col.Item().Text("Email: " + company.EmailAddressForInvoices);
                        if (!string.IsNullOrWhiteSpace(company?.RegistrationNumber))
                            col.Item().Text("Reg: " + company.RegistrationNumber);
                        if (!string.IsNullOrWhiteSpace(company?.VatNumber1))
                            col.Item().Text("VAT: " + company.VatNumber1);
                    });

                    // Document title + number
                    row.RelativeItem().AlignRight().Column(col =>
                    {
                        // The title is the raw document type upper-cased, so an unrecognised type
                        // still prints as its own text.
                        col.Item().AlignRight().Text(doc.DocumentType.ToUpperInvariant())
                            .FontSize(20).Bold();
                        col.Item().AlignRight().Text($"#{doc.TransactionCode}")
                            .FontSize(14);
                        // The interpolated string is cast to a plain string before it is passed to
                        // Text. The date format is fixed day/month/year regardless of culture,
                        // e.g. 5 March 2024 prints as 05/03/2024.
                        col.Item().AlignRight().Text((string)$"Date: {doc.TransactionDate:dd/MM/yyyy}");

                        // EC Contribution header (from external B2B PDF)
                        if (doc.IsEcTransaction)
                            col.Item().AlignRight().Text("EC CONTRIBUTION")
                                .FontSize(9).Bold().FontColor(Colors.Red.Darken2);

                        // Buyer-Seller participant + Tax Point + Terms of Payment
                        if (!string.IsNullOrWhiteSpace(doc.BuyerSellerCode))
                            col.Item().AlignRight().Text($"B/S: {doc.BuyerSellerCode}");
                        // The tax point line appears only when a tax point date exists and differs
                        // from the transaction date, so a tax point equal to the document date is
                        // not printed twice.
                        if (doc.TaxPointDate.HasValue && doc.TaxPointDate.Value != doc.TransactionDate)
                            col.Item().AlignRight().Text((string)$"Tax Point: {doc.TaxPointDate:dd/MM/yyyy}");
                        if (!string.IsNullOrWhiteSpace(doc.CustomerTerms))
                            col.Item().AlignRight().Text($"Terms: {doc.CustomerTerms}");

                        // The exchange rate is stored as text and compared as text. "1.0000" and
                        // "0.0000" are suppressed, but a rate written in any other form, such as
                        // "1.00", still prints. A null Currency or a non-foreign currency hides
                        // the line whatever the rate.
                        if (!string.IsNullOrEmpty(doc.ExchangeRate) && doc.ExchangeRate != "1.0000"
                            && doc.ExchangeRate != "0.0000" && doc.Currency?.ForeignCurrency == true)
                            col.Item().AlignRight().Text($"Rate: {doc.ExchangeRate}");
                        // CurrentPageNumber and TotalPages are QuestPDF placeholders filled at
                        // layout time, so this header reads e.g. "Page: 2 of 3" on each page
                        // without the code counting pages itself.
                        col.Item().PaddingTop(4).AlignRight().Text(t =>
                        {
                            t.Span("Page: ").Bold().FontSize(8.5f).FontColor(Colors.Grey.Darken3);
                            t.CurrentPageNumber().FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                            t.Span(" of ").FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                            t.TotalPages().FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                        });
                    });
                });

                // The content column stacks the address row, the line table and its totals, and
                // then the notes, in that fixed order.
                page.Content().PaddingVertical(15).Column(col =>
                {
                    // ── Bill To / Deliver To ─────────────────────────────────
                    var ecFromStore = isInvoice && doc.IsEcTransaction ? doc.EcContribution ?? 0m : 0m;
                    // This tolerance lets tiny negative rounding residues, down to -0.000002,
                    // count as zero instead of as a negative contribution.
                    const decimal ecEps = 0.000002m;
                    string html;
                    var debtorPdf = doc.Debtor;
                    // Snapshots need both an invoice and a loaded debtor.
                    // CustomerPdfSnapshot.ShouldUseSnapshots then decides, from the document and
                    // the debtor, whether the debtor's stored PDF address HTML replaces freshly
                    // built HTML.
                    var useSnapshot = isInvoice && debtorPdf is not null
                        && CustomerPdfSnapshot.ShouldUseSnapshots(doc, debtorPdf);
                    if (useSnapshot)
                    {
                        // On the snapshot path html is left empty. If the debtor's snapshot
                        // billing HTML turns out to be null, the Bill To column falls through to
                        // this empty string and shows only its heading.
                        html = string.Empty;
                    }
                    else if (isInvoice && doc.IsEcTransaction && (ecFromStore - 0.15m >= -ecEps || ecFromStore >= -ecEps))
                    {
                        // The percentage base starts from the contribution itself and then adds
                        // each line's local amount net of its local discount. Lines whose net is
                        // zero or negative are skipped so that credits cannot shrink the base.
                        var baseForPct = ecFromStore;
                        foreach (var line in doc.CustomerTransactionLines)
                        {
                            var lb = line.LocalAmount - line.LocalDiscountAmount;
                            if (lb > 0) baseForPct += lb;
                        }
                        // Worked example: a contribution of 15.00 with lines netting 100.00 gives
                        // a base of 115.00, and 15 × 100 / 115 = 13.0434… rounds away from zero to
                        // 13.04. When the base is not positive, the fixed fallback value 0.15 is
                        // used.
                        var ecPct = baseForPct > 0 && ecFromStore >= -ecEps
                            ? Math.Round(ecFromStore * 100m / baseForPct, 2, MidpointRounding.AwayFromZero)
                            : 0.15m;
                        // The debtor, its customer and the billing address are all reached through
                        // null-conditional access, so a missing link passes null to the EC address
                        // helper instead of throwing here.
                        html = GetEcInvoiceAddressBlockHtml(debtorPdf?.Customer?.BillingAddress, cesIncludedInTotal: true,
                            ecContributionPercent: ecPct);
                    }
                    else
                    {
                        // Invoices build the address from the whole document, other types from the
                        // debtor id alone. The async helpers are blocked on with
                        // GetAwaiter().GetResult() because the QuestPDF compose callback is
                        // synchronous; a failing helper throws its own exception out of PDF
                        // generation, not an AggregateException.
                        html = (isInvoice ? GetInvoiceBillingAddressBlockHtmlAsync(doc)
                            : GetBillingAddressBlockHtmlAsync(doc.DebtorId)).GetAwaiter().GetResult();
                    }

                    // The billing and delivery addresses sit side by side in two equal
                    // relative-width columns.
                    col.Item().Row(addrRow =>
                    {
                        addrRow.RelativeItem().Column(billCol =>
                        {
                            billCol.Item().Text("Bill To:").SemiBold();
                            // A non-null snapshot on the debtor is rendered as stored. The style
                            // flags are turned on only for invoices, here and in every other
                            // address fragment of this method.
                            if (useSnapshot && debtorPdf!.PdfBillingAddressHtml is not null)
                            {
                                billCol.Item().Text(billCol =>
                                    billCol.AddFragment(debtorPdf.PdfBillingAddressHtml!, invoiceAddressHtmlStyle: isInvoice,
                                        invoiceCustomerVatHighlight: isInvoice));
                            }
                            else
                            {
                                // Used when no snapshot applies or the snapshot HTML is null; html
                                // then holds the EC or standard billing block built above, or the
                                // empty string from the snapshot branch.
                                billCol.Item().Text(billCol => billCol.AddFragment(html, invoiceAddressHtmlStyle: isInvoice,
                                    invoiceCustomerVatHighlight: isInvoice));
                            }
                        });
                        addrRow.RelativeItem().Column(deliverCol =>
                        {
                            deliverCol.Item().Text("Deliver To:").SemiBold();
                            // The delivery side makes the same snapshot check independently, so a
                            // debtor can supply a snapshot billing address while the delivery
                            // address comes from the document.
                            if (useSnapshot && debtorPdf!.PdfDeliveryAddressHtml is not null)
                            {
                                deliverCol.Item().Text(dCol =>
                                    dCol.AddFragment(debtorPdf.PdfDeliveryAddressHtml!, invoiceAddressHtmlStyle: isInvoice,
                                        invoiceCustomerVatHighlight: isInvoice));
                            }
                            else
                            {
                                // Delivery address HTML is cached at the point of invoice capture into
                                // PdfDeliveryAddressHtml. It is immutable — editing a step's delivery address
                                // must not change already-issued invoices.
                                var headerDeliveryHtml = isInvoice
                                    ? (doc.PdfDeliveryAddressHtml ?? string.Empty)
                                    : GetDeliveryAddressBlockHtmlAsync(doc.DebtorId, doc.DeliveryId).GetAwaiter().GetResult();
                                // For non-invoices the delivery HTML is fetched live by debtor and
                                // delivery id and blocked on synchronously, like the billing
                                // address.
                                deliverCol.Item().Text(dCol =>
                                    dCol.AddFragment(headerDeliveryHtml, invoiceAddressHtmlStyle: isInvoice,
                                        invoiceCustomerVatHighlight: isInvoice));
                            }
                        });
                    });

                    // A thin grey rule separates the address block from the line table.
                    col.Item().PaddingTop(12).LineHorizontal(0.8f).LineColor(Colors.Grey.Medium);

                    // ── Lines table ──────────────────────────────────────────
                    // Show bin column for Quotation and Sales Order only
                    var showBin = doc.DocumentType.Equals("Quotation", StringComparison.OrdinalIgnoreCase) ||
                                  doc.DocumentType.Equals("Sales Order", StringComparison.OrdinalIgnoreCase);

                    // Every row must emit exactly as many cells as there are columns defined here,
                    // because QuestPDF places cells left to right and wraps to the next row, so
                    // one missing or extra cell shifts all the following cells.
                    col.Item().PaddingTop(8).Table(table =>
                    {
                        // Paper-receipt vs A4: drop Disc% on receipts and the heavy local|foreign
                        // money pairs (receipts are single-currency slips). Invoice/credit-note
                        // legal layout in the else branch is unchanged.
                        table.ColumnsDefinition(columns =>
                        {
                            // Receipts get three or four columns: Description, an optional VAT
                            // Rate, quantity and a single amount. Disc%, Bin and Labours/Hr never
                            // appear on receipts even when their flags are set.
                            if (isReceipt)
                            {
                                columns.RelativeColumn(4);               // Description (wider: room from removed columns)
                                // Inside this if, vat is already true, so the width only depends
                                // on zeroVat: 1.6 when zero-VAT lines are mixed in, 2 otherwise.
                                if (vat) columns.RelativeColumn(vat && zeroVat ? 1.6f : 2); // VAT Rate
                                columns.RelativeColumn(1.6f);            // Qty/Hrs (compact heading
                                                                         //  "Delivered Openings")
                                columns.RelativeColumn(2);               // Amount (single money column)
                            }
                            else
                            {
                                // Non-receipt layout: four fixed columns (Description, Qty/Hrs,
                                // Local, Foreign) plus up to four optional ones (Bin, Disc, VAT
                                // Rate, Labours/Hr). That gives between 4 and 8 columns.
                                if (showBin) columns.RelativeColumn(1.5f); // Bin
                                columns.RelativeColumn(4);               // Description
                                if (disc) columns.RelativeColumn(1.5f); // Disc
                                // Again vat is true here, so the VAT column is 2 wide when
                                // zero-VAT lines coexist with VAT lines and 3 wide otherwise.
                                if (vat) columns.RelativeColumn((vat && zeroVat) == true ? 2 : 3); // VAT Rate
                                columns.RelativeColumn(3);              // Qty/Hrs
                                if (labour) columns.RelativeColumn(2.5f); // Labours/Hr
                                columns.RelativeColumn(3);              // Local Amount
                                columns.RelativeColumn(3);              // Foreign Amount
                            }
                        });

                        // ── Header ───────────────────────────────────────────
                        table.Header(header =>
                        {
                            // A static local function used as an Element decorator, so every
                            // header cell shares the same grey background, bottom border and
                            // padding.
                            static IContainer CellHeader(IContainer c) =>
                                c.Background(Colors.Grey.Lighten3)
                                    .BorderBottom(0.8f).BorderColor(Colors.Grey.Medium)
                                    .PaddingVertical(5).PaddingHorizontal(6);

                            // Header cells are emitted in the same order and under the same flags
                            // as the columns above; reordering one without the other mislabels
                            // columns.
                            if (isReceipt)
                            {
                                header.Cell().Element(CellHeader).Text("Description").SemiBold().FontSize(9);
                                if (vat) header.Cell().Element(CellHeader).Text("VAT Rate").SemiBold().FontSize(9);
                                header.Cell().Element(CellHeader).AlignRight()
                                    .Text("Delivered Openings").SemiBold().FontSize(9);
                                header.Cell().Element(CellHeader).AlignRight().Text("Amount").SemiBold().FontSize(9);
                            }
                            else
                            {
                                // Each optional header cell uses the same condition as its column
                                // definition, so the header always has exactly as many cells as
                                // the table has columns.
                                if (showBin) header.Cell().Element(CellHeader).Text("Bin").SemiBold().FontSize(9);
                                header.Cell().Element(CellHeader).Text("Description").SemiBold().FontSize(9);
                                if (disc) header.Cell().Element(CellHeader).AlignRight().Text("Disc%").SemiBold().FontSize(9);
                                if (vat)  header.Cell().Element(CellHeader).AlignRight().Text("VAT Rate").SemiBold().FontSize(9);
                                header.Cell().Element(CellHeader).AlignRight().Text("Qty / Hrs").SemiBold().FontSize(9);
                                if (labour) header.Cell().Element(CellHeader).AlignRight().Text("Labours/Hr").SemiBold().FontSize(9);
                                header.Cell().Element(CellHeader).AlignRight().Text("Local").SemiBold().FontSize(9);
                                header.Cell().Element(CellHeader).AlignRight().Text("Foreign").SemiBold().FontSize(9);
                            }
                        });

                        // ── Data rows ─────────────────────────────────────────
                        var rowIdx = 0;
                        // Each line becomes one table row, with cells emitted in the same order
                        // and under the same flags as the header.
                        foreach (var l in orderedLines)
                        {
                            // The row index alternates the background: rows 0, 2, 4 are white, and
                            // rows 1, 3, 5 are light grey.
                            var bg = rowIdx % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;

                            // Receipt rows emit three or four cells to match the receipt columns:
                            // description, optional VAT rate, quantity and local amount only.
                            if (isReceipt)
                            {
                                // The stock item's description is preferred; the raw stock item
                                // code is shown when no stock item is loaded or its description is
                                // null.
                                table.Cell().Background(bg).PaddingVertical(4).PaddingHorizontal(6)
                                    .Text(l.StockItem?.Description ?? l.StockItemCode)
                                    .FontColor(Colors.Black);
                                // For documents flagged IsEzeOptionA118Pk34Document, a line with
                                // no VAT rate id and zero VAT in both currencies prints "0%".
                                // Otherwise the linked rate prints with a percent sign, e.g. 15 →
                                // "15%", or blank when no rate is loaded. The same test is
                                // evaluated twice, so VatRate! is only reached after the first
                                // evaluation found a value.
                                if (vat)
                                    table.Cell().Background(bg).AlignCenter().PaddingVertical(4).PaddingHorizontal(6)
                                        .Text((doc.IsEzeOptionA118Pk34Document && l.VatRateId == null && (l.VatAmount == decimal.Zero && l.ForeignVatAmount == decimal.Zero)
                                                ? (decimal?)0m
                                                : l.VatRate?.Rate) is null ? "" : $"{(doc.IsEzeOptionA118Pk34Document && l.VatRateId == null && (l.VatAmount == decimal.Zero && l.ForeignVatAmount == decimal.Zero) ? 0m : l.VatRate!.Rate)}%")
                                        .FontColor(Colors.Black);
                                // The quantity is formatted with the shared Constants.Quantity
                                // format string, the same as on non-receipt rows.
                                var delivQty = l.Quantity;
                                table.Cell().Background(bg).AlignRight().PaddingVertical(4).PaddingHorizontal(6)
                                    .Text(delivQty.ToString(Constants.Quantity))
                                    .FontColor(Colors.Black);
                                // Receipts print only the local amount; the foreign amount of a
                                // line is not shown anywhere on a receipt row.
                                table.Cell().Background(bg).AlignRight().PaddingVertical(4).PaddingHorizontal(6)
                                    .Text(l.LocalAmount.ToString(Constants.Amount))
                                    .FontColor(Colors.Black);
                            }
                            else
                            {
                                // The bin code comes from the line's bin transaction's source bin.
                                // A missing link anywhere in that chain prints an empty cell, so
                                // the row still has its Bin cell.
                                if (showBin)
                                    table.Cell().Background(bg).PaddingVertical(4).PaddingHorizontal(6)
                                        .Text(l.BinLine?.BinTransaction?.FromBin?.BinCode ?? "")
                                        .FontColor(Colors.Black);
                                table.Cell().Background(bg).PaddingVertical(4).PaddingHorizontal(6)
                                    .Text(l.StockItem?.Description ?? l.StockItemCode)
                                    .FontColor(Colors.Black);
                                // Only positive discounts are printed, with two decimals, e.g.
                                // 12.5 → "12.50%". Zero or negative discounts give an empty cell,
                                // which still has to be emitted to keep the columns aligned.
                                if (disc)
                                    table.Cell().Background(bg).AlignRight().PaddingVertical(4).PaddingHorizontal(6)
                                        .Text(l.DiscountPercent > 0 ? $"{l.DiscountPercent:F2}%" : "")
                                        .FontColor(Colors.Black);
                                // The VAT rate rule is the same as on receipt rows: documents
                                // flagged IsEzeOptionA118Pk34Document show "0%" for rate-less
                                // zero-VAT lines, and other lines show their linked rate or blank.
                                if (vat)
                                    table.Cell().Background(bg).AlignCenter().PaddingVertical(4).PaddingHorizontal(6)
                                        .Text((doc.IsEzeOptionA118Pk34Document && l.VatRateId == null && (l.VatAmount == decimal.Zero && l.ForeignVatAmount == decimal.Zero)
                                                ? (decimal?)0m
                                                : l.VatRate?.Rate) is null ? "" : $"{(doc.IsEzeOptionA118Pk34Document && l.VatRateId == null && (l.VatAmount == decimal.Zero && l.ForeignVatAmount == decimal.Zero) ? 0m : l.VatRate!.Rate)}%")
                                        .FontColor(Colors.Black);
                                // The quantity is printed for every line, including lines priced
                                // by hours.
                                table.Cell().Background(bg).AlignRight().PaddingVertical(4).PaddingHorizontal(6)
                                    .Text(l.Quantity.ToString(Constants.Quantity))
                                    .FontColor(Colors.Black);
                                // Only a positive local labour price is printed. The column can
                                // exist because of a foreign or negative labour price, and such a
                                // line then shows an empty cell here.
                                if (labour)
                                    table.Cell().Background(bg).AlignRight().PaddingVertical(4).PaddingHorizontal(6)
                                        .Text(l.LabourPrice > 0 ? l.LabourPrice.ToString(Constants.Amount) : "")
                                        .FontColor(Colors.Black);
                                // The local and foreign line amounts are always both printed and
                                // share the Constants.Amount format.
                                table.Cell().Background(bg).AlignRight().PaddingVertical(4).PaddingHorizontal(6)
                                    .Text(l.LocalAmount.ToString(Constants.Amount))
                                    .FontColor(Colors.Black);
                                table.Cell().Background(bg).AlignRight().PaddingVertical(4).PaddingHorizontal(6)
                                    .Text(l.ForeignAmount.ToString(Constants.Amount))
                                    .FontColor(Colors.Black);
                            }
                            // Incremented once per line after all of its cells, so the zebra
                            // striping follows rows and not cells.
                            rowIdx++;
                        }

                        // ── Spacer ────────────────────────────────────────────
                        static IContainer SpacerCell(IContainer c) =>
                            c.Background(Colors.Grey.Lighten5).PaddingVertical(4).PaddingHorizontal(6);

                        {
                            // The span equals the total column count, so the bordered spacer fills
                            // one whole row. Receipt: 1 + VAT + 2, giving 3 or 4. Other types: Bin
                            // + 1 + Disc + VAT + 3 + Labour, e.g. with Disc and VAT only, 0 + 1 +
                            // 1 + 1 + 3 + 0 = 6 columns.
                            var spanCols = (isReceipt ? 0 : (showBin ? 1 : 0)) + 1
                                + (isReceipt ? 0 : (disc ? 1 : 0))
                                + (vat ? 1 : 0)
                                + (isReceipt ? 2 : 3) + (!isReceipt && labour ? 1 : 0);
                            // ColumnSpan takes a uint. The sum above is never negative.
                            table.Cell().ColumnSpan((uint)spanCols).Element(SpacerCell)
                                .BorderTop(0.8f).BorderColor(Colors.Grey.Darken1);
                        }

                        // ── Totals block ──────────────────────────────────────
                        static IContainer TotalCell(IContainer c) =>
                            c.Background(Colors.Grey.Lighten5)
                                .PaddingVertical(4).PaddingHorizontal(6);

                        // The label padding is tight on the right and the value padding tight on
                        // the left, so each label sits close to the figure that follows it.
                        static IContainer TotalLabelCell(IContainer c) =>
                            c.Background(Colors.Grey.Lighten5)
                                .PaddingVertical(4).PaddingLeft(6).PaddingRight(1).AlignRight();

                        // Values are right-aligned so that the decimal places line up with the
                        // Local and Foreign amounts above.
                        static IContainer TotalValueCell(IContainer c) =>
                            c.Background(Colors.Grey.Lighten5)
                                .PaddingVertical(4).PaddingLeft(1).PaddingRight(6).AlignRight();

                        // Two backgrounds are stacked; the inner Lighten3 fill lies on top of the
                        // outer Lighten5 one, so the bold total cells show the darker grey.
                        static IContainer TotalCellBold(IContainer c) =>
                            c.Background(Colors.Grey.Lighten5)
                                .Background(Colors.Grey.Lighten3)
                                .PaddingVertical(5).PaddingHorizontal(6);

                        static IContainer TotalValueCellBold(IContainer c) =>
                            c.Background(Colors.Grey.Lighten5)
                                .Background(Colors.Grey.Lighten3)
                                .PaddingVertical(5).PaddingLeft(1).PaddingRight(6).AlignRight();

                        {
                            // For non-receipts this is the column count minus three, so
                            // Sub-Total's label, local and foreign cells land under the last three
                            // columns. Example: VAT only gives 0 + 0 + 1 + 1 + 0 = 2 blank
                            // columns, then label, Local and Foreign under Qty, Local and Foreign.
                            var extraCols = (showBin ? 1 : 0) + (disc ? 1 : 0)
                                + (vat ? 1 : 0)
                                + 1 + (!isReceipt && labour ? 1 : 0);
                            // Receipts have 3 or 4 columns but show only one total value, so the
                            // blank span leaves exactly two columns: one for the label and one for
                            // the figure.
                            if (isReceipt) extraCols = (vat ? 2 : 1); // description col + vat col
                            // With the terms above extraCols is never below 1, so this guard only
                            // protects the uint cast.
                            if (extraCols > 0)
                                table.Cell().ColumnSpan((uint)extraCols).Element(TotalCell).Text("");
                        }

                        // Receipts skip the local sub-total and print only the foreign one. A null
                        // total prints as 0 in the Constants.Amount format.
                        table.Cell().Element(TotalLabelCell).Text("Sub-Total:");
                        if (!isReceipt)
                            table.Cell().Element(TotalValueCell).Text(
                                (doc.LocalTotalExclVat ?? 0m).ToString(Constants.Amount));
                        table.Cell().Element(TotalValueCell).Text(
                                (doc.ForeignTotalExclVat ?? 0m).ToString(Constants.Amount));

                        // Follows the Sub-Total pattern: the local VAT value is omitted on
                        // receipts, and null totals print as zero.
                        table.Cell().Element(TotalLabelCell).Text("VAT:");
                        if (!isReceipt)
                            table.Cell().Element(TotalValueCell).Text(
                                (doc.LocalVatInclusive ?? 0m).ToString(Constants.Amount));
                        table.Cell().Element(TotalValueCell).Text(
                                (doc.ForeignVatInclusive ?? 0m).ToString(Constants.Amount));

                        {
                            // The view tolerance is doubled when passed to the inference helpers
                            // below.
                            const decimal viewEps = 0.000002m;
                            // The 15% figure is kept as a fallback amount for the bracket total
                            // and as the source of cesNextDoc, which steers both the label and the
                            // bracket choice.
                            var ecFromAudit = OptionA118Pk34Layout.InferLocalAmountFromPercent(doc, 15m, viewEps * 2);
                            // These three strings are declared without values because each branch
                            // of the if below assigns all three.
                            string ecQ, ecGC, ecUSD;
                            // Invoices with the HasEsatisEanReporting2Breakdown flag take the
                            // three strings from the document's three stored GC, Q and USD amount
                            // pairs, each passed with its foreign counterpart.
                            if (isInvoice && doc.HasEsatisEanReporting2Breakdown)
                            {
                                (ecQ, ecGC, ecUSD) = FormatEanIssueNoteInvoiceCesForQGu(doc,
                                    doc.EczGcAmount, doc.EczGcForeignAmount, doc.EczQAmount, doc.EczQForeignAmount, doc.EczUsdAmount, doc.EczUsdForeignAmount);
                            }
                            else
                            {
                                // The qualifying amount is passed on only when the stored
                                // contribution is at least -viewEps and a qualifying value exists;
                                // otherwise the resolver receives null.
                                var storedEc = GetStoredEcContributionDisplay(doc);
                                var storedQual = storedEc >= -viewEps && doc.QualifyingEcAmount.HasValue
                                    ? doc.QualifyingEcAmount : null;
                                var displayEc = ResolveDocumentLevelEcForDisplay(doc, storedEc, storedQual);
                                // Q shows "0.00" unless HasQDocumentEcBreakdown reports a
                                // breakdown. The ! on QualifyingEcAmount relies on that helper
                                // only returning true when the value is present.
                                ecQ = HasQDocumentEcBreakdown(doc) ? FormatDocumentLevelEcNumber(doc.QualifyingEcAmount!.Value) : "0.00";
                                ecGC = FormatDocumentLevelEcNumber(displayEc);
                                // The USD text is the resolved GC figure multiplied by
                                // CedisToUsdConstants.UsdCentsPerDollar and formatted for view
                                // display; the ! assumes the formatter returns non-null.
                                ecUSD = RateUtils.FormatAmountForViewDisplay((displayEc * CedisToUsdConstants.UsdCentsPerDollar))!;
                            }
                            // Only a strictly positive 15% figure survives; zero, negative or
                            // missing values become null, which later blocks the bracket label.
                            var cesNextDoc = ecFromAudit is { } aud17 && aud17 > 0m ? (decimal?)aud17 : null;
                            // Invoices and credit notes get their label from DisplayLabel using
                            // the 15% figure and the VAT-inclusive setting; every other type uses
                            // a fixed 17% caption.
                            var ecLabel17 = isInvoice || isCreditNote
                                ? InvoiceLegacyCustomerVatRefund.DisplayLabel(cesNextDoc, doc.VatInclusive)
                                : "Estimated Catering Levy (17%):";
                            var ecLocalValue = OptionA118Pk34Layout.InferLocalAmountFromPercent(doc, 17m, viewEps * 2);
                            // The foreign figure divides the local 17% amount by the parsed
                            // exchange rate, e.g. 34.00 / 2.0000 = 17.00. It stays null when there
                            // is no local amount, the rate string is null or empty, or the rate
                            // parses to zero, which avoids dividing by zero.
                            var ecForeignValue = ecLocalValue is { } ecLocal17 && doc.ExchangeRate is { Length: > 0 } extraRate17
                                ? Ops.ParseRate(extraRate17) == 0m ? null : (decimal?)(ecLocal17 / Ops.ParseRate(extraRate17))
                                : null;
                            // The bracket total prefers the 17% inference and falls back to the
                            // 15% one when the 17% inference gives null.
                            var ecBracket17Total = ecLocalValue is { } ecLocalV ? ecLocalV : ecFromAudit;
                            // The one-line bracket label is built only for invoices and credit
                            // notes with a positive cesNextDoc whose issue date can be read and
                            // falls before MasterDataPagesPopulator.CesReplacesEczEffectiveDate.
                            // In every other case it stays null and the four-row block is printed
                            // instead.
                            var ec2025Label = (isInvoice || isCreditNote)
                                && cesNextDoc is > 0
                                && InvoiceLegacyCustomerVatRefund.TryGetIssueDateDecimal(doc, out var eczIssueDate)
                                && eczIssueDate < MasterDataPagesPopulator.CesReplacesEczEffectiveDate
                                ? InvoiceLegacyCustomerVatRefund.BuildCedisAndUsdCaterBracket(
                                    doc, ecBracket17Total, ecLabel17, ecGC, ecQ, ecUSD)
                                : (string?)null;
                            // This branch is empty on purpose, so receipts add no rows between VAT
                            // and the total.
                            if (isReceipt)
                            {
                                // Receipts are single-currency slips: no ECI re-display block.
                            }
                            else if (ec2025Label is not null)
                            {
                                // This span is the computed column count, so the label covers the full width.
                                table.Cell().ColumnSpan((uint)((showBin ? 1 : 0) + (disc ? 1 : 0) + (vat ? 1 : 0) + (labour ? 1 : 0) + 4)).Element(TotalCell).Text(ec2025Label)
                                    .FontColor(Colors.Grey.Darken1).Italic().FontSize(8);
                            }
                            else
                            {
                                // Four rows of three cells each are emitted: the EC caption with
                                // its local and foreign 17% values, followed by GC, Q and USD. The
                                // second value cell of the GC, Q and USD rows is always the fixed
                                // text "0.00". A 17% value below -viewEps prints blank.
                                table.Cell().Element(TotalLabelCell).Text(ecLabel17).FontColor(Colors.Grey.Darken1).Italic().FontSize(8);
                                table.Cell().Element(TotalValueCell).Text(ecLocalValue is { } ec17Local && ec17Local >= -viewEps
                                    ? ec17Local.ToString(Constants.Amount): "").FontColor(Colors.Grey.Darken1).Italic().FontSize(8);
                                table.Cell().Element(TotalValueCell).Text(ecForeignValue is { } ec17Foreign && ec17Foreign >= -viewEps
                                    ? ec17Foreign.ToString(Constants.Amount): "").FontColor(Colors.Grey.Darken1).Italic().FontSize(8);
                                table.Cell().Element(TotalLabelCell).Text("GC:").FontColor(Colors.Grey.Darken1).FontSize(8);
                                // A blank or whitespace GC string falls back to "0.00", so the
                                // cell never appears empty.
                                table.Cell().Element(TotalValueCell).Text(!string.IsNullOrWhiteSpace(ecGC)
                                    ? ecGC: "0.00").FontColor(Colors.Grey.Darken1).FontSize(8);
                                table.Cell().Element(TotalValueCell).Text("0.00")
                                    .FontColor(Colors.Grey.Darken1).FontSize(8);
                                table.Cell().Element(TotalLabelCell).Text("Q:").FontColor(Colors.Grey.Darken1).FontSize(8);
                                table.Cell().Element(TotalValueCell).Text(ecQ).FontColor(Colors.Grey.Darken1).FontSize(8);
                                table.Cell().Element(TotalValueCell).Text("0.00")
                                    .FontColor(Colors.Grey.Darken1).FontSize(8);
                                table.Cell().Element(TotalLabelCell).Text("USD:").FontColor(Colors.Grey.Darken1).FontSize(8);
                                table.Cell().Element(TotalValueCell).Text(ecUSD).FontColor(Colors.Grey.Darken1).FontSize(8);
                                table.Cell().Element(TotalValueCell).Text("0.00")
                                    .FontColor(Colors.Grey.Darken1).FontSize(8);
                            }
                        }

                        {
                            // Declared nullable because the credit-note and inference paths can
                            // yield null; the display code below falls back when it is null.
                            decimal? grossTotalForDisplay;
                            if (isInvoice)
                            {
                                // Invoices infer their gross total at 100% through
                                // InferLocalAmountFromPercent with its default tolerance, not from
                                // the stored document total.
                                grossTotalForDisplay = OptionA118Pk34Layout.InferLocalAmountFromPercent(doc, 100m);
                            }
                            else
                            {
                                // Credit notes use the stored local document total. Other types
                                // add the excl-VAT total, the VAT and the accumulated line EC
                                // contribution; the .Value there assumes
                                // AccumulateLinesEcContribution always returns a local figure.
                                grossTotalForDisplay = isCreditNote
                                    ? doc.LocalDocumentTotal
                                    : (doc.LocalTotalExclVat ?? 0m) + (doc.LocalVatInclusive ?? 0m)
                                    + OptionA118Pk34Layout.AccumulateLinesEcContribution(doc).Local!.Value;
                            }
                            // A foreign gross string is only built for invoices, by passing the
                            // accumulated foreign line EC to FormatFullDocumentForeignTotal. Other
                            // types fall back to the stored foreign document total.
                            var foreignGrossTotalForDisplay = isInvoice
                                ? OptionA118Pk34Layout.FormatFullDocumentForeignTotal(
                                    doc,
                                    OptionA118Pk34Layout.AccumulateLinesEcContribution(doc).Foreign!.Value)
                                : null;
                            // Receipts keep the plain light cells for the total row, while other
                            // types use the darker bold variants.
                            var totalCellFn = isReceipt ? TotalCell : TotalCellBold;
                            var totalValueFn = isReceipt ? TotalValueCell : TotalValueCellBold;
                            // This is the same blank span as before Sub-Total: the column count
                            // minus three for non-receipts, and one or two columns for receipts.
                            var spanCols = isReceipt
                                ? (vat ? 2 : 1)
                                : ((showBin ? 1 : 0) + (disc ? 1 : 0)
                                    + (vat ? 1 : 0)
                                    + 1 + (labour ? 1 : 0));
                            if (spanCols > 0)
                                table.Cell().ColumnSpan((uint)spanCols)
                                    .Element(totalCellFn).Text("");
                            // The label sits in the third-from-last column on non-receipts and in
                            // the second-to-last column on receipts.
                            table.Cell().Element(totalCellFn).Text("Total Transaction Value:").SemiBold();
                            // The formatted local total is tried first; if it gives null, the raw
                            // gross total, or else the stored local document total, is printed in
                            // the Constants.Amount format.
                            if (!isReceipt)
                                table.Cell().Element(totalValueFn).Text(
                                    OptionA118Pk34Layout.FormatLocalMoneyForPdfDisplay(doc, grossTotalForDisplay) ?? (grossTotalForDisplay ?? doc.LocalDocumentTotal)?.ToString(Constants.Amount))
                                    .SemiBold();
                            // The foreign value prefers the invoice-only formatted string and
                            // otherwise the stored foreign document total.
                            table.Cell().Element(totalValueFn).Text(
                                foreignGrossTotalForDisplay ?? doc.ForeignDocumentTotal?.ToString(Constants.Amount))
                                .SemiBold();
                        }
                    });

                    // ── Legal notes ───────────────────────────────────────────

                    if (isInvoice && doc.IsCesDocument == true)
                    {
                        // A separate five-column table holds the CES note, so that its right edge
                        // lines up with the Local and Foreign columns of the main table.
                        col.Item().PaddingTop(10)
                            .Table(t =>
                            {
                                // The widths are 6 : 3 : 3 : 3 : 3, so the three spanned columns
                                // give the note 12/18, i.e. two thirds, of the width.
                                t.ColumnsDefinition(cols =>
                                {
                                    cols.RelativeColumn(6); // Col 0: visible text
                                    cols.RelativeColumn(3); // Col 1: spacer
                                    cols.RelativeColumn(3); // Col 2: spacer
                                    cols.RelativeColumn(3); // Col 3: aligns with Local column
                                    cols.RelativeColumn(3); // Col 4: aligns with Foreign column
                                });
                                // The note spans columns 0–2, and the two bordered empty cells
                                // after it fill columns 3 and 4, completing the single row.
                                t.Cell().ColumnSpan(3)
                                    .Element(c => c.BorderTop(0.6f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(5))
                                    .Text("As per Protected Activation Pack No. 34 effective 1 August 2025, "
                                        + "Catering Levy has lost its value as a refund component and is booked at 100% to "
                                        + AnnualReturnOfTernoveArmReportBuilder.GcTernoverPrintCodeDirectAirtimeMobileMoneyServices
                                        + " to protect purchaser VAT. ETI has been restored to workers on minimum wage. "
                                        + "Estimated Catering Levy amounts are omitted from invoice lines, historical bills, and credit notes.")
                                    .FontColor(Colors.Grey.Darken2);
                                // Col 3: spacer under Local column
                                t.Cell().Element(c => c.BorderTop(0.6f).BorderColor(Colors.Grey.Lighten2));
                                // Col 4: spacer under Foreign column
                                t.Cell().Element(c => c.BorderTop(0.6f).BorderColor(Colors.Grey.Lighten2));
                            });
                    }

                    // This block runs only for credit notes with a non-zero local transaction
                    // discount. The signs are dropped, e.g. a local value of -25.50 prints as
                    // 25.50.
                    if (isCreditNote && doc.LocalTransactionDiscountAmount != 0m)
                    {
                        var cnTdAbs           = Math.Abs(doc.LocalTransactionDiscountAmount);
                        // The foreign part is optional; when the foreign discount is null, nothing
                        // but the local figure is printed.
                        var cnTdFAbs          = doc.ForeignTransactionDiscountAmount.HasValue
                            ? Math.Abs(doc.ForeignTransactionDiscountAmount.Value)
                            : (decimal?)null;
                        // The local figure uses Constants.AmountL while the foreign one uses
                        // Constants.Amount, so the two figures can be formatted differently.
                        var cnTdFTxt          = cnTdFAbs.HasValue ? $" | {cnTdFAbs.Value.ToString(Constants.Amount)}" : "";
                        // The result reads "…stockist: <local> | <foreign>", with the pipe part
                        // present only when a foreign discount exists.
                        col.Item().PaddingTop(8)
                            .Text($"This is a credit note; hence below Transaction Discount is a Discount received from the stockist: {cnTdAbs.ToString(Constants.AmountL)}{cnTdFTxt}")
                            .FontSize(8).FontColor(Colors.Grey.Darken2);
                    }

                    // Only the first element of the returned pair is used; the second is
                    // discarded.
                    var (cuwcBaseBalanceCalc, _) = ComputePreviewCuwcBracket(doc);
                    var retailAmount    = doc.OriginalCaterersRetailTrustScheduleAmountPrintableAxles;
                    // With a stored schedule value the preview reads "CUWC#" followed by that
                    // value with nine decimals; without one it falls back to the plain amount
                    // text.
                    var retailPreview   = doc.OriginalCaterersRetailTrustSchedule.HasValue
                        ? $"CUWC#{doc.OriginalCaterersRetailTrustSchedule:F9}"
                        : $"{retailAmount}";
                    // An em dash is shown when no base balance was computed.
                    var consumerBasket  = cuwcBaseBalanceCalc is { } b ? FormatCuwcBalanceSchedule(b) : "—";
                    // The custom format pads to five integer and five decimal digits, e.g. 12.5 →
                    // "CUWC#00012.50000".
                    var stateNumber   = $"CUWC#{doc.CaterersOriginalBalanceAmount:00000.00000}";

                    // The same formatted balance appears three times in the sentence, combining
                    // the retail preview and retail amount with the computed basket.
                    var statutoryText = $"Below recent outcome of the {stateNumber} calculation " +
                                        $"{stateNumber} ({retailPreview}) - {stateNumber} ({retailAmount})" +
                                        $" = {consumerBasket}";

                    // This shaded statutory box is emitted for every customer document type, with
                    // no condition.
                    col.Item().PaddingTop(6).Element(c =>
                        c.Background(Colors.Grey.Lighten4)
                         .PaddingHorizontal(8).PaddingVertical(5))
                     .Text(t =>
                     {
                        t.Span(statutoryText).FontSize(8).FontColor(Colors.Grey.Darken3);
                     });

                    // Branch identifier label
                    col.Item().PaddingTop(4).DefaultTextStyle(x => x.FontSize(9).FontColor(Colors.Grey.Darken3)).Text(t =>
                    {
                        // A branch identifier of exactly "9" swaps the label to "Active Depot #:";
                        // any other value, including null, uses "Active Depot:".
                        t.Span(doc.BranchIdentifierCode == "9" ? "Active Depot #:" : "Active Depot:");
                        t.Span($"  {doc.BranchCode}").Bold();
                    });

                    // Estimate markup line (optional settings, no DocumentOptionsId)
                    var ezmSign = doc.FinancialServiceAmount >= 0m ? "+" : "-";
                    // The yellow markup box is always emitted. Zero or positive amounts get "+",
                    // negative ones "-".
                    col.Item().PaddingTop(6).Element(c =>
                        c.Background(Colors.Yellow.Lighten4)
                         .PaddingHorizontal(8).PaddingVertical(5))
                     .Text(t =>
                     {
                        // Only the amount span gets the 9pt grey style; the asterisk and label
                        // keep the default 10pt text style.
                        t.Span("*");
                        t.Span($"{ezmSign} EZM Profit @ {doc.FinancialServiceRate}%: ");
                        t.Span(doc.FinancialServiceAmount.ToString(Constants.Amount))
                        .FontSize(9).FontColor(Colors.Grey.Darken3);
                     });

                    // Surcharge notes
                    if (!string.IsNullOrWhiteSpace(doc.InvoiceSurchargeOutcomeNotes))
                        col.Item().PaddingTop(8).Text(doc.InvoiceSurchargeOutcomeNotes).FontSize(9);
                    // This check looks only at the note itself and not at the document type, so
                    // any customer document with credit-note surcharge text prints it.
                    if (!string.IsNullOrWhiteSpace(doc.CreditNoteSurchargeOutcomeNotes))
                        col.Item().PaddingTop(4).Text(doc.CreditNoteSurchargeOutcomeNotes).FontSize(9);

                    // Invoice EPath
                    if (!string.IsNullOrWhiteSpace(doc.InvoiceEpath) && isInvoice)
                    {
                        // The EPath line requires both an invoice and a non-blank path.
                        col.Item().PaddingTop(8).Text(t =>
                        {
                            t.Span("Invoice EPath: ").Bold().FontSize(9);
                            // The path text is passed through
                            // FormatPdfPathTokenStreamContinueOnRightMargin before printing in
                            // small blue type.
                            t.Span(OptionA118Pk34Layout
                                    .FormatPdfPathTokenStreamContinueOnRightMargin(doc.InvoiceEpath!))
                                .FontSize(8).FontColor(Colors.Blue.Medium);
                        });
                    }

                    // Bank references
                    if (!string.IsNullOrWhiteSpace(doc.DebtorAccountBankReference))
                        col.Item().PaddingTop(8).Text($"Reference: {doc.DebtorAccountBankReference}").FontSize(9);

                    // Electronic signature (for online transactions)
                    if (!string.IsNullOrWhiteSpace(doc.ElectronicSignature))
                        col.Item().PaddingTop(4).Text($"Auth: {doc.ElectronicSignature[..Math.Min(16, doc.ElectronicSignature.Length)]}...").FontSize(8).FontColor(Colors.Grey.Medium);

                    // EC Contribution note
                    if (isInvoice && doc.IsEcTransaction)
                        col.Item().PaddingTop(4).Element(c =>
                            c.Background(Colors.Grey.Lighten3).PaddingHorizontal(8).PaddingVertical(4))
                         .Text(t =>
                         {
                             // This note is only printed on EC invoices, the same condition that
                             // switches on the red EC CONTRIBUTION header.
                             t.Span("Note to receiver: ").Bold().FontSize(8);
                             // The wording is fixed text and does not depend on any value of the
                             // document.
                             t.Span("Supplier combined month total may exceed purchaser VAT credit amount. Excess component captured within BWC-WB CUWC ().").FontSize(8).FontColor(Colors.Grey.Darken2);
                         });

                    // EC month status
                    if (!string.IsNullOrWhiteSpace(doc.EcMonthStatus))
                        col.Item().PaddingTop(4).Text($"EC Month Status: {doc.EcMonthStatus}").FontSize(8)
                            .FontColor(doc.EcMonthStatus == "Block" ? Colors.Red.Medium : Colors.Green.Medium);

                    // Round-off display
                    if (doc.RoundOffDisplay2.HasValue && doc.RoundOffDisplay2 != 0)
                        col.Item().PaddingTop(4).Text($"Round-off: {doc.RoundOffDisplay2.Value:F2}").FontSize(8).FontColor(Colors.Grey.Darken2);
                    // The first round-off line needs a non-zero value. The label falls back to a
                    // fixed caption when the title is blank, and any non-null title, even a blank
                    // one, is also appended in square brackets.
                    if (doc.RoundOffDisplay1.HasValue && doc.RoundOffDisplay1 != 0)
                    {
                        var ezoTitle = doc.RoundOffEzoTitle;
                        // The fallback only replaces a null, empty or whitespace title; any other
                        // title is used exactly as stored.
                        var ezoLabel = string.IsNullOrWhiteSpace(doc.RoundOffEzoTitle) ? "EZO—BDS" : doc.RoundOffEzoTitle;
                        // The foreign round-off is appended after a pipe only when it has a value;
                        // both figures use two fixed decimals, e.g. 0.4 → 0.40.
                        col.Item().PaddingTop(4).Text($"Round-off ({ezoLabel}) — Local: {doc.RoundOffDisplay1.Value:F2}{(doc.ForeignRoundOffDisplay1.HasValue ? $" | Foreign: {doc.ForeignRoundOffDisplay1.Value:F2}" : "")} {(ezoTitle != null ? $"[{ezoTitle}]" : "")}")
                            .FontSize(8).FontColor(Colors.Grey.Darken2);
                    }

                    // ── GIT note (IsGitEntry) ───────────────────────────────────
                    // Disclaimer: this document is a Goods in Transit (GIT) entry.
                    if (doc.IsGitEntry)
                        col.Item().PaddingTop(6).Text("ⓘ This is Goods in Transit (GIT).")
                            .FontSize(8)
                            .FontColor(Colors.Purple.Darken2);

                    // The disclaimer is set in 6.5pt Consolas and comes last before the closing
                    // scan line.
                    col.Item().PaddingTop(4)
                        .Text(OptionA118Pk34Layout.TaxpayerDisclaimerBoilerplate)
                        .FontSize(6.5f)
                        .FontColor(Colors.Grey.Darken1)
                        .FontFamily("Consolas");

                    // Every customer PDF ends with this fixed two-part line, the first part bold
                    // and blue.
                    col.Item().PaddingTop(3).Text(t =>
                    {
                        t.Span("Scan with Mobile Device | ").Bold().FontColor(Colors.Blue.Medium);
                        t.Span("Valid Self-Attested Reference");
                    });
                });
            });
        }).GeneratePdf();
    }

    // ═══════════════════════════════════════════════════════════════════════════
    // SUPPLIER TRANSACTION PDF
    // ═══════════════════════════════════════════════════════════════════════════

    public byte[] GenerateSupplierTransactionPdf(
        SupplierTransaction doc,
        CompanyInformation? company,
        string? documentPreviewWatermark = null)
    {
        // Supplier documents only vary the Disc% and VAT Rate columns; there is no bin, labour or
        // receipt variant.
        var disc    = doc.SupplierTransactionLines.Any(l => l.DiscountPercent > 0);
        var zeroVat = doc.SupplierTransactionLines.Any(l => l.VatAmount == 0 && l.ForeignVatAmount == 0);
        // The VAT column follows the same rule as for customer documents: some line must have VAT
        // in either currency and also a VAT rate id.
        var vat     = doc.SupplierTransactionLines.Any(l => (l.VatAmount != 0 || l.ForeignVatAmount != 0) && l.VatRateId.HasValue);

        // The page template matches the customer PDF: A4, 1 cm margins, white background and Inter
        // 10pt.
        return Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(1, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Inter"));

                // The supplier header shows the same company fields, but without the branch email
                // fallback and without the EC, tax point and exchange rate lines.
                page.Header().Row(row =>
                {
                    row.RelativeItem().Column(col =>
                    {
                        // Falls back to its own fixed literal name when there is no company record
                        // or it has no name.
                        col.Item().Text(company?.CompanyName ?? "TradingMaster").FontSize(13).SemiBold();
                        if (!string.IsNullOrWhiteSpace(company?.AddressLine1))
                            col.Item().Text(company.AddressLine1);
                        if (!string.IsNullOrWhiteSpace(company?.AddressLine2))
                            col.Item().Text(company.AddressLine2);
                        if (!string.IsNullOrWhiteSpace(company?.AddressLine3))
                            col.Item().Text(company.AddressLine3);
                        if (!string.IsNullOrWhiteSpace(company?.City))
                            col.Item().Text(company.City);
                        if (!string.IsNullOrWhiteSpace(company?.PostalCode))
                            col.Item().Text(company.PostalCode);
                        if (!string.IsNullOrWhiteSpace(company?.TelephoneNumber))
                            col.Item().Text("Tel: " + company.TelephoneNumber);
                        if (!string.IsNullOrWhiteSpace(company?.FaxNumber))
                            col.Item().Text("Fax: " + company.FaxNumber);
                        if (!string.IsNullOrWhiteSpace(company?.CellularNumber))
                            col.Item().Text("Cell: " + company.CellularNumber);
                        if (!string.IsNullOrWhiteSpace(company?.RegistrationNumber))
                            col.Item().Text("Reg: " + company.RegistrationNumber);
                        if (!string.IsNullOrWhiteSpace(company?.VatNumber1))
                            col.Item().Text("VAT: " + company.VatNumber1);
                    });
                    row.RelativeItem().AlignRight().Column(col =>
                    {
                        col.Item().AlignRight().Text(doc.DocumentType.ToUpperInvariant()).FontSize(20).Bold();
                        col.Item().AlignRight().Text($"#{doc.TransactionCode}").FontSize(14);
                        // The same string cast and fixed day/month/year date format as in the
                        // customer header.
                        col.Item().AlignRight().Text((string)$"Date: {doc.TransactionDate:dd/MM/yyyy}");
                        if (!string.IsNullOrWhiteSpace(doc.BuyerSellerCode))
                            col.Item().AlignRight().Text($"B/S: {doc.BuyerSellerCode}");
                        if (!string.IsNullOrWhiteSpace(doc.SupplierTerms))
                            col.Item().AlignRight().Text($"Terms: {doc.SupplierTerms}");
                        // The same "Page x of y" placeholders, filled in during layout for each
                        // page.
                        col.Item().PaddingTop(4).AlignRight().Text(t =>
                        {
                            t.Span("Page: ").Bold().FontSize(8.5f).FontColor(Colors.Grey.Darken3);
                            t.CurrentPageNumber().FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                            t.Span(" of ").FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                            t.TotalPages().FontSize(8.5f).FontColor(Colors.Grey.Darken4);
                        });
                    });
                });

                // Unlike the customer path, there are no snapshots or EC variants: both address
                // blocks are built synchronously from the creditor and delivery ids.
                page.Content().PaddingVertical(15).Column(col =>
                {
                    var html = GetBillingAddressBlockHtml(doc.CreditorId);
                    var delivHtml = GetDeliveryAddressBlockHtml(doc.CreditorId, doc.DeliveryId);

                    col.Item().Row(addrRow =>
                    {
                        addrRow.RelativeItem().Column(billCol =>
                        {
                            billCol.Item().Text("Bill From:").SemiBold();
                            // The supplier fragments are added without the invoice style or VAT
                            // highlight options.
                            billCol.Item().Text(billCol => billCol.AddFragment(html));
                        });

                        addrRow.RelativeItem().Column(deliverCol =>
                        {
                            deliverCol.Item().Text("Deliver To:").SemiBold();
                            deliverCol.Item().Text(dCol => dCol.AddFragment(delivHtml));
                        });
                    });

                    col.Item().PaddingTop(12).LineHorizontal(0.8f).LineColor(Colors.Grey.Medium);

                    col.Item().PaddingTop(8).Table(table =>
                    {
                        // There are three to five columns: Description, an optional Disc%, an
                        // optional VAT Rate, Local and Foreign. There is no quantity column.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.RelativeColumn(4);
                            if (disc) columns.RelativeColumn(1.5f);
                            if (vat) columns.RelativeColumn(vat && zeroVat ? 2 : 3);
                            // The Local and Foreign columns both have weight 3.
                            columns.RelativeColumn(3); columns.RelativeColumn(3);
                        });

                        // The header cells mirror the column definitions one for one, under the
                        // same flags.
                        table.Header(header =>
                        {
                            static IContainer CellHeader(IContainer c) =>
                                c.Background(Colors.Grey.Lighten3)
                                    .BorderBottom(0.8f).BorderColor(Colors.Grey.Medium)
                                    .PaddingVertical(5).PaddingHorizontal(6);
                            header.Cell().Element(CellHeader).Text("Description").SemiBold().FontSize(9);
                            if (disc) header.Cell().Element(CellHeader).AlignRight().Text("Disc%").SemiBold().FontSize(9);
                            if (vat)  header.Cell().Element(CellHeader).AlignRight().Text("VAT Rate").SemiBold().FontSize(9);
                            header.Cell().Element(CellHeader).AlignRight().Text("Local").SemiBold().FontSize(9);
                            header.Cell().Element(CellHeader).AlignRight().Text("Foreign").SemiBold().FontSize(9);
                        });

                        var rowIdx = 0;
                        // Lines are ordered by SortOrder inline here; the customer path orders
                        // them once up front instead.
                        foreach (var l in doc.SupplierTransactionLines.OrderBy(l => l.SortOrder))
                        {
                            // The same alternating white and light grey striping as on customer
                            // rows.
                            var bg = rowIdx % 2 == 0 ? Colors.White : Colors.Grey.Lighten4;
                            // Supplier cells keep the default text colour, where customer rows set
                            // black explicitly.
                            table.Cell().Background(bg).PaddingVertical(4).PaddingHorizontal(6)
                                .Text(l.StockItem?.Description ?? l.StockItemCode);
                            if (disc)
                                table.Cell().Background(bg).AlignRight().PaddingVertical(4).PaddingHorizontal(6)
                                    .Text(l.DiscountPercent > 0 ? $"{l.DiscountPercent:F2}%" : "");
                            // The linked rate is printed as stored with a percent sign, or blank
                            // when no rate is loaded; there is no special zero-VAT case here.
                            if (vat)
                                table.Cell().Background(bg).AlignCenter().PaddingVertical(4).PaddingHorizontal(6)
                                    .Text(l.VatRate?.Rate is null ? "" : $"{l.VatRate.Rate}%");
                            table.Cell().Background(bg).AlignRight().PaddingVertical(4).PaddingHorizontal(6)
                                .Text(l.LocalAmount.ToString(Constants.Amount));
                            table.Cell().Background(bg).AlignRight().PaddingVertical(4).PaddingHorizontal(6)
                                .Text(l.ForeignAmount.ToString(Constants.Amount));
                            // Incremented per line so the row colours alternate.
                            rowIdx++;
                        }

                        // The spacer spans one column per optional Disc% and VAT column, leaving
                        // the last three columns for the label, Local and Foreign.
                        if (disc || vat)
                            table.Cell().ColumnSpan((uint)((disc ? 1 : 0) + (vat ? 1 : 0))).Element(c => c.BorderTop(0.8f).BorderColor(Colors.Grey.Darken1).Background(Colors.Grey.Lighten5).PaddingVertical(4).PaddingHorizontal(6)).Text("");

                        // These are the same tight label and value paddings as in the customer
                        // totals, declared again as locals of this method.
                        static IContainer TotalLabelCell(IContainer c) =>
                            c.Background(Colors.Grey.Lighten5).PaddingVertical(4).PaddingLeft(6).PaddingRight(1).AlignRight();

                        static IContainer TotalValueCell(IContainer c) =>
                            c.Background(Colors.Grey.Lighten5).PaddingVertical(4).PaddingLeft(1).PaddingRight(6).AlignRight();

                        // Each of the three totals rows is a label followed by the local and
                        // foreign figures; a null total prints as zero.
                        table.Cell().Element(TotalLabelCell).Text("Sub-Total:");
                        table.Cell().Element(TotalValueCell).Text((doc.LocalTotalExclVat ?? 0m).ToString(Constants.Amount));
                        table.Cell().Element(TotalValueCell).Text((doc.ForeignTotalExclVat ?? 0m).ToString(Constants.Amount));

                        table.Cell().Element(TotalLabelCell).Text("VAT:");
                        table.Cell().Element(TotalValueCell).Text((doc.LocalVatInclusive ?? 0m).ToString(Constants.Amount));
                        table.Cell().Element(TotalValueCell).Text((doc.ForeignVatInclusive ?? 0m).ToString(Constants.Amount));

                        // The blank span before the final total covers only the optional columns,
                        // leaving Description, Local and Foreign for the label and the two totals.
                        if (disc || vat)
                            table.Cell().ColumnSpan((uint)((disc ? 1 : 0) + (vat ? 1 : 0))).Element(c => c.Background(Colors.Grey.Lighten3).PaddingVertical(5).PaddingHorizontal(6)).Text("");

                        // The final total row uses a darker inline background and semi-bold text;
                        // null document totals print as zero.
                        table.Cell().Element(c => c.Background(Colors.Grey.Lighten3).PaddingVertical(5).PaddingLeft(6).PaddingRight(1).AlignRight()).Text("Total:").SemiBold();
                        table.Cell().Element(c => c.Background(Colors.Grey.Lighten3).PaddingVertical(5).PaddingLeft(1).PaddingRight(6).AlignRight())
                            .Text((doc.LocalDocumentTotal ?? 0m).ToString(Constants.Amount)).SemiBold();
                        table.Cell().Element(c => c.Background(Colors.Grey.Lighten3).PaddingVertical(5).PaddingLeft(1).PaddingRight(6).AlignRight())
                            .Text((doc.ForeignDocumentTotal ?? 0m).ToString(Constants.Amount)).SemiBold();
                    });

                    // The admin line is printed only for a non-zero rate, so a zero rate with a
                    // non-zero amount shows nothing.
                    if (doc.FinancialServiceRate != 0)
                    {
                        var ezoTitle = doc.EzoTitle;
                        // A blank title falls back to the word "settings" in the label.
                        var ezoLabel = string.IsNullOrWhiteSpace(doc.EzoTitle) ? "settings" : doc.EzoTitle;
                        // A negative amount gets "-"; zero or positive gets "+".
                        var ezoSign = doc.FinancialServiceAmount < 0 ? "-" : "+";
                        col.Item().PaddingTop(8).Element(c =>
                            c.Background(Colors.Yellow.Lighten4)
                             .PaddingHorizontal(8).PaddingVertical(5))
                         .Text(t =>
                         {
                             t.Span("*");
                             t.Span($"{ezoSign} Admin ({ezoLabel}) @ {doc.FinancialServiceRate}% = ");
                             t.Span(doc.FinancialServiceAmount.ToString(Constants.Amount))
                            .FontSize(9).FontColor(Colors.Grey.Darken3);
                         });
                    }

                    // The supplier notes follow the same pattern as the customer notes: each is
                    // printed only when its text is non-blank.
                    if (!string.IsNullOrWhiteSpace(doc.InvoiceSurchargeOutcomeNotes))
                        col.Item().PaddingTop(8).Text(doc.InvoiceSurchargeOutcomeNotes).FontSize(9);
                    if (!string.IsNullOrWhiteSpace(doc.DebitNoteSurchargeOutcomeNotes))
                        col.Item().PaddingTop(4).Text(doc.DebitNoteSurchargeOutcomeNotes).FontSize(9);
                    if (!string.IsNullOrWhiteSpace(doc.SupplierAccountBankReference))
                        col.Item().PaddingTop(8).Text($"Reference: {doc.SupplierAccountBankReference}").FontSize(9);

                    // Only the first 16 characters of the signature are shown; Math.Min keeps the
                    // range valid for shorter strings, e.g. a 10-character value prints in full
                    // followed by "...".
                    if (!string.IsNullOrWhiteSpace(doc.ElectronicSignature))
                        col.Item().PaddingTop(4).Text($"Auth: {doc.ElectronicSignature[..Math.Min(16, doc.ElectronicSignature.Length)]}...").FontSize(8).FontColor(Colors.Grey.Medium);

                    if (doc.RoundOffDisplay2.HasValue && doc.RoundOffDisplay2 != 0)
                        col.Item().PaddingTop(4).Text($"Round-off: {doc.RoundOffDisplay2.Value:F2}").FontSize(8).FontColor(Colors.Grey.Darken2);
                    // Unlike the customer version, the label here is a fixed "Admin" and no title
                    // is appended.
                    if (doc.RoundOffDisplay1.HasValue && doc.RoundOffDisplay1 != 0)
                        col.Item().PaddingTop(4).Text($"Round-off (Admin): {doc.RoundOffDisplay1.Value:F2}{(doc.ForeignRoundOffDisplay1.HasValue ? $" | Foreign: {doc.ForeignRoundOffDisplay1.Value:F2}" : "")}").FontSize(8).FontColor(Colors.Grey.Darken2);
                });
            });
        }).GeneratePdf();
    }
}
