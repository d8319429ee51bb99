using Microsoft.Extensions.Logging;
using Jalrarix.Services.Interfaces;

namespace Jalrarix.Services.Security;

/// <summary>
/// Stockage sécurisé pour Linux
/// Actuellement non implémenté
/// </summary>
public class LinuxSecureStorage : ISecureStorage
{
    public Task StoreAsync(string key, string value)
    {
        throw new NotImplementedException(
            "Linux secure storage n'est pas encore implémenté. " +
            "À implémenter : utiliser libsecret via P/Invoke ou package Tmds.DBus");
    }

    public Task<string?> LoadAsync(string key)
    {
        throw new NotImplementedException(
            "Linux secure storage n'est pas encore implémenté. " +
            "À implémenter : utiliser libsecret via P/Invoke ou package Tmds.DBus");
    }

    public Task DeleteAsync(string key)
    {
        throw new NotImplementedException(
            "Linux secure storage n'est pas encore implémenté. " +
            "À implémenter : utiliser libsecret via P/Invoke ou package Tmds.DBus");
    }

    public Task<Dictionary<string, Guid>> LoadAccountsIndexAsync()
    {
        throw new NotImplementedException("Linux secure storage n'est pas encore implémenté.");
    }

    public Task SaveAccountsIndexAsync(Dictionary<string, Guid> index)
    {
        throw new NotImplementedException("Linux secure storage n'est pas encore implémenté.");
    }

    public Task<Guid?> GetUserIdForEmailAsync(string email)
    {
        throw new NotImplementedException("Linux secure storage n'est pas encore implémenté.");
    }

    public Task AddAccountToIndexAsync(string email, Guid userId)
    {
        throw new NotImplementedException("Linux secure storage n'est pas encore implémenté.");
    }
}
