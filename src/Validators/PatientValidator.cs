/*
 * Checks a Patient record field by field and collects every problem into one ValidationResult
 * instead of stopping at the first. First name, last name and date of birth are required. The
 * other text fields are only length-limited when filled, AESH hours are checked only when the
 * patient has an AESH, and an email must also parse as a plain address. Each error is stored as
 * "field: message" text.
 */
using Jalrarix.Models.Domain;

namespace Jalrarix.Validators;

public class PatientValidator
{
    /// <summary>
    /// IsValid defaults to false on a new instance, so a result counts as valid only after Validate
    /// sets it true. AddError sets it back to false, and nothing in this class sets it true again.
    /// </summary>
    public class ValidationResult
    {
        public bool IsValid { get; set; }
        public List<string> Errors { get; set; } = new();

        public void AddError(string field, string message)
        {
            Errors.Add($"{field}: {message}");
            IsValid = false;
        }
    }

    /// <summary>
    /// A null patient throws NullReferenceException on the first field read.
    /// </summary>
    public ValidationResult Validate(Patient patient)
    {
        var result = new ValidationResult { IsValid = true };

        // Validation de l'identité
        if (string.IsNullOrWhiteSpace(patient.FirstName))
            result.AddError("Prénom", "Le prénom est obligatoire");
        else if (patient.FirstName.Length > 100)
            result.AddError("Prénom", "Le prénom ne peut pas dépasser 100 caractères");

        if (string.IsNullOrWhiteSpace(patient.LastName))
            result.AddError("Nom", "Le nom est obligatoire");
        else if (patient.LastName.Length > 100)
            result.AddError("Nom", "Le nom ne peut pas dépasser 100 caractères");

        // Validation de la date de naissance
        if (patient.DateOfBirth == default(DateTime))
            result.AddError("Date de naissance", "La date de naissance est obligatoire");
        else
        {
            var age = DateTime.Today.Year - patient.DateOfBirth.Year;
            // Example: someone born on 15 June and checked on 1 March fourteen years later gives a
            // year difference of 14. The birth date falls after today minus 14 years, so the age
            // drops to 13 because the birthday has not come yet.
            if (patient.DateOfBirth.Date > DateTime.Today.AddYears(-age)) age--;

            // The future check comes first, so a future date gets only that error and never the
            // age-range one. An age above 120 is rejected.
            if (patient.DateOfBirth > DateTime.Today)
                result.AddError("Date de naissance", "La date de naissance ne peut pas être dans le futur");
            else if (age < 0 || age > 120)
                result.AddError("Date de naissance", "L'âge du patient doit être entre 0 et 120 ans");
        }

        // Validation AESH (cohérence des données)
        if (patient.HasAesh)
        {
            // With an AESH but no hours given, nothing is reported; a value of 0 or above 35 is
            // rejected.
            if (patient.AeshHoursPerWeek.HasValue)
            {
                if (patient.AeshHoursPerWeek.Value > 35)
                {
                    result.AddError("Heures AESH", "Le nombre d'heures AESH ne peut pas dépasser 35h par semaine");
                }
                else if (patient.AeshHoursPerWeek.Value == 0)
                {
                    result.AddError("Heures AESH", "Si l'enfant a une AESH, le nombre d'heures doit être supérieur à 0");
                }
            }
        }

        // Validation longueurs chaînes scolaires
        if (!string.IsNullOrWhiteSpace(patient.SchoolName) && patient.SchoolName.Length > 100)
            result.AddError("Nom de l'école", "Le nom de l'école ne peut pas dépasser 100 caractères");

        // These optional text fields are length-checked only when they hold a non-whitespace
        // character; null, empty or blank values pass.
        if (!string.IsNullOrWhiteSpace(patient.SchoolCity) && patient.SchoolCity.Length > 100)
            result.AddError("Ville de l'école", "La ville de l'école ne peut pas dépasser 100 caractères");

        if (!string.IsNullOrWhiteSpace(patient.RedoubledGrades) && patient.RedoubledGrades.Length > 100)
            result.AddError("Classes redoublées", "Les classes redoublées ne peuvent pas dépasser 100 caractères");

        // Validation situation familiale
        if (!string.IsNullOrWhiteSpace(patient.ParentalSituation) && patient.ParentalSituation.Length > 20)
            result.AddError("Situation parentale", "La situation parentale ne peut pas dépasser 20 caractères");

        if (!string.IsNullOrWhiteSpace(patient.CustodyMode) && patient.CustodyMode.Length > 20)
            result.AddError("Mode de garde", "Le mode de garde ne peut pas dépasser 20 caractères");

        // Validation contact
        if (!string.IsNullOrWhiteSpace(patient.Email))
        {
            // The length is tested first, so an email over 100 characters reports only the length
            // error.
            if (patient.Email.Length > 100)
                result.AddError("Email", "L'email ne peut pas dépasser 100 caractères");
            else if (!IsValidEmail(patient.Email))
                result.AddError("Email", "L'email n'est pas valide");
        }

        if (!string.IsNullOrWhiteSpace(patient.Phone) && patient.Phone.Length > 20)
            result.AddError("Téléphone", "Le téléphone ne peut pas dépasser 20 caractères");

        if (!string.IsNullOrWhiteSpace(patient.Address) && patient.Address.Length > 500)
            result.AddError("Adresse", "L'adresse ne peut pas dépasser 500 caractères");

        // Validation notes
        if (!string.IsNullOrWhiteSpace(patient.Notes) && patient.Notes.Length > 2000)
            result.AddError("Notes", "Les notes ne peuvent pas dépasser 2000 caractères");

        return result;
    }

    private bool IsValidEmail(string email)
    {
        try
        {
            var addr = new System.Net.Mail.MailAddress(email);
            // Comparing the parsed address with the input rejects strings that parse but carry
            // more, such as a display name with the address in angle brackets.
            return addr.Address == email;
        }
        catch
        {
            // Any parse failure, such as a missing @, returns false instead of propagating.
            return false;
        }
    }
}
