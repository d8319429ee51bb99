// Stand-in for OfficeIMO.Word's WordParagraph (the package is not served here): text and run
// formatting of one OpenXml paragraph. WordExportService reads the private field _paragraph by reflection.
using DocumentFormat.OpenXml.Wordprocessing;
using ImageColor = SixLabors.ImageSharp.Color;

namespace OfficeIMO.Word;

public sealed class WordParagraph
{
    private readonly Paragraph _paragraph;

    internal WordParagraph(Paragraph paragraph) => _paragraph = paragraph;

    internal ParagraphProperties Properties =>
        _paragraph.ParagraphProperties ??= new ParagraphProperties();

    // Propriétés du texte : une seule série (run) par paragraphe, créée à la demande
    private RunProperties Format
    {
        get
        {
            var run = _paragraph.GetFirstChild<Run>() ?? _paragraph.AppendChild(new Run());
            return run.RunProperties ??= new RunProperties();
        }
    }

    /// <summary>Texte du paragraphe ; les sauts de ligne deviennent des retours à la ligne Word.</summary>
    public string Text
    {
        get => string.Join("\n", _paragraph.Descendants<Text>().Select(t => t.Text));
        set
        {
            var run = _paragraph.GetFirstChild<Run>() ?? _paragraph.AppendChild(new Run());
            foreach (var child in run.ChildElements.Where(c => c is not RunProperties).ToList())
                child.Remove();
            var lines = (value ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0) run.AppendChild(new Break());
                run.AppendChild(new Text(lines[i]) { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve });
            }
        }
    }

    public bool Bold
    {
        get => Format.Bold != null;
        set => Format.Bold = value ? new Bold() : null;
    }

    public bool Italic
    {
        get => Format.Italic != null;
        set => Format.Italic = value ? new Italic() : null;
    }

    /// <summary>Taille en points (stockée en demi-points).</summary>
    public int? FontSize
    {
        get => Format.FontSize?.Val?.Value is { } v ? int.Parse(v) / 2 : null;
        set => Format.FontSize = value is { } size ? new FontSize { Val = (size * 2).ToString() } : null;
    }

    public ImageColor? Color
    {
        get => Format.Color?.Val?.Value is { } hex ? ImageColor.ParseHex(hex) : null;
        set => Format.Color = value is { } c ? new Color { Val = c.ToHex()[..6] } : null;
    }

    public JustificationValues ParagraphAlignment
    {
        get => Properties.Justification?.Val?.Value ?? JustificationValues.Left;
        set => Properties.Justification = new Justification { Val = value };
    }
}
