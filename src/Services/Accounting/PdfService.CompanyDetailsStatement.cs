/*
 * Builds a one-page-wide A4 account statement PDF for one customer and one month, and returns its
 * bytes. It first normalises the statement currency into a code and a column symbol. It then gets
 * month-grouped lines from ProcessStatement and lays the page out with QuestPDF: a header
 * (company, customer and total card), a ledger table of parent lines with their allocation
 * children, and a footer with the aging bands and optional banking details. The static style
 * helpers at the end are passed into Element calls to give header, data and aging cells their
 * look.
 */
using Microsoft.AspNetCore.Mvc;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        /// <summary>
        /// Returns a completed Task wrapping the generated bytes, so all layout and rendering runs
        /// synchronously on the caller's thread before the task is handed back.
        /// </summary>
        public Task<byte[]> GenerateStatementPdfAsync(CustomerStatementDto stmt, CompanyDetailsDto company)
        {
            // A null or empty currency falls back to EUR. Otherwise the value is trimmed and
            // upper-cased, so " gbp " becomes "GBP". A whitespace-only value is not empty, so it
            // trims to "" and then gives an empty code and symbol.
            var statementCurrency = !string.IsNullOrEmpty(stmt.Currency) ? stmt.Currency.Trim().ToUpper() : "EUR";
            // Only EUR, GBP and USD map to a symbol. Any other code is used as its own column
            // symbol, so "CHF" shows as "DEBIT (CHF)".
            string stmtSym = statementCurrency == "EUR" ? "€" : (statementCurrency == "GBP" ? "£" : (statementCurrency == "USD" ? "$" : statementCurrency));
            // The code, not the symbol, is what the section titles show in brackets, such as
            // "STATEMENT (GBP)".
            string stmtCode = statementCurrency;

            // The first day of the selected month feeds only the "Period:" line in the header.
            var start = new DateTime(stmt.SelectedYear, stmt.SelectedMonth, 1);

            // Unlimited PDF support (0 means show all)
            int limit = stmt.UnpaidInvoicesLimit ?? 0;
            // When allocations are limited to the selected month, any requested unpaid-invoice
            // limit is dropped and 0 is passed on instead. For example, a limit of 10 with a
            // month-limited statement for month 3 still passes 0.
            if (stmt.LimitAllocationsToMonth && stmt.SelectedMonth > 0)
            {
                limit = 0;
            }

            // Only the first tuple element is used. Each root item carries a MonthHeader for
            // grouping, its own Line, and the AllocatedChildren drawn beneath it.
            var (rootLines, _, _) = ProcessStatement(stmt.Lines, stmt.LimitAllocationsToMonth, stmt.SelectedYear, stmt.SelectedMonth, limit);

            var pdf = Document.Create(container =>
            {
                container.Page(page =>
                {
                    // Header and footer are repeated on every page, so the aging summary and
                    // banking box appear on each page of a long statement.
                    page.Margin(30);
                    page.Size(PageSizes.A4);
                    page.DefaultTextStyle(x => x.FontFamily("Arial Unicode MS").FontSize(9).FontColor("#1F2937"));

                    // --- HEADER ---
                    page.Header().Column(hCol =>
                    {
                        // Tech Blue Banner
                        hCol.Item().Height(4).Background(Color.FromHex("002D62"));

                        // The logo item is RelativeItem() and the company block is
                        // RelativeItem(2), so the logo gets one third of the width and the company
                        // details two thirds.
                        hCol.Item().PaddingVertical(20).Row(row =>
                        {
                            // Logo
                            row.RelativeItem().Column(col =>
                            {
                                // A logo is drawn only when a URL is set and ResolveToLocalPath
                                // gives a file that exists. Otherwise the column stays empty but
                                // still keeps its third of the row.
                                if (!string.IsNullOrEmpty(company.LogoUrl))
                                {
                                    var localPath = ResolveToLocalPath(company.LogoUrl);
                                    if (File.Exists(localPath))
                                    {
                                        // The 2.5 aspect ratio fixes the logo box height from the
                                        // column width, and FitArea scales the image inside that
                                        // box without stretching it.
                                        col.Item().AspectRatio(2.5f).AlignLeft().AlignMiddle().Image(localPath, ImageScaling.FitArea);
                                    }
                                }
                            });

                            // Company Info
                            row.RelativeItem(2).AlignRight().Column(col =>
                            {
                                // A null company name falls back to a fixed default name. An empty
                                // string is not replaced and prints as nothing.
                                col.Item().Text(company.Name ?? "Talnomex").Bold().FontSize(12).FontColor(Color.FromHex("002D62"));

                                if (!string.IsNullOrEmpty(company.Address))
                                {
                                    // Windows line endings are first reduced to "\n", so each line
                                    // break, of either kind, becomes a single ", " separator on
                                    // one line of text.
                                    var addrLines = company.Address.Replace("\r\n", "\n").Replace("\n", ", ");
                                    col.Item().Text(addrLines).FontSize(8).FontColor(Colors.Grey.Darken1);
                                }
                                if (!string.IsNullOrEmpty(company.City))
                                {
                                    // The country is appended only when a city is present. A null
                                    // country leaves a trailing space after the city.
                                    col.Item().AlignRight().Text($"{company.City} {company.Country}").FontSize(8).FontColor(Colors.Grey.Darken1);
                                }
                                if (!string.IsNullOrEmpty(company.VatNumber))
                                {
                                    col.Item().Text("VAT: " + company.VatNumber).FontSize(8).FontColor(Colors.Grey.Darken1);
                                }
                            });
                        });

                        hCol.Item().Column(headerCol =>
                        {
                            headerCol.Item().Row(row =>
                            {
                                // Customer Info with a Navy Accent Bar on the left
                                row.RelativeItem().Row(cardRow =>
                                {
                                    // The 4-point constant item is the coloured accent bar. The
                                    // relative item beside it takes the rest of the card width.
                                    cardRow.ConstantItem(4).Background(Color.FromHex("002D62"));
                                    cardRow.RelativeItem().Padding(8).Column(c =>
                                    {
                                        c.Item().Text($"CUSTOMER ACCOUNT ({stmtCode})").FontSize(7).SemiBold().FontColor(Colors.Grey.Medium);
                                        // The customer name is passed straight to Text with no
                                        // fallback, unlike the reference and description cells in
                                        // the table.
                                        c.Item().PaddingTop(2).Text(stmt.CustomerName).FontSize(10.5f).Bold().FontColor(Color.FromHex("002D62"));

                                        // If a VAT Number exists, add it here.
                                        if (!string.IsNullOrEmpty(stmt.VatNumber))
                                        {
                                            c.Item().Text("VAT No: " + stmt.VatNumber).FontSize(8).FontColor(Colors.Grey.Darken1);
                                        }

                                        if (!string.IsNullOrEmpty(stmt.Email)) c.Item().Text("Email: " + stmt.Email).FontSize(8).FontColor(Colors.Grey.Darken1);

                                        // Display Address if available
                                        if (!string.IsNullOrEmpty(stmt.Address))
                                        {
                                            var addrLines = stmt.Address.Replace("\r\n", ", ").Replace("\n", ", ");
                                            c.Item().Text(addrLines).FontSize(8).FontColor(Colors.Grey.Darken1);
                                        }
                                    });
                                });

                                // Statement Title & Total Outstanding Card
                                row.RelativeItem().Column(c =>
                                {
                                    c.Item().Row(r =>
                                    {
                                        r.RelativeItem().Column(titleCol =>
                                        {
                                            titleCol.Item().AlignRight().Text($"STATEMENT ({stmtCode})").FontSize(15).Bold().FontColor(Color.FromHex("002D62"));
                                            // The month name is formatted with the current
                                            // culture, so the same statement can show "March 2024"
                                            // or a localised month name, depending on the server's
                                            // culture.
                                            titleCol.Item().AlignRight().Text($"Period: {start:MMMM yyyy}").FontSize(8.5f).FontColor(Colors.Grey.Medium);
                                        });
                                    });

                                    // This empty item adds nothing but its 6-point top padding,
                                    // acting as a spacer between the title and the total card.
                                    c.Item().PaddingTop(6);

                                    c.Item().Background(Color.FromHex("002D62")).Padding(6).Column(card =>
                                    {
                                        card.Item().AlignRight().Text($"TOTAL AMOUNT OUTSTANDING ({stmtCode})").FontSize(6.5f).Bold().FontColor(Colors.White);
                                        // A monospaced font is set for the amount only, so its
                                        // digits line up.
                                        card.Item().AlignRight().DefaultTextStyle(x => x.FontFamily("Courier New")).Text(FormatCurrency(stmt.TotalDue)).FontSize(13).Bold().FontColor(Colors.White);
                                    });
                                });
                            });
                        });
                    });

                    // --- TABLE STYLES ---
                    page.Content().Table(table =>
                    {
                        // Six columns: every RenderRow call emits exactly six cells to fill one
                        // row, and each month heading spans all six. Adding or removing a column
                        // means changing the header, RenderRow and the ColumnSpan together.
                        table.ColumnsDefinition(columns =>
                        {
                            columns.ConstantColumn(75);  // Date
                            columns.ConstantColumn(75);  // Ref
                            columns.RelativeColumn(4);   // Desc
                            columns.ConstantColumn(65);  // Debit
                            columns.ConstantColumn(65);  // Credit
                            columns.ConstantColumn(65);  // Remaining
                        });

                        // The table header is repeated at the top of each page the table runs
                        // onto.
                        table.Header(header =>
                        {
                            // Headers: Dark Navy background, White bold text
                            header.Cell().Element(CellStyleLeft).Text("DATE");
                            header.Cell().Element(CellStyleMiddle).Text("REFERENCE");
                            header.Cell().Element(CellStyleMiddle).Text("DESCRIPTION");
                            header.Cell().Element(CellStyleMiddle).AlignRight().Text("DEBIT (" + stmtSym + ")");
                            header.Cell().Element(CellStyleMiddle).AlignRight().Text("CREDIT (" + stmtSym + ")");
                            header.Cell().Element(CellStyleRight).AlignRight().Text("REMAINING (" + stmtSym + ")");
                        });

                        // GroupBy keeps the order in which each MonthHeader first appears, and the
                        // order of lines within it. Lines with the same header that are not next
                        // to each other are merged into the first group with that header.
                        var groups = rootLines.GroupBy(l => l.MonthHeader).ToList();
                        // The counter is never reset per group, so the striping carries across
                        // month headings. For example, three lines in the first month are white,
                        // tinted, white, and the next month starts tinted.
                        var alternateRowCount = 0; // Track counter for alternating rows

                        foreach (var group in groups)
                        {
                            // Each month heading is a single cell spanning the full table width,
                            // placed before that month's rows.
                            table.Cell().ColumnSpan(6).Background("#F1F5F9").PaddingVertical(4).PaddingHorizontal(8)
                                 .Text(group.Key).FontSize(8).Bold().FontColor(Color.FromHex("002D62"));

                            // Children are drawn straight after their parent and share its stripe
                            // colour. The counter moves on only once per parent, so a parent with
                            // its children counts as one stripe.
                            foreach (var line in group)
                            {
                                // Determine background color for subtle alternation
                                var bgColor = (alternateRowCount % 2 == 1) ? "#F8FAFC" : "#FFFFFF";

                                // --- Parent Row ---
                                RenderRow(line.Line, bgColor, CellStyleParent, false);

                                // --- Child Rows (Allocations) ---
                                foreach (var child in line.AllocatedChildren)
                                {
                                    // The background passed here is overridden inside RenderRow,
                                    // which always gives child rows their own fixed tint.
                                    RenderRow(child.Line, bgColor, CellStyleChild, true);
                                }

                                alternateRowCount++;
                            }
                        }

                        // A local function, so it can add cells straight to the enclosing table.
                        // It must add exactly six cells per call to keep the column order intact.
                        void RenderRow(StatementLine line, string background, Func<IContainer, IContainer> style, bool isChild)
                        {
                            // A zero debit or credit prints as a blank cell rather than a
                            // formatted zero.
                            var debit = line.Debit != 0 ? FormatCurrency(line.Debit) : "";
                            var credit = line.Credit != 0 ? FormatCurrency(line.Credit) : "";
                            // The remaining balance is shown only on parent rows that
                            // IsPrimaryDebitLine accepts. Credits, other parent lines and all
                            // children leave the column blank.
                            var remaining = "";

                            if (!isChild && IsPrimaryDebitLine(line))
                            {
                                remaining = FormatCurrency(line.UnallocatedAmount);
                            }

                            // Children get an arrow prefix and keep a null description as is,
                            // while a parent with no description shows "-".
                            var desc = isChild ? $"↳ {line.Description}" : (line.Description ?? "-");

                            var rowBgColor = isChild ? "#FCFDFE" : background;

                            // In .NET date formats, "/" is replaced by the current culture's date
                            // separator, so the rendered separator can differ between servers.
                            table.Cell().Background(rowBgColor).Element(style).Text($"{line.Date:dd/MM/yyyy}");
                            table.Cell().Background(rowBgColor).Element(style).Text(line.Reference ?? "-");
                            table.Cell().Background(rowBgColor).Element(style).Text(desc);
                            table.Cell().Background(rowBgColor).Element(style).AlignRight().Text(debit);
                            table.Cell().Background(rowBgColor).Element(style).AlignRight().Text(credit);
                            table.Cell().Background(rowBgColor).Element(style).AlignRight().Text(remaining);
                        }
                    });

                    // --- FOOTER SECTION (BANKING & AGING) ---
                    page.Footer().Column(bottomCol =>
                    {
                        // Using the dedicated AGING SUMMARY Ledger Box UI
                        bottomCol.Item().Border(0.5f).BorderColor(Color.FromHex("E2E8F0")).Table(agingTable =>
                        {
                            // Seven equal columns: the first holds the row label, so the five age
                            // bands plus the total fill the other six header cells.
                            agingTable.ColumnsDefinition(c =>
                            {
                                // All seven columns are relative with equal weight, so each takes
                                // one seventh of the footer width.
                                c.RelativeColumn(); // Label
                                c.RelativeColumn(); // Current
                                c.RelativeColumn(); // 30 Days
                                c.RelativeColumn(); // 60 Days
                                c.RelativeColumn(); // 90 Days
                                c.RelativeColumn(); // 120+ Days
                                c.RelativeColumn(); // Total Due
                            });

                            // Ledger Heading Header in Navy Blue
                            agingTable.Header(header =>
                            {
                                // The heading sits above the label column, so the header row has
                                // seven cells, one for each of the seven columns.
                                header.Cell().Element(HeadCellStyleLeft).Text($"AGING SUMMARY ({stmtCode})");
                                // The band headings are fixed text. Which amounts belong in each
                                // band is decided entirely by the Age fields on the statement.
                                header.Cell().Element(HeadCellStyleRight).Text("CURRENT");
                                header.Cell().Element(HeadCellStyleRight).Text("30 DAYS");
                                header.Cell().Element(HeadCellStyleRight).Text("60 DAYS");
                                header.Cell().Element(HeadCellStyleRight).Text("90 DAYS");
                                header.Cell().Element(HeadCellStyleRight).Text("120 DAYS+");
                                header.Cell().Element(HeadCellStyleTotal).Text("TOTAL DUE");
                            });

                            // Display Ledger Amounts
                            agingTable.Cell().Element(CellLabelStyle).Text("Outstanding"); // Label Column
                            // The bands come straight from the statement, in the same
                            // left-to-right order as the header cells.
                            agingTable.Cell().Element(CellValStyle).Text(FormatCurrency(stmt.AgeCurrent));
                            agingTable.Cell().Element(CellValStyle).Text(FormatCurrency(stmt.Age30));
                            agingTable.Cell().Element(CellValStyle).Text(FormatCurrency(stmt.Age60));
                            agingTable.Cell().Element(CellValStyle).Text(FormatCurrency(stmt.Age90));
                            agingTable.Cell().Element(CellValStyle).Text(FormatCurrency(stmt.Age120Plus));
                            // The total cell shows stmt.TotalDue rather than a sum of the bands
                            // shown, so it matches the header card even if the bands add up to a
                            // different figure.
                            agingTable.Cell().Element(CellTotalStyle).Text(FormatCurrency(stmt.TotalDue));
                        });

                        // Banking Details in a Clean Contrast Background
                        if (!string.IsNullOrEmpty(company.BankingDetails))
                        {
                            // The banking box is added only when details are present. It sits 15
                            // points below the aging table.
                            bottomCol.Item().PaddingTop(15).Background(Colors.Grey.Lighten4).Padding(8).Column(c =>
                            {
                                c.Item().Text("BANKING INFORMATION").FontSize(7).Bold().FontColor(Colors.Grey.Medium);
                                c.Item().PaddingTop(3).Text(text =>
                                {
                                    // Text.Line adds the details followed by a line break. Any
                                    // line breaks inside the details are kept, unlike the
                                    // addresses, which are joined with commas.
                                    text.Line(company.BankingDetails).FontSize(8).FontColor(Color.FromHex("002D62"));
                                });
                            });
                        }
                    });
                });
            });

            // GeneratePdf renders the whole document in memory and returns the full byte array.
            return Task.FromResult(pdf.GeneratePdf());
        }

        // --- CUSTOM SAAS ACCENT CELL STYLES ---
        private static IContainer CellStyleLeft(IContainer c) => c.Background("#002D62").BorderLeft(1).BorderColor(Color.FromHex("1D4ED8")).Border(0.5f).BorderColor(Color.FromHex("1D4ED8")).Padding(7).DefaultTextStyle(x => x.FontFamily("Arial Unicode MS").FontColor(Colors.White).FontSize(8.5f).SemiBold());
        /// <summary>
        /// Header cells use white semi-bold text on the dark background, and the padding is set
        /// before the text style. The left and right variants differ from this one only in the
        /// extra side border they set first.
        /// </summary>
        private static IContainer CellStyleMiddle(IContainer c) => c.Background("#002D62").Border(0.5f).BorderColor(Color.FromHex("1D4ED8")).Padding(7).DefaultTextStyle(x => x.FontFamily("Arial Unicode MS").FontColor(Colors.White).FontSize(8.5f).SemiBold());
        /// <summary>
        /// Used only for the last header cell, the REMAINING column.
        /// </summary>
        private static IContainer CellStyleRight(IContainer c) => c.Background("#002D62").BorderRight(1).BorderColor(Color.FromHex("1D4ED8")).Border(0.5f).BorderColor(Color.FromHex("1D4ED8")).Padding(7).DefaultTextStyle(x => x.FontFamily("Arial Unicode MS").FontColor(Colors.White).FontSize(8.5f).SemiBold());

        // --- SITE-MATCHING DATA CELL STYLES ---
        private static IContainer CellStyleParent(IContainer c) => c.BorderBottom(0.5f).BorderColor(Color.FromHex("E2E8F0")).PaddingVertical(6).DefaultTextStyle(x => x.FontFamily("Arial Unicode MS").FontColor(Color.FromHex("1E293B")).SemiBold().FontSize(8.5f));
        /// <summary>
        /// Child allocation rows use smaller italic grey text and tighter vertical padding than
        /// parent rows, so they read as secondary to the line above.
        /// </summary>
        private static IContainer CellStyleChild(IContainer c) => c.BorderBottom(0.5f).BorderColor(Color.FromHex("E0F2FE")).PaddingVertical(4).DefaultTextStyle(x => x.FontFamily("Arial Unicode MS").FontColor(Color.FromHex("64748B")).Italic().FontSize(8f));

        // --- LEDGER AGING HEADER CELLS ---
        private static IContainer HeadCellStyleLeft(IContainer c) => c.Background(Colors.White).BorderBottom(1).BorderColor(Color.FromHex("002D62")).Padding(7).DefaultTextStyle(x => x.FontFamily("Arial Unicode MS").FontColor(Color.FromHex("002D62")).Bold().FontSize(7.5f));
        /// <summary>
        /// The band headings are right-aligned, and a thin left border separates them. The label
        /// heading in HeadCellStyleLeft has no left border and is not right-aligned.
        /// </summary>
        private static IContainer HeadCellStyleRight(IContainer c) => c.Background(Colors.White).BorderBottom(1).BorderColor(Color.FromHex("002D62")).BorderLeft(0.5f).BorderColor(Colors.Grey.Lighten2).Padding(7).AlignRight().DefaultTextStyle(x => x.FontFamily("Arial Unicode MS").FontColor(Color.FromHex("002D62")).Bold().FontSize(7.5f));
        /// <summary>
        /// The total heading gets a tinted background and a slightly larger font to set it apart
        /// from the band headings.
        /// </summary>
        private static IContainer HeadCellStyleTotal(IContainer c) => c.Background(Color.FromHex("EFF6FF")).BorderBottom(1).BorderColor(Color.FromHex("002D62")).Padding(7).AlignRight().DefaultTextStyle(x => x.FontFamily("Arial Unicode MS").FontColor(Color.FromHex("002D62")).Bold().FontSize(8f));

        // --- LEDGER DATA CELLS SINGLE ROW ---
        private static IContainer CellLabelStyle(IContainer c) => c.Background(Colors.White).BorderRight(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(6).PaddingHorizontal(8).AlignCenter().AlignMiddle().DefaultTextStyle(x => x.FontSize(8).FontColor(Color.FromHex("64748B")).Bold());
        /// <summary>
        /// The values are centred, both across and down, even though their headings are
        /// right-aligned, so figures sit mid-cell beneath right-aligned titles.
        /// </summary>
        private static IContainer CellValStyle(IContainer c) => c.Background(Colors.White).BorderRight(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(6).PaddingHorizontal(8).AlignCenter().AlignMiddle().DefaultTextStyle(x => x.FontSize(8.5f).FontColor(Color.FromHex("1E293B")));
        /// <summary>
        /// The total cell has no right border, since it is the last column, and it uses a tinted
        /// background matching the TOTAL DUE heading.
        /// </summary>
        private static IContainer CellTotalStyle(IContainer c) => c.Background(Color.FromHex("F0F7FF")).PaddingVertical(6).PaddingHorizontal(8).AlignCenter().AlignMiddle().DefaultTextStyle(x => x.FontSize(8.5f).FontColor(Color.FromHex("002D62")).Bold());
    }
}
