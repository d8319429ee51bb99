using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalrarix.Core;
using Jalrarix.Core.Constants;
using Jalrarix.Core.Services;
using Jalrarix.Core.Services.Navigation;
using Jalrarix.Data.Repositories;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Dialogs;
using Jalrarix.Services.Messages;
using Jalrarix.Services.Reports;
using Jalrarix.Services.Validation;
using Jalrarix.Views.Dialogs;
using Microsoft.Extensions.Logging;

namespace Jalrarix.ViewModels;

/// <summary>
/// ViewModel pour l'écran de détail/édition d'un patient.
/// Gère la création (CreateNewAsync) et l'édition d'un patient.
/// Structure: 8 groupes (A-H) -> 26 onglets -> 151 champs.
/// </summary>
public partial class PatientDetailViewModel : ViewModelBase
{
    #region Validation Errors

    [ObservableProperty]
    private string? _firstNameError;

    [ObservableProperty]
    private string? _lastNameError;

    [ObservableProperty]
    private string? _dateOfBirthError;

    [ObservableProperty]
    private string? _genderError;

    #endregion
    #region Observable Properties - Groupe B (onglet Ecole)

    [ObservableProperty]
    private SchoolGrade _schoolGrade;

    [ObservableProperty]
    private string? _schoolName;

    [ObservableProperty]
    private string? _schoolCity;

    [ObservableProperty]
    private string? _redoubledGrades;

    [ObservableProperty]
    private string? _schoolGradeError;

    #endregion
    #region Observable Properties - Groupe C (onglet AESH)

    [ObservableProperty]
    private bool _hasAesh;

    [ObservableProperty]
    private byte? _aeshHoursPerWeek;

    #endregion
    #region Observable Properties - Groupe D (onglet RASED)

    [ObservableProperty]
    private bool _hasRased;

    partial void OnRegularSportChanged(string? value) => OnPropertyChanged(nameof(RegularSportPreview));
    partial void OnOtherHobbiesChanged(string? value) => OnPropertyChanged(nameof(OtherHobbiesPreview));

    #endregion
    #region Observable Properties - Groupe E (onglet Antécédents)

    /// <summary>
    /// The crawling preview is raised from the walking age too, so it refreshes when either field
    /// changes.
    /// </summary>
    partial void OnAgeStartedWalkingChanged(byte? value) => OnPropertyChanged(nameof(CrawlingModePreview));
    partial void OnCrawlingModeChanged(string? value) => OnPropertyChanged(nameof(CrawlingModePreview));

    /// <summary>
    /// Age is in years, and 3 or under sets the flag, so 3 gives true and 4 gives false. Clearing
    /// the age leaves the flag as it was.
    /// </summary>
    partial void OnAgeDaytimeDrynessChanged(byte? value)
    {
        if (value.HasValue)
        {
            DaytimeDrynessBeforePreschool = value.Value <= 3;
        }
    }

    /// <summary>
    /// Same rule as daytime dryness: 3 or under gives true, and a cleared age keeps the previous
    /// flag.
    /// </summary>
    partial void OnAgeNighttimeDrynessChanged(byte? value)
    {
        if (value.HasValue)
        {
            NighttimeDrynessBeforePreschool = value.Value <= 3;
        }
    }

    #endregion
    #region Observable Properties - Groupe G (onglet Langage)

    partial void OnOralLanguageIssuesChanged(string? value) => OnPropertyChanged(nameof(OralLanguagePreview));
    partial void OnWrittenLanguageIssuesChanged(string? value) => OnPropertyChanged(nameof(WrittenLanguagePreview));

    #endregion
    #region Observable Property Change Handlers

    partial void OnEmailChanged(string? value)
    {
        // Validation dynamique de l'email
        if (!string.IsNullOrWhiteSpace(value))
        {
            // Regex simple : au moins un @ et un point après le @
            var emailPattern = @"^[^@\s]+@[^@\s]+\.[^@\s]+$";
            if (!System.Text.RegularExpressions.Regex.IsMatch(value, emailPattern))
            {
                EmailError = "Format email invalide (ex: nom@domaine.fr)";
            }
            else
            {
                EmailError = null;
            }
        }
        else
        {
            EmailError = null;
        }
    }

    partial void OnPhoneChanged(string? value)
    {
        // Validation dynamique du téléphone (France : 10 chiffres exactement)
        if (!string.IsNullOrWhiteSpace(value))
        {
            // Compter les chiffres uniquement (ignorer espaces, points, parenthèses, etc.)
            var digitsOnly = value.Count(char.IsDigit);
            // Only digits are counted, so "01 23 45 67 89" passes while "+33 1 23 45 67 89" has 11
            // digits and fails. A blank value is accepted and clears the error.
            if (digitsOnly != 10)
            {
                PhoneError = "Un numéro français doit contenir exactement 10 chiffres";
            }
            else
            {
                PhoneError = null;
            }
        }
        else
        {
            PhoneError = null;
        }
    }

    /// <summary>
    /// Any report preview that reads the first name must be raised here as well, or it keeps
    /// showing the old text.
    /// </summary>
    partial void OnFirstNameChanged(string? value)
    {
        // Typing only clears the error. The missing-name message is set by ValidateAll, so nothing
        // is flagged before a save attempt.
        if (!string.IsNullOrWhiteSpace(value))
        {
            FirstNameError = null;
        }
        // Mettre à jour les prévisualisations de rapport
        OnPropertyChanged(nameof(OralLanguagePreview));
        OnPropertyChanged(nameof(WrittenLanguagePreview));
        OnPropertyChanged(nameof(RegularSportPreview));
        OnPropertyChanged(nameof(OtherHobbiesPreview));
        OnPropertyChanged(nameof(AntecedentsMedicauxPreview));
    }

    partial void OnLastNameChanged(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            LastNameError = null;
        }
    }

    partial void OnDateOfBirthChanged(DateTimeOffset? value)
    {
        // Age and AgeFormatted are raised here because they are derived from the birth date.
        OnPropertyChanged(nameof(Age));
        OnPropertyChanged(nameof(AgeFormatted));

        // A cleared date sets no error here. Only ValidateAll reports it as missing.
        if (value.HasValue)
        {
            DateOfBirthError = null;
        }
    }

    partial void OnGenderChanged(Gender value)
    {
        // Unknown is the unset choice, so it never clears the error, and ValidateAll rejects it.
        if (value != Gender.Unknown)
        {
            GenderError = null;
        }
        // Mettre à jour les prévisualisations de rapport
        OnPropertyChanged(nameof(CrawlingModePreview));
        OnPropertyChanged(nameof(AntecedentsMedicauxPreview));
    }

    partial void OnSchoolGradeChanged(SchoolGrade value)
    {
        if (value != SchoolGrade.Unknown)
        {
            SchoolGradeError = null;
        }
    }

    #endregion
    #region Commands - Fratries

    [RelayCommand]
    private async Task AddFratrieAsync()
    {
        System.Diagnostics.Debug.WriteLine("[PatientDetailViewModel] AddFratrieAsync appelé");

        // Ouvrir une fenêtre modale pour ajouter une fratrie
        var result = await Jalrarix.Views.Dialogs.FratrieDialog.ShowAsync();

        System.Diagnostics.Debug.WriteLine($"[PatientDetailViewModel] Dialog result: {result != null}");

        // A null result means the dialog was cancelled, and nothing is added.
        if (result != null)
        {
            System.Diagnostics.Debug.WriteLine($"[PatientDetailViewModel] Fratrie ajoutée: {result.LastName} {result.FirstName}");
            // Ajouter à la collection (nouvelle fratrie, pas encore sauvegardée)
            Fratries.Add(result);

            // Valider directement pour éviter la popup de modification lors du save
            result.AcceptChanges();
        }
    }

    /// <summary>
    /// Edits are made on the instance already in the collection, so nothing is added or replaced
    /// here.
    /// </summary>
    [RelayCommand]
    private async Task UpdateFratrieAsync(Fratrie? fratrie)
    {
        if (fratrie == null)
        {
            return;
        }

        // Ouvrir une fenêtre modale pour modifier la fratrie
        var result = await Jalrarix.Views.Dialogs.FratrieDialog.ShowAsync(fratrie);

        // Si result est null, c'est que l'utilisateur a annulé
        // La fratrie reste dans la collection avec ses modifications
    }

    [RelayCommand]
    private async Task DeleteFratrieAsync(Fratrie? fratrie)
    {
        if (fratrie == null)
        {
            return;
        }

        // Supprimer directement sans confirmation
        Fratries.Remove(fratrie);
    }

    #endregion
    #region Commands - Bilans anterieurs

    [RelayCommand]
    private async Task AddBilanAnterieurAsync()
    {
        var result = await Jalrarix.Views.Dialogs.BilanAnterieurDialog.ShowAsync();
        if (result != null)
        {
            BilansAnterieurs.Add(result);
            // Marked accepted right after adding, as for siblings, so a fresh entry is not
            // reported as modified on save.
            result.AcceptChanges();
        }
    }

    [RelayCommand]
    private async Task UpdateBilanAnterieurAsync(BilanAnterieur? bilan)
    {
        if (bilan == null)
        {
            return;
        }

        await Jalrarix.Views.Dialogs.BilanAnterieurDialog.ShowAsync(bilan);
    }

    [RelayCommand]
    private async Task DeleteBilanAnterieurAsync(BilanAnterieur? bilan)
    {
        if (bilan == null)
        {
            return;
        }

        BilansAnterieurs.Remove(bilan);
    }

    #endregion
    #region Commands - Suivis anterieurs

    [RelayCommand]
    private async Task AddSuiviAnterieurAsync()
    {
        var result = await Jalrarix.Views.Dialogs.SuiviAnterieurDialog.ShowAsync();
        if (result != null)
        {
            SuivisAnterieurs.Add(result);
            result.AcceptChanges();
        }
    }

    [RelayCommand]
    private async Task UpdateSuiviAnterieurAsync(SuiviAnterieur? suivi)
    {
        if (suivi == null)
        {
            return;
        }

        await Jalrarix.Views.Dialogs.SuiviAnterieurDialog.ShowAsync(suivi);
    }

    [RelayCommand]
    private async Task DeleteSuiviAnterieurAsync(SuiviAnterieur? suivi)
    {
        if (suivi == null)
        {
            return;
        }

        SuivisAnterieurs.Remove(suivi);
    }

    #endregion
    #region Commands - Antecedents medicaux

    [RelayCommand]
    private async Task AddAntecedentMedicalAsync()
    {
        var result = await Jalrarix.Views.Dialogs.AntecedentMedicalDialog.ShowAsync();
        if (result != null)
        {
            AntecedentsMedicaux.Add(result);
            result.AcceptChanges();
        }
    }

    [RelayCommand]
    private async Task UpdateAntecedentMedicalAsync(AntecedentMedical? antecedent)
    {
        if (antecedent == null)
        {
            return;
        }

        await Jalrarix.Views.Dialogs.AntecedentMedicalDialog.ShowAsync(antecedent);
    }

    [RelayCommand]
    private async Task DeleteAntecedentMedicalAsync(AntecedentMedical? antecedent)
    {
        if (antecedent == null)
        {
            return;
        }

        AntecedentsMedicaux.Remove(antecedent);
    }

    #endregion
    #region Commands - Outils scolaires

    [RelayCommand]
    private async Task AddOutilScolaireAsync()
    {
        var result = await Jalrarix.Views.Dialogs.OutilScolaireDialog.ShowAsync();
        if (result != null)
        {
            OutilsScolaires.Add(result);
            result.AcceptChanges();
        }
    }

    [RelayCommand]
    private async Task UpdateOutilScolaireAsync(OutilScolaire? outil)
    {
        if (outil == null)
        {
            return;
        }

        await Jalrarix.Views.Dialogs.OutilScolaireDialog.ShowAsync(outil);
    }

    [RelayCommand]
    private async Task DeleteOutilScolaireAsync(OutilScolaire? outil)
    {
        if (outil == null)
        {
            return;
        }

        OutilsScolaires.Remove(outil);
    }

    #endregion
    #region Commands

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Validation avant sauvegarde
        if (!ValidateAll())
        {
            // Nothing is saved and the screen stays open. The field messages set by ValidateAll
            // show what to fix.
            await _dialogService.ShowErrorAsync(
                "Validation",
                "Veuillez corriger les erreurs de validation avant de sauvegarder.");

            System.Diagnostics.Debug.WriteLine("[PatientDetailViewModel] Save cancelled: validation failed");
            return;
        }

        // Navigation waits for the save, and the list is refreshed so it shows the stored values.
        await SaveInternalAsync();

        // Naviguer vers la liste et rafraîchir
        await _navigation.NavigateToPatientListAsync(refreshPatients: true);
    }

    /// <summary>
    /// Valide tous les champs obligatoires.
    /// </summary>
    private bool ValidateAll()
    {
        // Every check runs even after a failure, so all field errors appear at once rather than
        // one per save attempt.
        bool isValid = true;

        // Prénom obligatoire
        if (string.IsNullOrWhiteSpace(FirstName))
        {
            FirstNameError = "Le prénom est obligatoire";
            isValid = false;
        }
        else
        {
            FirstNameError = null;
        }

        // Nom obligatoire
        if (string.IsNullOrWhiteSpace(LastName))
        {
            LastNameError = "Le nom est obligatoire";
            isValid = false;
        }
        else
        {
            LastNameError = null;
        }

        // Date de naissance obligatoire
        if (!DateOfBirth.HasValue)
        {
            DateOfBirthError = "La date de naissance est obligatoire";
            isValid = false;
        }
        else
        {
            // Reset first so a message left from an earlier attempt disappears once the date is
            // valid.
            DateOfBirthError = null;

            // Valider que la date n'est pas dans le futur
            if (DateOfBirth.Value.Date > DateTime.Now.Date)
            {
                DateOfBirthError = "La date de naissance ne peut pas être dans le futur";
                isValid = false;
            }
            // Valider que l'âge est <= 15 ans
            else if (Age > 15)
            {
                DateOfBirthError = "L'âge doit être inférieur ou égal à 15 ans";
                isValid = false;
            }
        }

        // Sexe obligatoire
        if (Gender == Gender.Unknown)
        {
            GenderError = "Veuillez sélectionner un sexe";
            isValid = false;
        }
        else
        {
            GenderError = null;
        }

        // Classe obligatoire
        if (SchoolGrade == SchoolGrade.Unknown)
        {
            SchoolGradeError = "Veuillez sélectionner une classe";
            isValid = false;
        }
        else
        {
            SchoolGradeError = null;
        }

        return isValid;
    }

    [RelayCommand]
    private async void Cancel()
    {
        // Confirmation is asked only when there are unsaved changes. A clean form leaves at once.
        if (_isDirty)
        {
            var result = await _dialogService.ShowConfirmationAsync(
                "Annuler les modifications",
                "Des modifications non sauvegardées seront perdues. Voulez-vous quitter sans sauvegarder ?");

            if (!result)
            {
                return;
            }
        }

        // Naviguer vers la liste sans rafraîchir
        await _navigation.NavigateToPatientListAsync(refreshPatients: false);
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        // Pour un nouveau patient, juste annuler
        if (IsNew)
        {
            // A new patient has nothing stored, so delete just leaves the form without asking and
            // without refreshing the list.
            await _navigation.NavigateToPatientListAsync(refreshPatients: false);
            return;
        }

        // Demander confirmation pour supprimer un patient existant
        var result = await _dialogService.ShowConfirmationAsync(
            "Confirmation de suppression",
            "Êtes-vous sûr de vouloir supprimer ce patient ?\n\nCette action est irréversible et supprimera également :\n• Toutes les fratries\n• Tous les bilans antérieurs\n• Tous les suivis antérieurs\n• Tous les antécédents médicaux\n• Tous les outils scolaires");

        if (!result)
        {
            return;
        }

        _logger.LogInformation("[PatientDetailViewModel] Deleting patient {PatientId}", Id);

        // A false result keeps the user on this screen with an error message.
        var success = await _repository.DeleteAsync(Id);

        if (success)
        {
            _logger.LogInformation("[PatientDetailViewModel] Patient {PatientId} deleted successfully", Id);

            // Naviguer vers la liste et rafraîchir
            await _navigation.NavigateToPatientListAsync(refreshPatients: true);
        }
        else
        {
            _logger.LogWarning("[PatientDetailViewModel] Failed to delete patient {PatientId}", Id);
            await _dialogService.ShowErrorAsync("Erreur", "Impossible de supprimer le patient.");
        }
    }

    #endregion
}
