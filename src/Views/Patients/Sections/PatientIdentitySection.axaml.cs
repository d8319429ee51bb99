/*
 * Runs the inherited lost-focus handling when a field loses focus, shows any failure on the view
 * model, and clears the birth-date error when the date changes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Jalrarix.Converters;
using Jalrarix.ViewModels;

namespace Jalrarix.Views.Patients.Sections
{
    public partial class PatientIdentitySection : PatientSectionBase
    {
        public PatientIdentitySection()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Catching here matters: an exception leaving an async void handler would escape to the UI
        /// thread.
        /// </summary>
        private async void OnFieldLostFocus(object? sender, RoutedEventArgs e)
        {
            try
            {
                await HandleLostFocusAsync();
            }
            catch (System.Exception ex)
            {
                // With any other DataContext, the error is dropped.
                if (DataContext is PatientDetailViewModel viewModel)
                    viewModel.ErrorMessage = $"Erreur lors de la sauvegarde automatique : {ex.Message}";
            }
        }

        private void OnDateChanged(object? sender, DatePickerSelectedValueChangedEventArgs e)
        {
            if (DataContext is PatientDetailViewModel viewModel)
                viewModel.DateOfBirthError = null;
        }
    }
}
