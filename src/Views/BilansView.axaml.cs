/*
 * Code-behind for the assessment list view that forwards a double-tap on the selected assessment
 * to the view model's edit command and handles the view model's export request. The export flow
 * runs in a fixed order. It resolves services from App.Services and builds a suggested file name
 * from the patient record. It asks the user for a target path, then runs the Word export while a
 * progress dialog is shown. Finally it reports success, with an option to open the file, or
 * failure. Errors during export are shown in a dialog, while errors during editing are swallowed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using System;
using System.Diagnostics;
using Jalrarix.ViewModels;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace Jalrarix.Views;

public partial class BilansView : UserControl
{
    public BilansView()
    {
        InitializeComponent();
        // S'abonner à l'événement d'export quand le ViewModel est assigné
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// Only a BilansViewModel DataContext gets wired to the export handler; any other DataContext
    /// type leaves exports unhandled by this view.
    /// </summary>
    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        if (DataContext is BilansViewModel vm)
        {
            vm.ExportAssessmentRequested += OnExportAssessmentRequested;
        }
    }

    /// <summary>
    /// The handler is async void, so any exception reaching it is caught and dropped here. If no
    /// assessment is selected, the tap does nothing.
    /// </summary>
    private async void OnAssessmentDoubleTapped(object? sender, TappedEventArgs e)
    {
        try
        {
            if (DataContext is BilansViewModel vm && vm.SelectedAssessment != null)
            {
                await vm.EditAssessmentCommand.ExecuteAsync(vm.SelectedAssessment);
            }
        }
        catch (Exception)
        {
            // Gérer l'erreur silencieusement
        }
    }

    /// <summary>
    /// The suggested name starts as the fallback form, using the Guid "N" format of 32 hex digits
    /// without hyphens. It is replaced only when the assessment and its patient are both found.
    /// </summary>
    private async void OnExportAssessmentRequested(object? sender, Guid assessmentId)
    {
        try
        {
            // Récupérer les services nécessaires
            var assessmentService = App.Services?.GetService(typeof(IAssessmentService)) as IAssessmentService;
            var patientService = App.Services?.GetService(typeof(IPatientService)) as IPatientService;

            // Construire le nom du fichier avec les infos du patient
            var fileName = $"BilanErgo_{assessmentId:N}.docx"; // Fallback si on ne peut pas récupérer le bilan

            // If either service cannot be resolved, the lookups are skipped and the fallback name
            // is kept.
            if (assessmentService != null && patientService != null)
            {
                var assessment = await assessmentService.GetByIdAsync(assessmentId);
                if (assessment != null)
                {
                    var patient = await patientService.GetByIdAsync(assessment.PatientId);
                    if (patient != null)
                    {
                        // Construire le nom : BilanErgo_Prenom_Nom_20251006150400.docx
                        var timestamp = DateTime.Now.ToString("yyyyMMddHHmmss");
                        // Only spaces are replaced, so "Anne Marie" becomes "Anne_Marie". Other
                        // characters pass through unchanged, and a null name becomes "Inconnu".
                        var firstName = patient.FirstName?.Replace(" ", "_") ?? "Inconnu";
                        var lastName = patient.LastName?.Replace(" ", "_") ?? "Inconnu";
                        fileName = $"BilanErgo_{firstName}_{lastName}_{timestamp}.docx";
                    }
                }
            }

            // Afficher le dialogue d'export avec le nom suggéré
            var saveFileDialog = new SaveFileDialog
            {
                Title = "Exporter le bilan en Word",
                Filters = new System.Collections.Generic.List<FileDialogFilter>
                {
                    new FileDialogFilter { Name = "Documents Word", Extensions = new System.Collections.Generic.List<string> { "docx" } },
                    new FileDialogFilter { Name = "Tous les fichiers", Extensions = new System.Collections.Generic.List<string> { "*" } }
                },
                DefaultExtension = "docx",
                InitialFileName = fileName
            };

            // If the top level is not a Window, the cast yields null and the dialog is shown
            // without an owner.
            var result = await saveFileDialog.ShowAsync(TopLevel.GetTopLevel(this) as Avalonia.Controls.Window);

            // An empty or null result means the user cancelled, so no export service is requested
            // and nothing is written.
            if (string.IsNullOrEmpty(result))
            {
                return; // Utilisateur a annulé
            }

            // Obtenir le service d'export Word
            var wordExportService = App.Services?.GetService(typeof(IWordExportService)) as IWordExportService;

            // The export service is resolved only after a path was chosen, so its absence is
            // reported only at that point.
            if (wordExportService == null)
            {
                var errorDialog = new FluentAvalonia.UI.Controls.ContentDialog
                {
                    Title = "❌ Erreur",
                    Content = "Service d'export Word non disponible.",
                    CloseButtonText = "OK"
                };
                await errorDialog.ShowAsync();
                return;
            }

            // Afficher un indicateur de progression
            var progressDialog = new FluentAvalonia.UI.Controls.ContentDialog
            {
                Title = "📄 Export en cours...",
                Content = "Génération du document Word en cours, veuillez patienter...",
                CloseButtonText = null // Pas de bouton de fermeture pendant l'export
            };

            // Lancer l'affichage du dialog de progression (sans await pour ne pas bloquer)
            _ = progressDialog.ShowAsync();

            // Export du bilan
            bool success;
            // The progress dialog's ShowAsync is not awaited, since awaiting would wait until the
            // dialog closes. The finally block hides it even when the export throws, before the
            // exception reaches the outer catch.
            try
            {
                success = await wordExportService.ExportAssessmentAsync(assessmentId, result);
            }
            finally
            {
                // Fermer le dialog de progression
                progressDialog.Hide();
            }

            // A false result from the service gets a generic message pointing to the logs. Only an
            // exception provides a specific message, through the outer catch.
            if (success)
            {
                // Afficher un message de succès avec option pour ouvrir le fichier
                var successDialog = new FluentAvalonia.UI.Controls.ContentDialog
                {
                    Title = "✅ Export réussi",
                    Content = $"Le bilan a été exporté avec succès :\n\n{result}\n\nVoulez-vous ouvrir le fichier ?",
                    PrimaryButtonText = "📂 Ouvrir",
                    CloseButtonText = "Fermer"
                };

                var dialogResult = await successDialog.ShowAsync();

                if (dialogResult == FluentAvalonia.UI.Controls.ContentDialogResult.Primary)
                {
                    // Ouvrir le fichier Word
                    var psi = new ProcessStartInfo
                    {
                        FileName = result,
                        UseShellExecute = true
                    };
                    // UseShellExecute lets the operating system open the path with whatever
                    // application is associated with its extension.
                    Process.Start(psi);
                }
            }
            else
            {
                var errorDialog = new FluentAvalonia.UI.Controls.ContentDialog
                {
                    Title = "❌ Échec de l'export",
                    Content = "Une erreur s'est produite lors de l'export du bilan.\nConsultez les logs pour plus de détails.",
                    CloseButtonText = "OK"
                };
                await errorDialog.ShowAsync();
            }
        }
        catch (Exception ex)
        {
            // This catch also covers failures from service lookups, the save dialog and
            // Process.Start, showing only the exception message.
            var exceptionDialog = new FluentAvalonia.UI.Controls.ContentDialog
            {
                Title = "❌ Erreur",
                Content = $"Erreur lors de l'export Word :\n\n{ex.Message}",
                CloseButtonText = "OK"
            };
            await exceptionDialog.ShowAsync();
        }
    }
}
