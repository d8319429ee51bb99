// Stand-in for QuestPDF (not served by the package registry): the types of QuestPDF.Infrastructure,
// QuestPDF.Helpers and QuestPDF.Settings that Jalrarix uses (PdfService, App.axaml.cs). Drawn through PdfSharpCore.
namespace QuestPDF.Infrastructure
{
    public enum Unit { Point, Millimetre, Centimetre, Inch }

    public enum LicenseType { Community, Professional, Enterprise }

    public interface IDocumentContainer
    {
        void Page(Action<QuestPDF.Fluent.PageDescriptor> handler);
    }

    /// <summary>Text style: size, weight, slant and colour; a null member inherits the default style.</summary>
    public class TextStyle
    {
        internal float? Size;
        internal bool? IsBold;
        internal bool? IsItalic;
        internal string? Color;

        public TextStyle FontSize(float value) { Size = value; return this; }

        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size,
            IsBold = IsBold ?? parent.IsBold,
            IsItalic = IsItalic ?? parent.IsItalic,
            Color = Color ?? parent.Color
        };
    }
}

namespace QuestPDF.Helpers
{
    public class PageSize
    {
        public float Width { get; }
        public float Height { get; }
        public PageSize(float width, float height) { Width = width; Height = height; }
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.4f, 842f);
    }

    public static class Colors
    {
        public const string White = "#FFFFFF";
    }
}

namespace QuestPDF
{
    public static class Settings
    {
        public static QuestPDF.Infrastructure.LicenseType? License { get; set; }
    }
}
