using System;
using Avalonia.Controls;
using Jalrarix.Helpers;
using Jalrarix.ViewModels;

namespace Jalrarix.Views;

/// <summary>
/// Fenêtre de connexion dédiée à l'écran de login.
/// </summary>
public partial class LoginWindow : Window
{
    private bool _loginSucceeded;

    public LoginWindow()
    {
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        WindowSizeHelper.AdaptToScreen(this, 0.95, 0.9);
    }

    /// <summary>
    /// Retourne true si la connexion a reussi.
    /// </summary>
    public bool LoginSucceeded => _loginSucceeded;

    /// <summary>
    /// Injecte le viewmodel de connexion dans la fenetre.
    /// </summary>
    public void SetViewModel(LoginViewModel viewModel)
    {
        DataContext = viewModel;
        viewModel.LoginSucceeded += OnLoginSucceeded;
    }

    private void OnLoginSucceeded(object? sender, EventArgs e)
    {
        // Set before Close so LoginSucceeded is already true when the caller checks it after the
        // window closes.
        _loginSucceeded = true;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        if (DataContext is LoginViewModel vm)
        {
            // Detach so the view model no longer references this closed window; this only works
            // while DataContext still holds that view model.
            vm.LoginSucceeded -= OnLoginSucceeded;
        }
        base.OnClosed(e);
    }
}
