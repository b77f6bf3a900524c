/*
 * Turns report payloads into attachment bytes and builds the HTML body of the dispatch email.
 * RenderReportPdf lays out a QuestPDF page with a header ribbon, optional KPI cards, a striped
 * data table with an optional summary row, and a page-numbered footer. RenderReportCsv writes the
 * same sections as CSV lines: data values pass through SanitizeCsvNumericField and every line goes
 * through EscapeCsvRow. SanitizeFileName turns a title into a file-name fragment.
 * BuildEmailHtmlBody HTML-encodes each subscription and payload string it inserts. All helpers are
 * static and share no state.
 */
using Microsoft.EntityFrameworkCore;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using Talnomex.Backend.Data;
using Talnomex.Backend.Models;
using Talnomex.Backend.Services;
using System.Globalization;
using System.Net;
using System.Text;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Talnomex.Backend.Services.Reporting;

public partial class ScheduledReportService
{
    // ─── Report Rendering Helpers ─────────────────────────────────────────────

    private static byte[] RenderReportPdf(GeneratedReportPayload payload, string companyName, DateTime generatedAt)
    {
        // Document.Create only describes the layout; nothing is rendered until GeneratePdf is
        // called further down.
        var doc = QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                // Landscape rotates A4 so wide tables with many columns fit on the page.
                page.Size(payload.IsLandscape ? PageSizes.A4.Landscape() : PageSizes.A4);
                page.Margin(1, Unit.Centimetre);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(x => x.FontSize(8.5f));

                page.Header().Column(headerCol =>
                {
                    // Top color ribbon
                    headerCol.Item().Background("#0F172A").Padding(12).Row(row =>
                    {
                        row.RelativeItem().Column(c =>
                        {
                            c.Item().Text(companyName.ToUpperInvariant()).FontSize(8).SemiBold().FontColor("#94A3B8");
                            c.Item().PaddingTop(2).Text(payload.Title).FontSize(15).Bold().FontColor(Colors.White);
                            c.Item().PaddingTop(2).Text(payload.Subtitle).FontSize(9).FontColor("#CBD5E1");
                        });

                        // The right block has a fixed width of 150 points, and the company and
                        // title column takes whatever width is left.
                        row.ConstantItem(150).AlignRight().Column(c =>
                        {
                            c.Item().AlignRight().Text(payload.Category).FontSize(8).SemiBold().FontColor("#38BDF8");
                            c.Item().AlignRight().PaddingTop(4).Text($"Generated: {generatedAt:dd MMM yyyy HH:mm}").FontSize(8).FontColor("#E2E8F0");
                        });
                    });

                    // The KPI strip is left out entirely when there are no KPIs.
                    if (payload.Kpis.Any())
                    {
                        headerCol.Item().PaddingTop(8).PaddingBottom(6).Row(kpiRow =>
                        {
                            for (int i = 0; i < payload.Kpis.Count; i++)
                            {
                                var kpi = payload.Kpis[i];
                                // An 8-point spacer goes before every card except the first. With
                                // three KPIs the row is card, gap, card, gap, card, and the cards
                                // share the remaining width equally.
                                if (i > 0) kpiRow.ConstantItem(8);

                                kpiRow.RelativeItem().Border(1).BorderColor("#E2E8F0").Background("#F8FAFC").Padding(8).Column(kc =>
                                {
                                    kc.Item().Text(kpi.Label.ToUpperInvariant()).FontSize(7).SemiBold().FontColor("#64748B");
                                    // Unknown or null tones fall through to the default dark text
                                    // colour. The email body uses the same mapping, so a change
                                    // here should be made in both places.
                                    var toneColor = kpi.Tone switch
                                    {
                                        "positive" => "#059669",
                                        "negative" => "#DC2626",
                                        "info" => "#0284C7",
                                        _ => "#0F172A"
                                    };
                                    kc.Item().PaddingTop(2).Text(kpi.Value).FontSize(11).Bold().FontColor(toneColor);
                                });
                            }
                        });
                    }
                });

                page.Content().PaddingTop(6).Table(table =>
                {
                    // At least one column is defined. With no column names, the table still gets
                    // one empty header cell and shows each row's first value.
                    int colCount = Math.Max(1, payload.Columns.Count);
                    table.ColumnsDefinition(cols =>
                    {
                        for (int c = 0; c < colCount; c++)
                        {
                            // A column counts as text only if it has an explicit false flag; a
                            // column past the end of RightAlignColumns gets the narrow width but
                            // stays left-aligned. Example: three columns with flags [false, true]
                            // give widths 1.6, 1.1 and 1.1.
                            bool isTextColumn = c < payload.RightAlignColumns.Count && !payload.RightAlignColumns[c];
                            cols.RelativeColumn(isTextColumn ? 1.6f : 1.1f);
                        }
                    });

                    table.Header(header =>
                    {
                        // Exactly colCount header cells are emitted because the table places cells
                        // into the grid in order, so a missing cell would shift every later cell.
                        for (int c = 0; c < colCount; c++)
                        {
                            bool isRight = c < payload.RightAlignColumns.Count && payload.RightAlignColumns[c];
                            var cell = header.Cell().Background("#1E293B").PaddingVertical(5).PaddingHorizontal(6);

                            if (isRight)
                            {
                                cell.AlignRight().Text(c < payload.Columns.Count ? payload.Columns[c] : "").FontSize(8).SemiBold().FontColor(Colors.White);
                            }
                            else
                            {
                                cell.Text(c < payload.Columns.Count ? payload.Columns[c] : "").FontSize(8).SemiBold().FontColor(Colors.White);
                            }
                        }
                    });

                    // Odd-indexed rows (the second, fourth and so on) are shaded to stripe the
                    // table.
                    for (int r = 0; r < payload.Rows.Count; r++)
                    {
                        var row = payload.Rows[r];
                        string bgColor = (r % 2 == 1) ? "#F8FAFC" : Colors.White;

                        for (int c = 0; c < colCount; c++)
                        {
                            // Short rows are padded with empty cells and values past colCount are
                            // dropped, so every row emits exactly colCount cells and stays
                            // aligned. Null values print as empty.
                            string cellValue = c < row.Length ? (row[c] ?? "") : "";
                            bool isRight = c < payload.RightAlignColumns.Count && payload.RightAlignColumns[c];
                            var cell = table.Cell()
                                .Background(bgColor)
                                .BorderBottom(0.5f)
                                .BorderColor("#E2E8F0")
                                .PaddingVertical(4)
                                .PaddingHorizontal(6);

                            if (isRight)
                            {
                                cell.AlignRight().Text(cellValue).FontSize(8);
                            }
                            else
                            {
                                cell.Text(cellValue).FontSize(8);
                            }
                        }
                    }

                    // Summary row
                    if (payload.SummaryRow != null && payload.SummaryRow.Length > 0)
                    {
                        // The summary row is drawn only when it is non-null and non-empty. It is
                        // padded like the data rows and set apart by a heavier top border and bold
                        // text.
                        for (int c = 0; c < colCount; c++)
                        {
                            string cellValue = c < payload.SummaryRow.Length ? (payload.SummaryRow[c] ?? "") : "";
                            bool isRight = c < payload.RightAlignColumns.Count && payload.RightAlignColumns[c];
                            var cell = table.Cell()
                                .Background("#E2E8F0")
                                .BorderTop(1)
                                .BorderColor("#94A3B8")
                                .PaddingVertical(5)
                                .PaddingHorizontal(6);

                            if (isRight)
                            {
                                cell.AlignRight().Text(cellValue).FontSize(8.5f).Bold();
                            }
                            else
                            {
                                cell.Text(cellValue).FontSize(8.5f).Bold();
                            }
                        }
                    }
                });

                page.Footer().PaddingTop(6).BorderTop(0.5f).BorderColor("#CBD5E1").Row(row =>
                {
                    row.RelativeItem().Text($"{companyName} — Automated Report Pack").FontSize(7.5f).FontColor("#64748B");
                    // CurrentPageNumber and TotalPages are filled in by QuestPDF at render time,
                    // so the footer reads "Page 2 of 5" on each page.
                    row.RelativeItem().AlignRight().Text(t =>
                    {
                        t.Span("Page ").FontSize(7.5f).FontColor("#64748B");
                        t.CurrentPageNumber().FontSize(7.5f).FontColor("#64748B");
                        t.Span(" of ").FontSize(7.5f).FontColor("#64748B");
                        t.TotalPages().FontSize(7.5f).FontColor("#64748B");
                    });
                });
            });
        });

        // The PDF is rendered into memory and returned as a byte array; nothing is written to
        // disk.
        using var ms = new MemoryStream();
        doc.GeneratePdf(ms);
        return ms.ToArray();
    }

    private static byte[] RenderReportCsv(GeneratedReportPayload payload, string companyName, DateTime generatedAt)
    {
        var sb = new StringBuilder();
        // The first CSV line carries company, title, subtitle and timestamp, followed by a blank
        // line that separates it from the data sections.
        sb.AppendLine(EscapeCsvRow(new[] { companyName, payload.Title, payload.Subtitle, $"Generated: {generatedAt:yyyy-MM-dd HH:mm}" }));
        sb.AppendLine();

        if (payload.Kpis.Any())
        {
            // KPIs become two lines: labels as they are, then values through the currency
            // sanitizer, so the numbers can be used in a spreadsheet.
            sb.AppendLine(EscapeCsvRow(payload.Kpis.Select(k => k.Label)));
            sb.AppendLine(EscapeCsvRow(payload.Kpis.Select(k => SanitizeCsvNumericField(k.Value))));
            sb.AppendLine();
        }

        // Column names are not sanitized. Unlike in the PDF, rows are not padded to the column
        // count, so a short row yields fewer fields.
        sb.AppendLine(EscapeCsvRow(payload.Columns));

        foreach (var row in payload.Rows)
        {
            sb.AppendLine(EscapeCsvRow(row.Select(SanitizeCsvNumericField)));
        }

        if (payload.SummaryRow != null && payload.SummaryRow.Length > 0)
        {
            sb.AppendLine(EscapeCsvRow(payload.SummaryRow.Select(SanitizeCsvNumericField)));
        }

        // GetBytes never emits the byte-order mark, so the preamble is concatenated explicitly.
        // This lets readers that look for a BOM decode the text as UTF-8.
        var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
        return encoding.GetPreamble().Concat(encoding.GetBytes(sb.ToString())).ToArray();
    }

    /// <summary>
    /// Rewrites values that look like rand amounts into plain invariant decimals with two places
    /// and leaves everything else unchanged. Examples: "R 1 234,50" becomes "1234.50", "(R
    /// 12,345.6)" becomes "-12345.60", and "R 1,234" becomes "1234.00".
    /// </summary>
    private static string SanitizeCsvNumericField(string raw)
    {
        // Null, empty and whitespace-only values become an empty field.
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

        // Non-breaking and narrow no-break spaces are turned into ordinary spaces first, so the "R
        // " prefix test and the space stripping below also catch them.
        string s = raw.Replace('\u00A0', ' ').Replace('\u202F', ' ').Trim();
        bool looksLikeCurrency =
            s.StartsWith("R ", StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith("-R ", StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith("(R ", StringComparison.OrdinalIgnoreCase);

        // Values that do not look like currency are returned in their original untrimmed form.
        if (!looksLikeCurrency) return raw;

        bool isNegative = false;
        // Accounting-style parentheses mark a negative amount.
        if (s.StartsWith("(") && s.EndsWith(")"))
        {
            isNegative = true;
            s = s.Substring(1, s.Length - 2).Trim();
        }
        if (s.StartsWith("-"))
        {
            isNegative = true;
            s = s.Substring(1).Trim();
        }
        if (s.StartsWith("R", StringComparison.OrdinalIgnoreCase))
        {
            s = s.Substring(1).Trim();
        }
        // The minus sign is checked again after the R so that forms like "R -50" are also read as
        // negative.
        if (s.StartsWith("-"))
        {
            isNegative = true;
            s = s.Substring(1).Trim();
        }

        // Spaces are treated as thousands separators and removed.
        string digits = s.Replace(" ", "");
        int lastComma = digits.LastIndexOf(',');
        int lastDot = digits.LastIndexOf('.');

        // Whichever of comma or dot appears last is taken as the decimal separator. For "1.234,56"
        // the comma is last, so dots are dropped and the comma becomes a dot, giving "1234.56".
        if (lastComma > lastDot)
        {
            if (lastDot >= 0)
            {
                digits = digits.Replace(".", "").Replace(',', '.');
            }
            else
            {
                var parts = digits.Split(',');
                // A lone comma is a decimal separator only when one or two digits follow it:
                // "12,5" becomes "12.5", while "1,234" loses its comma and becomes "1234".
                if (parts.Length == 2 && parts[1].Length <= 2)
                {
                    digits = parts[0] + "." + parts[1];
                }
                else
                {
                    digits = digits.Replace(",", "");
                }
            }
        }
        else if (lastDot > lastComma)
        {
            digits = digits.Replace(",", "");
        }

        // If the cleaned text still does not parse, the original raw value is returned rather than
        // a partial result.
        if (decimal.TryParse(digits, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal parsedValue))
        {
            // Math.Abs keeps the sign negative even when the parsed text carried its own minus, as
            // in "-R -50", which becomes "-50.00".
            decimal finalValue = isNegative ? -Math.Abs(parsedValue) : parsedValue;
            return finalValue.ToString("0.00", CultureInfo.InvariantCulture);
        }

        return raw;
    }

    /// <summary>
    /// Joins fields with commas. Null fields become empty, and a field holding a comma, quote, CR
    /// or LF is wrapped in quotes with inner quotes doubled: He said "hi" becomes "He said ""hi""".
    /// </summary>
    private static string EscapeCsvRow(IEnumerable<string> fields)
    {
        return string.Join(",", fields.Select(f =>
        {
            string val = f ?? "";
            if (val.Contains(',') || val.Contains('"') || val.Contains('\n') || val.Contains('\r'))
            {
                return $"\"{val.Replace("\"", "\"\"")}\"";
            }
            return val;
        }));
    }

    /// <summary>
    /// Replaces invalid file-name characters, spaces and slashes with underscores, collapses runs,
    /// and trims underscores at both ends. "Sales / Q1 Report" becomes "Sales_Q1_Report". A title
    /// made only of such characters gives an empty string.
    /// </summary>
    private static string SanitizeFileName(string title)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var result = new string(title.Select(ch => invalid.Contains(ch) || ch == ' ' || ch == '/' || ch == '\\' ? '_' : ch).ToArray());
        while (result.Contains("__")) result = result.Replace("__", "_");
        return result.Trim('_');
    }

    private static string BuildEmailHtmlBody(ScheduledReportSubscription sub, string companyName, List<GeneratedReportPayload> payloads, DateTime generatedAt, bool isManualTrigger)
    {
        var sb = new StringBuilder();
        // This raw interpolated string opens the page and content wrappers, which the closing
        // literal at the end shuts. A manual trigger adds a highlighted label to the metadata
        // line.
        sb.Append($"""
        <!DOCTYPE html>
        <html>
        <head>
        <meta charset="utf-8">
        </head>
        <body style="margin:0;padding:24px;background-color:#F1F5F9;font-family:'Segoe UI',Arial,sans-serif;color:#0F172A;">
          <div style="max-width:760px;margin:0 auto;background:#FFFFFF;border-radius:12px;overflow:hidden;border:1px solid #E2E8F0;">
            <div style="background:linear-gradient(135deg,#0F172A 0%,#1E293B 100%);padding:24px 28px;color:#FFFFFF;">
              <div style="font-size:11px;text-transform:uppercase;letter-spacing:1.2px;color:#38BDF8;font-weight:700;">{WebUtility.HtmlEncode(companyName)} — Automated Report Dispatch</div>
              <h1 style="margin:6px 0 4px 0;font-size:20px;font-weight:700;color:#FFFFFF;">{WebUtility.HtmlEncode(sub.ScheduleName)}</h1>
              <div style="font-size:13px;color:#CBD5E1;">Frequency: <strong>{WebUtility.HtmlEncode(sub.Frequency)}</strong> &nbsp;|&nbsp; Generated: <strong>{generatedAt:dd MMM yyyy HH:mm}</strong>{(isManualTrigger ? " &nbsp;|&nbsp; <span style=\"color:#FBBF24;\">Manual Send Now</span>" : "")}</div>
            </div>
            <div style="padding:24px 28px;">
        """);

        if (!string.IsNullOrWhiteSpace(sub.CustomMessage))
        {
            // The message is encoded before newlines become <br/>. Doing it the other way round
            // would escape the inserted tags.
            sb.Append($"<div style=\"background:#F8FAFC;border-left:4px solid #0EA5E9;padding:12px 16px;margin-bottom:20px;border-radius:4px;font-size:13.5px;color:#334155;\">{WebUtility.HtmlEncode(sub.CustomMessage).Replace("\n", "<br/>")}</div>");
        }

        sb.Append($"<p style=\"margin:0 0 16px 0;font-size:14px;color:#334155;\">Please find attached the latest scheduled system reports (Format: <strong>{WebUtility.HtmlEncode(sub.AttachmentFormat)}</strong>). Below is an executive summary of the included reports:</p>");

        // With the summary option on, each payload gets a card with its KPIs; otherwise the
        // payloads are listed only by title and subtitle.
        if (sub.IncludeExecutiveSummaryInBody)
        {
            foreach (var payload in payloads)
            {
                sb.Append("<div style=\"margin-bottom:18px;border:1px solid #E2E8F0;border-radius:8px;overflow:hidden;\">");
                sb.Append("<div style=\"background:#F8FAFC;padding:10px 14px;border-bottom:1px solid #E2E8F0;\">");
                sb.Append($"<div style=\"font-size:14px;font-weight:700;color:#0F172A;\">{WebUtility.HtmlEncode(payload.Title)}</div>");
                sb.Append($"<div style=\"font-size:12px;color:#64748B;\">{WebUtility.HtmlEncode(payload.Subtitle)}</div></div>");
                if (payload.Kpis.Any())
                {
                    // All KPIs of a payload share a single table row, one cell each, so many KPIs
                    // make the row wide.
                    sb.Append("<table width=\"100%\" cellpadding=\"0\" cellspacing=\"0\" style=\"border-collapse:collapse;\"><tr>");
                    foreach (var kpi in payload.Kpis)
                    {
                        var toneColor = kpi.Tone switch
                        {
                            "positive" => "#059669",
                            "negative" => "#DC2626",
                            "info" => "#0284C7",
                            _ => "#0F172A"
                        };
                        sb.Append("<td style=\"padding:12px 14px;border-right:1px solid #F1F5F9;\">");
                        sb.Append($"<div style=\"font-size:11px;text-transform:uppercase;color:#64748B;font-weight:600;\">{WebUtility.HtmlEncode(kpi.Label)}</div>");
                        sb.Append($"<div style=\"font-size:15px;font-weight:700;margin-top:3px;color:{toneColor};\">{WebUtility.HtmlEncode(kpi.Value)}</div></td>");
                    }
                    sb.Append("</tr></table>");
                }
                sb.Append("</div>");
            }
        }
        else
        {
            sb.Append("<ul style=\"font-size:13.5px;color:#334155;\">");
            foreach (var payload in payloads)
            {
                sb.Append($"<li><strong>{WebUtility.HtmlEncode(payload.Title)}</strong> — {WebUtility.HtmlEncode(payload.Subtitle)}</li>");
            }
            sb.Append("</ul>");
        }

        // The blocks appended above sit inside the padded content div; this literal adds the
        // footer note and closes the wrappers opened at the start.
        sb.Append($"""

              <div style="margin-top:24px;padding-top:16px;border-top:1px solid #E2E8F0;font-size:12px;color:#94A3B8;">
                This is an automated report dispatch from <strong>{WebUtility.HtmlEncode(companyName)}</strong>. You can manage your report subscriptions under <em>System Setup &rarr; Automated Report Emails</em>.
              </div>
            </div>
          </div>
        </body>
        </html>
        """);

        return sb.ToString();
    }
}
