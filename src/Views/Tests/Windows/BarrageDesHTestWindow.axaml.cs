/*
 * Code-behind for a window that sizes itself to the screen when opened and closes on either
 * button; saving first runs the view model's save command and then closes, while cancelling closes
 * at once without calling the view model.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.Logging;
using Jalrarix.ViewModels.Tests;
using Jalrarix.Helpers;

namespace Jalrarix.Views.Tests.Windows
{
    public partial class BarrageDesHTestWindow : Window
    {
        private readonly ILogger<BarrageDesHTestWindow> _logger;

        public BarrageDesHTestWindow()
        {
            InitializeComponent();
            // The logger comes from the application's service container because the window is
            // built through this parameterless constructor.
            _logger = App.GetService<ILogger<BarrageDesHTestWindow>>();
            _logger.LogInformation("✅ BarrageDesHTestWindow initialisée");
        }

        protected override void OnOpened(EventArgs e)
        {
            base.OnOpened(e);
            WindowSizeHelper.AdaptToScreen(this, 0.95, 0.9);
        }

        private async void SaveButton_Click(object? sender, RoutedEventArgs e)
        {
            // If the DataContext is not this view model, the click does nothing and the window
            // stays open.
            if (DataContext is BarrageDesHTestViewModel vm)
            {
                // Awaited so that Close runs only after the save has finished.
                await vm.SaveCommand.ExecuteAsync(null);

                // ✅ Fermer après sauvegarde
                _logger.LogInformation("💾 Barrage des H sauvegardé - fermeture fenêtre");
                Close();
            }
        }

        private void CancelButton_Click(object? sender, RoutedEventArgs e)
        {
            _logger.LogInformation("🚫 Annulation Barrage des H");
            Close();
        }
    }
}
