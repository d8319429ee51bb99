/*
 * Saves the patient's custom field values through a service looked up at save time, and exposes
 * read-only display strings built from the patient's family, identity, birth date and school
 * properties. Saving needs PatientId to be set. It creates any missing value entity before saving
 * it, and it logs then rethrows any error. Each summary property is recomputed on every read and
 * holds no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalrarix.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Jalrarix.Services.Interfaces;
using Jalrarix.Services.Database;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace Jalrarix.ViewModels
{
    /// <summary>
    /// ViewModel pour la page de détail/édition patient
    /// </summary>
    public partial class PatientDetailViewModel : ViewModelBase
    {
        /// <summary>
        /// Sauvegarde les valeurs des custom fields
        /// </summary>
        private async Task SaveCustomFieldsAsync()
        {
            // Without a patient id no value entity can be created, so the save stops here with a
            // warning instead of throwing.
            if (!PatientId.HasValue)
            {
                _logger.LogWarning("⚠️ Impossible de sauvegarder custom fields : PatientId null");
                return;
            }

            try
            {
                _logger.LogInformation("💾 Sauvegarde custom fields...");

                // Resolve service from provider
                var customFieldService = _serviceProvider.GetService<ICustomFieldService>();
                
                // GetService returns null when the service is not registered, and in that case
                // custom fields are skipped without error.
                if (customFieldService == null)
                {
                    _logger.LogDebug("ℹ️ ICustomFieldService non disponible - Skip custom fields");
                    return;
                }

                int savedCount = 0;
                foreach (var customField in CustomFields)
                {
                    // S'assurer que la value entity existe
                    if (customField.ValueEntity == null)
                    {
                        customField.CreateNewValueEntity(PatientId.Value);
                    }
                    
                    // This is checked again after the creation attempt, so a field that still has
                    // no entity is skipped and not counted in savedCount.
                    if (customField.ValueEntity != null)
                    {
                        await customFieldService.SaveValueAsync(customField.ValueEntity);
                        savedCount++;
                    }
                }

                _logger.LogInformation($"✅ {savedCount} custom field values sauvegardées");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Erreur lors de la sauvegarde des custom fields");
                // The exception is rethrown after logging, so the caller still sees the save fail.
                throw;
            }
        }

        public string FamilySummary
        {
            get
            {
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(ParentalSituation)) parts.Add(ParentalSituation);
                if (!string.IsNullOrWhiteSpace(CustodyMode)) parts.Add($"Garde : {CustodyMode}");
                
                // A situation "X" with custody "Y" gives "X - Garde : Y". A blank value is left
                // out, and if both are blank the text is "Non renseignée".
                return parts.Count > 0 ? string.Join(" - ", parts) : "Non renseignée";
            }
        }

        /// <summary>
        /// Nom complet du patient (prenom + nom)
        /// </summary>
        public string FullName => $"{FirstName} {LastName}".Trim();

        /// <summary>
        /// Age calcule a partir de la date de naissance
        /// </summary>
        public int Age
        {
            get
            {
                // A missing birth date gives 0, which looks the same as a child under one year
                // old.
                if (!DateOfBirth.HasValue) return 0;
                var today = DateTime.Today;
                var dob = DateOfBirth.Value.DateTime;
                var age = today.Year - dob.Year;
                
                // The year difference counts one year too many until this year's birthday has
                // passed. For example, someone born in September, checked in March ten calendar
                // years later, gets 10 and then 9 here.
                if (dob.Date > today.AddYears(-age)) age--;
                
                return age;
            }
        }

        /// <summary>
        /// Age formate en texte (ex: "10 ans")
        /// </summary>
        public string AgeFormatted => $"{Age} ans";

        /// <summary>
        /// Info scolaire formatee (ex: "CE1 - Ecole Jean Jaures")
        /// </summary>
        public string SchoolInfo => string.IsNullOrWhiteSpace(SchoolName)
            ? $"{SchoolGrade}"
            : $"{SchoolGrade} - {SchoolName}";

        /// <summary>
        /// Resume des aides scolaires (ex: "AESH, RASED")
        /// </summary>
        public string SchoolSupportSummary
        {
            get
            {
                var items = new List<string>();
                // With 12 hours and RASED also set, the result is "AESH (12h/semaine), RASED".
                if (HasAesh) items.Add($"AESH ({(AeshHoursPerWeek.HasValue ? $"{AeshHoursPerWeek}h/semaine" : "temps non précisé")})");
                if (HasRased) items.Add("RASED");
                if (items.Count == 0) return "Aucune aide";
                return string.Join(", ", items);
            }
        }
    }
}
