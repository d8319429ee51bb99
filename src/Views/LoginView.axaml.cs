using Avalonia.Controls;

namespace Jalrarix.Views;

/// <summary>
/// Formulaire de connexion affiché dans LoginWindow
/// </summary>
public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }
}
