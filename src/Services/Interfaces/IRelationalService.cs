using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Jalrarix.Services.Interfaces
{
    /// <summary>
    /// Service générique pour les sections relationnelles du patient
    /// </summary>
    public interface IRelationalService<T> where T : class
    {
        /// <summary>
        /// Entities are listed by owning patient but fetched, updated and deleted by their own id.
        /// </summary>
        Task<List<T>> GetByPatientIdAsync(Guid patientId);
        Task<T?> GetByIdAsync(Guid id);
        Task<T> CreateAsync(T entity);
        Task<bool> UpdateAsync(T entity);
        Task<bool> DeleteAsync(Guid id);
    }
}
