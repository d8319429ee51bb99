/*
 * Contract for Guid-keyed patient records with create, read, update and delete, text search, and
 * anamnesis access; update and delete report success as a bool.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrarix.Models.Domain;

namespace Jalrarix.Services.Interfaces
{
    public interface IPatientService
    {
        Task<List<Patient>> GetAllAsync();
        Task<Patient?> GetByIdAsync(Guid id);
        Task<Patient> CreateAsync(Patient patient);
        Task<bool> UpdateAsync(Patient patient);
        Task<bool> DeleteAsync(Guid id);
        Task<List<Patient>> SearchAsync(string searchTerm);
        /// <summary>
        /// Anamnesis is addressed by the patient id rather than by its own id.
        /// </summary>
        Task<PatientAnamnesis?> GetAnamnesisAsync(Guid patientId);
        Task<PatientAnamnesis> SaveAnamnesisAsync(PatientAnamnesis anamnesis);
        Task<bool> DeleteAnamnesisAsync(Guid patientId);
    }
}
