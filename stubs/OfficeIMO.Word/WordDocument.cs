// Stand-in for OfficeIMO.Word's WordDocument (the package is not served here): only the members
// Jalrarix's WordExportService calls, writing a real .docx through DocumentFormat.OpenXml.
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace OfficeIMO.Word;

/// <summary>
/// Only Bulleted exists here, and AddList ignores the style and always builds bullets. OfficeIMO's
/// WordListStyle also offers numbered and heading styles.
/// </summary>
public enum WordListStyle { Bulleted }

public sealed class WordDocument : IDisposable
{
    private readonly WordprocessingDocument _document;
    private readonly Body _body;

    private WordDocument(WordprocessingDocument document)
    {
        _document = document;
        var main = document.AddMainDocumentPart();
        main.Document = new Document(_body = new Body());
        // Page A4, marges de 1 cm (largeur utile 10772 Dxa)
        _body.Append(new SectionProperties(
            new PageSize { Width = 11906, Height = 16838 },
            new PageMargin { Top = 567, Bottom = 567, Left = 567, Right = 567, Header = 567, Footer = 567 }));
    }

    /// <summary>Crée un document vide à l'emplacement donné (le modèle intégré d'OfficeIMO n'est pas repris).</summary>
    public static WordDocument Create(string path, bool createFromTemplate = false)
        => new(WordprocessingDocument.Create(path, WordprocessingDocumentType.Document));

    private T Add<T>(T element) where T : OpenXmlElement
    {
        _body.InsertBefore(element, _body.GetFirstChild<SectionProperties>());
        return element;
    }

    public WordParagraph AddParagraph(string text = "")
    {
        var paragraph = new WordParagraph(Add(new Paragraph()));
        if (text.Length > 0) paragraph.Text = text;
        return paragraph;
    }

    public void AddPageBreak() => Add(new Paragraph(new Run(new Break { Type = BreakValues.Page })));

    public WordTable AddTable(int rows, int cols, WordTableStyle style) => new(Add(new Table()), rows, cols, style);

    public WordList AddList(WordListStyle style)
    {
        var main = _document.MainDocumentPart!;
        var numbering = main.NumberingDefinitionsPart ?? main.AddNewPart<NumberingDefinitionsPart>();
        if (numbering.Numbering == null)
        {
            // Une définition à puces (niveaux 0 à 2), partagée par toutes les listes
            var abstractNum = new AbstractNum { AbstractNumberId = 0 };
            string[] bullets = ["•", "◦", "▪"];
            for (int level = 0; level < bullets.Length; level++)
                abstractNum.Append(new Level(
                    new NumberingFormat { Val = NumberFormatValues.Bullet },
                    new LevelText { Val = bullets[level] },
                    new PreviousParagraphProperties(new Indentation { Left = (720 * (level + 1)).ToString(), Hanging = "360" }))
                { LevelIndex = level });
            numbering.Numbering = new Numbering(abstractNum,
                new NumberingInstance(new AbstractNumId { Val = 0 }) { NumberID = 1 });
        }
        return new WordList(this, 1);
    }

    internal WordParagraph AddListItem(string text, int level, int numberId)
    {
        var paragraph = AddParagraph(text);
        paragraph.Properties.NumberingProperties = new NumberingProperties(
            new NumberingLevelReference { Val = level }, new NumberingId { Val = numberId });
        return paragraph;
    }

    public void Save() => _document.Save();

    public void Dispose() => _document.Dispose();
}

public sealed class WordList
{
    private readonly WordDocument _document;
    private readonly int _numberId;

    internal WordList(WordDocument document, int numberId)
    {
        _document = document;
        _numberId = numberId;
    }

    public WordParagraph AddItem(string text, int level = 0) => _document.AddListItem(text, level, _numberId);
}
