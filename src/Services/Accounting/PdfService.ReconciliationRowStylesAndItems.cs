/*
 * Supplies the table-cell styling and reconciliation-row helpers that PdfService uses to build its
 * QuestPDF reports, plus private row models for variance, loan and statement listings. Each style
 * helper takes a container, chains borders, padding, shading and a default text style onto it, and
 * returns the decorated container for the caller to fill with content.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
namespace Talnomex.Backend.Services.Accounting;
public partial class PdfService : IPdfService
{
    /// <summary>
    /// Writes four cells in order: label, declared, certed and their difference. QuestPDF fills
    /// cells left to right, so a call lays out one complete row when the table has four columns.
    /// The difference is turned red only when its absolute value exceeds 0.01. For example, 1000.00
    /// declared against 999.98 gives 0.02 and shows red, while a gap of exactly 0.01 stays green.
    /// </summary>
    private static void AddRecEntry(string label, decimal declared, decimal certed, TableDescriptor table)
    { table.Cell().PaddingVertical(3).Text(label); table.Cell().PaddingVertical(3).AlignRight().Text(declared.ToString("N2")); table.Cell().PaddingVertical(3).AlignRight().Text(certed.ToString("N2")); decimal variance = declared - certed; table.Cell().PaddingVertical(3).AlignRight().Text(txt => txt.Span(variance.ToString("N2")).SemiBold().FontColor(Math.Abs(variance) > 0.01m ? Colors.Red.Medium : Colors.Green.Medium)); }
    /// <summary>
    /// This plain overload draws only a bottom rule and sets no alignment or shading, so the caller
    /// controls text placement.
    /// </summary>
    internal static IContainer CellStyle(IContainer container) { return container.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(3).PaddingHorizontal(2); }
    /// <summary>
    /// Bordered register cell, centred unless leftAlign; header and total cells are shaded and bold.
    /// </summary>
    internal static IContainer CellStyle(IContainer container, bool isHeader, bool isTotal, bool leftAlign = false) { container = container.Border(0.5f).BorderColor(Colors.Grey.Lighten2).PaddingVertical(2).PaddingHorizontal(2); if (isHeader || isTotal) container = container.Background(Colors.Grey.Lighten3).DefaultTextStyle(x => x.SemiBold()); return leftAlign ? container.AlignLeft() : container.AlignCenter(); }
    /// <summary>
    /// Totals reuse the shaded, semi-bold, centred register cell; passing isTotal alone gives the
    /// same look as a header.
    /// </summary>
    internal static IContainer CellStyleTotals(IContainer container) => CellStyle(container, false, true);
    /// <summary>
    /// The small 7-point semi-bold text is set as a default, so every text placed inside inherits
    /// it.
    /// </summary>
    internal static IContainer HeaderStyle(IContainer container) { return container.Background(Colors.Grey.Lighten3).BorderBottom(1).BorderColor(Colors.Grey.Medium).PaddingVertical(4).PaddingHorizontal(2).DefaultTextStyle(x => x.SemiBold().FontSize(7)); }
    internal static IContainer RowStyle(IContainer container) { return container.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).PaddingVertical(3).PaddingHorizontal(2); }
    internal static IContainer FooterStyle(IContainer container) { return container.Background(Colors.Grey.Lighten4).BorderTop(1).BorderColor(Colors.Black).PaddingVertical(4).PaddingHorizontal(2); }
    internal static IContainer ItemCellStyle(IContainer container) { return container.BorderBottom(0.5f).BorderColor(Colors.Grey.Lighten3).PaddingVertical(2).PaddingHorizontal(4); }
    /// <summary>
    /// The heavier black rules above and below mark a section break, unlike the light grey rules on
    /// ordinary rows.
    /// </summary>
    internal static IContainer SectionHeader(IContainer container) { return container.Background(Colors.Grey.Lighten4).BorderTop(1).BorderBottom(1).BorderColor(Colors.Black).PaddingVertical(5).PaddingHorizontal(2).DefaultTextStyle(x => x.SemiBold().FontSize(7.5f)); }
    /// <summary>
    /// Holds previous- and current-period amounts side by side so each pair can be compared per
    /// employee.
    /// </summary>
    private class VarianceItem { public string EmployeeName { get; set; } = string.Empty; public bool IsNew { get; set; } public bool IsTerminated { get; set; } public decimal PrevGross { get; set; } public decimal CurrGross { get; set; } public decimal PrevDed { get; set; } public decimal CurrDed { get; set; } public decimal PrevNet { get; set; } public decimal CurrNet { get; set; } public decimal PrevCtc { get; set; } public decimal CurrCtc { get; set; } }
    private class LoanReportItem { public string EmployeeName { get; set; } = string.Empty; public string LoanReference { get; set; } = string.Empty; public DateTime DateGranted { get; set; } public decimal Principal { get; set; } public decimal PriorRepayments { get; set; } public decimal CurrentPayment { get; set; } public decimal ClosingBalance { get; set; } public bool IsPaidOff { get; set; } }
    /// <summary>
    /// AllocatedChildren lets one statement line group others under it, and IsNestedChild marks the
    /// lines that sit inside a parent.
    /// </summary>
    private class ProcessedStatementLine { public Models.Dtos.StatementLine Line { get; set; } = null!; public decimal StandaloneDebit { get; set; } public decimal StandaloneCredit { get; set; } public List<ProcessedStatementLine> AllocatedChildren { get; set; } = new(); public bool IsNestedChild { get; set; } }
}
