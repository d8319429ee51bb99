/*
 * Runs the window that edits an appointment, turning its buttons, the Escape key and its view
 * model's events into dialogs and a closing result. Once the DataContext is an
 * AppointmentEditViewModel, the window listens to that model's delete, new-patient and saved
 * events. Cancel, save-on-cancel and delete call the model's async methods and close with true
 * only when they report success, and with false when the user leaves without saving. After a save
 * the window closes first, and then it may offer a confirmation email.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using FluentAvalonia.UI.Controls;
using Jalrarix.Core;
using Jalrarix.Models;
using Jalrarix.Services.Interfaces;
using Jalrarix.ViewModels.Planning;
using Jalrarix.Helpers;
using System;
using System.Threading.Tasks;
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Jalrarix.ViewModels;
using Jalrarix.Views.Patients.Windows;

namespace Jalrarix.Views.Planning.Windows
{
    public partial class AppointmentEditWindow : Window
    {
        /// <summary>
        /// The three services are optional. Without the email or auth service the confirmation
        /// email step is skipped, and without a logger nothing is logged.
        /// </summary>
        private readonly IEmailService? _emailService;
        private readonly IAuthService? _authService;
        private readonly ILogger<AppointmentEditWindow>? _logger;

        public AppointmentEditWindow(
            IEmailService? emailService          = null,
            IAuthService?  authService           = null,
            ILogger<AppointmentEditWindow>? logger = null)
        {
            InitializeComponent();
            _emailService = emailService;
            _authService  = authService;
            _logger       = logger;
            DataContextChanged += OnDataContextChanged;
            KeyDown += OnKeyDown;
        }
        private void OnDataContextChanged(object? sender, EventArgs e)
        {
            // Any other DataContext type is ignored, so the window still shows but delete,
            // new-patient and after-save handling never fire.
            if (DataContext is AppointmentEditViewModel vm)
            {
                vm.DeleteRequested    += OnDeleteRequested;
                vm.NewPatientRequested += OnNewPatientRequested;
                vm.AppointmentSaved   += OnAppointmentSaved;
            }
        }


        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape goes through the cancel path so that the unsaved-changes prompt still
                // applies. Marking the event handled stops other handlers from acting on the same
                // key.
                OnCancelClick(null, new RoutedEventArgs());
                e.Handled = true;
            }
        }

        /// <summary>
        /// This is an async void handler, so any exception that escaped it would go to the UI
        /// synchronization context. The try/catch below keeps such failures inside the window.
        /// </summary>
        private async void OnSaveClick(object? sender, RoutedEventArgs e)
        {
            _logger?.LogInformation("OnSaveClick déclenché");

            if (DataContext is not AppointmentEditViewModel vm)
            {
                _logger?.LogWarning("OnSaveClick : DataContext n'est pas AppointmentEditViewModel");
                return;
            }

            try
            {
                _logger?.LogInformation("Appel vm.SaveAsync()...");
                // The result is only logged and the window does not close here. Closing after a
                // save is left to the AppointmentSaved handler.
                var result = await vm.SaveAsync();
                _logger?.LogInformation("vm.SaveAsync() terminé — Résultat={Result}", result);
            }
            catch (Exception ex)
            {
                // The window stays open after this error dialog, so the user can retry or cancel.
                _logger?.LogError(ex, "Exception non interceptée dans OnSaveClick — Type={ExType}, Message={Message}",
                    ex.GetType().Name, ex.Message);
                // Afficher quand même l'erreur
                await new ContentDialog
                {
                    Title   = "❌ Erreur critique",
                    Content = $"Erreur inattendue : {ex.Message}",
                    CloseButtonText = "OK"
                }.ShowAsync();
            }

            _logger?.LogInformation("OnSaveClick terminé");
        }

        private async void OnAppointmentSaved(object? sender, AppointmentSavedEventArgs e)
        {
            _logger?.LogInformation("OnAppointmentSaved — IsNewAppointment={IsNew}, Patient={Patient}",
                e.IsNewAppointment, e.Patient?.Id);

            // Toujours fermer immédiatement la popup
            _logger?.LogInformation("Fermeture de la fenêtre (Close(true))");
            // The window closes with true before any email dialog, so the caller gets its result
            // whatever the user later answers about the email.
            Close(true);
            _logger?.LogInformation("Close(true) exécuté");

            // Puis proposer l'email de confirmation quand le patient a une adresse
            if (!string.IsNullOrWhiteSpace(e.Patient?.Email))
                await HandleEmailConfirmationAsync(e);
        }

        /// <summary>
        /// The steps run in this order: connectivity check, send prompt, send, result dialog. Any
        /// exception is logged and swallowed, so a failed email never affects the appointment that
        /// was already saved.
        /// </summary>
        private async Task HandleEmailConfirmationAsync(AppointmentSavedEventArgs e)
        {
            if (_authService is null || _emailService is null) return;

            try
            {
                var (isOnline, msg) = await _authService.CheckConnectivityAsync();
                // When offline the user is told so and no send is attempted.
                if (!isOnline)
                {
                    await new ContentDialog
                    {
                        Title   = "📴 Hors ligne",
                        Content = $"Vous êtes hors ligne — l'email de confirmation ne peut pas être envoyé.",
                        CloseButtonText = "OK"
                    }.ShowAsync();
                    return;
                }

                var confirmResult = await new ContentDialog
                {
                    Title   = "📧 Confirmation de rendez-vous",
                    Content = $"Envoyer un email de confirmation à {e.Patient.Email} ?",
                    PrimaryButtonText = "📤 Envoyer",
                    CloseButtonText   = "Non merci"
                }.ShowAsync();

                // Any answer other than the Send button, including dismissing the dialog, ends the
                // flow without sending.
                if (confirmResult != ContentDialogResult.Primary) return;

                // This maps the appointment type to the label the email uses. For example, Suivi
                // becomes "Séance de suivi", and any type not listed falls back to "Rendez-vous".
                var eventType = e.Appointment.Type switch
                {
                    AppointmentType.Bilan       => "Bilan ergothérapique",
                    AppointmentType.Suivi       => "Séance de suivi",
                    AppointmentType.Consultation => "Consultation",
                    AppointmentType.Autre       => "Prestation",
                    _                           => "Rendez-vous"
                };

                // The null-forgiving Email is backed by the caller's IsNullOrWhiteSpace check.
                // StartTime is converted to local time so the email shows the local clock time.
                var (ok, emailMsg) = await _emailService.SendAppointmentConfirmationAsync(
                    recipientEmail:   e.Patient.Email!,
                    patientName:      e.Patient.GetFullName(),
                    appointmentDate:  e.Appointment.StartTime.ToLocalTime(),
                    durationMinutes:  e.Appointment.DurationMinutes,
                    eventType:        eventType);

                // The ok flag chooses both the title and the text. On failure the user sees the
                // service's own message.
                await new ContentDialog
                {
                    Title   = ok ? "✅ Email envoyé" : "❌ Échec envoi",
                    Content = ok
                        ? $"L'email de confirmation a été envoyé à {e.Patient.Email}."
                        : $"L'email n'a pas pu être envoyé : {emailMsg}",
                    CloseButtonText = "OK"
                }.ShowAsync();
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "Erreur lors du flow email confirmation");
            }
        }

        // ── Annuler ────────────────────────────────────────────────
        private async void OnCancelClick(object? sender, RoutedEventArgs e)
        {
            // With no view model there are no edits to lose, so the window closes with false at
            // once.
            var vm = DataContext as AppointmentEditViewModel;

            if (vm is null)
            {
                Close(false);
                return;
            }

            // Only a dirty model triggers the prompt. Primary saves and closes with true only when
            // SaveAsync returns true, so a failed save keeps the window open. Secondary discards
            // the edits and closes with false. The Close button keeps the user editing.
            if (vm.IsDirty)
            {
                var result = await new ContentDialog
                {
                    Title           = "⚠️ Modifications non sauvegardées",
                    Content         = "Des modifications n'ont pas été sauvegardées. Que souhaitez-vous faire ?",
                    PrimaryButtonText  = "💾 Sauvegarder et fermer",
                    SecondaryButtonText = "❌ Quitter sans sauvegarder",
                    CloseButtonText    = "↩️ Continuer"
                }.ShowAsync();

                if (result == ContentDialogResult.Primary)
                {
                    var saved = await vm.SaveAsync();
                    if (saved) Close(true);
                }
                else if (result == ContentDialogResult.Secondary)
                {
                    Close(false);
                }
                // CloseButton = Continuer → ne rien faire
            }
            else
            {
                Close(false);
            }
        }
        // ── Supprimer ──────────────────────────────────────────────
        private async void OnDeleteRequested(object? sender, EventArgs e)
        {
            // This runs when the view model raises DeleteRequested. Without a model there is
            // nothing to delete.
            var vm = DataContext as AppointmentEditViewModel;
            if (vm is null) return;

            // Check if this appointment is part of a recurring series
            if (vm.IsPartOfRecurrence)
            {
                var deleteOption = await new ContentDialog
                {
                    Title = "🗓️ Rendez-vous récurrent",
                    Content = "Ce rendez-vous fait partie d'une série. Que souhaitez-vous supprimer ?",
                    PrimaryButtonText = "📅 Toute la série (RDV futurs)",
                    SecondaryButtonText = "🗑️ Ce rendez-vous uniquement",
                    CloseButtonText = "❌ Annuler",
                    DefaultButton = ContentDialogButton.Close
                }.ShowAsync();

                // None means the user chose Cancel or dismissed the dialog, so nothing is deleted.
                if (deleteOption == ContentDialogResult.None)
                    return;

                // Choosing the whole series calls DeleteSeriesAsync and skips the second
                // confirmation below. Choosing one appointment falls through to the
                // single-appointment confirmation.
                if (deleteOption == ContentDialogResult.Primary)
                {
                    // Delete this one and all future occurrences
                    if (await vm.DeleteSeriesAsync())
                        Close(true);
                    return;
                }
                // Secondary = delete only this one → proceed with normal delete below
            }

            // Standard delete confirmation
            var confirm = await new ContentDialog
            {
                Title = "⚠️ Supprimer le rendez-vous",
                Content = "Êtes-vous sûr de vouloir supprimer ce rendez-vous ?\n\nSi une facture en attente est liée à ce rendez-vous, elle sera également supprimée.",
                PrimaryButtonText = "🗑️ Oui, supprimer",
                CloseButtonText = "❌ Annuler",
                DefaultButton = ContentDialogButton.Close
            }.ShowAsync();

            // Because the default button is Cancel, only an explicit click on the delete button
            // removes the appointment. The window closes only when ConfirmDeleteAsync reports
            // success.
            if (confirm == ContentDialogResult.Primary)
            {
                if (await vm.ConfirmDeleteAsync())
                    Close(true);
            }
        }

        // ── Nouveau Patient ────────────────────────────────────────
        private async void OnNewPatientClick(object? sender, RoutedEventArgs e)
        {
            var vm = DataContext as AppointmentEditViewModel;
            if (vm is null) return;

            try
            {
                // Récupérer PatientDetailViewModel via le ServiceProvider global
                var patientVm = App.Services?.GetService<PatientDetailViewModel>();
                // If the global service provider is null or lacks this registration, a warning is
                // logged and no patient window opens.
                if (patientVm is null)
                {
                    _logger?.LogWarning("PatientDetailViewModel non disponible dans le ServiceProvider");
                    return;
                }

                // Initialiser la sous-VM pour nouveau patient
                await patientVm.InitializeAsync(patientId: null);

                // Ouvrir PatientDetailWindow avec la VM
                var win = new PatientDetailWindow { DataContext = patientVm };
                // The patient window opens as a modal owned by this one. Its bool? result tells
                // whether the user finished with success.
                var result = await win.ShowDialog<bool?>(this);

                // Si succès et un nouveau patient a été créé
                if (result == true && patientVm.PatientId.HasValue && patientVm.PatientId != Guid.Empty)
                {
                    // The new patient's id is passed back only when the dialog returned true and
                    // the id is set and not Guid.Empty.
                    await vm.OnNewPatientCreatedAsync(patientVm.PatientId.Value);
                }
            }
            catch (Exception ex)
            {
                // Failures in initialising, showing or linking the new patient are only logged,
                // and the user sees no message.
                _logger?.LogError(ex, "Erreur lors de l'ouverture de PatientDetailWindow");
            }
        }

        // Handler appelé quand le ViewModel émet NewPatientRequested
        private async void OnNewPatientRequested(object? sender, EventArgs e)
        {
            // Delegate to the main click handler which opens PatientDetailWindow properly
            OnNewPatientClick(sender, new RoutedEventArgs());
            // OnNewPatientClick is async void and cannot be awaited, so it carries on by itself
            // after its first await. This line completes at once and only gives the method an
            // await.
            await Task.CompletedTask;
        }
    }
}
