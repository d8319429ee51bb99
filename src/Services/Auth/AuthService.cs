using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Jalrarix.Models.Api;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace Jalrarix.Services.Auth;

/// <summary>
/// Service d'authentification principal
/// </summary>
public class AuthService : IAuthService
{
    private readonly IDatabaseService _databaseService;
    private readonly ISecurityService _securityService;
    private readonly IJwtManager _jwtManager;
    private readonly IMigrationService _migrationService;
    private readonly ISecureStorage _secureStorage;
    private readonly HttpClient _httpClient;
    private readonly ILogger<AuthService> _logger;

    private UserProfile? _currentUser;
    private License? _currentLicense;
    private string? _accessToken;
    private string? _refreshToken;
    private JwtClaims? _currentClaims;
    private SyncResponse? _currentSyncResponse; // Réponse complète du serveur (avec tokens)
    private static DateTime _lastLoginAttemptTime = DateTime.MinValue;
    private static int _consecutiveFailures = 0;
    private static readonly object _rateLimitLock = new();

    // Options de sérialisation pour les enums en camelCase
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    public event Action? ActivatedTestsUpdated;

    public bool IsAuthenticated => _currentUser is not null && _accessToken is not null;

    public UserProfile? CurrentUser => _currentUser;

    public License? CurrentLicense => _currentLicense;

    private List<string> _activatedTestCodes = new();
    public List<string> ActivatedTestCodes => _activatedTestCodes;

    public AuthService(
        IDatabaseService databaseService,
        ISecurityService securityService,
        IJwtManager jwtManager,
        IMigrationService migrationService,
        ISecureStorage secureStorage,
        HttpClient httpClient,
        ILogger<AuthService> logger)
    {
        _databaseService = databaseService;
        _securityService = securityService;
        _jwtManager = jwtManager;
        _migrationService = migrationService;
        _secureStorage = secureStorage;
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Initialise le service d'authentification au démarrage de l'application
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("Initialisation de l'authentification...");

        try
        {
            // Charger les tokens depuis le stockage sécurisé
            _accessToken = await _secureStorage.LoadAsync("access_token");
            _refreshToken = await _secureStorage.LoadAsync("refresh_token");

            if (_accessToken == null || _refreshToken == null)
            {
                _logger.LogInformation("Aucun token stocké trouvé");
                return;
            }

            // Extraire les claims du JWT
            _currentClaims = _jwtManager.ExtractClaims(_accessToken);

            // Initialiser la base de données if needed
            await InitializeDatabaseAsync();

            // Vérifier si le token est toujours valide (validation offline)
            if (await ValidateOfflineAsync())
            {
                // Charger les données depuis la base locale
                await LoadLocalDataAsync();
                _logger.LogInformation("Authentification offline réussie");
            }
            else
            {
                _logger.LogWarning("Validation offline échouée");
                // Token expiré ou licence expirée, déconnecter
                await LogoutAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de l'initialisation de l'authentification");
            await LogoutAsync();
        }
    }

    /// <summary>
    /// Tente une connexion avec email et mot de passe
    /// </summary>
    public async Task<LoginResponse> LoginAsync(string email, string password)
    {
        _logger.LogInformation("===== DÉBUT LOGIN =====");
        _logger.LogInformation("Tentative de connexion pour {Email}", email);

        // Validation des entrées
        var validationResult = ValidateCredentials(email, password);
        if (validationResult != null)
        {
            return validationResult;
        }

        // Vérifier le rate limit
        var rateLimitResult = CheckRateLimit();
        if (rateLimitResult != null)
        {
            return rateLimitResult;
        }

        try
        {
            // Appel de l'API login
            var loginResponse = await CallLoginApiAsync(email, password);

            if (!loginResponse.IsSuccess)
            {
                return loginResponse;
            }

            // Stocker les tokens
            _accessToken = loginResponse.AccessToken;
            _refreshToken = loginResponse.RefreshToken;

            // Extraire les claims du JWT
            _logger.LogInformation("Extraction des claims JWT...");
            _currentClaims = _jwtManager.ExtractClaims(_accessToken!);
            _logger.LogInformation("Claims extraits : UserId={UserId}, LicenseType={LicenseType}, LicenseEndDate={LicenseEndDate}",
                _currentClaims!.UserId, _currentClaims.LicenseType, _currentClaims.LicenseEndDate);

            // Récupérer et valider les données utilisateur et licence
            var syncValidationResult = await ValidateLicenseDataAsync();
            if (syncValidationResult != null)
            {
                return syncValidationResult;
            }

            // Initialiser la session utilisateur (DB + stockage + sync)
            await InitializeUserSessionAsync();

            // Empreinte salée du mot de passe, que la connexion offline vérifie
            await _secureStorage.StoreAsync("password_hash_" + _currentClaims.UserId.ToString("N"), HashPassword(password, RandomNumberGenerator.GetBytes(16)));

            // Succès : réinitialiser le compteur de rate limit
            lock (_rateLimitLock)
            {
                _consecutiveFailures = 0;
            }

            _logger.LogInformation("===== CONNEXION RÉUSSIE =====");
            return loginResponse;
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogError(httpEx, "Erreur réseau lors de la connexion");

            // Tenter une connexion offline avec les données locales
            _logger.LogInformation("🔄 Tentative de connexion offline...");
            var offlineResponse = await TryOfflineLoginAsync(email, password);

            if (offlineResponse != null)
            {
                _logger.LogInformation("✅ Connexion offline réussie");
                return offlineResponse;
            }

            _logger.LogWarning("❌ Connexion offline impossible");
            return new LoginResponse { FailureReason = "NetworkError" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur inattendue lors de la connexion");
            return new LoginResponse { FailureReason = "UnexpectedError" };
        }
    }

    /// <summary>
    /// Déconnecte l'utilisateur actuel
    /// </summary>
    public async Task LogoutAsync()
    {
        _logger.LogInformation("Déconnexion de l'utilisateur {Email}", _currentUser?.Email ?? "unknown");

        // Fermer les connexions de la base de données
        await _databaseService.CloseAsync();

        // Multi-compte : NE PLUS supprimer les tokens lors du logout
        // Les tokens doivent rester stockés pour permettre la reconnexion offline
        // Les tokens expireront naturellement après 7 jours (validation JWT)
        // Si l'utilisateur se reconnecte en ligne, les tokens seront rafraîchis
        _logger.LogInformation("Tokens conservés pour reconnexion offline (support multi-compte)");

        _accessToken = null;
        _refreshToken = null;
        _currentClaims = null;
        _currentUser = null;
        _currentLicense = null;
        _activatedTestCodes.Clear();

        _logger.LogInformation("✅ Déconnexion terminée - l'utilisateur peut se reconnecter en offline");
    }

    /// <summary>
    /// Nettoie l'état interne après un échec de login
    /// Similaire à LogoutAsync, les tokens stockés restent en place
    /// </summary>
    private async Task CleanupFailedLoginAsync()
    {
        _logger.LogInformation("Nettoyage de l'état après échec de login");

        // Fermer les connexions de la base de données
        await _databaseService.CloseAsync();

        // Réinitialiser tous les états en mémoire
        _accessToken = null;
        _refreshToken = null;
        _currentClaims = null;
        _currentUser = null;
        _currentLicense = null;
        _activatedTestCodes.Clear();

        _logger.LogInformation("État nettoyé. Prêt pour une nouvelle tentative de connexion.");
    }

    /// <summary>
    /// Rafraîchit le token d'accès via le refresh_token
    /// </summary>
    public async Task<bool> RefreshTokenAsync()
    {
        if (_refreshToken == null)
        {
            _logger.LogWarning("Aucun refresh token disponible");
            return false;
        }

        try
        {
            _logger.LogInformation("Rafraîchissement du token...");

            var request = new RefreshTokenRequest
            {
                RefreshToken = _refreshToken
            };

            var response = await _httpClient.PostAsJsonAsync("/auth/refresh", request);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Échec du refresh : {StatusCode}", response.StatusCode);
                return false;
            }

            var loginResponse = await response.Content.ReadFromJsonAsync<LoginResponse>(JsonOptions);

            if (loginResponse == null || !loginResponse.IsSuccess)
            {
                return false;
            }

            // Mettre à jour les tokens
            _accessToken = loginResponse.AccessToken;
            _refreshToken = loginResponse.RefreshToken;

            // Stocker les nouveaux tokens
            await StoreTokensAsync(_accessToken!, _refreshToken!);

            // Extraire les claims
            _currentClaims = _jwtManager.ExtractClaims(_accessToken!);

            _logger.LogInformation("Token rafraîchi avec succès");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors du refresh du token");
            return false;
        }
    }

    /// <summary>
    /// Synchronise les données depuis l'API
    /// </summary>
    public async Task<bool> SyncDataAsync()
    {
        if (_accessToken == null)
        {
            _logger.LogWarning("Synchronisation impossible : non authentifié");
            return false;
        }

        try
        {
            _logger.LogInformation("🔄 Synchronisation des données...");

            // Rafraîchir le token d'abord pour obtenir une nouvelle JWT avec validité de 7 jours
            _logger.LogInformation("🔑 Rafraîchissement du token JWT...");
            try
            {
                if (await RefreshTokenAsync())
                {
                    _logger.LogInformation("✅ Token rafraîchi avec succès - nouvelle validité de 7 jours");
                }
                else
                {
                    _logger.LogWarning("⚠️ Échec du refresh token - continuation avec le token actuel");
                }
            }
            catch (Exception refreshEx)
            {
                _logger.LogError(refreshEx, "❌ Exception lors du refresh token - détails: {Message}", refreshEx.Message);
            }

            _logger.LogInformation("📥 Récupération des données depuis le serveur...");
            var syncResponse = await FetchSyncDataAsync();

            if (syncResponse == null)
            {
                _logger.LogError("❌ Échec de la récupération des données depuis l'API");
                return false;
            }

            _logger.LogInformation("💾 Sauvegarde des données en base locale...");
            await SaveSyncDataAsync(syncResponse);

            _logger.LogInformation("📅 Mise à jour de la date de synchronisation...");
            await SetLastSyncDateAsync(DateTime.UtcNow);

            _logger.LogInformation("🎉 Synchronisation réussie");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors de la synchronisation - détails: {Message}, StackTrace: {StackTrace}", ex.Message, ex.StackTrace);
            return false;
        }
    }

    /// <summary>
    /// Récupère les données de synchronisation depuis l'API
    /// </summary>
    private async Task<SyncResponse?> FetchSyncDataAsync()
    {
        if (_accessToken == null)
        {
            _logger.LogWarning("Récupération impossible : non authentifié");
            return null;
        }

        try
        {
            _httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessToken);

            var response = await _httpClient.GetAsync("/sync/full");

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Échec de récupération des données : {StatusCode}", response.StatusCode);
                return null;
            }

            // Capturer la date du serveur pour protéger contre les manipulations d'horloge
            if (response.Headers.Date.HasValue)
            {
                await StoreLastKnownServerTimeAsync(response.Headers.Date.Value.UtcDateTime);
                _logger.LogInformation("Date serveur capturée : {ServerTime}", response.Headers.Date.Value.UtcDateTime);
            }

            var syncResponse = await response.Content.ReadFromJsonAsync<SyncResponse>(JsonOptions);

            if (syncResponse == null)
            {
                _logger.LogWarning("Réponse de sync invalide");
                return null;
            }

            return syncResponse;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la récupération des données");
            return null;
        }
    }

    /// <summary>
    /// Sauvegarde les données de synchronisation en base locale
    /// </summary>
    private async Task SaveSyncDataAsync(SyncResponse syncResponse)
    {
        if (syncResponse.User == null)
        {
            throw new ArgumentException("SyncResponse.User ne peut pas être null", nameof(syncResponse));
        }

        // Sauvegarder l'utilisateur
        await SaveUserProfileAsync(syncResponse.User);

        // Sauvegarder la licence (peut être null pour utilisateurs non premium)
        if (syncResponse.License != null)
        {
            await SaveLicenseAsync(syncResponse.License);
        }

        // Sauvegarder les tests activés
        await SaveActivatedTestsAsync(syncResponse.Tests);

        // Recharger les données pour mettre à jour les propriétés
        await LoadLocalDataAsync();

        // Mettre à jour l'état de synchronisation
        await UpdateSyncStateAsync();
    }

    /// <summary>
    /// Valide la session actuelle en mode offline
    /// </summary>
    public async Task<bool> ValidateOfflineAsync()
    {
        if (_currentClaims == null || _accessToken == null)
        {
            _logger.LogWarning("Validation offline impossible : pas de claims");
            return false;
        }

        // Vérifier si le token est expiré
        if (_jwtManager.IsTokenExpired(_currentClaims))
        {
            _logger.LogWarning("Token expiré");
            return false;
        }

        // Vérifier si la licence est valide
        if (!_jwtManager.IsLicenseValid(_currentClaims))
        {
            _logger.LogWarning("Licence expirée (grace period dépassée)");
            return false;
        }

        // Protection contre les manipulations d'horloge
        var lastServerTime = await LoadLastKnownServerTimeAsync();
        if (lastServerTime.HasValue)
        {
            var currentTime = DateTime.UtcNow;
            var maxClockSkewAllowed = TimeSpan.FromMinutes(5);
            var timeDifference = lastServerTime.Value - currentTime;

            if (timeDifference > maxClockSkewAllowed)
            {
                _logger.LogWarning("Manipulation d'horloge détectée : l'heure système ({CurrentTime}) est en retard de {Difference} par rapport à la dernière heure serveur connue ({ServerTime})",
                    currentTime, timeDifference, lastServerTime.Value);
                return false;
            }
        }

        _logger.LogInformation("Validation offline réussie");
        return true;
    }

    /// <summary>
    /// Vérifie si un test spécifique est activé pour l'utilisateur
    /// </summary>
    public bool IsTestActivated(string testCode)
    {
        return _activatedTestCodes.Contains(testCode);
    }

    /// <summary>
    /// Récupère la date de dernière synchronisation réussie
    /// </summary>
    public async Task<DateTime?> GetLastSyncDateAsync()
    {
        var dateStr = await LoadSettingAsync("last_sync_date");
        if (string.IsNullOrEmpty(dateStr))
        {
            return null;
        }

        if (DateTime.TryParse(dateStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var syncDate))
        {
            return syncDate;
        }

        return null;
    }

    /// <summary>
    /// Enregistre la date de dernière synchronisation
    /// </summary>
    public async Task SetLastSyncDateAsync(DateTime syncDate)
    {
        await StoreSettingAsync("last_sync_date", syncDate.ToString("O"));
    }

    /// <summary>
    /// Vérifie la connectivité au serveur
    /// </summary>
    public async Task<(bool isOnline, string status)> CheckConnectivityAsync()
    {
        try
        {
            _logger.LogInformation("🌐 Vérification de la connectivité réseau...");

            using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5)))
            {
                var response = await _httpClient.GetAsync("/health", cts.Token);

                if (response.IsSuccessStatusCode)
                {
                    _logger.LogInformation("✅ Serveur accessible - En ligne");
                    return (true, "En ligne");
                }

                _logger.LogWarning("⚠️ Serveur a répondu mais avec un code d'erreur : {StatusCode}", response.StatusCode);
                return (false, "Hors ligne (serveur non trouvé)");
            }
        }
        catch (TaskCanceledException)
        {
            _logger.LogWarning("⚠️ Timeout lors de la vérification de connectivité");
            return (false, "Hors ligne (serveur non trouvé)");
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogWarning(httpEx, "⚠️ Erreur réseau lors de la vérification de connectivité");
            return (false, "Hors ligne (réseau non détecté)");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur inattendue lors de la vérification de connectivité");
            return (false, "Hors ligne (erreur inconnue)");
        }
    }

    /// <summary>
    /// Récupère la date d'expiration du token JWT
    /// </summary>
    public DateTime? GetJwtExpirationDate()
    {
        if (_currentClaims == null)
        {
            _logger.LogWarning("⚠️ Impossible de récupérer la date d'expiration JWT : aucun claims chargé");
            return null;
        }

        return _currentClaims.ExpiresAt;
    }

    /// <summary>
    /// Calcule le nombre de jours restants avant l'expiration du token JWT
    /// </summary>
    public int GetOfflineDaysRemaining()
    {
        var expirationDate = GetJwtExpirationDate();
        if (!expirationDate.HasValue)
        {
            _logger.LogWarning("⚠️ Impossible de calculer les jours restants : date d'expiration JWT inconnue");
            return 0;
        }

        var remainingDays = (expirationDate.Value - DateTime.UtcNow).Days;
        return Math.Max(0, remainingDays);
    }

    #region Private Methods

    private async Task InitializeDatabaseAsync()
    {
        if (_databaseService.IsInitialized)
        {
            return;
        }

        // Récupérer l'UserId depuis les claims JWT
        if (_currentClaims == null)
        {
            throw new InvalidOperationException("Les claims JWT doivent être extraits avant l'initialisation de la base de données");
        }
        var userId = _currentClaims.UserId;
         _logger.LogInformation("Initialisation de la base de données pour l'utilisateur {UserId}", userId);

        // Récupérer ou générer le mot de passe de la base de données via ISecureStorage (cross-platform)
        var passwordKey = userId.ToString("N");
        var storedPassword = await _secureStorage.LoadAsync(passwordKey);

        var isNewPassword = false;
        string dbPassword;

        if (storedPassword == null)
        {
            // Première connexion de cet utilisateur : générer un nouveau mot de passe
            dbPassword = _securityService.GenerateSecurePassword(32);
            isNewPassword = true;
            _logger.LogInformation("Nouveau mot de passe DB généré pour l'utilisateur {UserId}", userId);
        }
        else
        {
            dbPassword = storedPassword;
            _logger.LogInformation("Mot de passe DB existant chargé depuis ISecureStorage pour l'utilisateur {UserId}", userId);
        }

        // Initialiser la base de données avec le mot de passe et l'userId
        try
        {
            await _databaseService.InitializeAsync(dbPassword, userId);
            _logger.LogInformation("Base de données initialisée : jalrarix_{UserId}.db", userId.ToString("N"));
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("Mot de passe incorrect"))
        {
            _logger.LogWarning(ex, "Base de données corrompue ou mot de passe incorrect. Suppression et recréation...");

            await _databaseService.CloseAsync();
            _logger.LogInformation("Connexion DB fermée pour libérer le verrou");

            _logger.LogInformation("Forçage de la libération des ressources (GC)...");
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            _logger.LogInformation("Attente de la libération complète du verrou SQLite (500ms)...");
            await Task.Delay(500);

            // Supprimer le fichier DB corrompu
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dbFileName = $"jalrarix_{userId:N}.db";
            var dbPath = Path.Combine(appDataPath, "Jalrarix", dbFileName);

            if (File.Exists(dbPath))
            {
                _logger.LogInformation("Suppression du fichier : {DbPath}", dbPath);
                try
                {
                    File.Delete(dbPath);
                    _logger.LogInformation("Fichier DB supprimé avec succès");
                }
                catch (IOException ioEx)
                {
                    _logger.LogError(ioEx, "Impossible de supprimer le fichier DB (verrou SQLite ?)");
                    throw new InvalidOperationException(
                        "Impossible de supprimer la base de données corrompue. " +
                        "Fermez toutes les applications et réessayez.", ioEx);
                }
            }

            var walPath = dbPath + "-wal";
            var shmPath = dbPath + "-shm";
            if (File.Exists(walPath))
            {
                _logger.LogInformation("Suppression du fichier WAL : {WalPath}", walPath);
                try { File.Delete(walPath); }
                catch (IOException ioEx) { _logger.LogWarning(ioEx, "Impossible de supprimer le fichier WAL"); }
            }
            if (File.Exists(shmPath))
            {
                _logger.LogInformation("Suppression du fichier SHM : {ShmPath}", shmPath);
                try { File.Delete(shmPath); }
                catch (IOException ioEx) { _logger.LogWarning(ioEx, "Impossible de supprimer le fichier SHM"); }
            }

            // Générer un nouveau mot de passe et recréer la base de données
            dbPassword = _securityService.GenerateSecurePassword(32);
            isNewPassword = true;

            await _databaseService.InitializeAsync(dbPassword, userId);
            _logger.LogInformation("Base de données recréée avec succès");
        }

        // Appliquer les migrations
        await _migrationService.ApplyMigrationsAsync();

        // Stocker le mot de passe nouvellement généré (utiliser l'userId pour la clé)
        if (isNewPassword)
        {
            await _secureStorage.StoreAsync(passwordKey, dbPassword);
            _logger.LogInformation("Mot de passe DB stocké via ISecureStorage pour l'utilisateur {UserId}", userId);
        }
    }

    private async Task LoadLocalDataAsync()
    {
        // Charger les données depuis la base locale
        _currentUser = await LoadUserProfileAsync();
        _currentLicense = await LoadLicenseAsync();
        _activatedTestCodes = await LoadActivatedTestCodesAsync();

        _logger.LogInformation("✅ Tests activés rechargés ({Count}): {Tests}", _activatedTestCodes.Count, string.Join(", ", _activatedTestCodes));
        ActivatedTestsUpdated?.Invoke();
    }

    private async Task StoreTokensAsync(string accessToken, string refreshToken)
    {
        // Multi-compte : stocker les tokens par UserId pour la compatibilité offline multi-compte

        // Extraire les claims du JWT pour obtenir l'UserId et l'email
        var claims = _jwtManager.ExtractClaims(accessToken);
        if (claims == null)
        {
            _logger.LogError("Impossible d'extraire les claims du token pour stockage multi-compte");
            // Fallback : stocker avec les clés par défaut
            await _secureStorage.StoreAsync("access_token", accessToken);
            await _secureStorage.StoreAsync("refresh_token", refreshToken);
            return;
        }

        var userId = claims.UserId;
        var email = claims.Email;

        // Sanity check : vérifier que l'email n'est pas vide
        if (string.IsNullOrWhiteSpace(email))
        {
            _logger.LogError("❌ Email vide dans les claims JWT ! UserId: {UserId}. Impossible d'ajouter à l'index multi-compte.", userId);
            _logger.LogWarning("⚠️ Le backend doit inclure le claim 'email' dans le JWT");
            var uid = userId.ToString("N");
            await _secureStorage.StoreAsync("access_token_" + uid, accessToken);
            await _secureStorage.StoreAsync("refresh_token_" + uid, refreshToken);
            return;
        }

        _logger.LogInformation("📂 Stockage multi-compte pour {Email} (UserId: {UserId})", email, userId);

        // Stocker les tokens avec des clés basées sur UserId
        var userIdKey = userId.ToString("N");
        await _secureStorage.StoreAsync("access_token_" + userIdKey, accessToken);
        await _secureStorage.StoreAsync("refresh_token_" + userIdKey, refreshToken);

        // Ajouter UserId + email à l'index des comptes (mappage email → DB séparée)
        await _secureStorage.AddAccountToIndexAsync(email, userId);

        _logger.LogInformation("✅ Tokens stockés avec succès pour {Email}", email);
    }

    private async Task<string?> LoadSettingAsync(string key)
    {
        if (!_databaseService.IsInitialized)
        {
            _logger.LogWarning("Tentative de chargement d'un setting depuis la DB alors qu'elle n'est pas initialisée");
            return null;
        }

        const string sql = "SELECT Value FROM AppSettings WHERE Key = @Key;";
        return await _databaseService.QueryFirstOrDefaultAsync<string>(sql, new { Key = key });
    }

    private async Task StoreSettingAsync(string key, string value)
    {
        const string sql = @"
            INSERT INTO AppSettings (Key, Value, UpdatedAt)
            VALUES (@Key, @Value, @UpdatedAt)
            ON CONFLICT(Key) DO UPDATE SET
                Value = @Value,
                UpdatedAt = @UpdatedAt;";

        await _databaseService.ExecuteAsync(sql, new
        {
            Key = key,
            Value = value,
            UpdatedAt = DateTime.UtcNow.ToString("O")
        });
    }

    private async Task StoreLastKnownServerTimeAsync(DateTime serverTime)
    {
        await _secureStorage.StoreAsync("last_known_server_time", serverTime.ToString("O"));
    }

    private async Task<DateTime?> LoadLastKnownServerTimeAsync()
    {
        var serverTimeStr = await _secureStorage.LoadAsync("last_known_server_time");
        if (string.IsNullOrEmpty(serverTimeStr))
        {
            return null;
        }

        if (DateTime.TryParse(serverTimeStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var serverTime))
        {
            return serverTime.ToUniversalTime();
        }

        return null;
    }

    #region Sync Methods

    private async Task SaveUserProfileAsync(UserProfile user)
    {
        const string sql = @"
            INSERT INTO UserProfile (Id, Email, FullName, Role, EmailConfirmed, Status, CreatedAt, UpdatedAt)
            VALUES (@Id, @Email, @FullName, @Role, @EmailConfirmed, @Status, @CreatedAt, @UpdatedAt)
            ON CONFLICT(Id) DO UPDATE SET
                Email = @Email,
                FullName = @FullName,
                Role = @Role,
                EmailConfirmed = @EmailConfirmed,
                Status = @Status,
                UpdatedAt = @UpdatedAt;";

        await _databaseService.ExecuteAsync(sql, user);
    }

    private async Task SaveLicenseAsync(License license)
    {
        const string sql = @"
            INSERT INTO License (Id, UserId, Type, StartDate, EndDate, IsActive, StripeSubscriptionId, CancelAtPeriodEnd, CreatedAt, UpdatedAt)
            VALUES (@Id, @UserId, @Type, @StartDate, @EndDate, @IsActive, @StripeSubscriptionId, @CancelAtPeriodEnd, @CreatedAt, @UpdatedAt)
            ON CONFLICT(Id) DO UPDATE SET
                Type = @Type,
                EndDate = @EndDate,
                IsActive = @IsActive,
                CancelAtPeriodEnd = @CancelAtPeriodEnd,
                UpdatedAt = @UpdatedAt;";

        await _databaseService.ExecuteAsync(sql, license);
    }

    private async Task SaveActivatedTestsAsync(List<ActivatedTestDto> tests)
    {
        // Utiliser une transaction pour garantir l'atomicité
        using var transaction = _databaseService.BeginTransaction();
        try
        {
            // Réinitialiser IsActive=0 pour TOUS les tests existants
            // Le serveur renverra ensuite les données actives avec IsActive=1
            await _databaseService.ExecuteAsync("UPDATE ActivatedTest SET IsActive = 0;", null);
            _logger.LogInformation("Tests existants réinitialisés à IsActive=0 avant sync");

            // Log tous les tests reçus du serveur pour diagnostiquer
            _logger.LogInformation("📋 Tests reçus du serveur ({Count}): {Tests}",
                tests.Count, string.Join(", ", tests.Select(t => $"{t.TestCode}(active={t.IsActive})")));

            // Si aucun test n'est activé, ne rien insérer (tous les tests sont désactivés)
            if (tests.Count == 0)
            {
                _logger.LogInformation("Aucun test activé reçu du serveur - tous les tests sont désactivés");
                transaction.Commit();
                return;
            }

            // Préparer la requête d'insertion/mise à jour
            const string sql = @"
                INSERT INTO ActivatedTest (Id, TestCode, TestName, IsActive, PurchaseDate, CreatedAt)
                VALUES (@Id, @TestCode, @TestName, @IsActive, @PurchaseDate, @CreatedAt)
                ON CONFLICT(TestCode) DO UPDATE SET
                    TestName = excluded.TestName,
                    IsActive = excluded.IsActive,
                    PurchaseDate = excluded.PurchaseDate;";

            // Transformer les tests en objets anonymes pour Dapper
            // Gérer les doublons en prenant le plus récent avec IsActive=true en priorité
            var testsWithParams = tests
                .GroupBy(t => t.TestCode) // Grouper par TestCode
                .Select(g => g
                    .OrderByDescending(t => t.IsActive ? 1 : 0) // Priorité aux actifs
                    .ThenByDescending(t => t.PurchaseDate) // Puis au plus récent
                    .First()) // Prendre le premier
                .Select(test =>
                {
                    var id = Guid.NewGuid();
                    return new
                    {
                        Id = id.ToString("N"),
                        TestCode = test.TestCode,
                        TestName = test.TestName,
                        IsActive = test.IsActive,
                        PurchaseDate = test.PurchaseDate?.ToString("O"),
                        CreatedAt = DateTime.UtcNow.ToString("O")
                    };
                })
                .ToList();

            // Exécuter en batch avec la logique ON CONFLICT
            await _databaseService.ExecuteAsync(sql, testsWithParams);
            transaction.Commit();

            _logger.LogInformation("{Count} tests activés sauvegardés en batch", tests.Count);
        }
        catch (Exception ex)
        {
            transaction.Rollback();
            _logger.LogError(ex, "Erreur lors de la sauvegarde batch des tests activés");
            throw;
        }
    }

    private async Task<UserProfile?> LoadUserProfileAsync()
    {
        const string sql = "SELECT * FROM UserProfile LIMIT 1;";
        return await _databaseService.QueryFirstOrDefaultAsync<UserProfile>(sql);
    }

    private async Task<License?> LoadLicenseAsync()
    {
        const string sql = "SELECT * FROM License LIMIT 1;";
        return await _databaseService.QueryFirstOrDefaultAsync<License>(sql);
    }

    private async Task<List<string>> LoadActivatedTestCodesAsync()
    {
        const string sql = "SELECT TestCode FROM ActivatedTest WHERE IsActive = 1;";
        var tests = await _databaseService.QueryAsync<string>(sql);
        var testsList = tests.ToList();

        // Toujours inclure MCREO (outil autonome)
        if (!testsList.Contains("MCREO"))
        {
            testsList.Add("MCREO");
        }

        return testsList;
    }

    private async Task UpdateSyncStateAsync()
    {
        const string sql = @"
            INSERT INTO SyncState (Entity, LastSyncDate)
            VALUES (@Entity, @LastSyncDate)
            ON CONFLICT(Entity) DO UPDATE SET
                LastSyncDate = @LastSyncDate;";

        var now = DateTime.UtcNow.ToString("O");

        await _databaseService.ExecuteAsync(sql, new
        {
            Entity = "Full",
            LastSyncDate = now
        });
    }

    /// <summary>
    /// Initialise la session utilisateur après un login réussi
    /// </summary>
    private async Task InitializeUserSessionAsync()
    {
        // Initialiser la base de données AVANT de stocker les tokens
        _logger.LogInformation("Initialisation de la base de données...");
        await InitializeDatabaseAsync();

        // Vérifier que la BDD est bien initialisée
        _logger.LogInformation("Base de données initialisée : {IsInitialized}", _databaseService.IsInitialized);

        // Stocker les tokens de manière sécurisée
        _logger.LogInformation("Stockage des tokens...");
        await StoreTokensAsync(_accessToken!, _refreshToken!);

        // Sauvegarder les données depuis la réponse du LOGIN (déjà récupérées et validées)
        _logger.LogInformation("Sauvegarde des données dans la base locale...");
        await SaveSyncDataAsync(_currentSyncResponse!);

        _logger.LogInformation("IsAuthenticated={IsAuthenticated}", IsAuthenticated);
    }

    /// <summary>
    /// Récupère et valide les données de licence depuis l'API
    /// </summary>
    private async Task<LoginResponse?> ValidateLicenseDataAsync()
    {
        _logger.LogInformation("Récupération des données utilisateur depuis l'API...");

        // Récupérer les données depuis l'API (nécessaire pour valider la licence)
        var syncResponse = await FetchSyncDataAsync();
        if (syncResponse == null)
        {
            _logger.LogError("Échec de la récupération des données depuis l'API");
            return new LoginResponse { FailureReason = "SyncFailed" };
        }

        _logger.LogInformation("Données récupérées : User={HasUser}, License={HasLicense}",
            syncResponse.User != null, syncResponse.License != null);

        // Stocker en privé
        _currentSyncResponse = syncResponse;
        _currentLicense = syncResponse.License;
        _currentUser = syncResponse.User;

        // Vérifier si les données récupérées sont valides
        if (_currentUser == null)
        {
            _logger.LogError("Réponse sync invalide : aucun profil utilisateur");
            await CleanupFailedLoginAsync();
            return new LoginResponse { FailureReason = "InvalidServerResponse" };
        }

        if (_currentLicense == null)
        {
            _logger.LogWarning("Aucune licence trouvée pour l'utilisateur");
            await CleanupFailedLoginAsync();
            return new LoginResponse { FailureReason = "NoLicense" };
        }

        if (!_currentLicense.IsActive)
        {
            _logger.LogWarning("Licence inactive : IsActive={IsActive}", _currentLicense.IsActive);
            await CleanupFailedLoginAsync();
            return new LoginResponse { FailureReason = "LicenseInactive" };
        }

        // Vérifier si la licence est valide (avec grace period)
        if (!_currentLicense.IsValidWithGracePeriod())
        {
            _logger.LogWarning("Licence expirée : EndDate={EndDate}, Now={Now}", _currentLicense.EndDate, DateTime.UtcNow);
            await CleanupFailedLoginAsync();
            return new LoginResponse { FailureReason = "LicenseExpired" };
        }

        _logger.LogInformation("Licence valide : Type={Type}, EndDate={EndDate}",
            _currentLicense.Type, _currentLicense.EndDate);

        return null; // Pas d'erreur
    }

    /// <summary>
    /// Appelle l'API de login
    /// </summary>
    private async Task<LoginResponse> CallLoginApiAsync(string email, string password)
    {
        var request = new LoginRequest
        {
            Email = email,
            Password = password
        };

        _logger.LogInformation("Envoi requête POST /auth/login");
        var response = await _httpClient.PostAsJsonAsync("/auth/login", request);

        _logger.LogInformation("Réponse API : {StatusCode}", response.StatusCode);

        // SIEMPRE lire et parser le LoginResponse peu importe le StatusCode
        LoginResponse? loginResponse = null;
        string? responseBody = null;
        try
        {
            responseBody = await response.Content.ReadAsStringAsync();
            _logger.LogInformation("Corps de la réponse reçu ({Length} caractères)", responseBody.Length);

            if (!string.IsNullOrWhiteSpace(responseBody))
            {
                loginResponse = JsonSerializer.Deserialize<LoginResponse>(responseBody, JsonOptions);
                _logger.LogInformation("LoginResponse parsé : IsSuccess={IsSuccess}, FailureReason={FailureReason}",
                    loginResponse?.IsSuccess, loginResponse?.FailureReason);
            }
        }
        catch (Exception parseEx)
        {
            _logger.LogError(parseEx, "Erreur lors de la lecture/parsing de la réponse");
        }

        // Gérer les autres erreurs HTTP (503, 500, etc.)
        if (!response.IsSuccessStatusCode)
        {
            _logger.LogWarning("Échec de connexion : {StatusCode}", response.StatusCode);
            lock (_rateLimitLock)
            {
                _consecutiveFailures++;
                _logger.LogWarning("Échecs consécutifs : {ConsecutiveFailures}", _consecutiveFailures);
            }

            // Si l'API a renvoyé un FailureReason, l'utiliser
            if (loginResponse != null && !string.IsNullOrEmpty(loginResponse.FailureReason))
            {
                _logger.LogWarning("FailureReason de l'API : {FailureReason}", loginResponse.FailureReason);
                return loginResponse;
            }

            // Sinon, déduire le FailureReason du StatusCode
            var failureReason = response.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized => "InvalidCredentials",
                System.Net.HttpStatusCode.Forbidden => "AccountSuspended",
                _ => "InvalidCredentials" // Par défaut, fail-safe
            };

            _logger.LogWarning("FailureReason déduit du StatusCode : {FailureReason}", failureReason);

            return new LoginResponse
            {
                FailureReason = failureReason
            };
        }

        // Si le LoginResponse n'a pas pu être parsé ou n'est pas un succès
        if (loginResponse == null || !loginResponse.IsSuccess)
        {
            _logger.LogWarning("LoginResponse invalide ou échec : {FailureReason}", loginResponse?.FailureReason);
            lock (_rateLimitLock)
            {
                _consecutiveFailures++;
                _logger.LogWarning("Échecs consécutifs : {ConsecutiveFailures}", _consecutiveFailures);
            }
            return loginResponse ?? new LoginResponse { FailureReason = "InvalidResponse" };
        }

        return loginResponse;
    }

    /// <summary>
    /// Vérifie si l'utilisateur doit attendre avant de retenter (protection contre brute-force)
    /// </summary>
    private LoginResponse? CheckRateLimit()
    {
        lock (_rateLimitLock)
        {
            if (_consecutiveFailures > 0)
            {
                var requiredDelay = Math.Min(Math.Pow(2, _consecutiveFailures), 32); // 2, 4, 8, 16, 32 sec max
                var timeSinceLastAttempt = DateTime.UtcNow - _lastLoginAttemptTime;

                if (timeSinceLastAttempt.TotalSeconds < requiredDelay)
                {
                    var remainingDelay = requiredDelay - timeSinceLastAttempt.TotalSeconds;
                    _logger.LogWarning("Rate limit actif : {ConsecutiveFailures} échecs, délai restant {RemainingDelay}s",
                        _consecutiveFailures, Math.Ceiling(remainingDelay));

                    return new LoginResponse { FailureReason = "TooManyAttempts" };
                }
            }

            _lastLoginAttemptTime = DateTime.UtcNow;
        }

        return null; // Pas de problème de rate limit
    }

    /// <summary>
    /// Valide les credentials localement avant d'appeler l'API
    /// </summary>
    private LoginResponse? ValidateCredentials(string email, string password)
    {
        // Valider l'email
        if (string.IsNullOrWhiteSpace(email) || !IsValidEmail(email))
        {
            lock (_rateLimitLock)
            {
                _consecutiveFailures++;
            }
            _logger.LogWarning("Email invalide fourni : {Email}", email);
            return new LoginResponse { FailureReason = "InvalidEmail" };
        }

        // Vérifier la longueur minimale du mot de passe
        if (string.IsNullOrWhiteSpace(password) || password.Length < 8)
        {
            lock (_rateLimitLock)
            {
                _consecutiveFailures++;
            }
            _logger.LogWarning("Mot de passe invalide (trop court ou vide)");
            return new LoginResponse { FailureReason = "InvalidPassword" };
        }

        return null; // Pas d'erreur
    }

    /// <summary>
    /// Tente une connexion automatique avec les tokens stockés (RememberMe)
    /// Utilise la logique multi-comptes pour retrouver le compte par email
    /// </summary>
    public async Task<bool> TryAutoLoginAsync(string email)
    {
        _logger.LogInformation("🔑 RememberMe: tentative d'auto-login pour {Email}", email);
        var result = await TryOfflineLoginAsync(email, string.Empty);
        if (result != null)
        {
            _logger.LogInformation("✅ RememberMe: auto-login réussi pour {Email}", email);
        }
        else
        {
            _logger.LogWarning("❌ RememberMe: auto-login échoué pour {Email} (JWT expiré ou licence invalide ?)", email);
        }
        return result != null;
    }

    /// <summary>
    /// Tente une connexion offline avec les données locales (fallback quand pas de réseau)
    /// Support multi-comptes : utilise l'index pour trouver le compte correspondant à l'email
    /// </summary>
    private async Task<LoginResponse?> TryOfflineLoginAsync(string email, string password)
    {
        try
        {
            _logger.LogInformation("📂 Recherche du compte pour {Email} dans l'index...", email);
            
            // Multi-compte : trouver le compte associé à cet email via l'index
            var userId = await _secureStorage.GetUserIdForEmailAsync(email);
            if (!userId.HasValue)
            {
                _logger.LogWarning("⚠️ Aucun compte trouvé dans l'index pour {Email}", email);
                return null;
            }

            _logger.LogInformation("✅ Compte trouvé : {Email} → UserId {UserId}", email, userId);

            // Charger les tokens stockés pour cet UserId
            var userIdKey = userId.Value.ToString("N");
            var accessToken = await _secureStorage.LoadAsync("access_token_" + userIdKey);
            var refreshToken = await _secureStorage.LoadAsync("refresh_token_" + userIdKey);

            if (accessToken == null || refreshToken == null)
            {
                _logger.LogWarning("⚠️ Tokens introuvables pour UserId {UserId}", userId);
                return null;
            }

            _logger.LogInformation("✅ Tokens chargés depuis ISecureStorage pour {Email}", email);

            // Le mot de passe saisi doit être celui de la dernière connexion en ligne (l'auto-login RememberMe n'en saisit pas)
            if (password.Length > 0 && !VerifyPassword(password, await _secureStorage.LoadAsync("password_hash_" + userIdKey)))
            {
                _logger.LogWarning("⚠️ Mot de passe incorrect pour {Email}", email);
                return null;
            }

            // Extraire les claims du JWT
            _logger.LogInformation("🔍 Extraction des claims JWT...");
            var claims = _jwtManager.ExtractClaims(accessToken);
            if (claims == null)
            {
                _logger.LogWarning("⚠️ Impossible d'extraire les claims du token");
                return null;
            }

            _logger.LogInformation("✅ Claims extraits : UserId={UserId}, Email={Email}", claims.UserId, claims.Email);

            // Vérifier que l'email correspond bien aux claims du token (sanity check)
            if (!string.Equals(email, claims.Email, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("⚠️ Email saisi ({InputEmail}) ne correspond pas à l'email du token ({TokenEmail})", email, claims.Email);
                return null;
            }

            _logger.LogInformation("✅ Email validé : {Email}", email);

            // Stocker les tokens en privé
            _accessToken = accessToken;
            _refreshToken = refreshToken;
            _currentClaims = claims;

            // Initialiser la base de données (avec le bon UserId extrait du JWT)
            _logger.LogInformation("🗄️ Initialisation de la base de données...");
            await InitializeDatabaseAsync();

            // Valider la session offline
            _logger.LogInformation("🔐 Validation offline...");
            if (!await ValidateOfflineAsync())
            {
                _logger.LogWarning("⚠️ Validation offline échouée (token expiré ou licence invalide)");
                await CleanupFailedLoginAsync();
                return null;
            }

            _logger.LogInformation("✅ Validation offline réussie");

            // Charger les données depuis la base locale
            _logger.LogInformation("📥 Chargement des données locales...");
            await LoadLocalDataAsync();

            if (_currentUser == null)
            {
                _logger.LogWarning("⚠️ Aucune donnée utilisateur trouvée en base locale");
                await CleanupFailedLoginAsync();
                return null;
            }

            _logger.LogInformation("✅ Données locales chargées : User={User}, License={HasLicense}, Tests={TestCount}",
                _currentUser.Email, _currentLicense != null, _activatedTestCodes.Count);

            _logger.LogInformation("🎉 Connexion offline réussie pour {Email}", email);

            return new LoginResponse
            {
                AccessToken = accessToken,
                RefreshToken = refreshToken,
                ExpiresAt = claims.ExpiresAt,
                Role = claims.Role,
                UserEmail = claims.Email,
                IsOfflineLogin = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors de la tentative de connexion offline");
            await CleanupFailedLoginAsync();
            return null;
        }
    }

    /// <summary>
    /// Empreinte PBKDF2 (SHA-256) du mot de passe, sous la forme "sel:empreinte" en Base64
    /// </summary>
    private static string HashPassword(string password, byte[] salt)
        => Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32));

    /// <summary>
    /// Compare en temps constant le mot de passe à l'empreinte stockée ; sans empreinte, refusé
    /// </summary>
    private static bool VerifyPassword(string password, string? storedHash)
        => storedHash != null && CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(HashPassword(password, Convert.FromBase64String(storedHash.Split(':')[0]))),
            Encoding.UTF8.GetBytes(storedHash));

    /// <summary>
    /// Valide un format d'email basique côté client
    /// </summary>
    private bool IsValidEmail(string email)
    {
        try
        {
            var addr = new System.Net.Mail.MailAddress(email);
            return addr.Address == email;
        }
        catch
        {
            return false;
        }
    }
    #endregion

    #endregion
}
