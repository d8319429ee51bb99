/*
 * Code-behind for a patient-detail section that turns edits in its controls into saves through
 * PatientDetailViewModel. Handlers for combo box selection changes, text box focus loss and grid
 * cell edit endings work on rows of earlier assessments (BilanAnterieur), earlier follow-ups
 * (SuiviAnterieur) and medical history (AntecedentMedical). Each one gets the edited row item from
 * a DataContext and the view model from the section's own DataContext, then queues the matching
 * update command on the UI dispatcher at Background priority. Every handler is async void, so it
 * catches its own exceptions and shows them through the view model's ErrorMessage.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.Interactivity;
using Jalrarix.ViewModels;
using System;

namespace Jalrarix.Views.Patients.Sections
{
    /// <summary>
    /// Section Anamnèse Générale.
    /// </summary>
    public partial class PatientAnamnesisGeneralSection : PatientSectionBase
    {
        public PatientAnamnesisGeneralSection()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The combo box sits inside a row, so its DataContext is the row item rather than the
        /// section's view model. If the sender, the item or the view model is missing, the handler
        /// returns without saving.
        /// </summary>
        private async void OnBilanAnterieurSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            try
            {
                var combo = sender as ComboBox;
                if (combo == null) return;

                var item = combo.DataContext as Models.Domain.BilanAnterieur;
                if (item == null) return;

                var vm = DataContext as PatientDetailViewModel;
                if (vm == null) return;

                // Background priority runs the update only after pending higher-priority
                // dispatcher work. Awaiting the returned task keeps any exception from the command
                // inside this try block.
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await vm.UpdateBilanAnterieurCommand.ExecuteAsync(item);
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                // Exceptions are turned into a message rather than rethrown, because an exception
                // escaping an async void handler is raised on the UI synchronization context. If
                // DataContext is no longer the view model, the error is dropped.
                if (DataContext is PatientDetailViewModel vm)
                {
                    vm.ErrorMessage = "Erreur lors de la mise à jour bilan antérieur : " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Runs on every focus loss, whether or not the text changed, so each exit from the
        /// practitioner box triggers a save of the whole row.
        /// </summary>
        private async void OnBilanPractitionerLostFocus(object? sender, RoutedEventArgs e)
        {
            try
            {
                var tb = sender as TextBox;
                if (tb == null) return;

                var item = tb.DataContext as Models.Domain.BilanAnterieur;
                if (item == null) return;

                var vm = DataContext as PatientDetailViewModel;
                if (vm == null) return;

                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await vm.UpdateBilanAnterieurCommand.ExecuteAsync(item);
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                if (DataContext is PatientDetailViewModel vm)
                {
                    vm.ErrorMessage = "Erreur lors de la mise à jour praticien (bilan antérieur) : " + ex.Message;
                }
            }
        }

        /// <summary>
        /// The row and view model are read inside the queued callback, so the type checks use
        /// whatever DataContexts exist when it runs, not when the edit ended. A row of any other
        /// type is skipped.
        /// </summary>
        private async void OnBilanAnterieurCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    if (DataContext is PatientDetailViewModel vm &&
                        e.Row.DataContext is Models.Domain.BilanAnterieur item)
                    {
                        await vm.UpdateBilanAnterieurCommand.ExecuteAsync(item);
                    }
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                if (DataContext is PatientDetailViewModel vm)
                {
                    vm.ErrorMessage = "Erreur lors de la mise à jour bilan antérieur : " + ex.Message;
                }
            }
        }

        private async void OnSuiviAnterieurSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            try
            {
                var combo = sender as ComboBox;
                if (combo == null) return;

                var item = combo.DataContext as Models.Domain.SuiviAnterieur;
                if (item == null) return;

                var vm = DataContext as PatientDetailViewModel;
                if (vm == null) return;

                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    // A follow-up marked ongoing loses its end date before it is saved. For
                    // example, IsOngoing true with EndDate set is stored with EndDate null, so the
                    // saved record never combines both.
                    if (item.IsOngoing && item.EndDate != null)
                    {
                        item.EndDate = null;
                    }
                    await vm.UpdateSuiviAnterieurCommand.ExecuteAsync(item);
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                if (DataContext is PatientDetailViewModel vm)
                {
                    vm.ErrorMessage = "Erreur lors de la mise à jour suivi antérieur : " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Same flow as OnBilanPractitionerLostFocus, but it targets follow-up rows and their
        /// update command.
        /// </summary>
        private async void OnSuiviPractitionerLostFocus(object? sender, RoutedEventArgs e)
        {
            try
            {
                var tb = sender as TextBox;
                if (tb == null) return;

                var item = tb.DataContext as Models.Domain.SuiviAnterieur;
                if (item == null) return;

                var vm = DataContext as PatientDetailViewModel;
                if (vm == null) return;

                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    await vm.UpdateSuiviAnterieurCommand.ExecuteAsync(item);
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                if (DataContext is PatientDetailViewModel vm)
                {
                    vm.ErrorMessage = "Erreur lors de la mise à jour praticien (suivi antérieur) : " + ex.Message;
                }
            }
        }

        private async void OnSuiviAnterieurCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    if (DataContext is PatientDetailViewModel vm &&
                        e.Row.DataContext is Models.Domain.SuiviAnterieur item)
                    {
                        // Applies the same ongoing rule as the combo box path before the grid edit
                        // is saved.
                        if (item.IsOngoing && item.EndDate != null)
                        {
                            item.EndDate = null;
                        }
                        await vm.UpdateSuiviAnterieurCommand.ExecuteAsync(item);
                    }
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                if (DataContext is PatientDetailViewModel vm)
                {
                    vm.ErrorMessage = "Erreur lors de la mise à jour suivi antérieur : " + ex.Message;
                }
            }
        }

        private async void OnAntecedentMedicalCellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
        {
            try
            {
                await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    if (DataContext is PatientDetailViewModel vm &&
                        e.Row.DataContext is Models.Domain.AntecedentMedical item)
                    {
                        await vm.UpdateAntecedentMedicalCommand.ExecuteAsync(item);
                        // The preview is refreshed only after the update's await completes without
                        // throwing. If the save fails, the summary keeps its previous content.
                        vm.RefreshAntecedentsMedicauxPreview();
                    }
                }, DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                if (DataContext is PatientDetailViewModel vm)
                {
                    vm.ErrorMessage = "Erreur lors de la mise à jour antécédent médical : " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Handler générique LostFocus pour les TextBox éditables de cette section.
        /// Réutilise la méthode parente HandleLostFocusAsync.
        /// </summary>
        private async void OnFieldLostFocus(object? sender, RoutedEventArgs e)
        {
            try
            {
                // The sender is ignored here; the inherited HandleLostFocusAsync decides what is
                // saved.
                await HandleLostFocusAsync();
            }
            catch (Exception ex)
            {
                if (DataContext is PatientDetailViewModel vm)
                {
                    vm.ErrorMessage = "Erreur lors de la sauvegarde automatique : " + ex.Message;
                }
            }
        }
    }
}
