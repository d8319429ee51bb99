/*
 * Contract to apply migrations, list the applied ones by name, and report whether any are still
 * pending.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrarix.Models.Domain;

namespace Jalrarix.Services.Interfaces
{
    public interface IMigrationService
    {
        Task ApplyMigrationsAsync();
        Task<List<string>> GetAppliedMigrationsAsync();
        Task<bool> HasPendingMigrationsAsync();
    }
}
