using System;
using Avalonia.Interactivity;
using Jalrarix.ViewModels;

namespace Jalrarix.Views.Patients.Sections;

public partial class PatientContactSection : PatientSectionBase
{
    public PatientContactSection()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Gestionnaire pour la sauvegarde au LostFocus
    /// </summary>
    private async void OnFieldLostFocus(object sender, RoutedEventArgs e)
    {
        try
        {
            // The handler is async void, so any exception from the inherited save logic has to be
            // caught here instead of escaping to the UI dispatcher.
            await HandleLostFocusAsync();
        }
        catch (Exception ex)
        {
            // If the DataContext is not a PatientDetailViewModel, the failure is swallowed without
            // any message.
            if (DataContext is PatientDetailViewModel vm)
            {
                vm.ErrorMessage = $"Erreur lors de la sauvegarde automatique : {ex.Message}";
            }
        }
    }
}
