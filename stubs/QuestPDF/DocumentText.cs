// Stand-in for QuestPDF, a renderer not served here: written from the callers, keeping only the text.
// Every container and descriptor of one document writes into one DocumentText, in document order;
// GeneratePdf prints its lines onto A4 pages with PdfPig's document builder.
using System.Globalization;
using System.Text;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using PdfPageSize = UglyToad.PdfPig.Content.PageSize;

namespace QuestPDF.Infrastructure
{
    internal sealed class DocumentText
    {
        internal const char PageNumber = '\u0001', TotalPages = '\u0002';
        private const string PageBreakLine = "\f";
        private const double FontSize = 8, Leading = 10, Margin = 36, CharWidth = FontSize * 0.6; // Courier

        private sealed class Section { public bool Landscape; public readonly List<string> Lines = new(); }
        private readonly List<Section> sections = new();
        private readonly StringBuilder line = new();
        private bool gap;

        internal void StartPage() { NewLine(); sections.Add(new Section()); }
        internal void SetLandscape(bool landscape) => sections[^1].Landscape = landscape;

        // Text goes onto the current line; after Gap() (a row item or table cell) it is set apart by two spaces.
        internal void Append(string? text)
        {
            if (gap && line.Length > 0) line.Append("  ");
            gap = false;
            line.Append(text);
        }
        internal void Gap() => gap = true;
        internal void NewLine() { if (line.Length > 0) EndLine(); gap = false; }
        internal void EndLine() { sections[^1].Lines.Add(line.ToString()); line.Clear(); gap = false; }
        internal void PageBreak() { NewLine(); sections[^1].Lines.Add(PageBreakLine); }

        internal byte[] ToPdf()
        {
            if (sections.Count == 0) StartPage();
            NewLine();
            var pages = new List<(bool Landscape, List<string> Lines)>();
            foreach (var section in sections)
            {
                double width = section.Landscape ? 842 : 595, height = section.Landscape ? 595 : 842;
                int columns = (int)((width - 2 * Margin) / CharWidth), rows = (int)((height - 2 * Margin) / Leading);
                var page = new List<string>();
                pages.Add((section.Landscape, page));
                foreach (var text in section.Lines)
                {
                    if (text == PageBreakLine)
                    {
                        if (page.Count > 0) pages.Add((section.Landscape, page = new List<string>()));
                        continue;
                    }
                    foreach (var part in text.Replace("\r", "").Split('\n'))
                    {
                        // long lines are cut into pieces that fit the width
                        for (int i = 0; i == 0 || i < part.Length; i += columns)
                        {
                            if (page.Count == rows) pages.Add((section.Landscape, page = new List<string>()));
                            page.Add(part.Substring(i, Math.Min(columns, part.Length - i)));
                        }
                    }
                }
            }

            using var builder = new PdfDocumentBuilder();
            var font = builder.AddStandard14Font(Standard14Font.Courier);
            for (int p = 0; p < pages.Count; p++)
            {
                var page = builder.AddPage(PdfPageSize.A4, !pages[p].Landscape);
                double y = (pages[p].Landscape ? 595 : 842) - Margin - FontSize;
                foreach (var text in pages[p].Lines)
                {
                    var printed = Printable(text.Replace(PageNumber.ToString(), (p + 1).ToString())
                        .Replace(TotalPages.ToString(), pages.Count.ToString()));
                    if (printed.Trim().Length > 0) page.AddText(printed, FontSize, new PdfPoint(Margin, y), font);
                    y -= Leading;
                }
            }
            return builder.Build();
        }

        // PdfPig writes a standard font only in its standard encoding: ASCII and the characters below.
        // Accents are dropped (é → e); other characters print as '?'.
        private const string Latin = "¡¢£¤¥§¨ª«¯´¶·¸º»¿ÆØßæø‚ƒ„…†‡ˆ‰‹Œ‘’“”•–—˜›œ";
        private static string Printable(string text)
        {
            var printable = new StringBuilder();
            foreach (char c in text.Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                printable.Append(c is >= ' ' and <= '~' || Latin.Contains(c) ? c : char.IsWhiteSpace(c) ? ' ' : '?');
            }
            return printable.ToString();
        }
    }
}
