/*
 * Contract to get or create practitioner settings for a user profile id, and to update them with a
 * success flag.
 */
using System;
using System.Threading.Tasks;
using Jalrarix.Models.Domain;

namespace Jalrarix.Services.Interfaces
{
    public interface IPractitionerSettingsService
    {
        Task<PractitionerSettings> GetOrCreateAsync(Guid userProfileId);
        Task<bool> UpdateAsync(PractitionerSettings settings);
    }
}
