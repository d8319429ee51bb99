/*
 * Asks the update server for its latest published version and compares it with the running
 * version. CheckForUpdateAsync never throws. A 404, an empty or pre-release answer, an unparsable
 * version or any exception all end in a result with IsUpdateAvailable false and no LatestVersion.
 * Only the final catch-all also fills ErrorMessage.
 */
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Http.Json;
using Jalrarix.Core.Constants;
using Jalrarix.Models.Api;
using Jalrarix.Services.Interfaces;

namespace Jalrarix.Services.Update;

/// <summary>
/// Service de vérification de mise à jour
/// Interroge GET /versions/latest pour détecter les nouvelles versions
/// </summary>
public class UpdateService : IUpdateService
{
    /// <summary>
    /// Called with a relative path, so it needs a BaseAddress; without one, the request fails and
    /// lands in the catch-all.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly ILogger<UpdateService> _logger;

    public UpdateService(HttpClient httpClient, ILogger<UpdateService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Vérifie si une mise à jour est disponible
    /// GET /versions/latest
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdateAsync()
    {
        try
        {
            _logger.LogInformation("🔍 Vérification de mise à jour via /versions/latest...");

            // 1. Appel API
            var response = await _httpClient.GetAsync("/versions/latest");

            // 2. Aucune version publiée (404)
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger.LogInformation("ℹ️ Aucune version publiée sur le serveur (404)");
                // The 404 is checked before EnsureSuccessStatusCode, so a server with no published
                // version counts as up to date, not as an error.
                return new UpdateCheckResult { IsUpdateAvailable = false, LatestVersion = null };
            }

            // 3. Vérifier succès (200)
            response.EnsureSuccessStatusCode();

            // 4. Désérialiser la réponse
            var serverVersion = await response.Content.ReadFromJsonAsync<AppVersionDto>();

            // A JSON null body gives a null object, and a DTO without a version string is handled
            // the same way.
            if (serverVersion == null || string.IsNullOrEmpty(serverVersion.Version))
            {
                _logger.LogWarning("⚠️ Réponse du serveur invalide (version null ou vide)");
                return new UpdateCheckResult { IsUpdateAvailable = false, LatestVersion = null };
            }

            // 5. Ignorer les pre-releases
            if (serverVersion.IsPrerelease)
            {
                _logger.LogInformation("ℹ️ Version serveur {Version} est une pre-release, ignorée", serverVersion.Version);
                return new UpdateCheckResult { IsUpdateAvailable = false, LatestVersion = null };
            }

            // 6. Version locale ET parsing
            var localVersionString = Jalrarix.Core.Constants.App.GetVersion();
            // Version.TryParse needs two to four numeric parts, so a local value with a suffix,
            // such as "1.2.0-beta", ends the check here.
            if (!Version.TryParse(localVersionString, out var localVersion))
            {
                _logger.LogWarning("⚠️ Impossible de parser la version locale : {Version}", localVersionString);
                return new UpdateCheckResult { IsUpdateAvailable = false, LatestVersion = null };
            }

            // Parser version serveur
            if (!Version.TryParse(serverVersion.Version, out var serverVersionParsed))
            {
                _logger.LogWarning("⚠️ Impossible de parser la version serveur : {Version}", serverVersion.Version);
                return new UpdateCheckResult { IsUpdateAvailable = false, LatestVersion = null };
            }

            // 7. Comparaison sémantique
            var isUpdateAvailable = serverVersionParsed > localVersion;

            _logger.LogInformation(
                "📊 Version locale={Local}, serveur={Server}, mise à jour disponible={Update}",
                localVersion, serverVersionParsed, isUpdateAvailable);

            // Example: local 1.4.2 against server 1.5.0 compares part by part, gives true and
            // returns the DTO. Equal versions or an older server give false with LatestVersion
            // null.
            return new UpdateCheckResult
            {
                IsUpdateAvailable = isUpdateAvailable,
                LatestVersion = isUpdateAvailable ? serverVersion : null
            };
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its timeout as TaskCanceledException, so this handler must come
            // before the generic one for a timeout to be logged as such.
            _logger.LogWarning("⚠️ Timeout lors de la vérification de mise à jour (serveur inaccessible)");
            return new UpdateCheckResult { IsUpdateAvailable = false, LatestVersion = null };
        }
        catch (HttpRequestException ex)
        {
            // EnsureSuccessStatusCode and connection failures raise HttpRequestException, so a 500
            // reply ends here.
            _logger.LogWarning(ex, "⚠️ Serveur inaccessible pour vérification de mise à jour");
            // Pas bloquant - on continue sans update
            return new UpdateCheckResult { IsUpdateAvailable = false, LatestVersion = null };
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "⚠️ Erreur inattendue lors de la vérification de mise à jour");
            // Anything else, such as malformed JSON from ReadFromJsonAsync, lands here, and only
            // this path passes the exception message to the caller.
            return new UpdateCheckResult
            {
                IsUpdateAvailable = false,
                LatestVersion = null,
                ErrorMessage = ex.Message
            };
        }
    }
}
