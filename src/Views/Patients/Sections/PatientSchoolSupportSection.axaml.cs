/*
 * Saves the patient record automatically when a field in this section loses focus, and shows any
 * save failure on the bound PatientDetailViewModel.
 */
using System;
using Avalonia.Controls;
using Jalrarix.ViewModels;

namespace Jalrarix.Views.Patients.Sections;

/// <summary>
/// Section Aides scolaires - AESH, RASED
/// </summary>
public partial class PatientSchoolSupportSection : PatientSectionBase
{
    public PatientSchoolSupportSection()
    {
        InitializeComponent();
    }

    // Handler de sauvegarde automatique au LostFocus
    private async void OnFieldLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            // The timestamp is static, so all sections share one five-minute window and most focus
            // changes skip the save.
            await HandleLostFocusAsync();
        }
        catch (Exception ex)
        {
            // If the DataContext is not that view model, the exception is silently dropped.
            if (DataContext is PatientDetailViewModel vm)
            {
                vm.ErrorMessage = $"Erreur lors de la sauvegarde automatique : {ex.Message}";
            }
        }
    }
}
