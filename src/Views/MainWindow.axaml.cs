/*
 * Main desktop window: after it opens it resizes itself against the screen through a helper, its
 * quit handler shuts down the desktop application lifetime, and two click handlers each build a
 * fixed-size 600 by 400 window with centered text and show it modally, owned by this window.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Jalrarix.Helpers;
using Microsoft.Extensions.Logging;

using System;

namespace Jalrarix.Views;

/// <summary>
/// Main window of the application.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // This runs after base.OnOpened, so the window has already opened when the helper resizes
        // it with these two factors.
        WindowSizeHelper.AdaptToScreen(this, 0.95, 0.9);
    }

    private void OnQuitClicked(object? sender, EventArgs e)
    {
        // If there is no current application or its lifetime is not the classic desktop kind, the
        // pattern fails and the click does nothing.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // Exit code 0 is passed to the lifetime.
            lifetime.Shutdown(0);
        }
    }

    private async void OnCustomFieldsClicked(object? sender, EventArgs e)
    {
        // Ouvrir fenêtre de gestion des champs personnalisés
        var dialog = new Window
        {
            Title = "Champs personnalisés",
            Width = 600,
            Height = 400
        };

        // Temporaire: Message simple
        var content = new TextBlock
        {
            Text = "Gestion des champs personnalisés - À implémenter",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        dialog.Content = content;
        // The modal dialog blocks input to this owner window until it closes; the handler returns
        // to the caller at this await.
        await dialog.ShowDialog(this);
    }

    private async void OnAccountClicked(object? sender, EventArgs e)
    {
        // Ouvrir fenêtre de gestion du compte
        var dialog = new Window
        {
            Title = "Compte",
            Width = 600,
            Height = 400
        };

        // Temporaire: Message simple
        var content = new TextBlock
        {
            Text = "Gestion du compte - À implémenter",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        dialog.Content = content;
        await dialog.ShowDialog(this);
    }
}
