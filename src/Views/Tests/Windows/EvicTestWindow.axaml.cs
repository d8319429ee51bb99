using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Jalrarix.Helpers;
using Jalrarix.ViewModels.Tests;
using Microsoft.Extensions.Logging;
using System;

namespace Jalrarix.Views.Tests.Windows
{
    /// <summary>
    /// Fenêtre modale pour les tests EVIC
    /// </summary>
    public partial class EvicTestWindow : Window
    {
        private readonly Microsoft.Extensions.Logging.ILogger<EvicTestWindow> _logger;

        public EvicTestWindow()
        {
            InitializeComponent();

            // Utiliser App.GetService() pour les services DI
            _logger = App.GetService<Microsoft.Extensions.Logging.ILogger<EvicTestWindow>>();

            // Log d'initialisation
            _logger.LogInformation("✅ EvicTestWindow initialisée");
        }

        /// <summary>
        /// Adaptation automatique à la résolution d'écran
        /// </summary>
        protected override void OnOpened(System.EventArgs e)
        {
            base.OnOpened(e);

            // Adapter la fenêtre à l'écran (max 95% largeur, 90% hauteur)
            WindowSizeHelper.AdaptToScreen(this, 0.95, 0.90);
        }

        public void SetViewModel(EvicTestViewModel viewModel)
        {
            // The caller (AssessmentDetailWindow) has already run InitializeAsync.
            DataContext = viewModel;
            _logger.LogInformation("📋 ViewModel EVIC initialisé");
        }

        private async void OnSaveClick(object? sender, RoutedEventArgs e)
        {
            // Without an EvicTestViewModel as DataContext, the click does nothing and the window
            // stays open.
            if (DataContext is EvicTestViewModel viewModel)
            {
                // Close waits for the save to finish; if the save throws, the window is never
                // closed.
                await viewModel.SaveCommand.ExecuteAsync(null);
                _logger.LogInformation("💾 EVIC sauvegardé - fermeture fenêtre");
                Close();
            }
        }

        private void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            _logger.LogInformation("🚫 Annulation EVIC");
            // Closes without running SaveCommand.
            Close();
        }
    }
}
