/*
 * Builds the file outputs of scheduled reports. Every PDF goes through TablePdf, which packs a
 * title, a subtitle, columns, rows and label/value KPIs into a GeneratedReportPayload for
 * RenderReportPdf. The PdfModel tuple alias lets a report describe its PDF positionally before
 * GeneratePdf maps it onto TablePdf. CSV output is escaped rows joined as UTF-8. The Excel and
 * Word outputs are minimal Office Open XML packages written as strings and zipped by Zip, with
 * ContentTypes and Rels supplying the package plumbing each needs.
 */
using System.IO.Compression;
using System.Security;
using System.Text;
using Talnomex.Backend.Models;
using Talnomex.Backend.Models.Dtos;
using PdfModel = (string ReportTitle, string ReportSubtitle, string Caption1, string Caption2, string Caption3, string FilterLabel, string FilterValue, string EntityLabel, string StatusLabel, System.DateTime GeneratedAt, string ExportedBy, string[] Headers, System.Collections.Generic.List<string[]> Rows);

namespace Talnomex.Backend.Services.Reporting;

// The PDF, Word, Excel and CSV builders of GenerateReportAsync. Every PDF is a
// GeneratedReportPayload table drawn by RenderReportPdf.
public partial class ScheduledReportService
{
    /// <summary>
    /// The period name followed by the year name in brackets, used as the subtitle of the period
    /// reports.
    /// </summary>
    private static string PeriodCaption(FinancialPeriod p, FinancialYear f) => $"{p.PeriodName} ({f.YearName})";

    /// <summary>
    /// The KPIs get no Tone, so each keeps the "neutral" default. RightAlignColumns stays empty,
    /// SummaryRow stays null and the page is portrait. Rows are materialised here, so a lazy query
    /// is enumerated once.
    /// </summary>
    private static byte[] TablePdf(string title, string subtitle, DateTime now, string[] columns, IEnumerable<string[]> rows, params (string Label, string Value)[] kpis) =>
        RenderReportPdf(new GeneratedReportPayload
        {
            Title = title,
            Subtitle = subtitle,
            Kpis = kpis.Select(k => new ReportKpiItem { Label = k.Label, Value = k.Value }).ToList(),
            Columns = columns.ToList(),
            Rows = rows.ToList()
        }, "TalnoMex Solutions", now);

    private static byte[] GeneratePdf(PdfModel model, string repTitle = null, string[] repCaptions = null, string repFilter = null, DateTime? repExportedAt = null)
    {
        // repCaptions, when given, replaces all three model captions. Null or empty captions are
        // then dropped, so captions "A", "" and "C" yield the subtitle "Subtitle — A · C".
        var captions = (repCaptions ?? new[] { model.Caption1, model.Caption2, model.Caption3 }).Where(c => !string.IsNullOrEmpty(c));
        // Two KPIs are produced: FilterLabel with FilterValue (or repFilter), and EntityLabel with
        // StatusLabel as its value. For the age analysis model these read "Accounts" with the row
        // count and "Total Outstanding" with the summed total.
        return TablePdf(repTitle ?? model.ReportTitle, $"{model.ReportSubtitle} — {string.Join(" · ", captions)}", repExportedAt ?? model.GeneratedAt,
            model.Headers, model.Rows, (model.FilterLabel, repFilter ?? model.FilterValue), (model.EntityLabel, model.StatusLabel));
    }

    /// <summary>
    /// Fields are positional and must follow the PdfModel order exactly. Here Caption2 and Caption3
    /// are empty, and the StatusLabel slot carries the formatted outstanding total.
    /// </summary>
    private static PdfModel BuildAgeAnalysisPdfModel(List<AgeAnalysisRow> rows, string title, DateTime now) =>
        (title, "Age Analysis", $"As at {now:dd MMM yyyy}", string.Empty, string.Empty, "Accounts", rows.Count.ToString("N0"), "Total Outstanding", FmtCurr(rows.Sum(r => r.Total)), now, "System",
            new[] { "Account", "Current", "30 Days", "60 Days", "90 Days", "120+ Days", "Total" },
            rows.Select(r => new[] { r.AccountName, FmtCurr(r.Current), FmtCurr(r.Days30), FmtCurr(r.Days60), FmtCurr(r.Days90), FmtCurr(r.Days120Plus), FmtCurr(r.Total) }).ToList());

    /// <summary>
    /// The Closing Balance column shows YtdBalance, while the two KPIs sum only the Debit and
    /// Credit columns.
    /// </summary>
    private static byte[] BuildTrialBalancePdfBytes(List<TrialBalanceRow> rows, FinancialPeriod p, FinancialYear f, DateTime now) =>
        TablePdf("Trial Balance", PeriodCaption(p, f), now, new[] { "Code", "Account Name", "Debit", "Credit", "Closing Balance" },
            rows.Select(r => new[] { r.AccountNumber, r.AccountName, FmtCurr(r.Debit), FmtCurr(r.Credit), FmtCurr(r.YtdBalance) }),
            ("Total Debits", FmtCurr(rows.Sum(r => r.Debit))), ("Total Credits", FmtCurr(rows.Sum(r => r.Credit))));

    /// <summary>
    /// A NET PROFIT / (LOSS) row is appended after the category rows, using the netProfit passed in
    /// rather than a sum of the rows.
    /// </summary>
    private static byte[] GenerateIncomeStatementPdf(List<PnLRow> rows, FinancialPeriod p, FinancialYear f, DateTime now, decimal revenue, decimal cos, decimal expenses, decimal netProfit,
        decimal prevRevenue, decimal prevCos, decimal prevExpenses, decimal prevNetProfit) =>
        TablePdf("Income Statement", PeriodCaption(p, f), now, new[] { "Category", "Current Period", "Prior Period" },
            rows.Select(r => new[] { r.CategoryName, FmtCurr(r.CategoryTotalCurrent), FmtCurr(r.CategoryTotalPrevious) })
                .Append(new[] { "NET PROFIT / (LOSS)", FmtCurr(netProfit), FmtCurr(prevNetProfit) }),
            ("Revenue", $"{FmtCurr(revenue)} (prior {FmtCurr(prevRevenue)})"), ("Cost of Sales", $"{FmtCurr(cos)} (prior {FmtCurr(prevCos)})"),
            ("Expenses", $"{FmtCurr(expenses)} (prior {FmtCurr(prevExpenses)})"));

    /// <summary>
    /// The three totals come in as arguments and are not summed from the rows.
    /// </summary>
    private static byte[] GenerateBalanceSheetPdf(List<TrialBalanceRow> rows, FinancialPeriod p, FinancialYear f, DateTime now, decimal assets, decimal equity, decimal liabs) =>
        TablePdf("Balance Sheet", PeriodCaption(p, f), now, new[] { "Category", "Account", "Closing Balance" },
            rows.Select(r => new[] { r.CategoryName, $"{r.AccountNumber} {r.AccountName}", FmtCurr(r.YtdBalance) }),
            ("Total Assets", FmtCurr(assets)), ("Total Equity", FmtCurr(equity)), ("Total Liabilities", FmtCurr(liabs)));

    private static byte[] GenerateManagementPdf(List<ManagementReportRow> rows, FinancialPeriod p, FinancialYear f, DateTime now) =>
        TablePdf("Management & Budget Report", PeriodCaption(p, f), now, new[] { "Category", "Actual", "Budget", "Variance", "Actual YTD", "Budget YTD", "Variance YTD" },
            rows.Select(r => new[] { r.CategoryName, FmtCurr(r.TotalActualCurrent), FmtCurr(r.TotalBudgetCurrent), FmtCurr(r.TotalVarianceCurrent), FmtCurr(r.TotalActualYtd), FmtCurr(r.TotalBudgetYtd), FmtCurr(r.TotalVarianceYtd) }));

    /// <summary>
    /// Each control account's detail lines are flattened into rows tagged with its number, and one
    /// KPI is added per account. Two accounts with 3 and 2 lines give 5 rows and 2 KPIs.
    /// </summary>
    private static byte[] GenerateSubLedgerPdf(ControlAccountReconciliation[] data, FinancialPeriod p, FinancialYear f, DateTime now) =>
        TablePdf("Detailed Sub-Ledger Schedules", PeriodCaption(p, f), now, new[] { "Control Account", "Name", "Currency", "Balance" },
            data.SelectMany(d => d.Details.Select(l => new[] { d.ControlAccountNumber, l.Name, l.CurrencyCode, FmtCurr(l.Balance) })),
            data.Select(d => ($"{d.ControlAccountNumber} GL less Sub-Ledger", FmtCurr(d.Difference))).ToArray());

    private static byte[] GenerateSalesAnalysisPdf(List<SalesAnalysisRow> data, FinancialPeriod p, FinancialYear f, DateTime now) =>
        TablePdf("Sales Analysis Report (Gross Margin)", PeriodCaption(p, f), now, new[] { "Stock Code", "Description", "Quantity", "Revenue", "Cost" },
            data.Select(s => new[] { s.ItemCode, s.ItemName, s.Quantity.ToString("N2"), FmtCurr(s.TotalRevenue), FmtCurr(s.TotalCost) }));

    /// <summary>
    /// Every row, including the last, ends with CRLF. GetBytes writes no byte-order mark, and no
    /// rows gives an empty array.
    /// </summary>
    private static byte[] BuildCsv(IEnumerable<string[]> rows) =>
        Encoding.UTF8.GetBytes(string.Concat(rows.Select(r => EscapeCsvRow(r) + "\r\n")));

    /// <summary>A one-sheet .xlsx: the two captions, the header row and the rows, all as inline strings.</summary>
    private static byte[] BuildExcelBytes(string sheetName, string caption1, string caption2, string[] headers, IEnumerable<string[]> rows)
    {
        // Inline strings need no shared-strings part. SecurityElement.Escape turns &, <, >, quotes
        // and apostrophes into entities so cell text cannot break the XML.
        static string Row(IEnumerable<string> cells) =>
            "<row>" + string.Concat(cells.Select(c => $"<c t=\"inlineStr\"><is><t xml:space=\"preserve\">{SecurityElement.Escape(c)}</t></is></c>")) + "</row>";
        const string ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        // Five parts make up the package. rId1 in the workbook's sheet entry must match the Id
        // that Rels writes. Cells carry no references, so each row fills from column A: captions
        // first, then headers, then data.
        return Zip(("[Content_Types].xml", ContentTypes(("/xl/workbook.xml", "spreadsheetml.sheet.main"), ("/xl/worksheets/sheet1.xml", "spreadsheetml.worksheet"))),
            ("_rels/.rels", Rels("officeDocument", "xl/workbook.xml")),
            ("xl/workbook.xml", $"<workbook xmlns=\"{ns}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"{SecurityElement.Escape(sheetName)}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
            ("xl/_rels/workbook.xml.rels", Rels("worksheet", "worksheets/sheet1.xml")),
            ("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{ns}\"><sheetData>{Row(new[] { caption1, caption2 })}{Row(headers)}{string.Concat(rows.Select(Row))}</sheetData></worksheet>"));
    }

    /// <summary>A .docx with the title in bold, a subtitle line and one paragraph per label and value.</summary>
    private static byte[] BuildWord(string title, string periodCaption, string yearCaption, DateTime now, params (string Label, string Value)[] items)
    {
        static string Para(string text, bool bold = false) =>
            $"<w:p><w:r>{(bold ? "<w:rPr><w:b/></w:rPr>" : "")}<w:t xml:space=\"preserve\">{SecurityElement.Escape(text)}</w:t></w:r></w:p>";
        // The body order is the bold title, the caption line with the generation time, then one
        // "Label: Value" paragraph per item.
        var body = Para(title, true) + Para($"{periodCaption} — {yearCaption} — Generated {now:dd MMM yyyy HH:mm}") + string.Concat(items.Select(i => Para($"{i.Label}: {i.Value}")));
        return Zip(("[Content_Types].xml", ContentTypes(("/word/document.xml", "wordprocessingml.document.main"))),
            ("_rels/.rels", Rels("officeDocument", "word/document.xml")),
            ("word/document.xml", $"<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>{body}</w:body></w:document>"));
    }

    /// <summary>
    /// Defaults cover the .rels and .xml extensions. Each override prefixes its type, so
    /// "spreadsheetml.worksheet" becomes
    /// "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml".
    /// </summary>
    private static string ContentTypes(params (string Part, string Type)[] overrides) =>
        "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>"
        + string.Concat(overrides.Select(o => $"<Override PartName=\"{o.Part}\" ContentType=\"application/vnd.openxmlformats-officedocument.{o.Type}+xml\"/>")) + "</Types>";

    private static string Rels(string type, string target) =>
        $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/{type}\" Target=\"{target}\"/></Relationships>";

    /// <summary>
    /// Each writer is disposed before the next CreateEntry, because an archive in Create mode
    /// allows only one open entry stream. UTF8Encoding(false) omits a byte-order mark, matching the
    /// declared encoding.
    /// </summary>
    private static byte[] Zip(params (string Name, string Xml)[] parts)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
        {
            foreach (var (name, xml) in parts)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
            }
        }
        // Runs after the archive is disposed, which is when the zip's central directory is
        // written. Reading earlier would return an incomplete archive.
        return ms.ToArray();
    }
}
