using System;
using System.Threading.Tasks;
using Jalrarix.Models.Domain;

namespace Jalrarix.Services.Interfaces
{
    /// <summary>
    /// Service pour générer des descriptions narratives COMPLÈTES du patient
    /// Génère des textes continus multi-lignes pour chaque section du PEP
    /// </summary>
    public interface IPatientNarrativeService
    {
        /// <summary>
        /// Génère un paragraphe complet d'identité et d'école
        /// </summary>
        Task<string> GenerateIdentityAndSchoolParagraphAsync(Guid patientId);
        
        /// <summary>
        /// Génère un paragraphe complet des bilans antérieurs
        /// </summary>
        Task<string> GenerateBilansAnterieursAsync(Guid patientId);
        
        /// <summary>
        /// Génère un paragraphe complet des suivis antérieurs
        /// </summary>
        Task<string> GenerateSuivisAnterieursAsync(Guid patientId);
        
        /// <summary>
        /// Génère un paragraphe complet des suivis actuels
        /// </summary>
        Task<string> GenerateSuivisActuelsAsync(Guid patientId);
        
        /// <summary>
        /// Génère un paragraphe complet des antécédents familiaux
        /// </summary>
        Task<string> GenerateAntecedentsFamiliauxAsync(Guid patientId);
        
        /// <summary>
        /// Génère un paragraphe complet des antécédents personnels
        /// </summary>
        Task<string> GenerateAntecedentsPersonnelsAsync(Guid patientId);
        
        /// <summary>
        /// Génère un paragraphe complet du suivi médical
        /// </summary>
        Task<string> GenerateAntecedentsMedicauxAsync(Guid patientId);
        
        /// <summary>
        /// Génère un paragraphe complet des activités quotidiennes
        /// </summary>
        Task<string> GenerateDailyLifeActivitiesAsync(Guid patientId);
        
        /// <summary>
        /// Génère un paragraphe complet des loisirs
        /// </summary>
        Task<string> GenerateLoisirsAsync(Guid patientId);
        
        /// <summary>
        /// Génère un paragraphe complet de la section école
        /// </summary>
        Task<string> GenerateSchoolSectionAsync(Guid patientId);
        
        /// <summary>
        /// Génère TOUTES les descriptions narratives du patient en une fois
        /// </summary>
        Task<string> GenerateFullPatientSectionAsync(Guid patientId);
    }
}
