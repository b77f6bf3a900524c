/*
 * Builds table rows and cell styles for QuestPDF reports: twelve-month rows with a closing total,
 * monthly text rows, and single label-amount rows. Each row helper appends cells to the given
 * TableDescriptor in order. QuestPDF fills cells left to right and wraps by column count, so the
 * monthly helpers line up only in a table of fourteen columns (label, twelve months, total), and
 * the EMP201 helper only in one of two columns. The style functions are passed to Element to set
 * padding, borders and default text style for a single cell.
 */
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using QuestPDF.Helpers;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Accounting;

public partial class PdfService : IPdfService
{
    /// <summary>
    /// Calls getVal with month indexes 0 to 11. A value of zero or below shows "-" but is still
    /// added to the total. For example, 100 in month 0, -20 in month 1 and 0 elsewhere shows
    /// "100.00", "-", and then a total of "80.00". A null color falls back to black.
    /// </summary>
    static void AddYearToDateRow(TableDescriptor table, string label, Func<int, decimal> getVal, string? color = null, bool bold = false)
    {
        table.Cell().Element(Style).Text(t => t.Span(label).SemiBold());
        decimal rowTotal = 0;
        for (int m = 0; m < 12; m++)
        {
            var val = getVal(m);
            var cell = table.Cell().Element(Style).AlignRight();
            // The bold flag affects only the month cells. The label is always semibold and the
            // total cell is always extra-bold.
            if (bold) cell.Text(t => t.Span(val > 0 ? $"{val:N2}" : "-").SemiBold().FontColor(color ?? Colors.Black));
            else cell.Text(t => t.Span(val > 0 ? $"{val:N2}" : "-").FontColor(color ?? Colors.Black));
            rowTotal += val;
        }
        table.Cell().Element(Style).AlignRight().Text(t => t.Span($"{rowTotal:N2}").ExtraBold().FontColor(color ?? Colors.Black));
    }
    static IContainer Style(IContainer container) => container.PaddingVertical(2).BorderBottom(0.1f).BorderColor(Colors.Grey.Lighten4).PaddingHorizontal(2);
    /// <summary>
    /// Gives a shaded block with a full thin border and wider horizontal padding than the cell
    /// styles.
    /// </summary>
    static IContainer Group(IContainer container) => container.PaddingVertical(4).Background(Colors.Grey.Lighten4).PaddingHorizontal(5).Border(0.1f);
    /// <summary>
    /// Uses a full-weight bottom rule to mark a closing row, unlike the thin grey rules of ordinary
    /// cells.
    /// </summary>
    static IContainer Footer(IContainer container) => container.PaddingVertical(2).BorderBottom(1).PaddingHorizontal(2);
    /// <summary>
    /// Follows the year-to-date layout, but applies styles to the text directly instead of through
    /// spans. Its total is Bold rather than ExtraBold.
    /// </summary>
    static void AddMedicalAidRow(TableDescriptor table, string label, Func<int, decimal> getVal, string? color = null)
    {
        table.Cell().Element(Cell).Text(label).SemiBold();
        decimal total = 0;
        for (int m = 0; m < 12; m++)
        {
            var val = getVal(m);
            table.Cell().Element(Cell).AlignRight().Text(val > 0 ? val.ToString("N2") : "-").FontColor(color ?? Colors.Black);
            total += val;
        }
        table.Cell().Element(Cell).AlignRight().Text(total.ToString("N2")).Bold().FontColor(color ?? Colors.Black);
    }
    static IContainer Cell(IContainer container) => container.PaddingVertical(1).BorderBottom(0.1f).BorderColor(Colors.Grey.Lighten4).PaddingHorizontal(2);
    /// <summary>
    /// Month strings from getVal are written unchanged, with no "-" substitution.
    /// </summary>
    static void AddMedicalAidTextRow(TableDescriptor table, string label, Func<int, string> getVal)
    {
        table.Cell().Element(Data).Text(label).SemiBold();
        for (int m = 0; m < 12; m++)
        {
            table.Cell().Element(Data).AlignRight().Text(getVal(m));
        }
        // This empty cell fills the total column so that the next row starts again at the label
        // column.
        table.Cell().Element(Data).Text("");
    }
    static IContainer Data(IContainer container) => container.PaddingVertical(1).BorderBottom(0.1f).BorderColor(Colors.Grey.Lighten4).PaddingHorizontal(2);
    static IContainer BodyStyle(IContainer container) => container.BorderBottom(0.1f).BorderColor(Colors.Grey.Lighten3).PaddingVertical(3);
    static IContainer Label(IContainer container) => container.PaddingVertical(2).BorderBottom(0.1f).BorderColor(Colors.Grey.Lighten4);
    static IContainer Line(IContainer container) => container.BorderBottom(0.1f).BorderColor(Colors.Grey.Lighten3).PaddingVertical(4);
    /// <summary>
    /// Unlike the monthly rows, zero and negative amounts are printed as numbers with the "R "
    /// prefix.
    /// </summary>
    static void AddEmp201Row(TableDescriptor table, string label, decimal amount, bool isTotal = false)
    {
        table.Cell().Element(Emp201CellStyle).Text(t => t.Span(label).SemiBold());
        var cell = table.Cell().Element(Emp201CellStyle).AlignRight();
        if (isTotal)
        {
            cell.Text(t => t.Span($"R {amount:N2}").SemiBold());
            // Returning here keeps the plain-text call below from adding a second text element to
            // the same cell.
            return;
        }
        cell.Text(t => t.Span($"R {amount:N2}"));
    }
    static IContainer Emp201CellStyle(IContainer container) => container.BorderBottom(0.1f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(5);
    /// <summary>
    /// DefaultTextStyle sets font size 6 for everything placed inside the container, so callers
    /// need no per-text sizing.
    /// </summary>
    static IContainer SmallHeaderStyle(IContainer container) => container.DefaultTextStyle(x => x.FontSize(6).SemiBold()).BorderBottom(1).PaddingVertical(3);
    static IContainer SmallCellStyle(IContainer container) => container.DefaultTextStyle(x => x.FontSize(6)).BorderBottom(0.1f).BorderColor(Colors.Grey.Lighten3).PaddingVertical(2);
    static IContainer ColumnHeaderStyle(IContainer container) => container.DefaultTextStyle(x => x.SemiBold()).BorderBottom(1).PaddingVertical(5);
    static IContainer ColumnCellStyle(IContainer container) => container.BorderBottom(0.1f).BorderColor(Colors.Grey.Lighten3).PaddingVertical(4);
    static IContainer CompactHeaderStyle(IContainer container) => container.DefaultTextStyle(x => x.SemiBold()).BorderBottom(1).PaddingVertical(3);
    static IContainer CompactCellStyle(IContainer container) => container.BorderBottom(0.1f).BorderColor(Colors.Grey.Lighten3).PaddingVertical(3);
    static IContainer TableHeaderStyle(IContainer container) => container.BorderBottom(1).PaddingVertical(3).DefaultTextStyle(x => x.SemiBold());
    static IContainer TableCellStyle(IContainer container) => container.BorderBottom(0.1f).BorderColor(Colors.Grey.Lighten3).PaddingVertical(2);
    static IContainer TitleStyle(IContainer container) => container.PaddingVertical(5).DefaultTextStyle(x => x.SemiBold());
    static IContainer SmallTableHeaderStyle(IContainer container) => container.BorderBottom(1).PaddingVertical(3).DefaultTextStyle(x => x.SemiBold().FontSize(6));
    static IContainer SmallTableCellStyle(IContainer container) => container.BorderBottom(0.1f).BorderColor(Colors.Grey.Lighten3).PaddingVertical(2).DefaultTextStyle(x => x.FontSize(6));
    static IContainer SummaryHeaderStyle(IContainer container) => container.BorderBottom(1).PaddingVertical(3).DefaultTextStyle(x => x.SemiBold());
}
