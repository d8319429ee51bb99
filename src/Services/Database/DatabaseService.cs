using Dapper;
using Jalrarix.Core;
using Jalrarix.Services.Interfaces;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System.Data;
using SqlCipherExport;

namespace Jalrarix.Services.Database;

/// <summary>
/// Service de base de données avec support SQLCipher
/// Base de données persistante sur C:\Users\{User}\AppData\Local\Jalrarix\jalrarix.db
/// </summary>
public class DatabaseService : IDatabaseService, IDisposable
{
    private SqliteConnection? _connection;
    private string? _password;
    private readonly string _appFolder;
    private readonly ILogger<DatabaseService>? _logger;
    /// <summary>
    /// Chooses the database file. When this is null or Guid.Empty, the shared jalrarix.db is used.
    /// </summary>
    private Guid? _currentUserId; // Pour isoler les bases de données par utilisateur

    /// <summary>
    /// A failed unlock and CloseAsync both clear the connection and the password, so this turns
    /// false after either.
    /// </summary>
    public bool IsInitialized => _connection != null && _password != null;

    private bool _disposed;

    /// <summary>
    /// The folder is created up front because opening in ReadWriteCreate mode creates the file but
    /// not its directory.
    /// </summary>
    public DatabaseService()
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _appFolder = Path.Combine(localAppData, "Jalrarix");

        if (!Directory.Exists(_appFolder))
        {
            Directory.CreateDirectory(_appFolder);
        }
    }

    public DatabaseService(ILogger<DatabaseService> logger) : this()
    {
        _logger = logger;
    }

    /// <summary>
    /// Retourne le chemin de la base de données pour l'utilisateur courant
    /// </summary>
    private string GetDatabasePath()
    {
        // Si un utilisateur est défini, utiliser son propre fichier
        if (_currentUserId.HasValue && _currentUserId.Value != Guid.Empty)
        {
            // The "N" format is 32 hex digits without hyphens, which gives one file per user:
            // jalrarix_ followed by the 32 digits and .db.
            return Path.Combine(_appFolder, $"jalrarix_{_currentUserId.Value:N}.db");
        }
        // Fallback sur le fichier partagé (pour migration)
        return Path.Combine(_appFolder, "jalrarix.db");
    }

    /// <summary>
    /// Initialise la base de données avec chiffrement SQLCipher
    /// </summary>
    public async Task InitializeAsync(string password)
    {
        // Guid.Empty selects the shared file.
        await InitializeAsync(password, Guid.Empty);
    }

    /// <summary>
    /// Initialise la base de données pour un utilisateur spécifique
    /// </summary>
    public async Task InitializeAsync(string password, Guid userId)
    {
        if (string.IsNullOrWhiteSpace(password))
        {
            throw new ArgumentException("Le mot de passe ne peut pas être vide", nameof(password));
        }

        // Fermer la connexion existante si elle existe
        if (_connection != null)
        {
            // CloseAsync also clears the user id and the password, which are set again just below.
            await CloseAsync();
        }

        // This must be assigned before GetDatabasePath, which reads it.
        _currentUserId = userId;
        _password = password;
        var dbPath = GetDatabasePath();

        var connectionStringBuilder = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared, // Optimisation : cache partagé
            DefaultTimeout = 30 // Augmenter le timeout à 30 secondes
        };

        // Ajouter des paramètres avancés pour forcer la fermeture et éviter les locks
        var connectionString = connectionStringBuilder.ToString() + ";Pooling=false";
        // Pooling is turned off so that closing the connection also releases the file handle. The
        // next user's InitializeAsync depends on this.
        _connection = new SqliteConnection(connectionString);

        // Ouvrir avec retry
        await OpenConnectionWithRetryAsync();
        _connection.AddSqlCipherExport();

        // Configurer Dapper pour utiliser des chaînes au lieu de BLOBs (pour SQLCipher)
        // Utiliser un verrou pour éviter les appels multiples concurrents
        if (!_typeHandlersRegistered)
        {
            // Dapper keeps its type handlers in one process-wide registry. The static flag and the
            // double check register them once for every instance.
            lock (_typeHandlerLock)
            {
                if (!_typeHandlersRegistered)
                {
                    Dapper.SqlMapper.AddTypeHandler(new SqliteGuidTypeHandler());
                    Dapper.SqlMapper.AddTypeHandler(new SqliteEnumTypeHandler<Core.UserRole>());
                    _typeHandlersRegistered = true;
                }
            }
        }

        // PRAGMA key doit être la première commande pour déchiffrer
        using var pragmaKeyCommand = _connection.CreateCommand();
        // Single quotes are doubled so the password stays inside the literal: it's becomes
        // 'it''s'. The key has to be set before any statement reads the file.
        pragmaKeyCommand.CommandText = $"PRAGMA key = '{EscapeSqlitePragmaString(password)}';";
        await pragmaKeyCommand.ExecuteNonQueryAsync();

        // Vérifier que la base de données est accessible (avec la clé)
        try
        {
            using var testCommand = _connection.CreateCommand();
            testCommand.CommandText = "SELECT count(*) FROM sqlite_master;";
            await testCommand.ExecuteScalarAsync();
        }
        catch (SqliteException ex) when (ex.SqliteErrorCode == 26) // NOTADB
        {
            // Mauvais mot de passe ou base corrompue
            await _connection.CloseAsync();
            // The state is reset so that IsInitialized reads false after a wrong password.
            _connection.Dispose();
            _connection = null;
            _password = null;
            throw new InvalidOperationException("Mot de passe incorrect ou base de données corrompue", ex);
        }

        // Configuration après la clé
        await ExecuteAsync("PRAGMA foreign_keys = ON;");

        // Optimisations pour performance
        await ExecuteAsync("PRAGMA journal_mode = WAL;");  // Write-Ahead Logging
        await ExecuteAsync("PRAGMA synchronous = NORMAL;"); // Balance sécurité/performance
        await ExecuteAsync("PRAGMA temp_store = MEMORY;");  // Stockage temporaire en RAM
        // mmap_size is a limit in bytes, here about 30 GB.
        await ExecuteAsync("PRAGMA mmap_size = 30000000000;"); // Optimisation lecture/écriture
    }

    /// <summary>
    /// Static, matching Dapper's global registry rather than a single service instance.
    /// </summary>
    private static readonly object _typeHandlerLock = new object();
    private static bool _typeHandlersRegistered = false;

    /// <summary>
    /// Exécute une requête SELECT et retourne un IEnumerable de résultats
    /// </summary>
    public async Task<IEnumerable<T>?> QueryAsync<T>(string sql, object? param = null)
    {
        // Every accessor checks initialization first, so a call before InitializeAsync gets an
        // explicit InvalidOperationException.
        EnsureInitialized();
        return await _connection!.QueryAsync<T>(sql, param);
    }

    /// <summary>
    /// Exécute une requête SELECT et retourne UN seul résultat ou null
    /// </summary>
    public async Task<T?> QuerySingleOrDefaultAsync<T>(string sql, object? param = null)
    {
        EnsureInitialized();
        return await _connection!.QuerySingleOrDefaultAsync<T>(sql, param);
    }

    /// <summary>
    /// Exécute une requête SELECT et retourne le premier résultat ou null
    /// </summary>
    public async Task<T?> QueryFirstOrDefaultAsync<T>(string sql, object? param = null)
    {
        EnsureInitialized();
        return await _connection!.QueryFirstOrDefaultAsync<T>(sql, param);
    }

    /// <summary>
    /// Exécute une requête INSERT/UPDATE/DELETE et retourne le nombre de lignes affectées
    /// </summary>
    public async Task<int> ExecuteAsync(string sql, object? param = null)
    {
        EnsureInitialized();
        return await _connection!.ExecuteAsync(sql, param);
    }

    /// <summary>
    /// Exécute une requête et retourne UN SEUL résultat (scalaire)
    /// </summary>
    public async Task<T?> ExecuteScalarAsync<T>(string sql, object? param = null)
    {
        EnsureInitialized();
        return await _connection!.ExecuteScalarAsync<T>(sql, param);
    }

    /// <summary>
    /// Débute une transaction
    /// </summary>
    public IDbTransaction BeginTransaction()
    {
        EnsureInitialized();
        return _connection!.BeginTransaction();
    }

    /// <summary>
    /// Obtient la connexion SQLite pour les opérations complexes
    /// </summary>
    public IDbConnection GetConnection()
    {
        EnsureInitialized();
        // Returns the shared live connection. Callers must not dispose it: this service owns it
        // and releases it in CloseAsync or Dispose.
        return _connection!;
    }

    /// <summary>
    /// Ferme la connexion à la base de données
    /// </summary>
    public async Task CloseAsync()
    {
        if (_connection != null)
        {
            await _connection.CloseAsync();
            _connection.Dispose();
            _connection = null;
        }
        // Cleared even when no connection was open.
        _password = null;
        _currentUserId = null;
    }

    /// <summary>
    /// Ouvre la connexion avec retry pour gérer les locks
    /// </summary>
    private async Task OpenConnectionWithRetryAsync(int maxRetries = 3)
    {
        if (_connection == null)
        {
            throw new InvalidOperationException("La connexion n'a pas été créée");
        }

        // With the default of 3 attempts, the waits are 1 s after the first failure and 2 s after
        // the second. The third failure is wrapped and thrown. Exceptions other than
        // SqliteException propagate on the first attempt.
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                await _connection.OpenAsync();
                _logger?.LogInformation("Connexion à la base de données réussie");
                break; // Succès !
            }
            catch (SqliteException ex) when (attempt < maxRetries)
            {
                var delay = attempt * 1000; // 1s, 2s, 3s
                _logger?.LogWarning(ex,
                    "Tentative {Attempt}/{MaxRetries} de connexion échouée. Nouvelle tentative dans {Delay}ms",
                    attempt, maxRetries, delay);

                await Task.Delay(delay);
            }
            catch (SqliteException ex) when (attempt == maxRetries)
            {
                _logger?.LogError(ex,
                    "Impossible d'ouvrir la connexion après {MaxRetries} tentatives",
                    maxRetries);

                throw new InvalidOperationException(
                    $"Impossible d'ouvrir la connexion à la base de données après {maxRetries} tentatives. " +
                    "Vérifiez que le fichier n'est pas verrouillé par une autre application.", ex);
            }
        }
    }

    /// <summary>
    /// Vérifie que la base de données est initialisée
    /// </summary>
    private void EnsureInitialized()
    {
        if (!IsInitialized)
        {
            throw new InvalidOperationException("La base de données n'est pas initialisée. Appelez InitializeAsync() d'abord.");
        }
    }

    /// <summary>
    /// Échappe un mot de passe pour PRAGMA key
    /// </summary>
    private static string EscapeSqlitePragmaString(string value)
    {
        // A null or empty value is returned as it is.
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        return value.Replace("'", "''");
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
        {
            return;
        }

        if (_connection != null)
        {
            // This uses the synchronous Close because Dispose cannot await.
            _connection.Close();
            _connection.Dispose();
            _connection = null;
        }

        if (_password != null)
        {
            // Effacer la référence au mot de passe
            _password = null;
        }

        _disposed = true;

        // Appeler GC.SuppressFinalize
        GC.SuppressFinalize(this);
    }
}
