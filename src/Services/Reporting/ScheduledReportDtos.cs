namespace Talnomex.Backend.Services.Reporting;

public class ReportCatalogItemDto
{
    public string Key { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// One report of a scheduled pack as shown in the e-mail and rendered to PDF or CSV.
/// </summary>
public class GeneratedReportPayload
{
    public GeneratedReportPayload() { }

    /// <summary>The four file outputs of GenerateReportAsync; the PDF is null for reports without one.</summary>
    public GeneratedReportPayload(byte[] pdf, byte[] word, byte[] excel, byte[] csv) => (Pdf, Word, Excel, Csv) = (pdf, word, excel, csv);

    public byte[] Pdf { get; set; }
    public byte[] Word { get; set; }
    public byte[] Excel { get; set; }
    public byte[] Csv { get; set; }
    public string ReportKey { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Subtitle { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public List<ReportKpiItem> Kpis { get; set; } = new();
    public List<string> Columns { get; set; } = new();
    public List<bool> RightAlignColumns { get; set; } = new();
    public List<string[]> Rows { get; set; } = new();
    public string[] SummaryRow { get; set; }
    public bool IsLandscape { get; set; }
}

public class ReportKpiItem
{
    public string Label { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    /// <summary>"positive", "negative", "info" or "neutral".</summary>
    public string Tone { get; set; } = "neutral";
}
