/*
 * Double-tapping a patient runs the view model's edit command on the selected patient, and any
 * failure is written to the view model's error message.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Jalrarix.ViewModels;

namespace Jalrarix.Views.Patients;

public partial class PatientsView : UserControl
{
    public PatientsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Callers cannot await an async void handler, so the catch below is the only place its
    /// exceptions are handled.
    /// </summary>
    private async void OnPatientDoubleTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            // Nothing happens when the DataContext is not a PatientsViewModel or no patient is
            // selected.
            if (DataContext is PatientsViewModel viewModel && viewModel.SelectedPatient is not null)
            {
                await viewModel.EditPatientCommand.ExecuteAsync(viewModel.SelectedPatient);
            }
        }
        catch (System.Exception ex)
        {
            if (DataContext is PatientsViewModel viewModel)
            {
                viewModel.ErrorMessage = $"Erreur lors de l'ouverture du patient : {ex.Message}";
            }
        }
    }
}
