/*
 * Contract for the user's encrypted SQLite database, opened with a password and optionally tied to
 * a user Id, with IsInitialized reporting its state. It offers Dapper-style query helpers as well
 * as direct access to the connection and to transactions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Jalrarix.Services.Interfaces
{
    /// <summary>
    /// Base SQLite chiffrée de l'utilisateur (implémenté par DatabaseService)
    /// </summary>
    public interface IDatabaseService
    {
        bool IsInitialized { get; }
        Task InitializeAsync(string password);
        Task InitializeAsync(string password, Guid userId);
        Task<IEnumerable<T>?> QueryAsync<T>(string sql, object? param = null);
        Task<T?> QuerySingleOrDefaultAsync<T>(string sql, object? param = null);
        Task<T?> QueryFirstOrDefaultAsync<T>(string sql, object? param = null);
        Task<int> ExecuteAsync(string sql, object? param = null);
        Task<T?> ExecuteScalarAsync<T>(string sql, object? param = null);
        IDbTransaction BeginTransaction();
        IDbConnection GetConnection();
        Task CloseAsync();
    }
}
