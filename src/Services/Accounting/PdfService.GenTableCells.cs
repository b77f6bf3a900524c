/*
 * Static QuestPDF decorators for the table cells of generated PDF reports, plus one filter over
 * statement lines. Each style method takes an IContainer, chains padding, borders, background,
 * alignment and a default text style onto it, and returns the result so the caller can place
 * content inside. None of them keeps state, so they can be applied in any order. Their
 * IContainer-to-IContainer shape lets them be passed as delegates.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.Models.Dtos;

namespace Talnomex.Backend.Services.Accounting
{
    public partial class PdfService : IPdfService
    {
        /// <summary>
        /// Draws only a bottom rule with no side borders, so columns are kept apart by the
        /// horizontal padding of 8 alone.
        /// </summary>
        internal static IContainer GenTableHeaderCell(IContainer container)
        {
            return container
                .PaddingVertical(4)
                .PaddingHorizontal(8)
                .BorderBottom(0.5f)
                .BorderColor(Color.FromHex("E2E8F0"))
                .DefaultTextStyle(x => x.FontSize(7.5f).Italic().FontColor(Color.FromHex("64748B")));
        }

        /// <summary>
        /// Forms a header row with GenAmountHeaderCell and GenLastHeaderCell. Inner cells draw a
        /// right border, and the last cell omits it so that no vertical line is drawn past the
        /// final column.
        /// </summary>
        internal static IContainer GenHeaderCell(IContainer container)
        {
            return container
                .Background(Colors.White)
                .BorderRight(0.5f).BorderBottom(0.5f).BorderColor(Color.FromHex("E2E8F0"))
                .Padding(4)
                .DefaultTextStyle(x => x.FontSize(7.5f).SemiBold().FontColor(Color.FromHex("1E293B")));
        }

        /// <summary>
        /// Identical to GenHeaderCell except for AlignRight, which keeps amount headings flush with
        /// the right-aligned numbers below them.
        /// </summary>
        internal static IContainer GenAmountHeaderCell(IContainer container)
        {
            return container
                .Background(Colors.White)
                .BorderRight(0.5f).BorderBottom(0.5f).BorderColor(Color.FromHex("E2E8F0"))
                .Padding(4)
                .AlignRight()
                .DefaultTextStyle(x => x.FontSize(7.5f).SemiBold().FontColor(Color.FromHex("1E293B")));
        }

        /// <summary>
        /// Differs from GenAmountHeaderCell only by dropping BorderRight, so it belongs in the
        /// final column.
        /// </summary>
        internal static IContainer GenLastHeaderCell(IContainer container)
        {
            return container
                .Background(Colors.White)
                .BorderBottom(0.5f).BorderColor(Color.FromHex("E2E8F0"))
                .Padding(4)
                .AlignRight()
                .DefaultTextStyle(x => x.FontSize(7.5f).SemiBold().FontColor(Color.FromHex("1E293B")));
        }

        /// <summary>
        /// Draws only a right border and no bottom border, so rows built from these cells are not
        /// ruled horizontally.
        /// </summary>
        internal static IContainer GenCell(IContainer container)
        {
            return container
                .BorderRight(0.5f).BorderColor(Color.FromHex("E2E8F0"))
                .Padding(4)
                .DefaultTextStyle(x => x.FontSize(8f).SemiBold().FontColor(Color.FromHex("0F172A")));
        }

        /// <summary>
        /// Courier New gives every digit the same width. Right-aligned amounts with the same number
        /// of decimals therefore line up by place value.
        /// </summary>
        internal static IContainer GenSmallNumberCell(IContainer container)
        {
            return container
                .BorderRight(0.5f).BorderColor(Color.FromHex("E2E8F0"))
                .Padding(4)
                .AlignRight()
                .DefaultTextStyle(x => x.FontSize(8f).FontFamily("Courier New").FontColor(Color.FromHex("334155")));
        }

        /// <summary>
        /// Has no right border and a tinted background with bold digits, which sets this column
        /// apart from GenSmallNumberCell neighbours.
        /// </summary>
        internal static IContainer GenBoldNumberCell(IContainer container)
        {
            return container
                .Background(Color.FromHex("F8FAFC"))
                .Padding(4)
                .AlignRight()
                .DefaultTextStyle(x => x.FontSize(8f).FontFamily("Courier New").Bold().FontColor(Color.FromHex("0F172A")));
        }

        /// <summary>
        /// Returns false only for the exact, case-sensitive strings "SupplierPayment", "5",
        /// "ReturnToSupplier" and "3". For example, "5" gives false, while "Invoice" and
        /// "supplierpayment" both give true.
        /// </summary>
        internal static bool IsNotSupplierPaymentLine(StatementLine l)
        {
            // A null DocumentType becomes an empty string, which matches none of the four values,
            // so the line counts as not a supplier payment and the method returns true.
            string type = l.DocumentType ?? "";
            return !(type == "SupplierPayment" || type == "5" || type == "ReturnToSupplier" || type == "3");
        }

        /// <summary>
        /// Body counterpart of GenTableHeaderCell. It keeps the same horizontal padding of 8 so
        /// text lines up with the headings, but uses vertical padding of 5 instead of 4.
        /// </summary>
        internal static IContainer GenTableBodyCell(IContainer container)
        {
            return container
                .PaddingVertical(5).PaddingHorizontal(8)
                .BorderBottom(0.5f).BorderColor(Color.FromHex("E2E8F0"))
                .DefaultTextStyle(x => x.FontSize(8f).FontColor(Color.FromHex("334155")));
        }

        /// <summary>
        /// Produces exactly the same padding, border and text style as GenTableHeaderCell.
        /// </summary>
        internal static IContainer GenItalicBodyCell(IContainer container)
        {
            return container
                .PaddingVertical(4).PaddingHorizontal(8)
                .BorderBottom(0.5f).BorderColor(Color.FromHex("E2E8F0"))
                .DefaultTextStyle(x => x.FontSize(7.5f).Italic().FontColor(Color.FromHex("64748B")));
        }

        /// <summary>
        /// Identical to GenHeaderCell, and like it, this cell has no alignment call, so text stays
        /// left-aligned.
        /// </summary>
        internal static IContainer GenNumBodyCell(IContainer container)
        {
            return container
                .Background(Colors.White)
                .BorderRight(0.5f).BorderBottom(0.5f).BorderColor(Color.FromHex("E2E8F0"))
                .Padding(4)
                .DefaultTextStyle(x => x.FontSize(7.5f).SemiBold().FontColor(Color.FromHex("1E293B")));
        }

        /// <summary>
        /// Identical to GenAmountHeaderCell, so body amounts share the right alignment and right
        /// border of their heading.
        /// </summary>
        internal static IContainer GenAmountBodyCell(IContainer container)
        {
            return container
                .Background(Colors.White)
                .BorderRight(0.5f).BorderBottom(0.5f).BorderColor(Color.FromHex("E2E8F0"))
                .Padding(4)
                .AlignRight()
                .DefaultTextStyle(x => x.FontSize(7.5f).SemiBold().FontColor(Color.FromHex("1E293B")));
        }

        /// <summary>
        /// Identical to GenLastHeaderCell; it omits the right border for the final column.
        /// </summary>
        internal static IContainer GenLastBodyCell(IContainer container)
        {
            return container
                .Background(Colors.White)
                .BorderBottom(0.5f).BorderColor(Color.FromHex("E2E8F0"))
                .Padding(4)
                .AlignRight()
                .DefaultTextStyle(x => x.FontSize(7.5f).SemiBold().FontColor(Color.FromHex("1E293B")));
        }

        /// <summary>
        /// The first cell of a footer row. It uses 0.75 borders, thicker than the 0.5 in the body,
        /// and draws top, bottom and left edges. Followed by GenNumFootCell cells and closed by
        /// GenLastFootCell, the row forms one boxed band.
        /// </summary>
        internal static IContainer GenFootCell(IContainer container)
        {
            return container
                .Background(Colors.White)
                .BorderTop(0.75f).BorderBottom(0.75f).BorderLeft(0.75f)
                .BorderColor(Color.FromHex("CBD5E1"))
                .PaddingVertical(6).PaddingHorizontal(8)
                .DefaultTextStyle(x => x.FontSize(7.5f).SemiBold().FontColor(Color.FromHex("1E293B")));
        }

        /// <summary>
        /// Draws only top and bottom edges, so middle footer cells keep the box open on both sides.
        /// </summary>
        internal static IContainer GenNumFootCell(IContainer container)
        {
            return container
                .Background(Colors.White).BorderTop(0.75f).BorderBottom(0.75f)
                .BorderColor(Color.FromHex("CBD5E1"))
                .PaddingVertical(6).PaddingHorizontal(8)
                .DefaultTextStyle(x => x.FontSize(7.5f).SemiBold().FontColor(Color.FromHex("1E293B")));
        }

        /// <summary>
        /// Adds the right edge that closes the footer box opened by GenFootCell.
        /// </summary>
        internal static IContainer GenLastFootCell(IContainer container)
        {
            return container
                .Background(Colors.White).BorderTop(0.75f).BorderBottom(0.75f).BorderRight(0.75f)
                .BorderColor(Color.FromHex("CBD5E1"))
                .PaddingVertical(6).PaddingHorizontal(8)
                .DefaultTextStyle(x => x.FontSize(7.5f).SemiBold().FontColor(Color.FromHex("1E293B")));
        }

        /// <summary>
        /// Produces the same style as GenCell.
        /// </summary>
        internal static IContainer GenDetailCell(IContainer container)
        {
            return container
                .BorderRight(0.5f).BorderColor(Color.FromHex("E2E8F0"))
                .Padding(4)
                .DefaultTextStyle(x => x.FontSize(8f).SemiBold().FontColor(Color.FromHex("0F172A")));
        }

        /// <summary>
        /// Produces the same style as GenSmallNumberCell; only the order of the text style calls
        /// differs.
        /// </summary>
        internal static IContainer GenDetailNumberCell(IContainer container)
        {
            return container
                .BorderRight(0.5f).BorderColor(Color.FromHex("E2E8F0"))
                .Padding(4)
                .AlignRight()
                .DefaultTextStyle(x => x.FontFamily("Courier New").FontSize(8f).FontColor(Color.FromHex("334155")));
        }

        /// <summary>
        /// Produces the same style as GenBoldNumberCell.
        /// </summary>
        internal static IContainer GenDetailBoldNumberCell(IContainer container)
        {
            return container
                .Background(Color.FromHex("F8FAFC"))
                .Padding(4)
                .AlignRight()
                .DefaultTextStyle(x => x.FontFamily("Courier New").Bold().FontSize(8f).FontColor(Color.FromHex("0F172A")));
        }

        /// <summary>
        /// Sets no text style, so cell text takes the default text style of the enclosing element.
        /// It draws only a thin 0.1 bottom rule.
        /// </summary>
        internal static IContainer ReportCell(IContainer container)
        {
            return container
                .PaddingVertical(2)
                .BorderBottom(0.1f)
                .BorderColor(Colors.Grey.Lighten4);
        }

        /// <summary>
        /// Identical to ReportCell.
        /// </summary>
        internal static IContainer ListCell(IContainer container)
        {
            return container
                .PaddingVertical(2)
                .BorderBottom(0.1f)
                .BorderColor(Colors.Grey.Lighten4);
        }

        /// <summary>
        /// Matches ReportCell but with vertical padding of 1 instead of 2, so rows are denser.
        /// </summary>
        internal static IContainer CompactCell(IContainer container)
        {
            return container
                .PaddingVertical(1)
                .BorderBottom(0.1f)
                .BorderColor(Colors.Grey.Lighten4);
        }

        /// <summary>
        /// Identical to CompactCell.
        /// </summary>
        internal static IContainer CompactDetailCell(IContainer container)
        {
            return container
                .PaddingVertical(1)
                .BorderBottom(0.1f)
                .BorderColor(Colors.Grey.Lighten4);
        }

        /// <summary>
        /// Identical to CompactCell.
        /// </summary>
        internal static IContainer CompactTotalCell(IContainer container)
        {
            return container
                .PaddingVertical(1)
                .BorderBottom(0.1f)
                .BorderColor(Colors.Grey.Lighten4);
        }

        /// <summary>
        /// Sets no BorderColor, so the 1-wide bottom rule takes QuestPDF's default colour. Only the
        /// weight is changed, and the font size is inherited.
        /// </summary>
        internal static IContainer ItemHeaderCell(IContainer container)
        {
            return container
                .DefaultTextStyle(x => x.SemiBold())
                .BorderBottom(1)
                .PaddingVertical(3);
        }

        /// <summary>
        /// Identical to ReportCell.
        /// </summary>
        internal static IContainer ItemCell(IContainer container)
        {
            return container
                .PaddingVertical(2)
                .BorderBottom(0.1f)
                .BorderColor(Colors.Grey.Lighten4);
        }

        /// <summary>
        /// Identical to ItemHeaderCell.
        /// </summary>
        internal static IContainer LineHeaderCell(IContainer container)
        {
            return container
                .DefaultTextStyle(x => x.SemiBold())
                .BorderBottom(1)
                .PaddingVertical(3);
        }

        /// <summary>
        /// Same hairline as ReportCell, with vertical padding of 8 for roomier rows.
        /// </summary>
        internal static IContainer SpaciousCell(IContainer container)
        {
            return container
                .PaddingVertical(8)
                .BorderBottom(0.1f)
                .BorderColor(Colors.Grey.Lighten4);
        }
    }
}
