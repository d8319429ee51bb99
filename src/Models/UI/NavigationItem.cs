namespace Jalrarix.Models.UI;

/// <summary>
/// Entrée du menu latéral
/// </summary>
public class NavigationItem
{
    public string Id { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Icon { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
}
