/*
 * Supplies the QuestPDF cell styles used by the service's tables, plus helpers for month-to-date
 * payroll totals and year-to-date table rows. Each style takes a container, wraps it in padding,
 * borders, background and default text style, and returns the innermost container, so callers pass
 * it to Element(...) before adding content. The two row renderers each add exactly three cells:
 * label, month value and year value. ComputePayrollMtdTotals only reads the payslips it is given
 * and shares no state with the styles.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Talnomex.Backend.Models;

namespace Talnomex.Backend.Services.Accounting;

public partial class PdfService : IPdfService
{
    /// <summary>
    /// Each QuestPDF call wraps what follows, so order matters: here the border sits outside and
    /// the padding inside it, keeping the semibold text 5 points clear of the line.
    /// </summary>
    private static IContainer LineItemStyle(IContainer container) =>
        container
            .DefaultTextStyle(x => x.SemiBold())
            .BorderBottom(1)
            .PaddingVertical(5);

    /// <summary>
    /// Padding comes before the border here, so the hairline is drawn right under the content and
    /// the 5-point gap falls outside it.
    /// </summary>
    private static IContainer RowCellStyle(IContainer container) =>
        container
            .PaddingVertical(5)
            .BorderBottom(0.1f)
            .BorderColor(Colors.Grey.Lighten4);

    private static IContainer TotalRowStyle(IContainer container) =>
        container
            .PaddingVertical(10)
            .BorderTop(1.5f)
            .BorderBottom(1.5f)
            .BorderColor(Colors.Grey.Medium);

    private static IContainer ReportHeaderStyle(IContainer container) =>
        container
            .DefaultTextStyle(x => x.SemiBold())
            .BorderBottom(1)
            .PaddingVertical(3);

    private static IContainer ReportCellStyle(IContainer container) =>
        container
            .PaddingVertical(2)
            .BorderBottom(0.1f)
            .BorderColor(Colors.Grey.Lighten4);

    private static IContainer ListingHeaderStyle(IContainer container) =>
        container
            .DefaultTextStyle(x => x.SemiBold())
            .BorderBottom(1)
            .PaddingVertical(3);

    private static IContainer ListingCellStyle(IContainer container) =>
        container
            .PaddingVertical(2)
            .BorderBottom(0.1f)
            .BorderColor(Colors.Grey.Lighten4);

    /// <summary>
    /// Background is applied last, so it fills only the area inside the vertical padding.
    /// </summary>
    private static IContainer SectionHeaderStyle(IContainer container) =>
        container
            .DefaultTextStyle(x => x.SemiBold())
            .BorderBottom(1)
            .PaddingVertical(5)
            .Background(Colors.Grey.Lighten5);

    private static IContainer SectionCellStyle(IContainer container) =>
        container
            .PaddingVertical(5)
            .BorderBottom(0.1f)
            .BorderColor(Colors.Grey.Lighten4);

    private static IContainer SectionFooterStyle(IContainer container) =>
        container
            .PaddingVertical(10)
            .Background(Colors.Grey.Lighten5)
            .BorderTop(1)
            .BorderBottom(1);

    /// <summary>
    /// The Ytd styles add 5 points of horizontal padding inside the border, so figures do not touch
    /// the column edges.
    /// </summary>
    private static IContainer YtdRowCellStyle(IContainer container) =>
        container
            .PaddingVertical(8)
            .BorderBottom(0.1f)
            .BorderColor(Colors.Grey.Lighten4)
            .PaddingHorizontal(5);

    private static IContainer YtdFooterStyle(IContainer container) =>
        container
            .PaddingVertical(10)
            .BorderBottom(1)
            .BorderTop(1)
            .PaddingHorizontal(5);

    private static IContainer YtdHeaderStyle(IContainer container) =>
        container
            .DefaultTextStyle(x => x.SemiBold())
            .BorderBottom(1)
            .PaddingVertical(5)
            .Background(Colors.Grey.Lighten5)
            .PaddingHorizontal(5);

    private static IContainer YtdColumnHeaderStyle(IContainer container) =>
        container
            .DefaultTextStyle(x => x.SemiBold())
            .BorderBottom(1)
            .PaddingVertical(3)
            .Background(Colors.Grey.Lighten5)
            .PaddingHorizontal(5);

    private static IContainer YtdLineItemStyle(IContainer container) =>
        container
            .PaddingVertical(5)
            .BorderBottom(0.1f)
            .BorderColor(Colors.Grey.Lighten4)
            .PaddingHorizontal(5);
    /// <summary>
    /// Returns the four sums in the order earnings, deductions, statutory, contributions. An empty
    /// list gives four zeros, because Sum over no items returns zero.
    /// </summary>
    private static (decimal EarningsMtd, decimal DeductionsMtd, decimal StatutoryMtd, decimal ContributionsMtd) ComputePayrollMtdTotals(List<Payslip> slips)
    {
        // The line types are matched by exact, case-sensitive string equality, so only lines typed
        // exactly "Earnings" or "Allowance" count as earnings.
        decimal earningsMtd = slips.Sum(s => s.Lines.Where(l => l.LineType == "Earnings" || l.LineType == "Allowance").Sum(l => l.Amount));
        // Deductions come from each payslip's TotalDeductions rather than from its lines.
        decimal deductionsMtd = slips.Sum(s => s.TotalDeductions);
        // Fringe-benefit lines go only into contributions, not earnings.
        decimal contributionsMtd = slips.Sum(s => s.Lines.Where(l => l.LineType == "FringeBenefit").Sum(l => l.Amount));
        // Statutory is UIF plus SDL across all slips, e.g. slips with UIF 100 and SDL 50, and UIF
        // 80 and SDL 40, give 270.
        decimal statutoryMtd = slips.Sum(s => s.UIF);
        statutoryMtd += slips.Sum(s => s.SDL);
        return (earningsMtd, deductionsMtd, statutoryMtd, contributionsMtd);
    }

    /// <summary>
    /// The three cells fill one row only in a three-column table; a null color falls back to black.
    /// </summary>
    private static void RenderYtdRow(TableDescriptor table, string label, decimal mtdVal, decimal ytdVal, string color = null)
    {
        table.Cell().Element(YtdRowCellStyle).Text(label);
        // N2 formats with the current culture, e.g. 1234.5 becomes "1,234.50" under en-US.
        table.Cell().Element(YtdRowCellStyle).AlignRight().Text($"{mtdVal:N2}").FontColor(color ?? Colors.Black);
        table.Cell().Element(YtdRowCellStyle).AlignRight().Text($"{ytdVal:N2}").FontColor(color ?? Colors.Black);
    }

    /// <summary>
    /// Like RenderYtdRow but with no default color, extra-bold text and an "R" prefix, e.g. 1234.5
    /// becomes "R1,234.50".
    /// </summary>
    private static void RenderYtdTotalRow(TableDescriptor table, string label, decimal mtdVal, decimal ytdVal, string color)
    {
        table.Cell().Element(YtdFooterStyle).Text(label).ExtraBold();
        table.Cell().Element(YtdFooterStyle).AlignRight().Text($"R{mtdVal:N2}").ExtraBold().FontColor(color);
        table.Cell().Element(YtdFooterStyle).AlignRight().Text($"R{ytdVal:N2}").ExtraBold().FontColor(color);
    }

    /// <summary>
    /// The 1.5-point top border is heavier than the bottom one, setting the total apart from the
    /// rows above.
    /// </summary>
    private static IContainer YtdTotalRowStyle(IContainer container) =>
        container
            .PaddingVertical(10)
            .BorderTop(1.5f)
            .BorderBottom(1)
            .PaddingHorizontal(5)
            .Background(Colors.Grey.Lighten5);

    private static IContainer LedgerHeaderStyle(IContainer container) =>
        container
            .DefaultTextStyle(x => x.SemiBold())
            .BorderBottom(1)
            .PaddingVertical(3)
            .Background(Colors.Grey.Lighten5)
            .PaddingHorizontal(5);

    private static IContainer LedgerCellStyle(IContainer container) =>
        container
            .PaddingVertical(5)
            .BorderBottom(0.1f)
            .BorderColor(Colors.Grey.Lighten4)
            .PaddingHorizontal(5);

    private static IContainer LedgerFooterStyle(IContainer container) =>
        container
            .PaddingVertical(10)
            .BorderTop(1.5f)
            .BorderBottom(1)
            .PaddingHorizontal(5)
            .Background(Colors.Grey.Lighten5);

    /// <summary>
    /// The Totals styles use only 2 points of horizontal padding.
    /// </summary>
    private static IContainer TotalsHeaderStyle(IContainer container) =>
        container
            .DefaultTextStyle(x => x.SemiBold())
            .BorderBottom(1)
            .PaddingVertical(3)
            .Background(Colors.Grey.Lighten5)
            .PaddingHorizontal(2);

    private static IContainer TotalsFooterStyle(IContainer container) =>
        container
            .PaddingVertical(10)
            .BorderTop(1.5f)
            .BorderBottom(1)
            .PaddingHorizontal(2)
            .Background(Colors.Grey.Lighten5);

    /// <summary>
    /// This is the only style with a border on all four sides; the background covers the horizontal
    /// padding but not the vertical.
    /// </summary>
    private static IContainer StatsCellStyle(IContainer container) =>
        container
            .PaddingVertical(4)
            .Background(Colors.Grey.Lighten4)
            .PaddingHorizontal(5)
            .Border(0.1f);

    private static IContainer TotalsCellHeaderStyle(IContainer container) =>
        container
            .DefaultTextStyle(x => x.SemiBold())
            .BorderBottom(1)
            .PaddingVertical(2)
            .PaddingHorizontal(2);
}
