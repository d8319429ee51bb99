/*
 * Keeps the patient form's error messages and report previews in step with what the user types.
 * The generated property-change hooks do four things: they clear a field's error once it holds a
 * usable value, check the email and phone formats live, set the dryness flags from the entered
 * ages, and raise notifications for computed preview and age properties so bindings refresh them.
 * ValidateAll rechecks every mandatory field before saving. It sets or clears each error property
 * in turn and reports whether all of them passed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Microsoft.Extensions.Logging;

namespace Jalrarix.ViewModels;

/// <summary>
/// ViewModel pour l'écran de détail/édition d'un patient.
/// Gère la création (CreateNewAsync) et l'édition d'un patient.
/// Structure: 8 groupes (A-H) -> 26 onglets -> 151 champs.
/// </summary>
public partial class PatientDetailViewModel : ViewModelBase
{
    #region Observable Properties - Groupe D (onglet RASED)

    /// <summary>
    /// Previews are computed properties, so each one has to be re-announced by hand whenever a
    /// field it depends on changes.
    /// </summary>
    partial void OnRegularSportChanged(string? value) => OnPropertyChanged(nameof(RegularSportPreview));
    partial void OnOtherHobbiesChanged(string? value) => OnPropertyChanged(nameof(OtherHobbiesPreview));

    #endregion
    #region Observable Properties - Groupe E (onglet Antécédents)

    /// <summary>
    /// Walking age and crawling mode both refresh the same crawling preview.
    /// </summary>
    partial void OnAgeStartedWalkingChanged(byte? value) => OnPropertyChanged(nameof(CrawlingModePreview));
    partial void OnCrawlingModeChanged(string? value) => OnPropertyChanged(nameof(CrawlingModePreview));

    partial void OnAgeDaytimeDrynessChanged(byte? value)
    {
        // A null age leaves the flag as it was; otherwise 3 sets it true and 4 sets it false.
        if (value.HasValue)
        {
            DaytimeDrynessBeforePreschool = value.Value <= 3;
        }
    }

    /// <summary>
    /// Same rule as daytime dryness: only a non-null age updates the flag, and it is true at 3 or
    /// below.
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
            // A blank email is optional, so it never shows an error.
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
            // Separators are ignored, so "06 12 34 56 78" passes, but "+33 6 12 34 56 78" has 11
            // digits and fails.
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

    partial void OnFirstNameChanged(string? value)
    {
        // This only clears the error; a blank first name gets no message until ValidateAll runs.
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
        // Age and AgeFormatted depend on the birth date, so they are re-announced on every change,
        // including a change to null.
        OnPropertyChanged(nameof(Age));
        OnPropertyChanged(nameof(AgeFormatted));

        if (value.HasValue)
        {
            DateOfBirthError = null;
        }
    }

    partial void OnGenderChanged(Gender value)
    {
        // Unknown counts as no selection, so any existing error stays.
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
    #region Commands

    /// <summary>
    /// Valide tous les champs obligatoires.
    /// </summary>
    private bool ValidateAll()
    {
        // Every check runs even after one fails, so all invalid fields show their message at once
        // rather than only the first.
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
            // The error is cleared first and set again only by the future-date or age check. A
            // future date skips the age check, so at most one date message appears.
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
                // Uses the Age property, so a child whose Age reads 16 fails here while 15 passes.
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

        // True only when none of the five checks failed.
        return isValid;
    }

    #endregion
}
