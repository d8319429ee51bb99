/*
 * Runs the inherited lost-focus save when a schooling field loses focus, and shows any failure as
 * a view-model error message.
 */
using System;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Jalrarix.ViewModels;

namespace Jalrarix.Views.Patients.Sections;

public partial class PatientSchoolingSection : PatientSectionBase
{
    public PatientSchoolingSection()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Being async void, this handler has no awaiting caller to receive exceptions, so they are
    /// caught here.
    /// </summary>
    private async void OnFieldLostFocus(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            await HandleLostFocusAsync();
        }
        catch (Exception ex)
        {
            // With any other data context, the error is dropped silently.
            if (DataContext is PatientDetailViewModel viewModel)
            {
                viewModel.ErrorMessage = $"Erreur lors de la sauvegarde automatique : {ex.Message}";
            }
        }
    }
}
