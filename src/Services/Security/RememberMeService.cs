using Jalrarix.Models.Security;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Jalrarix.Services.Security;

/// <summary>
/// Service de persistance du token "Se souvenir de moi"
/// Stocke le token de manière sécurisée avec une durée de validité de 3 jours
/// </summary>
public class RememberMeService : IRememberMeService
{
    /// <summary>
    /// Clé de stockage du token RememberMe
    /// </summary>
    private const string TokenKey = "remember_me_token";

    /// <summary>
    /// Clé de stockage de l'email associé au token
    /// </summary>
    private const string EmailKey = "remember_me_email";

    /// <summary>
    /// Clé de stockage de la préférence RememberMe
    /// </summary>
    private const string PreferenceKey = "remember_me_preference";

    /// <summary>
    /// Durée de validité du token (jours)
    /// </summary>
    private const int TokenValidityDays = 3;

    private readonly ISecureStorage _secureStorage;
    private readonly ILogger<RememberMeService> _logger;

    public RememberMeService(ISecureStorage secureStorage, ILogger<RememberMeService> logger)
    {
        _secureStorage = secureStorage;
        _logger = logger;
    }

    /// <summary>
    /// Sauvegarde le token RememberMe et l'email associé
    /// </summary>
    /// <param name="email">Email de l'utilisateur</param>
    public async Task SaveAsync(string email)
    {
        _logger.LogInformation("💾 RememberMe: sauvegarde du token pour {Email}", email);

        // The two UtcNow reads are separate. A save at 10:00 UTC expires at 10:00 UTC three days
        // later.
        var token = new RememberMeToken
        {
            Email = email,
            CreatedAt = DateTimeOffset.UtcNow,
            ExpiresAt = DateTimeOffset.UtcNow.AddDays(TokenValidityDays)
        };

        var json = JsonSerializer.Serialize(token);
        // The token is written before the email. If StoreAsync rejects a blank email, the token is
        // already stored. Exceptions from either call propagate.
        await _secureStorage.StoreAsync(TokenKey, json);
        await _secureStorage.StoreAsync(EmailKey, email);

        _logger.LogInformation("✅ RememberMe: token sauvegardé, expire le {ExpiresAt:yyyy-MM-dd HH:mm} UTC", token.ExpiresAt);
    }

    /// <summary>
    /// Charge le token RememberMe s'il existe et est valide
    /// </summary>
    /// <returns>Le token valide ou null</returns>
    public async Task<RememberMeToken?> LoadTokenAsync()
    {
        // Any failure, from storage or from malformed JSON, is reported as "no token".
        try
        {
            var json = await _secureStorage.LoadAsync(TokenKey);
            if (string.IsNullOrEmpty(json))
            {
                _logger.LogInformation("ℹ️ RememberMe: aucun token trouvé");
                return null;
            }

            var token = JsonSerializer.Deserialize<RememberMeToken>(json);
            if (token == null)
            {
                _logger.LogWarning("⚠️ RememberMe: échec de désérialisation du token");
                return null;
            }

            if (!token.IsValid())
            {
                _logger.LogInformation("⏰ RememberMe: token expiré le {ExpiresAt:yyyy-MM-dd HH:mm} UTC, suppression", token.ExpiresAt);
                // Only the token is removed. The remembered email stays.
                await _secureStorage.DeleteAsync(TokenKey);
                return null;
            }

            _logger.LogInformation("✅ RememberMe: token valide pour {Email}, expire le {ExpiresAt:yyyy-MM-dd HH:mm} UTC", token.Email, token.ExpiresAt);
            return token;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ RememberMe: erreur lors du chargement du token");
            return null;
        }
    }

    /// <summary>
    /// Supprime le token RememberMe (mais conserve l'email pré-rempli)
    /// </summary>
    public async Task ClearAsync()
    {
        _logger.LogInformation("🗑️ RememberMe: suppression du token (email conservé)");
        // No method in this class deletes EmailKey.
        await _secureStorage.DeleteAsync(TokenKey);
        _logger.LogInformation("✅ RememberMe: token supprimé");
    }

    /// <summary>
    /// Récupère l'email associé au token RememberMe
    /// </summary>
    /// <returns>L'email ou null</returns>
    public async Task<string?> GetRememberedEmailAsync()
    {
        // There is no catch here: a storage error propagates, unlike in LoadTokenAsync.
        var email = await _secureStorage.LoadAsync(EmailKey);
        if (email != null)
        {
            _logger.LogInformation("📧 RememberMe: email mémorisé trouvé");
        }
        else
        {
            _logger.LogInformation("ℹ️ RememberMe: aucun email mémorisé");
        }
        return email;
    }

    /// <summary>
    /// Sauvegarde la préférence RememberMe
    /// </summary>
    /// <param name="rememberMe">Préférence à mémoriser</param>
    public async Task SavePreferenceAsync(bool rememberMe)
    {
        _logger.LogInformation("💾 RememberMe: sauvegarde de la préférence → {Value}", rememberMe);
        // These fixed lowercase strings must match the exact comparison in GetPreferenceAsync.
        await _secureStorage.StoreAsync(PreferenceKey, rememberMe ? "true" : "false");
    }

    /// <summary>
    /// Récupère la préférence RememberMe mémorisée
    /// </summary>
    /// <returns>True si la case doit être cochée</returns>
    public async Task<bool> GetPreferenceAsync()
    {
        var pref = await _secureStorage.LoadAsync(PreferenceKey);
        // Anything other than exactly "true", including an absent entry, reads as false.
        var value = pref == "true";
        _logger.LogInformation("📋 RememberMe: préférence mémorisée → {Value}", value);
        return value;
    }
}
