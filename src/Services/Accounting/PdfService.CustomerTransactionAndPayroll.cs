/*
 * Renders customer transaction documents (tax invoices, receipts and delivery notes) and payroll
 * disbursement sheets as A4 PDF byte arrays with QuestPDF, reading data through Entity Framework
 * Core. Each method first loads everything it needs from the database context and derives display
 * values such as the currency flag, exchange rate, VAT rate, totals and days worked. It then
 * builds the layout in synchronous QuestPDF callbacks that only read those locals, and renders
 * into a memory stream. The transaction method switches between home-currency and foreign fields,
 * can add a home-currency row under foreign lines, and appends receipt allocations, notes, terms
 * and bank details. The payroll method groups active employees, pairs each with its payslip for
 * the period and sums the payslips into a grand total row.
 */
using Microsoft.EntityFrameworkCore;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System;
using System.Text.Json;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        /// <summary>
        /// Builds the PDF for the one customer transaction matching the document id, and throws
        /// when none matches. Every database query runs before Document.Create, so the layout
        /// callbacks never await anything and only read the values computed here.
        /// </summary>
        public async Task<byte[]> GenerateCustomerTransactionPdf(Guid documentId)
        {
            // Load the document with its lines, customer, currency and posted journal
            CustomerTransaction? doc = await _context.CustomerTransactions
                .Include(t => t.Lines)
                .Include(t => t.Customer)
                .Include(t => t.Currency)
                .Include(t => t.PostedJournal)
                    .ThenInclude(j => j.Lines)
                .FirstOrDefaultAsync(t => t.DocumentId == documentId);
            if (doc == null) throw new Exception("Document not found");

            CompanyInformation? company = await _context.CompanyInformation.FirstOrDefaultAsync();
            // When no company record exists, a new one carrying only a name is used, so the header
            // prints that name and skips every empty optional row instead of failing on a null
            // company.
            if (company == null) company = new CompanyInformation { CompanyName = "TalnoMex Solutions" };

            // SAP B1 pattern: compare document currency with home currency.
            // When they match, ForeignFields are zero and document-currency fields (TotalNet, etc.) are authoritative.
            // When they differ, ForeignFields carry the actual foreign amounts.
            Currency? homeCurrency = await _context.Currencies.FirstOrDefaultAsync(c => c.IsHome);

            // Terms are matched by comparing the numeric values of two different enums, so a terms
            // row applies when its TransactionType number equals the document's DocumentType
            // number. The first match wins, and no match leaves the terms block out.
            TermsAndConditions? terms = await _context.TermsAndConditions
                .FirstOrDefaultAsync(t => (int)t.TransactionType == (int)doc.DocumentType);

            // The document counts as home currency when it has no currency, when its currency is
            // flagged home, or when its currency id equals the home currency's id. Almost every
            // later step branches on this flag.
            bool isHome = doc.Currency == null || doc.Currency.IsHome
                          || (homeCurrency != null && doc.CurrencyId == homeCurrency.CurrencyId);

            // Symbol & code for the document's currency (or ZAR when home)
            string docSym = (isHome || string.IsNullOrWhiteSpace(doc.Currency?.Symbol)) ? "R" : doc.Currency!.Symbol!;
            // A home document always shows "R" and "ZAR". A foreign document uses its own symbol
            // and code, and falls back to those same values when either is blank.
            string docCode = (isHome || string.IsNullOrWhiteSpace(doc.Currency?.Code)) ? "ZAR" : doc.Currency!.Code!;
            // Decimal places are clamped to 0..4, so a currency stored with 6 uses 4. Home
            // documents always use 2.
            int decimals = isHome || doc.Currency == null ? 2 : Math.Clamp(doc.Currency.DecimalPlaces, 0, 4);
            // A missing or non-positive rate becomes 1, so later multiplications and divisions by
            // exRate leave amounts unchanged instead of zeroing them or dividing by zero.
            decimal exRate = (!isHome && doc.ExchangeRate > 0m) ? doc.ExchangeRate : 1m;

            // Receipt allocations are gathered here, before layout, as tuples holding the matched
            // entry's reference, its date, the amount in the document currency and the realized
            // exchange gain or loss.
            List<(string AllocationRef, DateTime AllocationDate, decimal ForeignAmount, decimal RealizedFxGainLoss)> receiptSettlements = new();
            if (doc.DocumentType == SalesDocumentType.Receipt && doc.PostedJournalId != null)
            {
                // Only debit lines of the receipt's posted journal serve as allocation sources. An
                // unloaded journal or one without debits gives an empty list, and the allocation
                // query is skipped.
                List<Guid> debtorLineIds = doc.PostedJournal?.Lines
                    .Where(l => l.DebitAmount > 0m)
                    .Select(l => l.JournalLineId)
                    .ToList() ?? new List<Guid>();

                if (debtorLineIds.Any())
                {
                    // Each allocation whose source is one of those lines is loaded together with
                    // its target line's journal, so the matched entry's reference and date can be
                    // printed.
                    var allocations = await _context.SubLedgerAllocations
                        .Include(a => a.TargetLine)
                        .ThenInclude(tl => tl.Journal)
                        .Where(a => debtorLineIds.Contains(a.SourceLineId))
                        .ToListAsync();

                    foreach (var allocation in allocations)
                    {
                        // A target without a journal shows "Invoice" and the receipt's own date.
                        string allocationRef = allocation.TargetLine?.Journal?.Reference ?? "Invoice";
                        DateTime allocationDate = allocation.TargetLine?.Journal?.JournalDate ?? doc.DocumentDate;
                        // Foreign receipts show the allocation's foreign amount when it is
                        // positive and its home amount otherwise. Home receipts always show the
                        // home amount.
                        decimal foreignAmount = !isHome && allocation.ForeignAmount > 0m ? allocation.ForeignAmount : allocation.Amount;
                        receiptSettlements.Add((allocationRef, allocationDate, foreignAmount, allocation.RealizedFxGainLoss));
                    }
                }
            }

            // A null or empty result leaves the logo out of the header.
            string? resolvedLogoPath = ResolveCompanyLogoPath(company.LogoPath);

            // Derive VAT rate from the first line that carries VAT, 0% when every line is exempt
            decimal vatRatePercentage = 15m; // SA default
            // The 15% default is replaced only by the rate record of the first line that has
            // nonzero VAT and a rate id. If some line carries VAT but none has a rate id, the
            // default stays. The resulting rate is used only when a line's VAT has to be rebuilt
            // below.
            if (doc.Lines != null && doc.Lines.Any())
            {
                var firstVatLine = doc.Lines.FirstOrDefault(l => (l.VatAmount != 0m || l.ForeignVatAmount != 0m) && l.VatRateId.HasValue);
                if (firstVatLine != null)
                {
                    // A rate id with no matching record keeps the 15% default.
                    var vatRateRecord = await _context.VatRates.FindAsync(firstVatLine.VatRateId!.Value);
                    if (vatRateRecord != null)
                        vatRatePercentage = vatRateRecord.Percentage;
                }
                else if (doc.Lines.All(l => l.VatAmount == 0m && l.ForeignVatAmount == 0m))
                {
                    vatRatePercentage = 0m; // clearly exempt document
                }
            }

            // Number formats — document currency for totals, ZAR for payroll
            NumberFormatInfo docNfi = new NumberFormatInfo { NumberGroupSeparator = " ", NumberDecimalSeparator = isHome ? "," : ".", NumberDecimalDigits = decimals };
            // Both formats group thousands with a space. Home document amounts and all ZAR figures
            // use a comma as the decimal separator, while foreign document amounts use a dot. With
            // "N2", 1234.5 prints as "1 234,50" at home and as "1 234.50" in a foreign currency.
            NumberFormatInfo zarNfi = new NumberFormatInfo { NumberGroupSeparator = " ", NumberDecimalSeparator = ",", NumberDecimalDigits = 2 };

            // Check if any line has a discount
            bool hasDiscounts = doc.Lines != null && doc.Lines.Any(l => l.DiscountPercent > 0);

            // Check if any line has a labour (material) charge
            string? materialLabourEnabledSetting = await _context.SystemSettings
                .AsNoTracking()
                .Where(s => s.SettingKey == "CUSTOMER_TRANS_MATERIAL_LABOUR_ENABLED")
                .Select(s => s.SettingValue)
                .FirstOrDefaultAsync();

            // The labour columns appear when the setting reads "true" in any letter case, or when
            // any line has a nonzero home or foreign labour price. A missing setting reads as
            // null, so only the lines decide.
            bool showMaterialLabour = string.Equals(materialLabourEnabledSetting, "true", StringComparison.OrdinalIgnoreCase)
                                      || (doc.Lines != null && doc.Lines.Any(l => l.LabourPrice != 0m || l.ForeignLabourPrice != 0m));

            // Totals — use SAP-style ForeignFields when set, else compute from document currency
            decimal displayNet = (!isHome && doc.ForeignTotalGross != 0m) ? doc.ForeignTotalNet
                               : (!isHome && exRate > 0m && doc.TotalNet != 0m && doc.ForeignTotalNet == 0m) ? Math.Round(doc.TotalNet / exRate, decimals) : doc.TotalNet;
            // Net, VAT and gross follow the same rule. When the foreign gross is nonzero, the
            // stored foreign values are shown. Otherwise, for a foreign document whose matching
            // foreign field is zero, the home value is divided by the rate: TotalNet 1850 at rate
            // 18.5 gives 100.00. Home documents, and every other case, show the home value as
            // stored.
            decimal displayVat = (!isHome && doc.ForeignTotalGross != 0m) ? doc.ForeignTotalVat
                               : (!isHome && exRate > 0m && doc.TotalVat != 0m && doc.ForeignTotalVat == 0m) ? Math.Round(doc.TotalVat / exRate, decimals) : doc.TotalVat;
            decimal displayGross = (!isHome && doc.ForeignTotalGross != 0m) ? doc.ForeignTotalGross
                                 : (!isHome && exRate > 0m && doc.TotalGross != 0m && doc.ForeignTotalGross == 0m) ? Math.Round(doc.TotalGross / exRate, decimals) : doc.TotalGross;

            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1.5f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    // Verdana at 9 pt is the base text style. Numeric cells override it with
                    // Consolas so that digits line up.
                    page.DefaultTextStyle(x => x.FontSize(9).FontFamily(Fonts.Verdana));

                    // --- HEADER START ---
                    page.Header().Column(col =>
                    {
                        // Row 1: Standard Header (Title + Company/Logo)
                        col.Item().Row(row =>
                        {
                            // Left Column: Company Name, Address, Legal Info
                            row.RelativeItem().Column(headerCol =>
                            {
                                // Each optional company field prints only when non-empty, so a
                                // missing address, phone or legal number leaves no blank row.
                                headerCol.Item().Text(company.CompanyName).ExtraBold().FontSize(14).FontColor(SummaBrand.DarkBlue);
                                if (!string.IsNullOrEmpty(company.AddressPhysical)) headerCol.Item().Text(company.AddressPhysical);
                                if (!string.IsNullOrEmpty(company.AddressPostal)) headerCol.Item().Text(company.AddressPostal);

                                if (!string.IsNullOrEmpty(company.Phone)) headerCol.Item().Text($"Tel: {company.Phone}");
                                if (!string.IsNullOrEmpty(company.Email)) headerCol.Item().Text($"Email: {company.Email}");

                                // Legal Fields
                                if (!string.IsNullOrEmpty(company.VatNumber)) headerCol.Item().Text($"VAT No: {company.VatNumber}");
                                if (!string.IsNullOrEmpty(company.RegistrationNumber)) headerCol.Item().Text($"Reg No: {company.RegistrationNumber}");
                            });

                            // This fixed 150-point column holds the logo, document title, number
                            // and date, plus the exchange rate for foreign documents.
                            row.ConstantItem(150).Column(headerCol =>
                            {
                                if (!string.IsNullOrEmpty(resolvedLogoPath))
                                {
                                    headerCol.Item().Height(143).AlignRight().Image(resolvedLogoPath);
                                }

                                headerCol.Spacing(3);

                                // Receipts and delivery notes get their own titles, and every
                                // other document type prints "TAX INVOICE".
                                headerCol.Item().Text(doc.DocumentType == SalesDocumentType.Receipt ? "RECEIPT" : doc.DocumentType == SalesDocumentType.DeliveryNote ? "DELIVERY NOTE" : "TAX INVOICE").FontSize(18).ExtraBold().FontColor(SummaBrand.DarkBlue).AlignCenter();
                                headerCol.Item().Text($"#: {doc.DocumentNumber}").FontSize(12).Bold().AlignCenter();
                                headerCol.Item().Text($"DATE: {doc.DocumentDate:dd MMM yyyy}").FontSize(10).AlignCenter();

                                if (!isHome)
                                {
                                    // The rate prints with four decimals in invariant culture, so
                                    // 18.5 shows as "18.5000" whatever format is used for the
                                    // amounts.
                                    headerCol.Item().Text($"Ex. Rate: {exRate.ToString("F4", CultureInfo.InvariantCulture)}")
                                        .FontSize(9)
                                        .FontColor(Colors.Grey.Medium)
                                        .AlignCenter();
                                }
                            });
                        });

                        // Row 2: Customer Details + Ship To Block — reduced spacing
                        col.Item().PaddingTop(8).Row(row =>
                        {
                            // "Doc#" label and customer VAT Number
                            var leftColumn = new string[]
                            {
                "BILL TO:",
                $"Doc#: {doc.DocumentNumber}",
                $"Acc/code: {doc.Customer?.AccountNumber}",
                doc.Customer?.CompanyName ?? "",
                $"Attn: {doc.Customer?.Name ?? ""}".Trim(),
                doc.Customer?.DeliveryAddress ?? "",
                doc.Customer?.PostalAddress ?? "",
                (doc.Customer != null && doc.Customer.Phones.Any())
                    ? $"Tel: {doc.Customer.GetPhonesString()}"
                    : "",
                (doc.Customer != null && doc.Customer.Emails.Any())
                    ? $"Email: {doc.Customer.GetEmailsString()}"
                    : "",
                $"VAT No: {doc.Customer?.VatNumber ?? ""}".Trim()
                            };

                            // Each leftColumn entry becomes one text item, including empty ones,
                            // which render as blank lines. "Attn:" and "VAT No:" still print as
                            // bare labels when their value is missing.
                            row.RelativeItem().Column(c =>
                            {
                                for (int i = 0; i < leftColumn.Length; i++)
                                {
                                    var line = leftColumn[i];

                                    // separator above "Delivery Address" label
                                    if (line.Trim() == "Delivery Address:")
                                    {
                                        c.Item().PaddingBottom(8).LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten2);
                                    }

                                    c.Item().Text(text =>
                                    {
                                        // The "Doc#:" entry is split into a bold label span
                                        // followed by a plain span holding the rest. Every other
                                        // entry is a single span.
                                        var label = text.Span(line.StartsWith("Doc#:") ? "Doc#:" : line);

                                        // BILL TO + company name bold; "Doc#:" bold; value after is not bold
                                        if (line == leftColumn[0] || line == leftColumn[3])
                                        {
                                            // Entries are picked for styling by comparing their
                                            // text with entries 0 and 3. Any other entry with the
                                            // same text, such as an empty one when the company
                                            // name is empty, gets the same bold and size.
                                            label.Bold();
                                        }
                                        else if (line.StartsWith("Doc#:"))
                                        {
                                            label.Bold();
                                            text.Span(line.Substring("Doc#:".Length)); // non-bold rest
                                        }

                                        // Company name font size (rows: 0=BILL TO, 3=Company)
                                        if (line == leftColumn[0])
                                        {
                                            label.FontSize(11);
                                        }
                                        else if (line == leftColumn[3])
                                        {
                                            label.FontSize(14);
                                        }
                                        else
                                        {
                                            label.FontSize(9);
                                        }
                                    });
                                }
                            });

                            // The ship-to column is a fixed 100 points wide and repeats the
                            // customer's delivery address.
                            row.ConstantItem(100).Column(col =>
                            {
                                col.Item().PaddingBottom(8); // same separator alignment as left side
                                col.Item().PaddingVertical(3).Text("Ship To:").Bold().FontSize(10);
                                col.Item().Text(doc.Customer?.DeliveryAddress ?? "").AlignLeft();
                            });
                        });
                    });
                    // --- HEADER END ---

                    page.Content().PaddingVertical(10).Column(col =>
                    {
                        // Table Header
                        col.Item().BorderBottom(1).BorderColor(Colors.Black).PaddingBottom(2).Row(row =>
                        {
                            // The optional Labour and Disc % headers depend on the same flags as
                            // the row cells below. Columns stay aligned only while the header,
                            // each line row and each breakdown row test showMaterialLabour and
                            // hasDiscounts at the same positions.
                            row.RelativeItem(3).Text("Description").Bold();
                            row.RelativeItem(1).AlignRight().Text("Qty").Bold();
                            row.RelativeItem(1).PaddingLeft(8).AlignRight().Text("Cost").Bold();
                            if (showMaterialLabour)
                                row.RelativeItem(1).AlignRight().Text("Labour").Bold();
                            row.RelativeItem(1).AlignRight().Text("Net").Bold();
                            if (hasDiscounts)
                                row.RelativeItem(1).AlignRight().Text("Disc %").Bold();
                            row.RelativeItem(1).AlignRight().Text("VAT").Bold();
                            row.RelativeItem(1).AlignRight().Text("Total").Bold();
                        });

                        // Rows (document currency — or payroll ZAR display)
                        foreach (var line in doc.Lines)
                        {
                            // Each amount is read from the home fields for a home document and
                            // from the foreign fields otherwise. The steps that follow may replace
                            // these values.
                            decimal lineCost    = isHome ? line.CostPrice  : line.ForeignCostPrice;
                            decimal lineLabour  = isHome ? line.LabourPrice : line.ForeignLabourPrice;
                            decimal lineTot     = isHome ? line.LineNet    : line.ForeignLineNet;
                            decimal lineVat     = isHome ? line.VatAmount  : line.ForeignVatAmount;
                            decimal lineGross   = isHome ? line.LineTotal  : line.ForeignLineTotal;
                            // ownNet is price times quantity, rounded to 2 decimals at home or to
                            // the currency's decimals abroad. A foreign price of 10.00 at quantity
                            // 3 gives 30.00. It is used only by the home-currency breakdown row.
                            decimal ownNet      = isHome
                                ? Math.Round(line.LinePrice * line.Quantity, 2, MidpointRounding.AwayFromZero)
                                : Math.Round(line.ForeignLinePrice * line.Quantity, decimals, MidpointRounding.AwayFromZero);

                            // These stay null unless a home line's stored gross fails to match its
                            // net plus VAT.
                            decimal? zarPayrollNet = null;
                            decimal? zarPayrollVat = null;
                            decimal? zarPayrollGross = null;

                            if (isHome)
                            {
                                decimal zarCost = line.CostPrice;
                                decimal zarLabour = line.LabourPrice;
                                decimal zarTot = line.LineNet;
                                decimal zarVat = line.VatAmount;
                                decimal zarGross = line.LineTotal;
                                // The flag turns on only when gross is positive, differs from net
                                // plus VAT by more than 0.02, and at least one displayed amount is
                                // positive. For example, net 100.00 with VAT 15.00 and gross
                                // 115.05 sets it.
                                bool payrollDiverges = zarGross > 0m
                                    && (
                                        Math.Abs(zarGross - (zarTot + zarVat)) > 0.02m
                                        || (lineLabour > 0m && Math.Abs(zarLabour - lineLabour) > 0.02m)
                                        || (lineCost > 0m && Math.Abs(zarCost - lineCost) > 0.02m)
                                    )
                                    && (lineLabour > 0m || lineCost > 0m || lineTot > 0m || lineGross > 0m);

                                if (payrollDiverges)
                                {
                                    // When the flag is set, each shown amount is rounded to 2
                                    // decimals away from zero. The stored gross is shown as it is
                                    // and not recomputed from net and VAT.
                                    zarPayrollNet = Math.Round(zarTot, 2, MidpointRounding.AwayFromZero);
                                    zarPayrollVat = Math.Round(zarVat, 2, MidpointRounding.AwayFromZero);
                                    zarPayrollGross = Math.Round(zarGross, 2, MidpointRounding.AwayFromZero);
                                    lineCost = Math.Round(zarCost, 2, MidpointRounding.AwayFromZero);
                                    lineLabour = Math.Round(zarLabour, 2, MidpointRounding.AwayFromZero);
                                    lineTot = zarPayrollNet.Value;
                                    lineVat = zarPayrollVat.Value;
                                    lineGross = zarPayrollGross.Value;
                                }
                            }

                            // A line stored with no net but with a cost or labour price gets its
                            // net rebuilt from those prices. For example, cost 10.00 plus labour
                            // 5.00 at quantity 2 gives 30.00. Foreign lines keep the result in the
                            // document currency.
                            if (lineTot == 0m && (lineCost > 0m || lineLabour > 0m))
                            {
                                decimal calculatedNet = Math.Round((lineCost + lineLabour) * line.Quantity, 2, MidpointRounding.AwayFromZero);
                                // The 2-decimal result is rounded again for a foreign currency
                                // with fewer decimals, so 30.40 becomes 30 at 0 decimals.
                                lineTot = isHome ? calculatedNet : Math.Round(calculatedNet, decimals, MidpointRounding.AwayFromZero);

                                // Missing VAT is rebuilt from the document's VAT rate, so a net of
                                // 30.00 at 15% gives 4.50. When any line on the document has a
                                // discount, this line's discount amount (the foreign one on
                                // foreign documents) is added to the net before the rate is
                                // applied.
                                decimal calculatedVat = (vatRatePercentage > 0m && lineVat == 0m)
                                    ? Math.Round((lineTot + (hasDiscounts && !isHome ? line.ForeignDiscountAmount : (hasDiscounts ? line.DiscountAmount : 0m))) * (vatRatePercentage / 100m), decimals, MidpointRounding.AwayFromZero)
                                    : lineVat;

                                if (lineVat == 0m)
                                {
                                    lineVat = calculatedVat;
                                }

                                // A missing gross becomes net plus VAT, so 30.00 + 4.50 gives
                                // 34.50. A nonzero stored gross is kept.
                                if (lineGross == 0m)
                                {
                                    lineGross = Math.Round(lineTot + lineVat, decimals, MidpointRounding.AwayFromZero);
                                }
                            }

                            col.Item().PaddingVertical(1).Row(row =>
                            {
                                row.RelativeItem(3).PaddingRight(2).Text(line.LineDescription);
                                row.RelativeItem(1).AlignRight().Text(SummaFormatter.Quantity(line.Quantity));
                                row.RelativeItem(1).PaddingLeft(8).AlignRight().Text(lineCost.ToString("N2", docNfi)).FontFamily(Fonts.Consolas).FontSize(9);
                                if (showMaterialLabour)
                                    row.RelativeItem(1).AlignRight().Text(lineLabour.ToString("N2", docNfi)).FontFamily(Fonts.Consolas).FontSize(9);
                                row.RelativeItem(1).AlignRight().Text(lineTot.ToString("N2", docNfi)).FontFamily(Fonts.Consolas).FontSize(9);
                                if (hasDiscounts)
                                {
                                    // For a foreign line with no foreign percent, the line percent
                                    // is shown. Otherwise the foreign percent is preferred over
                                    // the line percent, and a line without a positive home price
                                    // shows 0.0.
                                    if (!isHome && line.ForeignDiscountPercent <= 0m && exRate > 0m && line.LineDiscountPercent > 0m)
                                        row.RelativeItem(1).AlignRight().Text(line.LineDiscountPercent.ToString("F1")).FontFamily(Fonts.Consolas).FontSize(9);
                                    else
                                        row.RelativeItem(1).AlignRight().Text((line.LinePrice > 0m ? (line.ForeignDiscountPercent > 0 ? line.ForeignDiscountPercent : line.LineDiscountPercent) : 0m).ToString("F1")).FontFamily(Fonts.Consolas).FontSize(9);
                                }
                                row.RelativeItem(1).AlignRight().Text(lineVat.ToString("N2", docNfi)).FontFamily(Fonts.Consolas).FontSize(9);
                                row.RelativeItem(1).AlignRight().Text(lineGross.ToString("N2", docNfi)).FontFamily(Fonts.Consolas).FontSize(9);
                            });

                            // A foreign line with a positive line rate gets a second row in home
                            // currency when its rate differs from the document rate by more than
                            // 0.000001, or when its price or ownNet is not positive. A line rate
                            // of 18.40 against a document rate of 18.50 triggers it.
                            if (!isHome && exRate > 0m && line.LineExRate > 0m)
                            {
                                decimal impliedLineEx = line.LineExRate;
                                bool showBreakdown = Math.Abs(impliedLineEx - exRate) > 0.000001m || line.LinePrice <= 0m || ownNet <= 0m;

                                if (showBreakdown)
                                {
                                    // Net is ownNet times the document rate when the price is
                                    // positive, so 30.00 × 18.5 gives 555.00. Otherwise the
                                    // displayed net is shown without conversion. The cost, labour,
                                    // VAT and gross cells multiply their values by the same rate
                                    // and round to 2 decimals.
                                    decimal impliedNet = line.LinePrice > 0m ? Math.Round(ownNet * exRate, 2, MidpointRounding.AwayFromZero) : lineTot;
                                    decimal impliedVat = Math.Round(lineVat * exRate, 2, MidpointRounding.AwayFromZero);

                                    col.Item().PaddingVertical(1).Row(row =>
                                    {
                                        // The label prints the rate with two decimals in the
                                        // current culture.
                                        row.RelativeItem(3).PaddingRight(2).Text($"Zar equivalent exc. @ {exRate:F2} exc.");
                                        row.RelativeItem(1).AlignRight().Text(SummaFormatter.Quantity(line.Quantity));
                                        row.RelativeItem(1).PaddingLeft(8).AlignRight().Text((Math.Round(line.ForeignCostPrice * exRate, 2, MidpointRounding.AwayFromZero)).ToString("N2", zarNfi)).FontFamily(Fonts.Consolas).FontSize(9);
                                        if (showMaterialLabour)
                                            row.RelativeItem(1).AlignRight().Text((Math.Round(line.ForeignLabourPrice * exRate, 2, MidpointRounding.AwayFromZero)).ToString("N2", zarNfi)).FontFamily(Fonts.Consolas).FontSize(9);
                                        row.RelativeItem(1).AlignRight().Text(impliedNet.ToString("N2", zarNfi)).FontFamily(Fonts.Consolas).FontSize(9);
                                        if (hasDiscounts)
                                        {
                                            if (line.ForeignDiscountPercent <= 0m && exRate > 0m && line.LineDiscountPercent > 0m)
                                                row.RelativeItem(1).AlignRight().Text(line.LineDiscountPercent.ToString("F1")).FontFamily(Fonts.Consolas).FontSize(9);
                                            else
                                                row.RelativeItem(1).AlignRight().Text(line.LineDiscountPercent.ToString("F1")).FontFamily(Fonts.Consolas).FontSize(9);
                                        }
                                        row.RelativeItem(1).AlignRight().Text(impliedVat.ToString("N2", zarNfi)).FontFamily(Fonts.Consolas).FontSize(9);
                                        row.RelativeItem(1).AlignRight().Text(Math.Round(lineGross * exRate, 2, MidpointRounding.AwayFromZero).ToString("N2", zarNfi)).FontFamily(Fonts.Consolas).FontSize(9);
                                    });
                                }
                            }
                        }

                        // Totals Block
                        col.Item().PaddingTop(10).AlignRight().Width(200).Column(totalsCol =>
                        {
                            // These rows show the totals derived before layout, using the
                            // document's symbol, code and number format.
                            totalsCol.Item().BorderTop(0.5f).BorderColor(Colors.Grey.Medium).PaddingVertical(2).Row(r =>
                            {
                                r.RelativeItem().Text($"Net Total ({docCode}):").Bold();
                                r.RelativeItem().AlignRight().Text($"{docSym} {displayNet.ToString("N2", docNfi)}");
                            });
                            totalsCol.Item().BorderTop(0.5f).BorderColor(Colors.Grey.Medium).PaddingVertical(2).Row(r =>
                            {
                                r.RelativeItem().Text($"Total VAT ({docCode}):").Bold();
                                r.RelativeItem().AlignRight().Text($"{docSym} {displayVat.ToString("N2", docNfi)}");
                            });
                            totalsCol.Item().BorderTop(0.5f).BorderColor(Colors.Grey.Medium).PaddingVertical(2).Row(r =>
                            {
                                r.RelativeItem().Text($"Grand Total ({docCode}):").Bold();
                                r.RelativeItem().AlignRight().Text($"{docSym} {displayGross.ToString("N2", docNfi)}").Bold();
                            });

                            // Show home-currency equivalent (≈ R) when the document is in a foreign currency
                            if (!isHome && exRate > 0m && displayNet > 0m && (doc.TotalNet > 0m || doc.TotalVat > 0m || doc.TotalGross > 0m))
                            {
                                // Display the exact persisted home totals so stored recalculations
                                // and rounded site statements reconcile without rebuilding from exchange-rate drift.
                                decimal homeNet = doc.TotalNet != 0m ? doc.TotalNet : Math.Round(doc.ForeignTotalNet * exRate, 2, MidpointRounding.AwayFromZero);
                                // Each home total falls back to its foreign total times the rate
                                // only when it is stored as zero. A foreign net of 100.00 at 18.5
                                // gives "R 1 850,00".
                                decimal homeVat = doc.TotalVat != 0m ? doc.TotalVat : Math.Round(doc.ForeignTotalVat * exRate, 2, MidpointRounding.AwayFromZero);
                                decimal homeGross = doc.TotalGross != 0m ? doc.TotalGross : Math.Round(doc.ForeignTotalGross * exRate, 2, MidpointRounding.AwayFromZero);

                                // The ZAR rows appear only for foreign documents that have a
                                // positive displayed net and at least one positive stored home
                                // total.
                                totalsCol.Item().BorderTop(0.5f).BorderColor(Colors.Grey.Medium).PaddingVertical(2).Row(r =>
                                {
                                    r.RelativeItem().Text("Net Total (ZAR):").Bold();
                                    r.RelativeItem().AlignRight().Text($"R {homeNet.ToString("N2", zarNfi)}");
                                });
                                totalsCol.Item().BorderTop(0.5f).BorderColor(Colors.Grey.Medium).PaddingVertical(2).Row(r =>
                                {
                                    r.RelativeItem().Text("Total VAT (ZAR):").Bold();
                                    r.RelativeItem().AlignRight().Text($"R {homeVat.ToString("N2", zarNfi)}");
                                });
                                totalsCol.Item().BorderTop(0.5f).BorderColor(Colors.Grey.Medium).PaddingVertical(2).Row(r =>
                                {
                                    r.RelativeItem().Text("Grand Total (ZAR):").Bold();
                                    r.RelativeItem().AlignRight().Text($"R {homeGross.ToString("N2", zarNfi)}").Bold();
                                });
                            }
                        });

                        // The heading prints for every receipt with a posted journal, even when no
                        // allocation was found.
                        if (doc.DocumentType == SalesDocumentType.Receipt && doc.PostedJournalId != null)
                        {
                            col.Item().PaddingTop(12).Text("Allocated Invoices / Matched Debits").Bold();

                            // Each settlement row shows the reference, an ISO date, the amount in
                            // the document currency and the realized gain or loss.
                            foreach (var settlement in receiptSettlements)
                            {
                                col.Item().PaddingVertical(1).Row(row =>
                                {
                                    row.RelativeItem(3).Text(settlement.AllocationRef);
                                    row.RelativeItem(1).AlignRight().Text(settlement.AllocationDate.ToString("yyyy-MM-dd"));
                                    row.RelativeItem(1).AlignRight().Text($"{docSym} {settlement.ForeignAmount.ToString("N2", docNfi)}").FontFamily(Fonts.Consolas);
                                    // A zero gain or loss shows as a dash. Any other value is
                                    // printed in the comma format.
                                    row.RelativeItem(1).AlignRight().Text(settlement.RealizedFxGainLoss == 0m ? "—" : settlement.RealizedFxGainLoss.ToString("N2", zarNfi)).FontFamily(Fonts.Consolas);
                                });
                            }
                        }

                        // --- Special 15th-of-month Supplier Delivery Note Only ---
                        if (doc.DocumentType == SalesDocumentType.DeliveryNote &&
                            doc.TransactionType == TransactionType.Sales &&
                            string.Equals(doc.CustomerTransactionTypeCode, "15", StringComparison.OrdinalIgnoreCase))
                        {
                            // The due-date note prints only on sales delivery notes whose type
                            // code is "15", compared ignoring case.
                            col.Item().PaddingTop(20).Column(noteCol =>
                            {
                                noteCol.Item()
                                    .Text("NOTE: Payment is due by the 15th of the month. Penalty fee of 10% will be added on late payment")
                                    .FontSize(10)
                                    .SemiBold()
                                    .FontColor(SummaBrand.DarkBlue)
                                    .AlignCenter();

                                noteCol.Item()
                                    .Text("Penalty fees will accumulate monthly until invoice is paid in full.")
                                    .FontSize(9)
                                    .FontColor(Colors.Grey.Darken1)
                                    .AlignCenter();
                            });
                        }
                        // --- End of Special Note ---

                        if (doc.TransactionType == TransactionType.Sales && !string.IsNullOrWhiteSpace(doc.Notes))
                        {
                            // Notes print only on sales transactions, and only when they contain
                            // text other than whitespace.
                            col.Item().PaddingTop(20).Column(notesCol =>
                            {
                                notesCol.Item().Text("Notes:").Bold().FontSize(10);
                                notesCol.Item().PaddingTop(4).Text(doc.Notes);
                            });
                        }

                        if (terms != null)
                        {
                            col.Item().PaddingTop(20).Column(termsCol =>
                            {
                                termsCol.Item().Text("TERMS & CONDITIONS").Bold().FontSize(10);
                                termsCol.Item().Text(terms.Terms).FontSize(8).FontColor(Colors.Grey.Darken2);
                            });
                        }

                        // --- BANK DETAILS BLOCK START ---
                        if (!string.IsNullOrWhiteSpace(company.BankName)) // Only show if Bank Name is present
                        {
                            // Once a bank name is present, the other banking fields print even
                            // when they are empty, which leaves bare labels.
                            col.Item().PaddingTop(15).Column(bankCol =>
                            {
                                bankCol.Item().Text("BANKING DETAILS").Bold().FontSize(10);

                                bankCol.Item().PaddingTop(5).Row(r =>
                                {
                                    // Left Column
                                    r.RelativeItem().Column(left =>
                                    {
                                        left.Item().Text($"Bank: {company.BankName}");
                                        left.Item().Text($"Account Name: {company.BankAccountName}").Bold();
                                        left.Item().Text($"Account No: {company.BankAccountNumber}");
                                        left.Item().Text($"Account Type: {company.BankType}");
                                    });

                                    // Right Column
                                    r.RelativeItem().Column(right =>
                                    {
                                        right.Item().Text($"Branch Code: {company.BranchCode}");
                                        right.Item().Text($"Swift Code: {company.SwiftBicCode}");

                                        // Fallback: Use Account Number as Reference if Code is empty
                                        string refCode = !string.IsNullOrEmpty(company.BankReferenceCode)
                                            ? company.BankReferenceCode
                                            : company.BankAccountNumber;

                                        // The payment reference is the company's reference code,
                                        // or its bank account number when the code is empty,
                                        // followed by the customer's account code.
                                        right.Item().Text($"Reference: {refCode} + Acc/code: {doc.Customer?.AccountNumber}").Bold().FontSize(10);
                                    });
                                });
                            });
                        }
                        // --- BANK DETAILS BLOCK END ---
                    });
                });
            });

            // The PDF is rendered into a memory stream, its contents are copied out as the
            // returned array, and the stream is then disposed.
            using (var stream = new MemoryStream())
            {
                document.GeneratePdf(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Builds the payroll disbursement PDF for one period, and throws when no period has that
        /// id. Active employees, the period's timesheet entries and its payslips are all loaded
        /// before layout. Rows are then grouped by CompanyCode and closed by a grand total row.
        /// </summary>
        public async Task<byte[]> GeneratePayrollPdf(int periodId)
        {
            var period            = await _context.PayrollPeriods
                                        .FirstOrDefaultAsync(p => p.PayrollPeriodId == periodId);
            if (period == null) throw new Exception("Payroll Period not found");

            var company = await _context.CompanyInformation.FirstOrDefaultAsync();
            if (company == null) company = new CompanyInformation { CompanyName = "TalnoMex Solutions" };

            // Only active employees are listed. Payslips of inactive employees are also kept out
            // of the dictionary, and so out of the totals.
            var employees         = await _context.PayrollEmployees
                                        .Where(e => e.IsActive).ToListAsync();
            // All of the period's entries are loaded once and filtered per employee in memory.
            var allTimesheetEntries = await _context.PayrollTimesheetEntries
                                        .Where(t => t.PayrollPeriodId == periodId)
                                        .ToListAsync();
            // Payslips are keyed by employee id, so two payslips for the same employee in one
            // period make ToDictionaryAsync throw.
            var payslipsByEmployee = await _context.Payslips
                                        .Where(p => p.PayrollPeriodId == periodId && employees.Select(e => e.EmployeeId).Contains(p.EmployeeId))
                                        .ToDictionaryAsync(p => p.EmployeeId);

            // Payroll amounts group thousands with a space and use a comma for decimals, so
            // 12345.6 prints as "12 345,60".
            NumberFormatInfo zarNfi = new NumberFormatInfo { NumberGroupSeparator = " ", NumberDecimalSeparator = ",", NumberDecimalDigits = 2 };

            var document = Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(1.5f, Unit.Centimetre);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(8));

                    page.Header().Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Column(headerCol =>
                            {
                                headerCol.Item().Text(company.CompanyName).ExtraBold().FontSize(12);
                                headerCol.Item().Text("PAYROLL DISBURSEMENT").FontSize(14).ExtraBold();
                                headerCol.Item().Text($"Period: {period.StartDate:dd MMM} - {period.EndDate:dd MMM yyyy}").Bold();
                            });
                        });
                        col.Item().PaddingVertical(15).LineHorizontal(1).LineColor(Colors.Grey.Lighten1);
                    });

                    // Group employees by payroll process (CompanyCode)
                    var groupedEmployees = employees
                        .OrderBy(e => e.CompanyCode)
                        .GroupBy(e => e.CompanyCode);

                    // Employees are ordered and grouped by CompanyCode. Each group gets a heading
                    // and its own column header row.
                    page.Content().PaddingVertical(10).Column(col =>
                    {
                        foreach (var group in groupedEmployees)
                        {
                            // Process Header
                            col.Item().PaddingTop(20).Text($"Process: {group.Key}").Bold().FontSize(10).FontColor(SummaBrand.DarkBlue);
                            
                            // Table Header
                            col.Item().BorderBottom(1).BorderColor(Colors.Black).PaddingBottom(2).Row(row =>
                            {
                                // The header's relative weights (0.5, 2.5 and then nine of 1) must
                                // match both the employee rows and the grand total row.
                                row.RelativeItem(0.5f).Text("RT#").Bold();
                                row.RelativeItem(2.5f).Text("Employee Name").Bold();
                                row.RelativeItem().AlignCenter().Text("Bank").Bold();
                                row.RelativeItem().AlignCenter().Text("Account").Bold();
                                row.RelativeItem().AlignRight().Text("Days").Bold();
                                row.RelativeItem().AlignRight().Text("Rate").Bold();
                                row.RelativeItem().AlignRight().Text("Gross").Bold();
                                row.RelativeItem().AlignRight().Text("SDL").Bold();
                                row.RelativeItem().AlignRight().Text("UIF").Bold();
                                row.RelativeItem().AlignRight().Text("Tax").Bold();
                                row.RelativeItem().AlignRight().Text("Net").Bold();
                            });

                            foreach (var emp in group)
                            {
                                // CALCULATE DAYS WORKED LIVE
                                decimal daysWorked = 0m;
                                // Entries are matched by EmployeeId. The lazy query is enumerated
                                // again by Sum or Any.
                                var empEntries = allTimesheetEntries.Where(t => t.EmployeeId == emp.EmployeeId);

                                // Weekly-day employees get the sum of their entry quantities, so
                                // entries of 1, 1 and 0.5 give 2.5.
                                if (emp.PayType == PayrollPayType.WeeklyDays)
                                {
                                    daysWorked = empEntries.Sum(t => t.Quantity);
                                }
                                else // Monthly
                                {
                                    // Logic used in Paysheet: 21 if any work recorded
                                    daysWorked = empEntries.Any() ? 21m : 0m;
                                }

                                // A zero count, whether from having no entries or from quantities
                                // that sum to zero, is shown as 21 for every pay type.
                                if (daysWorked == 0) daysWorked = 21m;

                                // An employee without a payslip gets a new blank Payslip, so the
                                // row still prints with its default amounts.
                                var payslip = payslipsByEmployee.GetValueOrDefault(emp.EmployeeId) ?? new Payslip();
                                // A missing bank type falls back to a fixed bank name.
                                var bankName = emp.BankType ?? "FNB";
                                var accountNumber = emp.BankAccountNumber;

                                // Days print with format "0.#", so 2.5 shows as "2.5" and 21 as
                                // "21". The rate and the money columns use the ZAR format.
                                col.Item().PaddingVertical(2).Row(row =>
                                {
                                    // 1. RT# (Payroll Category Code)
                                    row.RelativeItem(0.5f).Text(text => 
                                    {
                                        text.Span(emp.PayrollCategoryCode ?? ""); 
                                    });

                                    // 2. Employee Name
                                    row.RelativeItem(2.5f).Text(text => 
                                    {
                                        text.Span(emp.Name);
                                        // The employee number, when present, prints under the name
                                        // on a second line in small grey text.
                                        if (!string.IsNullOrEmpty(emp.EmployeeNumber))
                                            text.Span($"\n{emp.EmployeeNumber}").FontSize(7).FontColor(Colors.Grey.Medium);
                                    });

                                    // 3. Bank 
                                    row.RelativeItem().AlignCenter().Text(bankName).FontSize(7);

                                    // 4. Account No
                                    row.RelativeItem().AlignCenter().Text(accountNumber).FontFamily(Fonts.Consolas).FontSize(7);

                                    // 5. Days
                                    row.RelativeItem().AlignRight().Text(daysWorked.ToString("0.#"));

                                    // 6. Rate
                                    row.RelativeItem().AlignRight().Text(emp.PayRate.ToString("N2", zarNfi));

                                    // 7. Gross
                                    row.RelativeItem().AlignRight().Text(payslip.GrossPay.ToString("N2", zarNfi)).FontFamily(Fonts.Consolas);

                                    // 8. SDL
                                    row.RelativeItem().AlignRight().Text(payslip.SdlAmount.ToString("N2", zarNfi)).FontFamily(Fonts.Consolas).FontSize(7);

                                    // 9. UIF
                                    row.RelativeItem().AlignRight().Text(payslip.UifAmount.ToString("N2", zarNfi)).FontFamily(Fonts.Consolas).FontSize(7);

                                    // 10. Tax
                                    row.RelativeItem().AlignRight().Text(payslip.TaxAmount.ToString("N2", zarNfi)).FontFamily(Fonts.Consolas).FontSize(7);

                                    // 11. Net Pay
                                    row.RelativeItem().AlignRight().Text(payslip.NetPay.ToString("N2", zarNfi)).FontFamily(Fonts.Consolas).SemiBold();
                                });
                                
                                // Thin divider between employees within a group
                                col.Item().LineHorizontal(0.5f).LineColor(Colors.Grey.Lighten3);
                            }
                        }

                        // Grand Totals Row
                        col.Item().PaddingTop(10).LineHorizontal(1).LineColor(Colors.Black);
                        // Totals sum every payslip in the dictionary, which holds exactly the
                        // period's payslips for active employees. Blank payslips created for
                        // employees without one are not in it and add nothing.
                        col.Item().PaddingVertical(5).Row(row =>
                        {
                            // Sum the actual values from the dictionary to ensure accuracy
                            decimal totalGr = payslipsByEmployee.Values.Sum(p => p.GrossPay);
                            decimal totalSdl = payslipsByEmployee.Values.Sum(p => p.SdlAmount);
                            decimal totalUif = payslipsByEmployee.Values.Sum(p => p.UifAmount);
                            decimal totalTa = payslipsByEmployee.Values.Sum(p => p.TaxAmount);
                            decimal totalNt = payslipsByEmployee.Values.Sum(p => p.NetPay);

                            // row.RelativeItem() values match the header
                            row.RelativeItem(3).Text("Grand Totals").Bold(); // 0.5 + 2.5
                            // After the label with its combined weight of 3, four empty cells keep
                            // the sums aligned under the Gross through Net columns.
                            row.RelativeItem().Text(""); // Bank
                            row.RelativeItem().Text(""); // Account
                            row.RelativeItem().Text(""); // Days
                            row.RelativeItem().Text(""); // Rate
                            row.RelativeItem().AlignRight().Text(totalGr.ToString("N2", zarNfi)).Bold().FontFamily(Fonts.Consolas);
                            row.RelativeItem().AlignRight().Text(totalSdl.ToString("N2", zarNfi)).Bold().FontFamily(Fonts.Consolas).FontSize(7);
                            row.RelativeItem().AlignRight().Text(totalUif.ToString("N2", zarNfi)).Bold().FontFamily(Fonts.Consolas).FontSize(7);
                            row.RelativeItem().AlignRight().Text(totalTa.ToString("N2", zarNfi)).Bold().FontFamily(Fonts.Consolas).FontSize(7);
                            row.RelativeItem().AlignRight().Text(totalNt.ToString("N2", zarNfi)).Bold().FontFamily(Fonts.Consolas);
                        });
                    });
                });
            });

            // As in the transaction method, the PDF is rendered into a memory stream and copied
            // out as the returned array.
            using (var stream = new MemoryStream())
            {
                document.GeneratePdf(stream);
                return stream.ToArray();
            }
        }
    }
}
