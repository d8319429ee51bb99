using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalrarix.ViewModels.Tests;

/// <summary>
/// ViewModel pour un item observable MAN.OS (représenté par une CheckBox).
/// </summary>
public partial class ManosItemViewModel : ObservableObject
{
    /// <summary>
    /// Texte de l'item.
    /// </summary>
    public string Texte { get; set; } = string.Empty;

    /// <summary>
    /// Indique si l'item est coché.
    /// </summary>
    [ObservableProperty]
    private bool _isChecked;

    /// <summary>
    /// Indique si l'item est activé (false si désactivé par un conflit).
    /// </summary>
    [ObservableProperty]
    private bool _isEnabled = true;

    /// <summary>
    /// Nom de l'item en conflit (null si pas de conflit).
    /// </summary>
    public string? ConflictItemName { get; set; }
}
