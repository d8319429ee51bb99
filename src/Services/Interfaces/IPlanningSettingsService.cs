/*
 * Contract to get or create planning settings for a user profile id, and to update them with a
 * success flag.
 */
using System;
using System.Threading.Tasks;
using Jalrarix.Models.Domain;

namespace Jalrarix.Services.Interfaces
{
    public interface IPlanningSettingsService
    {
        Task<PlanningSettings> GetOrCreateAsync(Guid userProfileId);
        Task<bool> UpdateAsync(PlanningSettings settings);
    }
}
