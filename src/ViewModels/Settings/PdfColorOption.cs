/*
 * Immutable pairing of a display name with a hex color string for one PDF color choice.
 */
using Avalonia.Media;

namespace Jalrarix.ViewModels.Settings;

public sealed class PdfColorOption
{
    public string Name { get; }
    public string Hex { get; }

    public PdfColorOption(string name, string hex)
    {
        Name = name;
        Hex = hex;
    }
}
