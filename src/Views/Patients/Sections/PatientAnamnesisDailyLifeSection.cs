/*
 * Loads this patient section's markup and, when a field loses focus, runs HandleLostFocusAsync,
 * turning any failure into an error message on the view model.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Jalrarix.ViewModels;

namespace Jalrarix.Views.Patients.Sections
{
    public partial class PatientAnamnesisDailyLifeSection : PatientSectionBase
    {
        public PatientAnamnesisDailyLifeSection()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Async void gives no caller to observe exceptions, so the catch below keeps a failed save
        /// from escaping the event.
        /// </summary>
        private async void OnFieldLostFocus(object? sender, RoutedEventArgs e)
        {
            try
            {
                await HandleLostFocusAsync();
            }
            catch (Exception ex)
            {
                // With any other DataContext the exception is swallowed and no message is shown.
                if (DataContext is PatientDetailViewModel viewModel)
                {
                    viewModel.ErrorMessage = "Erreur lors de la sauvegarde automatique : " + ex.Message;
                }
            }
        }
    }
}
