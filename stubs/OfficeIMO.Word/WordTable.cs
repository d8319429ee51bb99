// Stand-in for OfficeIMO.Word's WordTable, row and cell (the package is not served here): an OpenXml
// table with widths and cell paragraphs. WordExportService reads the private field _table by reflection.
using DocumentFormat.OpenXml.Wordprocessing;

namespace OfficeIMO.Word;

public enum WordTableStyle { TableGrid }

public sealed class WordTable
{
    private readonly Table _table;
    private readonly TableProperties _properties;

    internal WordTable(Table table, int rows, int cols, WordTableStyle style)
    {
        _table = table;
        _properties = new TableProperties { TableWidth = new TableWidth { Width = "0", Type = TableWidthUnitValues.Auto } };
        // TableGrid is written here as direct single borders in the table properties, and it is
        // the only style this stub offers. OfficeIMO instead puts a reference to a named table
        // style on the table and offers many styles.
        if (style == WordTableStyle.TableGrid)
        {
            // Quadrillage simple, comme le style « Table Grid » de Word
            _properties.TableBorders = new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 4 },
                new LeftBorder { Val = BorderValues.Single, Size = 4 },
                new BottomBorder { Val = BorderValues.Single, Size = 4 },
                new RightBorder { Val = BorderValues.Single, Size = 4 },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4 },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4 });
        }
        _table.Append(_properties, new TableGrid(Enumerable.Range(0, cols).Select(_ => new GridColumn())));
        for (int r = 0; r < rows; r++)
            Rows.Add(new WordTableRow(_table.AppendChild(new TableRow()), cols));
    }

    public List<WordTableRow> Rows { get; } = new();

    public TableRowAlignmentValues Alignment
    {
        get => _properties.TableJustification?.Val?.Value ?? TableRowAlignmentValues.Left;
        set => _properties.TableJustification = new TableJustification { Val = value };
    }

    public int Width
    {
        get => int.TryParse(_properties.TableWidth?.Width?.Value, out var w) ? w : 0;
        set => _properties.TableWidth!.Width = value.ToString();
    }

    public TableWidthUnitValues WidthType
    {
        get => _properties.TableWidth?.Type?.Value ?? TableWidthUnitValues.Auto;
        set => _properties.TableWidth!.Type = value;
    }
}

public sealed class WordTableRow
{
    internal WordTableRow(TableRow row, int cols)
    {
        for (int c = 0; c < cols; c++)
            Cells.Add(new WordTableCell(row.AppendChild(new TableCell())));
    }

    public List<WordTableCell> Cells { get; } = new();
}

public sealed class WordTableCell
{
    private readonly TableCell _cell;
    private readonly TableCellWidth _width = new() { Width = "0", Type = TableWidthUnitValues.Auto };

    internal WordTableCell(TableCell cell)
    {
        _cell = cell;
        _cell.Append(new TableCellProperties(_width));
        // Une cellule Word contient toujours au moins un paragraphe
        AddParagraph();
    }

    public List<WordParagraph> Paragraphs { get; } = new();

    public WordParagraph AddParagraph(string text = "")
    {
        var paragraph = new WordParagraph(_cell.AppendChild(new Paragraph()));
        if (text.Length > 0) paragraph.Text = text;
        Paragraphs.Add(paragraph);
        return paragraph;
    }

    public int Width
    {
        get => int.TryParse(_width.Width?.Value, out var w) ? w : 0;
        set => _width.Width = value.ToString();
    }

    public TableWidthUnitValues WidthType
    {
        get => _width.Type?.Value ?? TableWidthUnitValues.Auto;
        set => _width.Type = value;
    }
}
