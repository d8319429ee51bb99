/*
 * Hosts the Beery visual test form: it fits itself to the screen on opening, saves through its
 * view model before closing, or closes straight away on cancel.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.Logging;
using Jalrarix.Helpers;
using Jalrarix.ViewModels.Tests;

namespace Jalrarix.Views.Tests.Windows;

/// <summary>
/// Fenetre de test Beery Developpement Visuo-Moteur
/// </summary>
public partial class BeeryVisualTestWindow : Window
{
    private readonly ILogger<BeeryVisualTestWindow> _logger;

    public BeeryVisualTestWindow()
    {
        InitializeComponent();
        _logger = App.GetService<ILogger<BeeryVisualTestWindow>>();
        _logger.LogInformation("BeeryVisualTestWindow initialisee");
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        WindowSizeHelper.AdaptToScreen(this, 0.95, 0.9);
    }

    [SuppressMessage("Style", "VSTHRD100:Avoid async void methods", Justification = "Event handler")]
    private async void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        // If DataContext is not a BeeryVisualTestViewModel, the click does nothing and the window
        // stays open.
        if (DataContext is BeeryVisualTestViewModel vm)
        {
            // Awaited so the window closes only after saving finishes; if the save throws, Close
            // is never reached.
            await vm.SaveCommand.ExecuteAsync(null);
            _logger.LogInformation("Beery Visual sauvegarde - fermeture fenetre");
            Close();
        }
    }

    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        _logger.LogInformation("Annulation Beery Visual");
        // Closes without touching the view model, so nothing is saved.
        Close();
    }
}
