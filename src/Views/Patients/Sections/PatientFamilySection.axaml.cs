/*
 * Pushes edits from the patient family section to PatientDetailViewModel. Losing focus on a field
 * runs HandleLostFocusAsync, while combo box changes and grid cell edits on a Fratrie row run
 * UpdateFratrieCommand. Each handler catches its own exceptions and shows them through the view
 * model's ErrorMessage.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Jalrarix.Models.Domain;

namespace Jalrarix.Views.Patients.Sections;

public partial class PatientFamilySection : PatientSectionBase
{
    public PatientFamilySection()
    {
        InitializeComponent();
    }

    /// <summary>
    /// An async void handler cannot pass failures to its caller, so they are caught here and shown
    /// only when DataContext is a PatientDetailViewModel.
    /// </summary>
    private async void OnFieldLostFocus(object? sender, RoutedEventArgs e)
    {
        try
        {
            await HandleLostFocusAsync();
        }
        catch (System.Exception ex)
        {
            if (DataContext is ViewModels.PatientDetailViewModel vm)
            {
                vm.ErrorMessage = $"Erreur lors de la sauvegarde automatique : {ex.Message}";
            }
        }
    }

    private async void OnFratrieSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            // The combo box's own DataContext is the Fratrie row it edits; other senders are
            // ignored.
            if (sender is not ComboBox comboBox || comboBox.DataContext is not Fratrie fratrie)
                return;

            if (DataContext is not ViewModels.PatientDetailViewModel vm)
                return;

            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                await vm.UpdateFratrieCommand.ExecuteAsync(fratrie);
            }, DispatcherPriority.Background);
        }
        catch (System.Exception ex)
        {
            if (DataContext is ViewModels.PatientDetailViewModel vm)
            {
                vm.ErrorMessage = $"Erreur lors de la mise à jour fratrie : {ex.Message}";
            }
        }
    }

    private async void OnFratrieCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        try
        {
            // CellEditEnding fires before the edited value is committed, so the update is queued
            // at Background priority to run after that commit.
            await Dispatcher.UIThread.InvokeAsync(async () =>
            {
                if (DataContext is ViewModels.PatientDetailViewModel vm &&
                    e.Row.DataContext is Fratrie fratrie)
                {
                    await vm.UpdateFratrieCommand.ExecuteAsync(fratrie);
                }
            }, DispatcherPriority.Background);
        }
        catch (System.Exception ex)
        {
            if (DataContext is ViewModels.PatientDetailViewModel vm)
            {
                vm.ErrorMessage = $"Erreur lors de la mise à jour fratrie : {ex.Message}";
            }
        }
    }
}
