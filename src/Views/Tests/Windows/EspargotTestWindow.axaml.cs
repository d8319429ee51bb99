/*
 * Code-behind for a window that displays an already-initialised test view model, fits itself to
 * the screen on opening, and closes after saving or cancelling; SetViewModel must supply the
 * DataContext first.
 */
using System;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Microsoft.Extensions.Logging;
using Jalrarix.ViewModels.Tests;

namespace Jalrarix.Views.Tests.Windows;

public partial class EspargotTestWindow : Window
{
    private readonly ILogger<EspargotTestWindow> _logger;

    public EspargotTestWindow()
    {
        InitializeComponent();
        _logger = App.GetService<ILogger<EspargotTestWindow>>();
        _logger.LogInformation("✅ EspargotTestWindow initialisée");
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Sizing waits until the window has opened, then scales it to 0.95 and 0.9 of the screen.
        Helpers.WindowSizeHelper.AdaptToScreen(this, 0.95, 0.9);
    }

    public void SetViewModel(EspargotTestViewModel viewModel)
    {
        // The caller (AssessmentDetailWindow) has already awaited InitializeAsync.
        this.DataContext = viewModel;
        
        _logger.LogInformation("📋 ViewModel LESPARGOT initialisé");
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // Without a view model set, the click does nothing and the window stays open.
        if (DataContext is EspargotTestViewModel viewModel)
        {
            await viewModel.SaveCommand.ExecuteAsync(null);
            _logger.LogInformation("💾 LESPARGOT sauvegardé - fermeture fenêtre");
            // Close runs only after the save task finishes; if saving throws, the exception leaves
            // before Close and the window stays open.
            Close();
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        _logger.LogInformation("🚫 Annulation LESPARGOT");
        // Closes without calling the view model, so nothing is saved here.
        Close();
    }
}
