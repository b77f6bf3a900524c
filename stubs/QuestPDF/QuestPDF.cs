// Stand-in for QuestPDF, a renderer not served here: written from the callers, keeping only the text.
// Only the types and members the backend calls exist. Layout is not rebuilt: Text/Span/Line calls
// append to a DocumentText in document order; column items and table rows start new lines, row items
// and table cells are set apart on one line. Calls that only style (colours, padding, borders, fonts,
// alignment, sizes, images, lines) return their receiver and do nothing.
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF
{
    public static class Settings
    {
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }
    public enum Unit { Point, Millimetre, Centimetre }
    public enum ImageScaling { FitArea }

    public interface IContainer { }
    public interface ITableCellContainer : IContainer { }
    public interface IDocumentContainer
    {
        void Page(Action<PageDescriptor> handler);
    }

    internal class Container : IContainer
    {
        internal readonly DocumentText Text;
        internal Container(DocumentText text) => Text = text;
    }

    // The cells of a table (or of its header or footer) fill a row of Columns before the next row starts a new line.
    internal sealed class CellGrid
    {
        internal int Columns, Next;
        internal ITableCellContainer Cell(DocumentText text)
        {
            if (Columns == 0 || Next % Columns == 0) text.NewLine(); else text.Gap();
            Next++;
            return new TableCell(text, this);
        }
    }

    internal sealed class TableCell : Container, ITableCellContainer
    {
        internal readonly CellGrid Grid;
        internal TableCell(DocumentText text, CellGrid grid) : base(text) => Grid = grid;
    }

    public readonly struct Color
    {
        private readonly string hex;
        private Color(string hex) => this.hex = hex?.StartsWith('#') == false ? "#" + hex : hex!;
        public static Color FromHex(string hex) => new(hex);
        public static implicit operator Color(string hex) => new(hex);
        public static implicit operator string(Color color) => color.hex;
        public override string ToString() => hex;
    }

    public class TextStyle
    {
        public TextStyle FontSize(float value) => this;
        public TextStyle FontColor(Color color) => this;
        public TextStyle FontFamily(string family) => this;
        public TextStyle SemiBold() => this;
        public TextStyle Bold() => this;
        public TextStyle Italic() => this;
    }
}

namespace QuestPDF.Helpers
{
    // Pages print as A4; only the orientation is kept.
    public sealed class PageSize
    {
        internal readonly bool IsLandscape;
        internal PageSize(bool landscape) => IsLandscape = landscape;
        public PageSize Landscape() => new(true);
    }

    public static class PageSizes
    {
        public static readonly PageSize A4 = new(false);
        public static readonly PageSize A3 = new(false);
    }

    public static class Fonts
    {
        public const string Arial = "Arial", Calibri = "Calibri", Consolas = "Consolas", Verdana = "Verdana";
    }

    // Values from the Material Design palette.
    public static class Colors
    {
        public static readonly Color Black = "#000000", White = "#FFFFFF", Transparent = "#00000000";
        public static class Blue
        {
            public static readonly Color Medium = "#2196F3", Lighten3 = "#90CAF9", Lighten4 = "#BBDEFB", Lighten5 = "#E3F2FD", Darken4 = "#0D47A1";
        }
        public static class Green { public static readonly Color Medium = "#4CAF50", Darken2 = "#388E3C"; }
        public static class Grey
        {
            public static readonly Color Medium = "#9E9E9E", Lighten1 = "#BDBDBD", Lighten2 = "#E0E0E0", Lighten3 = "#EEEEEE",
                Lighten4 = "#F5F5F5", Lighten5 = "#FAFAFA", Darken1 = "#757575", Darken2 = "#616161", Darken3 = "#424242", Darken4 = "#212121";
        }
        public static class Orange { public static readonly Color Medium = "#FF9800", Darken2 = "#F57C00"; }
        public static class Red { public static readonly Color Medium = "#F44336", Darken2 = "#D32F2F"; }
    }
}

namespace QuestPDF.Fluent
{
    public sealed class Document
    {
        private readonly Action<IDocumentContainer> handler;
        private Document(Action<IDocumentContainer> handler) => this.handler = handler;
        public static Document Create(Action<IDocumentContainer> handler) => new(handler);

        public byte[] GeneratePdf()
        {
            var text = new DocumentText();
            handler(new DocumentContainer(text));
            return text.ToPdf();
        }

        public void GeneratePdf(Stream stream) => stream.Write(GeneratePdf());

        private sealed class DocumentContainer(DocumentText text) : IDocumentContainer
        {
            public void Page(Action<PageDescriptor> handler)
            {
                text.StartPage();
                handler(new PageDescriptor(text));
            }
        }
    }

    public class PageDescriptor
    {
        private readonly DocumentText text;
        internal PageDescriptor(DocumentText text) => this.text = text;
        public void Size(PageSize size) => text.SetLandscape(size.IsLandscape);
        /// <summary>
        /// The margin is ignored in this stub, and DocumentText prints every page with its own
        /// fixed margin, whereas QuestPDF insets the page content by the given amount in the given
        /// unit.
        /// </summary>
        public void Margin(float value, Unit unit = Unit.Point) { }
        public void PageColor(Color color) { }
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) { }
        /// <summary>
        /// Header and footer text is written once, at the point where the page handler calls them,
        /// whereas QuestPDF repeats them on every page; a page number inside them resolves to the
        /// printed page that line lands on.
        /// </summary>
        public IContainer Header() { text.NewLine(); return new Container(text); }
        public IContainer Content() { text.NewLine(); return new Container(text); }
        public IContainer Footer() { text.NewLine(); return new Container(text); }
    }

    public class ColumnDescriptor
    {
        private readonly DocumentText text;
        internal ColumnDescriptor(DocumentText text) => this.text = text;
        public void Spacing(float value) { }
        public IContainer Item() { text.NewLine(); return new Container(text); }
    }

    public class RowDescriptor
    {
        private readonly DocumentText text;
        internal RowDescriptor(DocumentText text) => this.text = text;
        public void Spacing(float value) { }
        public IContainer RelativeItem(float size = 1) => Item();
        public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Item();
        public IContainer ConstantColumn(float size) => Item();
        private IContainer Item() { text.Gap(); return new Container(text); }
    }

    public class GridDescriptor
    {
        private readonly DocumentText text;
        internal GridDescriptor(DocumentText text) => this.text = text;
        /// <summary>
        /// The column count is ignored here, so every grid item is appended to the current line and
        /// never wraps, whereas QuestPDF lays the items out in rows of that many columns.
        /// </summary>
        public void Columns(int value) { }
        public IContainer Item(int columns) { text.Gap(); return new Container(text); }
    }

    public class TableColumnsDefinitionDescriptor
    {
        internal int Count;
        public void RelativeColumn(float width = 1) => Count++;
        public void ConstantColumn(float width) => Count++;
    }

    public class TableCellDescriptor
    {
        private readonly DocumentText text;
        private readonly CellGrid grid;
        internal TableCellDescriptor(DocumentText text, int columns) { this.text = text; grid = new CellGrid { Columns = columns }; }
        public ITableCellContainer Cell() => grid.Cell(text);
    }

    public class TableDescriptor
    {
        private readonly DocumentText text;
        private readonly CellGrid grid = new();
        internal TableDescriptor(DocumentText text) => this.text = text;

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
        {
            var columns = new TableColumnsDefinitionDescriptor();
            handler(columns);
            grid.Columns = columns.Count;
        }

        /// <summary>
        /// QuestPDF repeats a table header on each page the table spans; here its cells are written
        /// once, on their own lines ahead of the body rows.
        /// </summary>
        public void Header(Action<TableCellDescriptor> handler) => Cells(handler);
        public void Footer(Action<TableCellDescriptor> handler) => Cells(handler);
        public ITableCellContainer Cell() => grid.Cell(text);

        private void Cells(Action<TableCellDescriptor> handler)
        {
            text.NewLine();
            handler(new TableCellDescriptor(text, grid.Columns));
            text.NewLine();
        }
    }

    public class TextDescriptor
    {
        private readonly DocumentText text;
        internal TextDescriptor(DocumentText text) => this.text = text;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) { }
        public TextSpanDescriptor Span(string? value) { text.Append(value); return new TextSpanDescriptor(); }
        public TextSpanDescriptor Line(string? value) { text.Append(value); text.EndLine(); return new TextSpanDescriptor(); }
        public TextPageNumberDescriptor CurrentPageNumber() { text.Append(DocumentText.PageNumber.ToString()); return new TextPageNumberDescriptor(); }
        public TextPageNumberDescriptor TotalPages() { text.Append(DocumentText.TotalPages.ToString()); return new TextPageNumberDescriptor(); }
    }

    public class TextSpanDescriptor { }
    public class TextPageNumberDescriptor : TextSpanDescriptor { }

    public class TextBlockDescriptor : TextSpanDescriptor
    {
        public TextBlockDescriptor AlignLeft() => this;
        public TextBlockDescriptor AlignCenter() => this;
        public TextBlockDescriptor AlignRight() => this;
    }

    public class ImageDescriptor
    {
        public ImageDescriptor FitArea() => this;
    }

    public class LineDescriptor
    {
        public LineDescriptor LineColor(Color color) => this;
    }

    public static class TextSpanExtensions
    {
        public static T FontSize<T>(this T span, float value) where T : TextSpanDescriptor => span;
        public static T FontColor<T>(this T span, Color color) where T : TextSpanDescriptor => span;
        public static T FontFamily<T>(this T span, string family) where T : TextSpanDescriptor => span;
        public static T SemiBold<T>(this T span) where T : TextSpanDescriptor => span;
        public static T Bold<T>(this T span) where T : TextSpanDescriptor => span;
        public static T ExtraBold<T>(this T span) where T : TextSpanDescriptor => span;
        public static T Italic<T>(this T span) where T : TextSpanDescriptor => span;
        public static T Underline<T>(this T span) where T : TextSpanDescriptor => span;
    }

    public static class ContainerExtensions
    {
        private static DocumentText Sink(IContainer container) => ((Container)container).Text;

        public static IContainer Padding(this IContainer container, float value, Unit unit = Unit.Point) => container;
        public static IContainer PaddingTop(this IContainer container, float value, Unit unit = Unit.Point) => container;
        public static IContainer PaddingBottom(this IContainer container, float value) => container;
        public static IContainer PaddingLeft(this IContainer container, float value) => container;
        public static IContainer PaddingRight(this IContainer container, float value) => container;
        public static IContainer PaddingVertical(this IContainer container, float value, Unit unit = Unit.Point) => container;
        public static IContainer PaddingHorizontal(this IContainer container, float value) => container;
        public static IContainer Border(this IContainer container, float value) => container;
        public static IContainer BorderTop(this IContainer container, float value, Unit unit = Unit.Point) => container;
        public static IContainer BorderBottom(this IContainer container, float value) => container;
        public static IContainer BorderLeft(this IContainer container, float value) => container;
        public static IContainer BorderRight(this IContainer container, float value) => container;
        public static IContainer BorderColor(this IContainer container, Color color) => container;
        public static IContainer Background(this IContainer container, Color color) => container;
        public static IContainer AlignLeft(this IContainer container) => container;
        public static IContainer AlignCenter(this IContainer container) => container;
        public static IContainer AlignRight(this IContainer container) => container;
        public static IContainer Width(this IContainer container, float value, Unit unit = Unit.Point) => container;
        public static IContainer Scale(this IContainer container, float factor) => container;
        public static IContainer ShowEntire(this IContainer container) => container;
        public static IContainer DefaultTextStyle(this IContainer container, Func<TextStyle, TextStyle> handler) => container;
        public static ITableCellContainer ColumnSpan(this ITableCellContainer cell, uint columns)
        {
            ((TableCell)cell).Grid.Next += (int)columns - 1;
            return cell;
        }

        public static IContainer Element(this IContainer container, Func<IContainer, IContainer> handler) => handler(container);
        public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

        public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
        {
            Sink(container).NewLine();
            handler(new ColumnDescriptor(Sink(container)));
            Sink(container).NewLine();
        }

        public static void Row(this IContainer container, Action<RowDescriptor> handler) => handler(new RowDescriptor(Sink(container)));
        public static void Grid(this IContainer container, Action<GridDescriptor> handler) => handler(new GridDescriptor(Sink(container)));

        public static void Table(this IContainer container, Action<TableDescriptor> handler)
        {
            Sink(container).NewLine();
            handler(new TableDescriptor(Sink(container)));
            Sink(container).NewLine();
        }

        public static TextBlockDescriptor Text(this IContainer container, string? text)
        {
            Sink(container).Append(text);
            return new TextBlockDescriptor();
        }

        public static void Text(this IContainer container, Action<TextDescriptor> handler) => handler(new TextDescriptor(Sink(container)));

        public static ImageDescriptor Image(this IContainer container, string filePath) => new();
        public static ImageDescriptor Image(this IContainer container, byte[] imageData) => new();
        public static ImageDescriptor Image(this IContainer container, string filePath, ImageScaling scaling) => new();
        public static LineDescriptor LineHorizontal(this IContainer container, float thickness) => new();
        public static void PageBreak(this IContainer container) => Sink(container).PageBreak();
    }
}
