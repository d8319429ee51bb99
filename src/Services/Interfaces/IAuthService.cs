/*
 * Contract for sign-in, licence state and data sync. It exposes the current user, licence and
 * activated test codes, covers online and offline validation along with JWT expiry and the offline
 * days left, and raises ActivatedTestsUpdated, an event with no arguments, when the activated
 * tests change.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalrarix.Models.Api;
using Jalrarix.Models.Domain;

namespace Jalrarix.Services.Interfaces
{
    /// <summary>
    /// Authentification, licence et synchronisation (implémenté par AuthService)
    /// </summary>
    public interface IAuthService
    {
        event Action? ActivatedTestsUpdated;

        bool IsAuthenticated { get; }
        UserProfile? CurrentUser { get; }
        License? CurrentLicense { get; }
        List<string> ActivatedTestCodes { get; }

        Task InitializeAsync();
        Task<LoginResponse> LoginAsync(string email, string password);
        Task LogoutAsync();
        Task<bool> RefreshTokenAsync();
        Task<bool> SyncDataAsync();
        Task<bool> ValidateOfflineAsync();
        bool IsTestActivated(string testCode);
        Task<DateTime?> GetLastSyncDateAsync();
        Task SetLastSyncDateAsync(DateTime syncDate);
        Task<(bool isOnline, string status)> CheckConnectivityAsync();
        DateTime? GetJwtExpirationDate();
        int GetOfflineDaysRemaining();
        Task<bool> TryAutoLoginAsync(string email);
    }
}
