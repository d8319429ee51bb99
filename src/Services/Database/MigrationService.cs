/*
 * Brings the database schema up to date from SQL scripts embedded in this assembly under the
 * migrations resource prefix. ApplyMigrationsAsync first creates the __Migrations tracking table
 * if it is absent. It then loads the embedded scripts, reads the names already recorded in the
 * table, and runs the remaining scripts in name order. Each script is run after a transaction is
 * begun on the database service and is followed by an insert of its name into __Migrations; a
 * failure rolls back, throws and stops the remaining scripts. When DatabaseService is behind the
 * interface, every call here needs InitializeAsync to have run first.
 */
using Microsoft.Extensions.Logging;
using System.Reflection;
using System.Data;
using Jalrarix.Services.Interfaces;

namespace Jalrarix.Services.Database;

/// <summary>
/// Service de migrations de base de données
/// Applique automatiquement les scripts SQL embarqués au démarrage
/// </summary>
public class MigrationService : IMigrationService
{
    private readonly IDatabaseService _databaseService;
    private readonly ILogger<MigrationService> _logger;
    /// <summary>
    /// An embedded script's resource name is this prefix, a dot and the file name; stripping the
    /// prefix and the extension gives the migration name.
    /// </summary>
    private const string MigrationsResourcePath = "Jalrarix.Resources.Database.Migrations";

    public MigrationService(
        IDatabaseService databaseService,
        ILogger<MigrationService> logger)
    {
        _databaseService = databaseService;
        _logger = logger;
    }

    /// <summary>
    /// Applique toutes les migrations en attente
    /// </summary>
    public async Task ApplyMigrationsAsync()
    {
        _logger.LogInformation("========================================");
        _logger.LogInformation("🔍 Vérification des migrations en attente...");
        _logger.LogInformation("========================================");

        // S'assurer que la table de suivi existe
        await EnsureMigrationsTableExistsAsync();

        // A new migration is picked up only once its .sql file is embedded in this assembly under
        // the prefix.
        var availableMigrations = GetAvailableMigrations();
        _logger.LogInformation("📦 Migrations disponibles : {Count}", availableMigrations.Count);

        foreach (var migration in availableMigrations)
        {
            _logger.LogInformation("   - {MigrationName}", migration.Name);
        }

        // This runs the table creation a second time, which is harmless because of IF NOT EXISTS.
        var appliedMigrations = await GetAppliedMigrationsAsync();
        _logger.LogInformation("✅ Migrations déjà appliquées : {Count}", appliedMigrations.Count);

        foreach (var applied in appliedMigrations)
        {
            _logger.LogInformation("   - {MigrationName}", applied);
        }

        // Matching is an exact, case-sensitive comparison of derived names, so renaming an applied
        // script makes it pending again. Name order depends on zero-padded prefixes: "009_X" sorts
        // before "010_Y", but "10_Y" would sort before "9_X".
        var pendingMigrations = availableMigrations
            .Where(m => !appliedMigrations.Contains(m.Name))
            .OrderBy(m => m.Name)
            .ToList();

        // With nothing pending the method returns before any script or transaction is started.
        if (pendingMigrations.Count == 0)
        {
            _logger.LogInformation("✅ Aucune migration en attente - Base de données à jour");
            _logger.LogInformation("========================================");
            return;
        }

        _logger.LogWarning("⚠️ {Count} migration(s) en attente d'application :", pendingMigrations.Count);
        foreach (var migration in pendingMigrations)
        {
            _logger.LogWarning("   - {MigrationName}", migration.Name);
        }

        // Each migration is awaited in turn; if one throws, the exception leaves this method and
        // the later ones are not attempted, so they stay unrecorded and pending for the next run.
        foreach (var migration in pendingMigrations)
        {
            await ApplyMigrationAsync(migration);
        }

        _logger.LogInformation("========================================");
        _logger.LogInformation("🎉 Toutes les migrations ont été appliquées avec succès");
        _logger.LogInformation("========================================");
    }

    /// <summary>
    /// Obtient la liste des migrations déjà appliquées
    /// </summary>
    public async Task<List<string>> GetAppliedMigrationsAsync()
    {
        await EnsureMigrationsTableExistsAsync();

        // AppliedAt defaults to SQLite CURRENT_TIMESTAMP, text with one-second resolution, so this
        // lists the order of application; scripts applied within the same second come back in no
        // guaranteed order.
        var sql = "SELECT MigrationName FROM __Migrations ORDER BY AppliedAt;";
        var results = await _databaseService.QueryAsync<string>(sql);
        
        return results.ToList();
    }

    /// <summary>
    /// Vérifie s'il y a des migrations en attente
    /// </summary>
    public async Task<bool> HasPendingMigrationsAsync()
    {
        var availableMigrations = GetAvailableMigrations();
        var appliedMigrations = await GetAppliedMigrationsAsync();

        // True when at least one embedded script name is missing from the table; apart from
        // creating __Migrations if absent, this writes nothing.
        return availableMigrations.Any(m =>
            !appliedMigrations.Contains(m.Name)
        );
    }

    /// <summary>
    /// S'assure que la table __Migrations existe
    /// </summary>
    private async Task EnsureMigrationsTableExistsAsync()
    {
        // MigrationName is UNIQUE, so recording the same name twice fails, and that migration is
        // rolled back.
        var sql = @"
            CREATE TABLE IF NOT EXISTS __Migrations (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                MigrationName TEXT NOT NULL UNIQUE,
                AppliedAt TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
            );";

        await _databaseService.ExecuteAsync(sql);
    }

    /// <summary>
    /// Applique une migration unique
    /// </summary>
    private async Task ApplyMigrationAsync(MigrationInfo migration)
    {
        _logger.LogInformation("⏳ Application de la migration : {Name}", migration.Name);
        _logger.LogInformation("   Taille du script SQL : {Length} caractères", migration.Sql.Length);

        // The using disposes the transaction when the method exits, whether it committed or rolled
        // back.
        using var transaction = _databaseService.BeginTransaction();
        
        // The whole script text goes through one ExecuteAsync call, so a file may hold several
        // semicolon-separated statements.
        try
        {
            // Exécuter le script SQL de la migration
            await _databaseService.ExecuteAsync(migration.Sql);
            _logger.LogInformation("   ✅ Script SQL exécuté avec succès");

            // Enregistrer la migration comme appliquée
            var sql = "INSERT INTO __Migrations (MigrationName) VALUES (@Name);";
            // The stored value is the derived file name, not the full resource name; this row is
            // what keeps the script from being run again.
            await _databaseService.ExecuteAsync(sql, new
            {
                Name = migration.Name
            });
            _logger.LogInformation("   ✅ Migration enregistrée dans __Migrations");

            // Commit is reached only after both the script and its record have executed without an
            // exception.
            transaction.Commit();

            _logger.LogInformation("✅ Migration appliquée avec succès : {Name}", migration.Name);
        }
        catch (Exception ex)
        {
            // Rolls back, then wraps the error in InvalidOperationException naming the migration,
            // with the original kept as the inner exception.
            transaction.Rollback();
            _logger.LogError(ex, "❌ Erreur lors de l'application de la migration : {Name}", migration.Name);
            _logger.LogError("   Message: {Message}", ex.Message);
            _logger.LogError("   Type: {ExceptionType}", ex.GetType().Name);
            throw new InvalidOperationException($"Échec de la migration {migration.Name}", ex);
        }
    }

    /// <summary>
    /// Obtient la liste des migrations disponibles (embarquées)
    /// </summary>
    private List<MigrationInfo> GetAvailableMigrations()
    {
        // This is the assembly that contains MigrationService, so scripts embedded in any other
        // assembly are not seen.
        var assembly = Assembly.GetExecutingAssembly();
        var resourceNames = assembly.GetManifestResourceNames();

        _logger.LogDebug("🔍 Recherche de migrations dans les ressources embarquées...");
        _logger.LogDebug("   Toutes les ressources trouvées ({Count}):", resourceNames.Length);
        
        foreach (var resource in resourceNames)
        {
            _logger.LogDebug("     - {ResourceName}", resource);
        }

        // Only resources under the prefix and ending in .sql are kept; they all share the prefix,
        // so sorting by full resource name gives the same order as sorting by file name.
        var migrationResources = resourceNames
            .Where(r => r.StartsWith(MigrationsResourcePath) && r.EndsWith(".sql"))
            .OrderBy(r => r)
            .ToList();

        _logger.LogDebug("   Migrations SQL filtrées ({Count}):", migrationResources.Count);
        foreach (var resource in migrationResources)
        {
            _logger.LogDebug("     - {ResourceName}", resource);
        }

        var migrations = new List<MigrationInfo>();

        foreach (var resourceName in migrationResources)
        {
            using var stream = assembly.GetManifestResourceStream(resourceName);
            // A resource whose stream cannot be opened is skipped with a warning instead of
            // failing the whole load.
            if (stream == null)
            {
                _logger.LogWarning("⚠️ Impossible de lire la ressource : {ResourceName}", resourceName);
                continue;
            }

            using var reader = new StreamReader(stream);
            var sql = reader.ReadToEnd();

            // Extraire le nom du fichier (ex: "001_Initial_Schema.sql")
            var fileName = resourceName
                .Replace($"{MigrationsResourcePath}.", "")
                .Replace(".sql", "");

            // For example, "Jalrarix.Resources.Database.Migrations.001_Initial_Schema.sql" becomes
            // "001_Initial_Schema", the value stored in and compared against __Migrations.
            migrations.Add(new MigrationInfo
            {
                Name = fileName,
                Sql = sql
            });

            _logger.LogDebug("   ✅ Migration chargée : {FileName} ({Length} caractères)", fileName, sql.Length);
        }

        return migrations;
    }

    /// <summary>
    /// Informations sur une migration
    /// </summary>
    private class MigrationInfo
    {
        /// <summary>
        /// Name is the file name without the prefix or extension, and Sql is the full script text.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public string Sql { get; set; } = string.Empty;
    }
}
