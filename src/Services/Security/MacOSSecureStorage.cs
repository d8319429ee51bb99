/*
 * Implements ISecureStorage on macOS by throwing NotImplementedException from every member. None
 * of the methods is async, so the exception comes from the call itself before any task exists, and
 * an awaiting caller sees it inside its own try block.
 */
using Microsoft.Extensions.Logging;
using Jalrarix.Services.Interfaces;

namespace Jalrarix.Services.Security;

/// <summary>
/// Stockage sécurisé pour macOS
/// Actuellement non implémenté
/// </summary>
public class MacOSSecureStorage : ISecureStorage
{

    /// <summary>
    /// Key and value are not checked first, so even an empty key raises NotImplementedException
    /// rather than ArgumentException.
    /// </summary>
    public Task StoreAsync(string key, string value)
    {
        throw new NotImplementedException(
            "macOS secure storage n'est pas encore implémenté. " +
            "À implémenter : utiliser Keychain via P/Invoke ou package Xamarin.Essentials");
    }

    public Task<string?> LoadAsync(string key)
    {
        throw new NotImplementedException(
            "macOS secure storage n'est pas encore implémenté. " +
            "À implémenter : utiliser Keychain via P/Invoke ou package Xamarin.Essentials");
    }

    public Task DeleteAsync(string key)
    {
        throw new NotImplementedException(
            "macOS secure storage n'est pas encore implémenté. " +
            "À implémenter : utiliser Keychain via P/Invoke ou package Xamarin.Essentials");
    }

    /// <summary>
    /// The four index members throw as well, so no email-to-user lookup works through this type,
    /// while the Linux store returns null from a failed lookup.
    /// </summary>
    public Task<Dictionary<string, Guid>> LoadAccountsIndexAsync()
    {
        throw new NotImplementedException("macOS secure storage n'est pas encore implémenté.");
    }

    public Task SaveAccountsIndexAsync(Dictionary<string, Guid> index)
    {
        throw new NotImplementedException("macOS secure storage n'est pas encore implémenté.");
    }

    public Task<Guid?> GetUserIdForEmailAsync(string email)
    {
        throw new NotImplementedException("macOS secure storage n'est pas encore implémenté.");
    }

    public Task AddAccountToIndexAsync(string email, Guid userId)
    {
        throw new NotImplementedException("macOS secure storage n'est pas encore implémenté.");
    }
}
