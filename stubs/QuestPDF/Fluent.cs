// Stand-in for QuestPDF (not served by the package registry): the fluent API of QuestPDF.Fluent that
// Jalrarix's PdfService calls (document, page, containers, column, row, table, text, image, line).
// Calls build a small element tree (Elements.cs) which is laid out and drawn through PdfSharpCore.
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public class Document
    {
        private readonly List<PageDescriptor> _pages = new();

        public static Document Create(Action<IDocumentContainer> handler)
        {
            var document = new Document();
            handler(new DocumentContainer(document));
            return document;
        }

        /// <summary>
        /// QuestPDF refuses to generate a document until Settings.License is set, but this stub
        /// never reads that setting.
        /// </summary>
        public byte[] GeneratePdf() => Renderer.Render(_pages);

        private sealed class DocumentContainer(Document document) : IDocumentContainer
        {
            public void Page(Action<PageDescriptor> handler)
            {
                var page = new PageDescriptor();
                handler(page);
                document._pages.Add(page);
            }
        }
    }

    public class PageDescriptor
    {
        internal PageSize PageSize = PageSizes.A4;
        internal float MarginPoints;
        internal TextStyle DefaultStyle = new() { Size = 12, IsBold = false, IsItalic = false, Color = "#000000" };
        internal readonly Container FooterSlot = new();
        internal readonly Container ContentSlot = new();

        public void Size(PageSize size) => PageSize = size;

        public void Margin(float value, Unit unit = Unit.Point) => MarginPoints = value * unit switch
        {
            Unit.Millimetre => 72f / 25.4f,
            Unit.Centimetre => 72f / 2.54f,
            Unit.Inch => 72f,
            _ => 1f
        };

        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => DefaultStyle = handler(new TextStyle()).Over(DefaultStyle);

        public Container Footer() => FooterSlot;
        public Container Content() => ContentSlot;
    }

    /// <summary>A slot in the tree: layout calls fill it, decorators wrap it and return the inner slot.</summary>
    public class Container : Element
    {
        internal Element? Child;
        internal Element? Owner;

        private Container Wrap(Decorator decorator)
        {
            Child = decorator;
            decorator.Inner.Owner = decorator;
            return decorator.Inner;
        }

        /// <summary>
        /// Each layout call here, like Wrap, replaces any child the slot already has without
        /// complaint. QuestPDF throws when a second child is given to one container.
        /// </summary>
        public void Column(Action<ColumnDescriptor> handler) { var c = new ColumnDescriptor(); handler(c); Child = c.Element; }
        public void Row(Action<RowDescriptor> handler) { var r = new RowDescriptor(); handler(r); Child = r.Element; }
        public void Table(Action<TableDescriptor> handler) { var t = new TableDescriptor(); handler(t); Child = t.Element; }

        public TextSpanDescriptor Text(string text)
        {
            var element = new TextElement();
            Child = element;
            return element.AddSpan(text);
        }

        public void Text(Action<TextDescriptor> handler)
        {
            var element = new TextElement();
            handler(new TextDescriptor(element));
            Child = element;
        }

        /// <summary>
        /// Images here are always drawn with FitArea scaling, whether or not FitArea is called on
        /// the returned descriptor, though Measure sizes them to the full width. QuestPDF scales an
        /// image to the available width unless FitArea or another mode is chosen.
        /// </summary>
        public ImageDescriptor Image(byte[] imageData) { var i = new ImageElement(imageData); Child = i; return new ImageDescriptor(); }

        public LineDescriptor LineHorizontal(float thickness) { var l = new LineElement(thickness); Child = l; return new LineDescriptor(l); }

        public Container Background(string color) => Wrap(new BackgroundElement(color));
        public Container Padding(float value) => Wrap(new PaddingElement(value, value, value, value));
        public Container PaddingTop(float value) => Wrap(new PaddingElement(0, value, 0, 0));
        public Container PaddingVertical(float value) => Wrap(new PaddingElement(0, value, 0, value));
        public Container PaddingHorizontal(float value) => Wrap(new PaddingElement(value, 0, value, 0));
        public Container AlignLeft() => Wrap(new AlignElement(0));
        public Container AlignCenter() => Wrap(new AlignElement(0.5));
        public Container AlignRight() => Wrap(new AlignElement(1));
        public Container Border(float thickness) => Wrap(new BorderElement(thickness));
        public Container Width(float width) => Wrap(new SizeElement(width, null));
        public Container Height(float height) => Wrap(new SizeElement(null, height));

        /// <summary>Sets the colour of the border this slot sits in (Border(...).BorderColor(...)).</summary>
        public Container BorderColor(string color)
        {
            if (Owner is BorderElement border) border.Color = color;
            return this;
        }

        internal override (double W, double H) Measure(double maxWidth) => Child?.Measure(maxWidth) ?? (0, 0);
        internal override void Draw(Canvas canvas, double x, double y, double w, double h) => Child?.Draw(canvas, x, y, w, h);
    }

    public class ColumnDescriptor
    {
        internal readonly ColumnElement Element = new();
        public void Spacing(float value) => Element.Spacing = value;
        public Container Item() { var c = new Container(); Element.Items.Add(c); return c; }
    }

    public class RowDescriptor
    {
        internal readonly RowElement Element = new();
        public Container RelativeItem(float size = 1) { var c = new Container(); Element.Items.Add((c, null, size)); return c; }
        public Container ConstantItem(float size) { var c = new Container(); Element.Items.Add((c, size, 0)); return c; }
    }

    public class TableDescriptor
    {
        internal readonly TableElement Element = new();
        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(new TableColumnsDefinitionDescriptor(Element));
        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Element.HeaderCells));
        public Container Cell() { var c = new Container(); Element.Cells.Add(c); return c; }
    }

    public class TableColumnsDefinitionDescriptor
    {
        private readonly TableElement _table;
        internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;
        public void RelativeColumn(float size = 1) => _table.Columns.Add(size);
    }

    public class TableCellDescriptor
    {
        private readonly List<Container> _cells;
        internal TableCellDescriptor(List<Container> cells) => _cells = cells;
        public Container Cell() { var c = new Container(); _cells.Add(c); return c; }
    }

    public class TextDescriptor
    {
        private readonly TextElement _element;
        internal TextDescriptor(TextElement element) => _element = element;
        public TextSpanDescriptor Span(string text) => _element.AddSpan(text);
    }

    public class TextSpanDescriptor
    {
        internal readonly TextStyle Style = new();
        public TextSpanDescriptor FontSize(float value) { Style.Size = value; return this; }
        public TextSpanDescriptor Bold() { Style.IsBold = true; return this; }
        public TextSpanDescriptor Italic() { Style.IsItalic = true; return this; }
        public TextSpanDescriptor FontColor(string color) { Style.Color = color; return this; }
    }

    public class ImageDescriptor
    {
        /// <summary>The image is scaled, keeping its proportions, to fit the space it is given.</summary>
        public ImageDescriptor FitArea() => this;
    }

    public class LineDescriptor
    {
        private readonly LineElement _line;
        internal LineDescriptor(LineElement line) => _line = line;
        public LineDescriptor LineColor(string color) { _line.Color = color; return this; }
    }
}
