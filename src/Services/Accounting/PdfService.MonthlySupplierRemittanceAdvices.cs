/*
 * Builds one PDF that holds a remittance advice for each supplier in a company's plan for a
 * period, optionally narrowed to a single supplier. The supplier plans come from
 * RemittanceAllocationPlannerService, and the company details and logo location come from the
 * database context and configuration. Everything is laid out with QuestPDF on one landscape page
 * template, whose content column flows over as many pages as it needs. For each supplier, the
 * statement lines go into a dictionary. Allocations then mark fully allocated debit lines as
 * nested and attach allocation-sized copies of them under the credit lines they settle. Only the
 * remaining root lines are drawn, each followed by its children, and each supplier section ends
 * with a totals block.
 */
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Helpers;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using Talnomex.Backend.Services;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        /// <summary>
        /// Orchestrates one or more supplier remittance advice PDFs into a single file.
        /// </summary>
        public async Task<byte[]> GenerateMonthlySupplierRemittanceAdvicesPdf(Guid companyId, DateTime start, DateTime end, Guid? supplierId = null)
        {
            // QuestPDF needs a license type on its static settings before it generates a document,
            // and this call sets it process-wide on every invocation.
            QuestPDF.Settings.License = LicenseType.Community;

            // A new planner is built for each call over the same database context that this
            // service uses.
            var plannerService = new RemittanceAllocationPlannerService(_context);

            // The plan covers every supplier of the company in the period, and supplierId is
            // applied afterwards in memory, so the same plan is fetched with or without the
            // filter.
            var remittancesBody = await plannerService.GetSupplierRemittancePlanAsync(companyId, start, end);

            // Without a supplier filter, the full plan list is rendered as it came back.
            var remittancesToRender = supplierId.HasValue
                ? remittancesBody.Where(s => s.SupplierAccountId == supplierId.Value).ToList()
                : remittancesBody;

            // Only a filtered request that matches nothing fails here. An unfiltered request with
            // no suppliers carries on and yields a PDF with the company header and no supplier
            // sections.
            if (supplierId.HasValue && !remittancesToRender.Any())
                throw new KeyNotFoundException("No remittance details found for the specified supplier in this period.");

            // These are defaults for a multi-supplier run. In this method, the report's currency
            // symbol and code only act as fallbacks in the per-supplier formatting.
            // UseAccountCurrency stays false, which decides which allocation amount is used
            // further down.
            var remittanceData = new StatementReport
            {
                SupplierName = "Multiple Suppliers",
                SupplierAddress = "Statement of Account",
                AccountType = "Liability (Credit)",
                IsForeignCurrency = false,
                CurrencySymbol = "R",
                CurrencyCode = "ZAR",
                CurrencyDecimalPlaces = 2,
                UseAccountCurrency = false,
                IncludeFxDifferences = false
            };

            // The single-supplier case is judged on the unfiltered plan list. When the period has
            // exactly one supplier, its name, address and currency replace the defaults, and a
            // missing symbol or code keeps "R" or "ZAR".
            if (remittancesBody.Count == 1)
            {
                var singleSupplierRemit = remittancesBody[0];
                remittanceData.SupplierName = singleSupplierRemit.SupplierName;
                remittanceData.SupplierAddress = singleSupplierRemit.Address ?? "";
                remittanceData.IsForeignCurrency = singleSupplierRemit.IsForeignCurrency;
                remittanceData.CurrencySymbol = singleSupplierRemit.CurrencySymbol ?? "R";
                remittanceData.CurrencyCode = singleSupplierRemit.CurrencyCode ?? "ZAR";
                remittanceData.CurrencyDecimalPlaces = singleSupplierRemit.CurrencyDecimalPlaces;
            }

            // FirstOrDefaultAsync yields null when no company row matches the id. The logo block
            // below reads the logo through the null-conditional operator.
            var company = await _context.CompanyInformation.FirstOrDefaultAsync(c => c.Id == companyId);

            string? resolvedLogoPath = null;
            // The logo is resolved against the upload root in three ways, checked in order: an
            // "/uploads/" URL-style path, then an already rooted path, then anything else taken as
            // relative.
            if (!string.IsNullOrWhiteSpace(company?.Logo))
            {
                // Trailing slashes and backslashes are stripped from the upload root, so that
                // Path.Combine joins onto a base without a doubled separator.
                string uploadsPath = _config["FileStorage:UploadPath"] ?? "/var/www/files.app.example/uploads";
                var basePath = uploadsPath.TrimEnd('/', '\\');
                // The prefix test runs before the rootedness test because on Unix "/uploads/..."
                // would also count as rooted. For example, with root "/data/uploads/" and logo
                // "/uploads/logos/a.png", the result is "/data/uploads/logos/a.png".
                if (company.Logo.StartsWith("/uploads/", StringComparison.OrdinalIgnoreCase))
                {
                    var relative = company.Logo["/uploads/".Length..].TrimStart('/', '\\');
                    resolvedLogoPath = Path.Combine(basePath, relative);
                }
                else if (Path.IsPathRooted(company.Logo))
                {
                    // A rooted path that does not start with "/uploads/" is used as it is stored.
                    resolvedLogoPath = company.Logo;
                }
                else
                {
                    // Leading separators are trimmed first, because Path.Combine would otherwise
                    // return a rooted second argument unchanged. For example, "\logos\a.png"
                    // becomes root plus "logos\a.png".
                    resolvedLogoPath = Path.Combine(basePath, company.Logo.TrimStart('/', '\\'));
                }

                // This is awaited before Document.Create, so it completes with both the stored
                // value and the resolved path before any layout code uses resolvedLogoPath.
                await EnsureFirebirdLogoPath(company.Logo, resolvedLogoPath);
            }

            // Document.Create only records the composition handler. The page lambdas, including
            // the loop over suppliers, run when GeneratePdf is called at the end of the method.
            var pdfDocument = Document.Create(container =>
            {
                // There is a single page template. Its header and footer repeat on every physical
                // page, while the content column spills onto new pages as it grows.
                container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(40);
                    page.PageColor(Colors.White);
                    // The default text style applies to every text on the page unless a later call
                    // overrides its size, colour or font.
                    page.DefaultTextStyle(x => x.FontSize(8.5f).FontFamily("Arial"));

                    // 1. Header
                    page.Header().Column(headerCol =>
                    {
                        // The logo and the company name share one row, so the name starts after
                        // the logo when there is one and at the left edge when there is not.
                        headerCol.Item().Row(logoRow =>
                        {
                            // The logo cell is added only when a path was resolved. FitArea scales
                            // the image into the 45-point-wide, at most 40-point-high box while
                            // keeping its aspect ratio.
                            if (resolvedLogoPath != null)
                            {
                                logoRow.ConstantItem(45).MaxHeight(40).Image(resolvedLogoPath).FitArea();
                                logoRow.Spacing(10);
                            }

                            // The company name takes whatever width the logo leaves.
                            logoRow.RelativeItem().Column(col =>
                            {
                                col.Item().Text(company.CompanyName).FontSize(14).Bold().FontColor("002D62");
                            });
                        });

                        // This empty item serves as a 5-point vertical gap between the name row
                        // and the contact row.
                        headerCol.Item().PaddingTop(5);

                        headerCol.Item().Row(row =>
                        {
                            row.RelativeItem().Column(col =>
                            {
                                // The address block is trimmed, and a null address prints as empty
                                // text.
                                col.Item().Text((company.AddressDetails ?? "").Trim()).FontSize(7.5f).FontColor(Colors.Grey.Medium);
                            });

                            // Each contact field that is null prints as "-", so all four lines
                            // keep their labels.
                            row.RelativeItem().AlignRight().Column(col =>
                            {
                                col.Item().Text($"Tel: {company.PhoneNumber ?? "-"}").FontSize(7.5f).FontColor(Colors.Grey.Medium).AlignRight();
                                col.Item().Text($"Email: {company.EmailAddress ?? "-"}").FontSize(7.5f).FontColor(Colors.Grey.Medium).AlignRight();
                                col.Item().Text($"VAT No: {company.VatNo ?? "-"}").FontSize(7.5f).FontColor(Colors.Grey.Medium).AlignRight();
                                col.Item().Text($"Reg No: {company.RegistrationNo ?? "-"}").FontSize(7.5f).FontColor(Colors.Grey.Medium).AlignRight();
                            });
                        });

                        // This empty item carries only a bottom border, which draws the divider
                        // under the header on every page.
                        headerCol.Item().PaddingVertical(5).BorderBottom(1).BorderColor(Color.FromHex("CBD5E1"));
                    });

                    // 2. Content
                    page.Content().PaddingVertical(15).Column(col =>
                    {
                        // An index loop is used rather than foreach, so that the last supplier can
                        // be detected for the page break at the end of the body.
                        for (int remittanceIndex = 0; remittanceIndex < remittancesToRender.Count; remittanceIndex++)
                        {
                            var remit = remittancesToRender[remittanceIndex];
                            // The symbol is the supplier's own value if it is not blank, then the
                            // report's, then "R". The currency code on the next line follows the
                            // same chain, ending in "ZAR".
                            string remitSym = !string.IsNullOrWhiteSpace(remit.CurrencySymbol) ? remit.CurrencySymbol : (!string.IsNullOrWhiteSpace(remittanceData.CurrencySymbol) ? remittanceData.CurrencySymbol : "R");
                            string remitCode = !string.IsNullOrWhiteSpace(remit.CurrencyCode) ? remit.CurrencyCode : (!string.IsNullOrWhiteSpace(remittanceData.CurrencyCode) ? remittanceData.CurrencyCode : "ZAR");
                            // Any positive decimal count is clamped to at most 4, and zero or a
                            // negative count falls back to 2. For example, 3 gives 3, 6 gives 4
                            // and 0 gives 2.
                            int decimals = remit.CurrencyDecimalPlaces > 0 ? Math.Clamp(remit.CurrencyDecimalPlaces, 0, 4) : 2;
                            // Groups are separated by a space, and the decimal separator is a
                            // comma only for ZAR. For example, 1234.5 with two places prints "1
                            // 234,50" for ZAR and "1 234.50" for USD.
                            var nfi = new NumberFormatInfo { NumberGroupSeparator = " ", NumberDecimalSeparator = (remitCode == "ZAR" ? "," : "."), NumberDecimalDigits = decimals };

                            // Formats the absolute value with the supplier's symbol and wraps
                            // negatives in brackets instead of a minus sign. For example, -1234.5
                            // with "R" and ZAR gives "(R 1 234,50)".
                            Func<decimal, string> fmt = val =>
                            {
                                decimal absVal = Math.Abs(val);
                                string s = remitSym + " " + absVal.ToString("N", nfi);
                                return val < 0 ? "(" + s + ")" : s;
                            };

                            // Functional amounts are in the home currency, so they print with its
                            // R symbol and ZAR format whatever the supplier's currency is.
                            var homeNfi = new NumberFormatInfo { NumberGroupSeparator = " ", NumberDecimalSeparator = ",", NumberDecimalDigits = 2 };
                            // Same bracket rule as fmt, but fixed to two comma decimals. For
                            // example, -80 gives "(R 80,00)" and 12500 gives "R 12 500,00".
                            Func<decimal, string> fmtHome = val => val < 0 ? "(R " + Math.Abs(val).ToString("N", homeNfi) + ")" : "R " + val.ToString("N", homeNfi);

                            // Build dictionary of Line IDs to allocate children
                            var processedLines = new Dictionary<Guid, ProcessedStatementLine>();
                            // Each line gets one entry keyed by JournalLineId, with its standalone
                            // amounts starting at the full debit and credit. A repeated id
                            // overwrites the earlier entry.
                            foreach (var line in remit.Lines)
                            {
                                processedLines[line.JournalLineId] = new ProcessedStatementLine
                                {
                                    Line = line,
                                    StandaloneDebit = line.Debit,
                                    StandaloneCredit = line.Credit,
                                    IsNestedChild = false
                                };
                            }

                            // Assign nesting relationships
                            if (remit.Allocations != null && remit.Allocations.Count > 0)
                            {
                                // Each allocation links two lines of the statement, one settling
                                // the other.
                                foreach (var alloc in remit.Allocations)
                                {
                                    // UseAccountCurrency is false as set above, so the functional
                                    // Amount is taken. ForeignAmount would apply only to a foreign
                                    // supplier with a positive foreign amount if that flag were
                                    // true.
                                    var amount = (remittanceData.UseAccountCurrency && remit.IsForeignCurrency && alloc.ForeignAmount > 0)
                                        ? alloc.ForeignAmount : alloc.Amount;

                                    Guid creditLineId;
                                    Guid debitLineId;
                                    // The target is the credit parent if it is a known line with a
                                    // positive credit. Otherwise, the source is the parent if it
                                    // has a positive credit, which swaps the roles. If neither
                                    // holds, the target is the parent. For example, source invoice
                                    // (credit 1000) and target payment (debit 600) fail the first
                                    // test, pass the second, and make the invoice the parent.
                                    if (processedLines.TryGetValue(alloc.TargetLineId, out var tObj) && tObj.Line.Credit > 0)
                                    {
                                        creditLineId = alloc.TargetLineId; debitLineId = alloc.SourceLineId;
                                    }
                                    else if (processedLines.TryGetValue(alloc.SourceLineId, out var sObj) && sObj.Line.Credit > 0)
                                    {
                                        creditLineId = alloc.SourceLineId; debitLineId = alloc.TargetLineId;
                                    }
                                    else
                                    {
                                        creditLineId = alloc.TargetLineId; debitLineId = alloc.SourceLineId;
                                    }

                                    // Reduce standalone amount of the debit payment line
                                    if (processedLines.TryGetValue(debitLineId, out var debitObj))
                                    {
                                        // Both sides are reduced by the allocation and floored at
                                        // zero. For example, a payment debit of 1000 allocated 600
                                        // and then 400 leaves 400 and then 0.
                                        if (debitObj.StandaloneCredit > 0) debitObj.StandaloneCredit = Math.Max(0, debitObj.StandaloneCredit - amount);
                                        if (debitObj.StandaloneDebit > 0) debitObj.StandaloneDebit = Math.Max(0, debitObj.StandaloneDebit - amount);

                                        // The 0.005 tolerance absorbs rounding. In the example,
                                        // the payment stays a root line after the first allocation
                                        // and becomes nested after the second, so from then on it
                                        // appears only as children under the invoices it paid.
                                        if (debitObj.StandaloneCredit <= 0.005m && debitObj.StandaloneDebit <= 0.005m)
                                            debitObj.IsNestedChild = true;
                                    }

                                    // Add child to credit parent invoice
                                    if (processedLines.TryGetValue(creditLineId, out var creditObj) && processedLines.TryGetValue(debitLineId, out var srcObj))
                                    {
                                        // The child copies the debit-side line's date, reference,
                                        // period and document details. It carries only this
                                        // allocation's amount, on the side where the source had
                                        // its value, so a 1000 payment split 600/400 shows as two
                                        // children under different invoices.
                                        var childLine = new ProcessedStatementLine
                                        {
                                            Line = new StatementLine
                                            {
                                                JournalLineId = srcObj.Line.JournalLineId,
                                                Date = srcObj.Line.Date,
                                                Reference = srcObj.Line.Reference,
                                                Description = srcObj.Line.Description,
                                                Debit = srcObj.Line.Debit > 0 ? amount : 0,
                                                Credit = srcObj.Line.Credit > 0 ? amount : 0,
                                                UnallocatedAmount = 0,
                                                RunningBalance = 0,
                                                PeriodName = srcObj.Line.PeriodName,
                                                DocumentId = srcObj.Line.DocumentId,
                                                DocumentType = srcObj.Line.DocumentType
                                            },
                                            StandaloneDebit = srcObj.Line.Debit > 0 ? amount : 0,
                                            StandaloneCredit = srcObj.Line.Credit > 0 ? amount : 0,
                                            IsNestedChild = true
                                        };
                                        // Children accumulate on the parent in the order their
                                        // allocations are listed.
                                        creditObj.AllocatedChildren.Add(childLine);
                                    }
                                }
                            }

                            // Root lines are those not fully consumed by allocations. A root row
                            // prints its line's original Debit and Credit, not the reduced
                            // standalone amounts.
                            var rootLines = processedLines.Values.Where(l => !l.IsNestedChild).ToList();

                            // The heading row holds the supplier card on the left and the title
                            // with the total due on the right, each taking half the width after
                            // spacing.
                            col.Item().Row(row =>
                            {
                                row.RelativeItem().Border(0.5f).BorderColor(Color.FromHex("E2E8F0")).Background(Colors.White).Row(cardRow =>
                                {
                                    // A 4-point dark strip down the left edge of the supplier
                                    // card.
                                    cardRow.ConstantItem(4).Background(Color.FromHex("002D62"));
                                    cardRow.RelativeItem().Padding(8).Column(c =>
                                    {
                                        c.Item().Text($"SUPPLIER ACCOUNT ({remitCode})").FontSize(7).SemiBold().FontColor(Colors.Grey.Medium);
                                        c.Item().PaddingTop(2).Text(remit.SupplierName).FontSize(10.5f).Bold().FontColor(Color.FromHex("002D62"));
                                        if (!string.IsNullOrEmpty(remit.VatNumber)) c.Item().Text($"VAT No: {remit.VatNumber}").FontSize(8).FontColor(Colors.Grey.Darken1);
                                        if (!string.IsNullOrEmpty(remit.Email)) c.Item().Text($"Email: {remit.Email}").FontSize(8).FontColor(Colors.Grey.Darken1);
                                        if (!string.IsNullOrEmpty(remit.Address))
                                        {
                                            // CRLF is replaced before LF, so each line break
                                            // becomes one ", ". In the other order, a stray "\r"
                                            // would remain. For example, "1 Main St\r\nCape Town"
                                            // gives "1 Main St, Cape Town".
                                            var addr = remit.Address.Replace("\r\n", ", ").Replace("\n", ", ");
                                            c.Item().Text(addr).FontSize(8).FontColor(Colors.Grey.Darken1);
                                        }
                                    });
                                });

                                row.Spacing(20);

                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().Row(r =>
                                    {
                                        r.RelativeItem().Column(titleCol =>
                                        {
                                            titleCol.Item().AlignRight().Text($"REMITTANCE ADVICE ({remitCode})").FontSize(15).Bold().FontColor(Color.FromHex("002D62"));
                                            // The period label comes from start alone, formatted
                                            // with the current culture's month name. The end date
                                            // is used only for the plan query.
                                            titleCol.Item().AlignRight().Text($"Period: {start:MMMM yyyy}").FontSize(8.5f).FontColor(Colors.Grey.Medium);
                                        });
                                    });

                                    c.Item().PaddingTop(6);

                                    c.Item().Background(Color.FromHex("002D62")).Padding(6).Column(card =>
                                    {
                                        card.Item().AlignRight().Text($"TOTAL OUTSTANDING ({remitCode})").FontSize(6.5f).Bold().FontColor(Colors.White);
                                        // The total due goes through fmt, so a negative balance
                                        // shows in brackets in the supplier's currency.
                                        card.Item().AlignRight().DefaultTextStyle(x => x.FontFamily("Courier New")).Text(fmt(remit.TotalDue)).FontSize(13).Bold().FontColor(Colors.White);
                                    });
                                });
                            });

                            col.Item().PaddingTop(15);

                            // There are six relative columns whose weights sum to 6.6, so
                            // Description gets about 35% of the table width and Date, Debit and
                            // Credit about 12% each.
                            col.Item().Table(table =>
                            {
                                table.ColumnsDefinition(cols =>
                                {
                                    cols.RelativeColumn(0.8f);
                                    cols.RelativeColumn(0.7f);
                                    cols.RelativeColumn(1.2f);
                                    cols.RelativeColumn(2.3f);
                                    cols.RelativeColumn(0.8f);
                                    cols.RelativeColumn(0.8f);
                                });

                                // The table header cells repeat at the top of each page when the
                                // table continues onto the next page.
                                table.Header(header =>
                                {
                                    // Each call adds the next header cell from left to right, so
                                    // the six calls below line up with the six column definitions.
                                    void HeaderCell(string text, bool alignRight = false)
                                    {
                                        var el = header.Cell().Background("#002D62").BorderBottom(1).BorderColor("#CBD5E1").PaddingVertical(5).PaddingHorizontal(6)
                                                .DefaultTextStyle(x => x.FontSize(7.5f).Bold().FontColor(Colors.White));
                                        if (alignRight) el.AlignRight().Text(text); else el.Text(text);
                                    }
                                    HeaderCell("Date");
                                    HeaderCell("Period");
                                    HeaderCell("Reference");
                                    HeaderCell("Description");
                                    HeaderCell("Debit", true);
                                    HeaderCell("Credit", true);
                                });

                                // GroupBy orders groups by where each period first appears in
                                // rootLines. It gathers every line of a period under one heading
                                // even when those lines were not adjacent.
                                var groupedByPeriod = rootLines.GroupBy(l => l.Line.PeriodName).ToList();
                                // Counts root rows across all periods for zebra striping. Period
                                // heading rows and allocation children do not advance it.
                                int rowIndex = 0;
                                foreach (var periodGroup in groupedByPeriod)
                                {
                                    // The heading spans all six columns, so the next cell starts a
                                    // fresh row.
                                    table.Cell().ColumnSpan(6).Background("#F1F5F9").PaddingVertical(4).PaddingHorizontal(8)
                                         .Text(periodGroup.Key).FontSize(8).Bold().FontColor(Color.FromHex("002D62"));

                                    foreach (var item in periodGroup)
                                    {
                                        // Odd root rows are shaded and even ones are white.
                                        // Children reuse their parent's colour, so a line and its
                                        // allocations read as one band.
                                        string rowBg = (rowIndex % 2 == 1) ? "#F8FAFC" : "#FFFFFF";

                                        // Adds exactly six cells, one per column. The table places
                                        // cells left to right and wraps, so adding more or fewer
                                        // would shift every later row. Nested rows indent the
                                        // first cell 15 points instead of 6.
                                        void RenderLine(StatementLine stmtLine, string bg, Func<IContainer, IContainer> palette, bool isNested)
                                        {
                                            var halign = isNested ? 15f : 6f;

                                            // The label comes from substring tests on the document
                                            // type, where the first match wins. For example,
                                            // "SupplierBill" gives "Supplier Invoice", and a type
                                            // containing both "Invoice" and "Payment" gives "Tax
                                            // Invoice". A null or unmatched type stays "Journal
                                            // Entry".
                                            string typeLabel = "Journal Entry";
                                            var docType = stmtLine.DocumentType;
                                            if (docType != null)
                                            {
                                                if (docType.Contains("Invoice", StringComparison.OrdinalIgnoreCase)) typeLabel = "Tax Invoice";
                                                else if (docType.Contains("Bill", StringComparison.OrdinalIgnoreCase)) typeLabel = "Supplier Invoice";
                                                else if (docType.Contains("CreditNote", StringComparison.OrdinalIgnoreCase)) typeLabel = "Credit Note";
                                                else if (docType.Contains("DebitNote", StringComparison.OrdinalIgnoreCase)) typeLabel = "Debit Note";
                                                else if (docType.Contains("Payment", StringComparison.OrdinalIgnoreCase)) typeLabel = "Payment";
                                            }

                                            table.Cell().Background(bg).BorderBottom(0.5f).BorderColor("#E2E8F0").PaddingVertical(4.5f).PaddingHorizontal(halign)
                                                 .Column(cellCol =>
                                                 {
                                                     cellCol.Item().AlignCenter().Text(typeLabel).FontSize(6.5f).FontColor(Colors.Grey.Medium).Italic();
                                                     // In a .NET custom date format, "/" is replaced by
                                                     // the current culture's date separator, so the
                                                     // printed separator follows that culture.
                                                     cellCol.Item().Text(stmtLine.Date.ToString("yyyy/MM/dd")).FontSize(8.5f).FontColor(Colors.Black);
                                                 });

                                            table.Cell().Background(bg).BorderBottom(0.5f).BorderColor("#E2E8F0").PaddingVertical(4.5f).PaddingHorizontal(6)
                                                 .AlignCenter().AlignMiddle().Text(stmtLine.PeriodName).FontSize(8.5f).FontColor(Colors.Black);

                                            table.Cell().Background(bg).BorderBottom(0.5f).BorderColor("#E2E8F0").PaddingVertical(4.5f).PaddingHorizontal(6)
                                                 .AlignCenter().AlignMiddle().Text(stmtLine.Reference).FontSize(8.5f).FontColor(Colors.Black);

                                            table.Cell().Background(bg).BorderBottom(0.5f).BorderColor("#E2E8F0").PaddingVertical(4.5f).PaddingHorizontal(6)
                                                .AlignCenter().AlignMiddle().Text(stmtLine.Description).FontSize(8.5f).FontColor(Colors.Black);

                                            // A positive debit prints through fmt in green. Zero
                                            // or a negative value prints "-" in grey.
                                            var debitText = table.Cell().Background(bg).BorderBottom(0.5f).BorderColor("#E2E8F0").PaddingVertical(4.5f).PaddingHorizontal(6)
                                                 .AlignCenter().AlignMiddle().AlignRight().DefaultTextStyle(x => x.FontFamily("Courier New")).Text(stmtLine.Debit > 0 ? fmt(stmtLine.Debit) : "-").FontSize(8.5f);
                                            if (stmtLine.Debit > 0) debitText.FontColor("#16A34A"); else debitText.FontColor("#94A3B8");

                                            // A positive credit prints through fmt in red. Zero or
                                            // a negative value prints "-" in grey.
                                            var creditText = table.Cell().Background(bg).BorderBottom(0.5f).BorderColor("#E2E8F0").PaddingVertical(4.5f).PaddingHorizontal(6)
                                                 .AlignCenter().AlignMiddle().AlignRight().DefaultTextStyle(x => x.FontFamily("Courier New")).Text(stmtLine.Credit > 0 ? fmt(stmtLine.Credit) : "-").FontSize(8.5f);
                                            if (stmtLine.Credit > 0) creditText.FontColor("#DC2626"); else creditText.FontColor("#94A3B8");
                                        }

                                        // The root row is drawn first and its allocation children
                                        // directly beneath, so each allocation appears under the
                                        // invoice it settles.
                                        RenderLine(item.Line, rowBg, RootRowStyle, false);

                                        foreach (var child in item.AllocatedChildren)
                                        {
                                            RenderLine(child.Line, rowBg, NestedRowStyle, true);
                                        }

                                        // Advanced once per root line, after its children, so the
                                        // next root alternates colour.
                                        rowIndex++;
                                    }
                                }
                            });

                            // ShowEntire keeps the totals block on one page, moving it whole to
                            // the next page when it does not fit in the space left.
                            col.Item().PaddingTop(15).ShowEntire().Column(totalsCol =>
                            {
                                totalsCol.Item().BorderTop(2).BorderColor(Color.FromHex("002D62")).Row(totalsRow =>
                                {
                                    totalsRow.Spacing(15);

                                    // Foreign-currency suppliers get an FX summary on the left.
                                    // Other suppliers get an empty relative item there, so the
                                    // total card still sits on the right.
                                    if (remit.IsForeignCurrency)
                                    {
                                        totalsRow.RelativeItem(1.2f).Background(Color.FromHex("F1F8FF")).Border(0.5f).BorderColor(Color.FromHex("CBD5E1")).Padding(6)
                                            .Column(c =>
                                            {
                                                c.Item().Text("FX BREAKDOWN SUMMARY").FontSize(6.5f).Bold().FontColor("002D62");

                                                // Pairs a label with an already formatted amount
                                                // string, so foreign and home amounts can share one
                                                // list.
                                                Func<string, string, InAndOutHolder> CreateRow = (label, amount) =>
                                                {
                                                    return new InAndOutHolder
                                                    {
                                                        Label = label,
                                                        Amount = amount
                                                    };
                                                };

                                                // Foreign amounts use fmt and functional amounts use
                                                // fmtHome. Payments are negated so they print in
                                                // brackets. For example, TotalForeignPayments of 500
                                                // prints as "(sym 500.00)".
                                                var rows = new List<InAndOutHolder>
                                        {
                                            CreateRow("Foreign Invoices Total", fmt(remit.TotalForeignInvoiced)),
                                            CreateRow("Functional Equiv (Allocation)", fmtHome(remit.TotalFunctionalInvoiced)),
                                            CreateRow("Foreign Payments", fmt(-remit.TotalForeignPayments)),
                                            CreateRow("Functional Recorded (Allocation)", fmtHome(-remit.TotalFunctionalPayments))
                                        };

                                                // The unrealized FX row appears only when the
                                                // adjustment is non-zero.
                                                if (remit.TotalUnrealizedFxAdjustment != 0)
                                                {
                                                    rows.Add(CreateRow("Unrealized FX Gains/Losses", fmtHome(remit.TotalUnrealizedFxAdjustment)));
                                                }

                                                // A marker row with IsBorder set draws a separator
                                                // line above Net Balance instead of text.
                                                rows.Add(new InAndOutHolder { IsBorder = true, Label = "", Amount = "" });

                                                // The net balance uses the supplier's currency
                                                // format, matching the total card beside it.
                                                rows.Add(CreateRow("Net Balance", fmt(remit.TotalDue)));

                                                foreach (var r in rows)
                                                {
                                                    // Separator rows draw a thin bottom border and skip
                                                    // the label-and-amount layout.
                                                    if (r.IsBorder)
                                                    {
                                                        c.Item().BorderBottom(0.5f).BorderColor(Color.FromHex("CBD5E1")).PaddingVertical(2);
                                                        continue;
                                                    }
                                                    c.Item().PaddingVertical(0.6f).DefaultTextStyle(x => x.FontSize(7).FontColor(Color.FromHex("334155"))).Row(r1 =>
                                                    {
                                                        r1.RelativeItem().Text(r.Label);
                                                        // Amounts sit in a fixed 65-point right-aligned
                                                        // monospace column, so the figures line up across
                                                        // rows.
                                                        r1.ConstantItem(65).AlignRight().DefaultTextStyle(tx => tx.FontFamily("Courier New")).Text(r.Amount);
                                                    });
                                                }
                                            });
                                    }
                                    else
                                    {
                                        totalsRow.RelativeItem();
                                    }

                                    // With the FX panel at weight 1.2, this card takes 1/2.2 of
                                    // the row width after spacing. Without the panel, it takes
                                    // half.
                                    totalsRow.RelativeItem(1).Background(Color.FromHex("002D62")).Padding(8).Column(card =>
                                    {
                                        card.Item().AlignRight().Text($"TOTAL OUTSTANDING ({remitCode})").FontSize(6.5f).Bold().FontColor(Colors.White);
                                        card.Item().AlignRight().DefaultTextStyle(x => x.FontFamily("Courier New")).Text(fmt(remit.TotalDue)).FontSize(13).Bold().FontColor(Colors.White);
                                    });
                                });
                            });

                            // The page break comes between suppliers only, so each supplier starts
                            // on a new page and no blank page trails the last one.
                            if (remittanceIndex < remittancesToRender.Count - 1) col.Item().PageBreak();
                        }
                    });

                    // The footer sets only a default text style and adds no text.
                    page.Footer().AlignCenter().Text(x =>
                    {
                        x.DefaultTextStyle(y => y.FontSize(7.5f).FontColor(Color.FromHex("94A3B8")).Italic());
                    });
                });
            });

            // GeneratePdf runs every composition lambda above and returns the whole file as one
            // in-memory byte array.
            return pdfDocument.GeneratePdf();
        }
    }
}
