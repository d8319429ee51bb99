/*
 * Hosts the MAN.OS test form in a window: it pulls its logger from the app's service provider when
 * built, adapts its size to the screen once opened, and closes either after the view model's save
 * command finishes or at once on cancel.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Interactivity;
using Jalrarix.ViewModels.Tests;
using Microsoft.Extensions.Logging;
 
namespace Jalrarix.Views.Tests.Windows;
 
/// <summary>
/// Fenêtre de test MAN.OS (Manipulation des Outils Scolaires).
/// </summary>
public partial class ManosTestWindow : Window
{
    private readonly ILogger<ManosTestWindow> _logger;
 
    public ManosTestWindow()
    {
        InitializeComponent();
        _logger = App.GetService<ILogger<ManosTestWindow>>();
        _logger.LogInformation("✅ ManosTestWindow initialisee");
    }
 
    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        Helpers.WindowSizeHelper.AdaptToScreen(this, 0.95, 0.9);
    }
 
    private async void SaveButton_Click(object? sender, RoutedEventArgs e)
    {
        // When the DataContext is not a ManosTestViewModel, the click does nothing and the window
        // stays open.
        if (DataContext is ManosTestViewModel vm)
        {
            await vm.SaveCommand.ExecuteAsync(null);
            _logger.LogInformation("💾 MAN.OS sauvegarde - fermeture fenetre");
            // Close runs only after the awaited save task has finished.
            Close();
        }
    }
 
    /// <summary>
    /// Closes without running the save command.
    /// </summary>
    private void CancelButton_Click(object? sender, RoutedEventArgs e)
    {
        _logger.LogInformation("🚫 Annulation MAN.OS");
        Close();
    }
}
