/*
 * Code-behind for the schooling and fine-motor section that saves edits automatically. A combo-box
 * selection change or a finished DataGrid cell edit on a school-tool row queues the view model's
 * UpdateOutilScolaireCommand for that row at Background priority on the UI thread. Leaving a field
 * delegates to the shared HandleLostFocusAsync. Each handler catches its failure and shows it
 * through the view model's ErrorMessage.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Jalrarix.ViewModels;

namespace Jalrarix.Views.Patients.Sections;

/// <summary>
/// Section Anamnèse - Scolarité / Motricité fine
/// </summary>
public partial class PatientAnamnesisSchoolingSection : PatientSectionBase
{
    public PatientAnamnesisSchoolingSection()
    {
        InitializeComponent();
    }
    
    // Événements de sauvegarde automatique avec DataGrid
    
    private async void OnOutilScolaireSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Does nothing unless the combo box sits in a row bound to an OutilScolaire and the
        // section's DataContext is a PatientDetailViewModel.
        if (sender is ComboBox comboBox && 
            comboBox.DataContext is Models.Domain.OutilScolaire item &&
            this.DataContext is PatientDetailViewModel vm)
        {
            // The handler is async void, so an uncaught exception would escape to the dispatcher
            // rather than to any caller.
            try
            {
                // MÉTHODE SIMPLE ET ROBUSTE : FORCER UPDATE + SAUVEGARDE DIRECTE
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    // Background priority lets pending binding updates from the selection reach
                    // the item before it is saved.
                    await vm.UpdateOutilScolaireCommand.ExecuteAsync(item);
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                // DataContext is read again because it may have changed during the await.
                if (this.DataContext is PatientDetailViewModel vm2)
                    vm2.ErrorMessage = $"Erreur lors de la mise à jour outil scolaire : {ex.Message}";
            }
        }
    }
    
    /// <summary>
    /// The edit-ending event fires before the cell value is committed, which is why the save is
    /// queued at Background priority.
    /// </summary>
    private async void OnOutilScolaireCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        if (e.Row?.DataContext is Models.Domain.OutilScolaire outil)
        {
            try
            {
                // MÉTHODE SIMPLE ET ROBUSTE : FORCER UPDATE + SAUVEGARDE DIRECTE
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    if (this.DataContext is PatientDetailViewModel vm)
                    {
                        // The row's item is read again when the queued work runs, so the saved
                        // object is whatever the row holds at that moment.
                        if (e.Row?.DataContext is Models.Domain.OutilScolaire item)
                        {
                            await vm.UpdateOutilScolaireCommand.ExecuteAsync(item);
                        }
                    }
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                if (this.DataContext is PatientDetailViewModel vm2)
                    vm2.ErrorMessage = $"Erreur lors de la mise à jour outil scolaire : {ex.Message}";
            }
        }
    }
    
    /// <summary>
    /// Shares the base class save path, with its failure reported as an autosave error.
    /// </summary>
    private async void OnFieldLostFocus(object? sender, RoutedEventArgs e)
    {
        try
        {
            await HandleLostFocusAsync();
        }
        catch (Exception ex)
        {
            if (this.DataContext is PatientDetailViewModel vm)
                vm.ErrorMessage = $"Erreur lors de la sauvegarde automatique : {ex.Message}";
        }
    }
}
