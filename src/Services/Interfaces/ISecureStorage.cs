/*
 * Contract for async string storage by key, plus an accounts index mapping emails to user Guids
 * that is handled whole or one entry at a time.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Jalrarix.Services.Interfaces
{
    /// <summary>
    /// Interface pour l'enclave de sécurité - Stockage sécurisé des données
    /// </summary>
    public interface ISecureStorage
    {
        Task StoreAsync(string key, string value);
        Task<string?> LoadAsync(string key);
        Task DeleteAsync(string key);
        Task<Dictionary<string, Guid>> LoadAccountsIndexAsync();
        Task SaveAccountsIndexAsync(Dictionary<string, Guid> index);
        Task<Guid?> GetUserIdForEmailAsync(string email);
        /// <summary>
        /// Adds one pair without the caller loading and saving the whole index.
        /// </summary>
        Task AddAccountToIndexAsync(string email, Guid userId);
    }
}
