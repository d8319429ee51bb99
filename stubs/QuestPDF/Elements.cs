// Stand-in for QuestPDF (not served by the package registry): layout and drawing of the element tree
// built by Fluent.cs. Each element measures itself for a given width and draws into a given box,
// through PdfSharpCore with the DejaVu fonts installed on the machine.
using PdfSharpCore.Drawing;
using PdfSharpCore.Fonts;
using PdfSharpCore.Pdf;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public abstract class Element
    {
        /// <summary>Natural width (at most maxWidth) and height for that width.</summary>
        internal abstract (double W, double H) Measure(double maxWidth);
        internal abstract void Draw(Canvas canvas, double x, double y, double w, double h);
        internal Canvas Canvas => Renderer.Current!;
    }

    internal sealed class Canvas(XGraphics graphics, TextStyle defaultStyle)
    {
        public XGraphics G { get; } = graphics;
        public TextStyle DefaultStyle { get; } = defaultStyle;

        public static XColor ParseColor(string hex)
        {
            hex = hex.TrimStart('#');
            var argb = Convert.ToUInt32(hex, 16);
            return hex.Length == 8 ? XColor.FromArgb((int)argb) : XColor.FromArgb(255, (int)(argb >> 16) & 255, (int)(argb >> 8) & 255, (int)argb & 255);
        }
    }

    internal abstract class Decorator : Element
    {
        public readonly Container Inner = new();
        internal override (double W, double H) Measure(double maxWidth) => Inner.Measure(maxWidth);
        internal override void Draw(Canvas canvas, double x, double y, double w, double h) => Inner.Draw(canvas, x, y, w, h);
    }

    internal sealed class BackgroundElement(string color) : Decorator
    {
        internal override void Draw(Canvas canvas, double x, double y, double w, double h)
        {
            canvas.G.DrawRectangle(new XSolidBrush(Canvas.ParseColor(color)), x, y, w, h);
            base.Draw(canvas, x, y, w, h);
        }
    }

    internal sealed class BorderElement(float thickness) : Decorator
    {
        public string Color = "#000000";
        internal override void Draw(Canvas canvas, double x, double y, double w, double h)
        {
            base.Draw(canvas, x, y, w, h);
            canvas.G.DrawRectangle(new XPen(Canvas.ParseColor(Color), thickness), x, y, w, h);
        }
    }

    internal sealed class PaddingElement(double left, double top, double right, double bottom) : Decorator
    {
        internal override (double W, double H) Measure(double maxWidth)
        {
            var (w, h) = Inner.Measure(Math.Max(0, maxWidth - left - right));
            return (Math.Min(maxWidth, w + left + right), h + top + bottom);
        }

        internal override void Draw(Canvas canvas, double x, double y, double w, double h)
            => Inner.Draw(canvas, x + left, y + top, Math.Max(0, w - left - right), Math.Max(0, h - top - bottom));
    }

    /// <summary>Places the child at its natural width, left (0), centred (0.5) or right (1).</summary>
    internal sealed class AlignElement(double factor) : Decorator
    {
        internal override void Draw(Canvas canvas, double x, double y, double w, double h)
        {
            var (cw, ch) = Inner.Measure(w);
            Inner.Draw(canvas, x + (w - cw) * factor, y, cw, ch);
        }
    }

    internal sealed class SizeElement(double? width, double? height) : Decorator
    {
        internal override (double W, double H) Measure(double maxWidth)
        {
            var w = Math.Min(maxWidth, width ?? maxWidth);
            var (cw, ch) = Inner.Measure(w);
            return (width.HasValue ? w : cw, height ?? ch);
        }

        internal override void Draw(Canvas canvas, double x, double y, double w, double h)
            => Inner.Draw(canvas, x, y, width.HasValue ? Math.Min(w, width.Value) : w, height ?? h);
    }

    internal sealed class ColumnElement : Element
    {
        public readonly List<Container> Items = new();
        public double Spacing;

        internal override (double W, double H) Measure(double maxWidth)
        {
            var sizes = Items.Select(i => i.Measure(maxWidth)).ToList();
            return sizes.Count == 0 ? (0, 0)
                : (sizes.Max(s => s.W), sizes.Sum(s => s.H) + Spacing * (sizes.Count - 1));
        }

        internal override void Draw(Canvas canvas, double x, double y, double w, double h)
        {
            foreach (var item in Items)
            {
                var ih = item.Measure(w).H;
                item.Draw(canvas, x, y, w, ih);
                y += ih + Spacing;
            }
        }
    }

    internal sealed class RowElement : Element
    {
        public readonly List<(Container Item, double? Constant, double Relative)> Items = new();

        private double[] Widths(double width)
        {
            var free = Math.Max(0, width - Items.Sum(i => i.Constant ?? 0));
            var total = Items.Sum(i => i.Constant.HasValue ? 0 : i.Relative);
            return Items.Select(i => i.Constant ?? (total > 0 ? free * i.Relative / total : 0)).ToArray();
        }

        internal override (double W, double H) Measure(double maxWidth)
        {
            var widths = Widths(maxWidth);
            var height = Items.Select((i, n) => i.Item.Measure(widths[n]).H).DefaultIfEmpty(0).Max();
            var natural = Items.Any(i => !i.Constant.HasValue) ? maxWidth : Math.Min(maxWidth, widths.Sum());
            return (natural, height);
        }

        internal override void Draw(Canvas canvas, double x, double y, double w, double h)
        {
            var widths = Widths(w);
            for (var n = 0; n < Items.Count; n++)
            {
                Items[n].Item.Draw(canvas, x, y, widths[n], h);
                x += widths[n];
            }
        }
    }

    /// <summary>
    /// The header rows are drawn once, above the body rows. QuestPDF repeats a table's header on
    /// each page the table runs onto. That cannot happen here, because this stub never splits a
    /// table across pages.
    /// </summary>
    internal sealed class TableElement : Element
    {
        public readonly List<float> Columns = new();
        public readonly List<Container> HeaderCells = new();
        public readonly List<Container> Cells = new();

        private IEnumerable<List<Container>> Rows()
            => HeaderCells.Chunk(Columns.Count).Concat(Cells.Chunk(Columns.Count)).Select(r => r.ToList());

        private double[] Widths(double width) => Columns.Select(c => width * c / Columns.Sum()).ToArray();

        internal override (double W, double H) Measure(double maxWidth)
        {
            var widths = Widths(maxWidth);
            return (maxWidth, Rows().Sum(r => r.Select((c, n) => c.Measure(widths[n]).H).Max()));
        }

        internal override void Draw(Canvas canvas, double x, double y, double w, double h)
        {
            var widths = Widths(w);
            foreach (var row in Rows())
            {
                var rh = row.Select((c, n) => c.Measure(widths[n]).H).Max();
                var cx = x;
                for (var n = 0; n < row.Count; n++)
                {
                    row[n].Draw(canvas, cx, y, widths[n], rh);
                    cx += widths[n];
                }
                y += rh;
            }
        }
    }

    internal sealed class LineElement(float thickness) : Element
    {
        public string Color = "#000000";
        internal override (double W, double H) Measure(double maxWidth) => (maxWidth, thickness);
        internal override void Draw(Canvas canvas, double x, double y, double w, double h)
            => canvas.G.DrawLine(new XPen(Canvas.ParseColor(Color), thickness), x, y + thickness / 2, x + w, y + thickness / 2);
    }

    internal sealed class ImageElement(byte[] data) : Element
    {
        private XImage? _image;
        private XImage Image => _image ??= XImage.FromStream(() => new MemoryStream(data));

        internal override (double W, double H) Measure(double maxWidth)
            => (maxWidth, maxWidth * Image.PixelHeight / Math.Max(1, Image.PixelWidth));

        /// <summary>FitArea: the largest size with the image's proportions that fits the box.</summary>
        internal override void Draw(Canvas canvas, double x, double y, double w, double h)
        {
            var scale = Math.Min(w / Image.PixelWidth, h / Image.PixelHeight);
            canvas.G.DrawImage(Image, x, y, Image.PixelWidth * scale, Image.PixelHeight * scale);
        }
    }

    /// <summary>Text made of styled spans, wrapped at spaces to the available width.</summary>
    internal sealed class TextElement : Element
    {
        private readonly List<(string Text, TextSpanDescriptor Span)> _spans = new();

        public TextSpanDescriptor AddSpan(string text)
        {
            var span = new TextSpanDescriptor();
            _spans.Add((text, span));
            return span;
        }

        private sealed record Piece(string Text, XFont Font, XColor Color, double Width);

        private List<List<Piece>> Lines(Canvas canvas, double maxWidth)
        {
            var lines = new List<List<Piece>> { new() };
            double used = 0;
            foreach (var (text, span) in _spans)
            {
                var style = span.Style.Over(canvas.DefaultStyle);
                var fontStyle = (style.IsBold == true ? XFontStyle.Bold : XFontStyle.Regular) | (style.IsItalic == true ? XFontStyle.Italic : XFontStyle.Regular);
                var font = new XFont(Renderer.FontFamily, style.Size ?? 12, fontStyle, new XPdfFontOptions(PdfFontEncoding.Unicode));
                var color = Canvas.ParseColor(style.Color ?? "#000000");
                // Only runs of spaces separate the tokens, so a newline inside the text starts no
                // new line and is handed to DrawString as part of a token. QuestPDF starts a new
                // line at each newline.
                foreach (var token in System.Text.RegularExpressions.Regex.Split(text, "( +)").Where(t => t.Length > 0))
                {
                    var width = canvas.G.MeasureString(token, font).Width;
                    var blank = token.Trim(' ').Length == 0;
                    if (used + width > maxWidth && used > 0 && !blank)
                    {
                        lines.Add(new());
                        used = 0;
                    }
                    if (blank && used == 0 && lines.Count > 1) continue;
                    lines[^1].Add(new Piece(token, font, color, width));
                    used += width;
                }
            }
            return lines;
        }

        private static double LineHeight(List<Piece> line) => line.Count == 0 ? 0 : line.Max(p => p.Font.Size) * 1.2;

        internal override (double W, double H) Measure(double maxWidth)
        {
            var lines = Lines(Canvas, maxWidth);
            return (Math.Min(maxWidth, lines.Max(l => l.Sum(p => p.Width))), lines.Sum(LineHeight));
        }

        internal override void Draw(Canvas canvas, double x, double y, double w, double h)
        {
            foreach (var line in Lines(canvas, w + 0.01))
            {
                var size = line.Count == 0 ? 0 : line.Max(p => p.Font.Size);
                var px = x;
                foreach (var piece in line)
                {
                    canvas.G.DrawString(piece.Text, piece.Font, new XSolidBrush(piece.Color), px, y + size * 0.95, XStringFormats.BaseLineLeft);
                    px += piece.Width;
                }
                y += LineHeight(line);
            }
        }
    }

    /// <summary>Pages: footer at the bottom of each page; items of a top-level content column flow onto new pages.</summary>
    internal static class Renderer
    {
        public const string FontFamily = "DejaVu Sans";
        [ThreadStatic] public static Canvas? Current;

        static Renderer()
        {
            if (GlobalFontSettings.FontResolver is not DejaVuFontResolver)
                GlobalFontSettings.FontResolver = new DejaVuFontResolver();
        }

        public static byte[] Render(List<PageDescriptor> pages)
        {
            using var document = new PdfDocument();
            foreach (var descriptor in pages)
            {
                var m = descriptor.MarginPoints;
                var width = descriptor.PageSize.Width - 2 * m;
                XGraphics? graphics = null;
                double footerHeight = 0;

                void NewPage()
                {
                    graphics?.Dispose();
                    var page = document.AddPage();
                    page.Width = XUnit.FromPoint(descriptor.PageSize.Width);
                    page.Height = XUnit.FromPoint(descriptor.PageSize.Height);
                    graphics = XGraphics.FromPdfPage(page);
                    Current = new Canvas(graphics, descriptor.DefaultStyle);
                    footerHeight = descriptor.FooterSlot.Measure(width).H;
                    descriptor.FooterSlot.Draw(Current, m, descriptor.PageSize.Height - m - footerHeight, width, footerHeight);
                }

                NewPage();
                var bottom = descriptor.PageSize.Height - m - footerHeight;
                // Only the items of a column that is the content slot's direct child flow across
                // pages here. Any other content is drawn once into the first page's content box,
                // and whatever does not fit runs past it. QuestPDF pages all content.
                if (descriptor.ContentSlot.Child is ColumnElement column)
                {
                    var y = (double)m;
                    foreach (var item in column.Items)
                    {
                        var h = item.Measure(width).H;
                        // An item moves to a new page as a whole, and an item taller than the
                        // space left on an empty page is still drawn and runs past the footer.
                        // QuestPDF splits items such as long text or a table across pages.
                        if (y + h > bottom && y > m)
                        {
                            NewPage();
                            y = m;
                        }
                        item.Draw(Current!, m, y, width, h);
                        y += h + column.Spacing;
                    }
                }
                else
                {
                    descriptor.ContentSlot.Draw(Current!, m, m, width, bottom - m);
                }
                graphics?.Dispose();
            }

            Current = null;
            using var stream = new MemoryStream();
            document.Save(stream, false);
            return stream.ToArray();
        }
    }

    /// <summary>Finds the DejaVu Sans faces installed on the machine (PdfSharpCore has no system font lookup of its own here).</summary>
    internal sealed class DejaVuFontResolver : IFontResolver
    {
        private const string Directory = "/usr/share/fonts/truetype/dejavu";

        public string DefaultFontName => Renderer.FontFamily;

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            => new((isBold, isItalic) switch
            {
                (true, true) => "DejaVuSans-BoldOblique",
                (true, false) => "DejaVuSans-Bold",
                (false, true) => "DejaVuSans-Oblique",
                _ => "DejaVuSans"
            });

        public byte[] GetFont(string faceName) => File.ReadAllBytes(Path.Combine(Directory, faceName + ".ttf"));
    }
}
