/*
 * Supplies the layout and item visuals for a list of colors: items flow left to right and wrap,
 * and each item is drawn as a rounded square whose fill and tooltip come from the item's Hex and
 * Name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Jalrarix.Services;

namespace Jalrarix.Views.Settings;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Built once, so every call to the factory methods below returns this same template.
    /// </summary>
    private static readonly FuncTemplate<Panel?> ColorSwatchPanelTemplate = new(BuildColorSwatchPanel);

    private static readonly FuncDataTemplate<object> ColorSwatchTemplate = new((_, _) => BuildColorSwatch());

    private static FuncTemplate<Panel?> CreateColorItemsPanel() => ColorSwatchPanelTemplate;

    private static FuncDataTemplate<object> CreateColorItemTemplate() => ColorSwatchTemplate;

    private static Panel? BuildColorSwatchPanel()
    {
        return new WrapPanel
        {
            Orientation = Orientation.Horizontal
        };
    }

    private static Control BuildColorSwatch()
    {
        var swatch = new Border
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(5),
            Margin = new Thickness(3)
        };
        // Both paths are resolved against each item's DataContext when the template is applied.
        swatch.Bind(Border.BackgroundProperty, new Binding("Hex"));
        swatch.Bind(ToolTip.TipProperty, new Binding("Name"));
        return swatch;
    }
}
