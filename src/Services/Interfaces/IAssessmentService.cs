/*
 * Contract for assessment records: listing, lookups by patient or by Id, text search, and create,
 * update and delete, where update and delete report success as a bool.
 */
using Jalrarix.Models.Domain;

namespace Jalrarix.Services.Interfaces;

public interface IAssessmentService
{
    Task<List<Assessment>> GetAllAsync();
    Task<List<Assessment>> GetByPatientIdAsync(Guid patientId);
    Task<Assessment?> GetByIdAsync(Guid id);
    Task<Assessment> CreateAsync(Assessment assessment);
    Task<bool> UpdateAsync(Assessment assessment);
    Task<bool> DeleteAsync(Guid id);
    Task<List<Assessment>> SearchAsync(string searchTerm);
}
