/*
 * Packs the signed-in user's encrypted database into a ZIP archive, and restores a profile from
 * such an archive. On export, the live database is flushed and copied in plaintext into a
 * temporary folder with sqlcipher_export. The optional signature image and a JSON manifest are
 * added next, and the folder is then zipped. On import, the archive is extracted and checked, and
 * a plaintext backup of the current database is taken. The imported copy is re-encrypted under a
 * fresh password and swapped in, then reopened and migrated. Any failure sends control to
 * TryRestoreBackupAsync, and every temporary folder is deleted in finally blocks.
 */
using System.Data.Common;
using System.IO.Compression;
using System.Text.Json;
using Jalrarix.Core;
using Jalrarix.Services.Interfaces;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using SqlCipherExport;

namespace Jalrarix.Services.Data;

/// <summary>
/// Service responsable de l'export/import complet du profil utilisateur.
/// Le fichier .ergo est un ZIP standard contenant la DB exportée
/// en clair (data.db), un manifest.json en clair et un fichier signature.png optionnel.
/// </summary>
public class ImportExportService : IImportExportService
{
    private readonly IDatabaseService _databaseService;
    private readonly IMigrationService _migrationService;
    private readonly IAuthService _authService;
    private readonly ISecureStorage _secureStorage;
    private readonly ISecurityService _securityService;
    /// <summary>
    /// Read only to stamp App.Version into the export manifest.
    /// </summary>
    private readonly AppSettings _appSettings;
    private readonly ILogger<ImportExportService> _logger;

    /// <summary>
    /// Alias SQLite temporaire utilisé pour l'ATTACH de la DB chiffrée en clair
    /// lors de l'export (ou de la création du backup avant import).
    /// </summary>
    private const string PlaintextAlias = "ergo_export_plain";
    /// <summary>
    /// These names are shared by the export folder, the pre-import backup folder and the extracted
    /// import folder, so the same helpers can read any of them.
    /// </summary>
    private const string ExportDbFileName = "data.db";
    private const string ManifestFileName = "manifest.json";
    private const string SignatureFileName = "signature.png";

    /// <summary>
    /// Every dependency is required, and a null one throws ArgumentNullException before the service
    /// can be used.
    /// </summary>
    public ImportExportService(
        IDatabaseService databaseService,
        IMigrationService migrationService,
        IAuthService authService,
        ISecureStorage secureStorage,
        ISecurityService securityService,
        AppSettings appSettings,
        ILogger<ImportExportService> logger)
    {
        _databaseService = databaseService ?? throw new ArgumentNullException(nameof(databaseService));
        _migrationService = migrationService ?? throw new ArgumentNullException(nameof(migrationService));
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _secureStorage = secureStorage ?? throw new ArgumentNullException(nameof(secureStorage));
        _securityService = securityService ?? throw new ArgumentNullException(nameof(securityService));
        _appSettings = appSettings ?? throw new ArgumentNullException(nameof(appSettings));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    // ──────────────────────────────────────────────────────────────────────
    //  EXPORT
    // ──────────────────────────────────────────────────────────────────────

    public async Task<bool> ExportAsync(string destinationZipPath)
    {
        // Both checks are needed, since CurrentUser.Id is read later for the manifest's UserId.
        if (!_authService.IsAuthenticated || _authService.CurrentUser is null)
        {
            _logger.LogError("Export impossible : utilisateur non authentifié");
            return false;
        }

        // A fresh Guid in "N" form (32 hex digits) gives each export its own folder, so two
        // exports never share files.
        string tempDir = Path.Combine(Path.GetTempPath(), $"ergo_export_{Guid.NewGuid():N}");
        // Tracks whether the plaintext alias is still attached, so the catch block only issues
        // DETACH when ATTACH succeeded and the normal DETACH did not run.
        bool attachedAlias = false;

        try
        {
            _logger.LogInformation("Export démarré → {Destination}", destinationZipPath);

            // 1. Flush du WAL puis export chiffré → DB en clair
            _logger.LogInformation("Checkpoint WAL...");
            // A full checkpoint moves pages still in the write-ahead log into the main file before
            // it is exported.
            await _databaseService.ExecuteAsync("PRAGMA wal_checkpoint(FULL);");

            Directory.CreateDirectory(tempDir);
            string plainDbPath = Path.Combine(tempDir, ExportDbFileName);

            _logger.LogInformation("sqlcipher_export vers {DbPath}...", plainDbPath);
            string escapedPath = EscapeSql(plainDbPath);
            // In SQLCipher an empty KEY attaches an unencrypted database, so the file created at
            // plainDbPath holds plaintext. The path is quoted with EscapeSql because it is inlined
            // into the SQL text.
            await _databaseService.ExecuteAsync(
                $"ATTACH DATABASE '{escapedPath}' AS {PlaintextAlias} KEY '';");
            attachedAlias = true;

            // sqlcipher_export copies the schema and data of the main (encrypted) database into
            // the named attached database. The returned value is not used.
            await _databaseService.ExecuteScalarAsync<int>(
                $"SELECT sqlcipher_export('{PlaintextAlias}');");

            // Detaching releases the temporary file so the folder can be zipped and deleted.
            await _databaseService.ExecuteAsync($"DETACH DATABASE {PlaintextAlias};");
            attachedAlias = false;

            _logger.LogInformation("DB exportée en clair avec succès");

            // 2. Signature (optionnel)
            string sigPath = GetSignaturePath();
            if (File.Exists(sigPath))
            {
                // tempDir was just created empty, so overwrite: false cannot collide here.
                File.Copy(sigPath, Path.Combine(tempDir, SignatureFileName), overwrite: false);
                _logger.LogInformation("Signature exportée");
            }

            // 3. Manifest
            var applied = await _migrationService.GetAppliedMigrationsAsync();
            // SchemaVersion is the number of applied migrations, not a named version. For example,
            // 7 applied migrations give "schéma v7", and ImportAsync compares that count with its
            // own. Files lists the signature only when the signature existed at this point.
            var manifest = new ExportManifest
            {
                ExportDate = DateTime.UtcNow,
                AppVersion = _appSettings.App.Version,
                SchemaVersion = applied.Count,
                UserId = _authService.CurrentUser.Id.ToString("N"),
                Files = File.Exists(sigPath)
                    ? new[] { ExportDbFileName, SignatureFileName }
                    : new[] { ExportDbFileName }
            };

            string manifestPath = Path.Combine(tempDir, ManifestFileName);
            // Serialized with default options, so property names stay PascalCase and match the
            // default Deserialize call in ImportAsync.
            string manifestJson = JsonSerializer.Serialize(manifest, new JsonSerializerOptions
            {
                WriteIndented = true
            });
            await File.WriteAllTextAsync(manifestPath, manifestJson);
            _logger.LogInformation("Manifest écrit (schéma v{Schema})", manifest.SchemaVersion);

            // 4. Créer le ZIP (remplace si déjà présent)
            if (File.Exists(destinationZipPath))
                File.Delete(destinationZipPath);

            // ZipFile.CreateFromDirectory throws when the destination already exists, hence the
            // delete just above. Only the folder's contents go into the archive, not the folder
            // itself.
            ZipFile.CreateFromDirectory(tempDir, destinationZipPath);
            _logger.LogInformation("ZIP créé : {Destination}", destinationZipPath);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de l'export");

            // Tenter de détacher l'alias si encore attaché
            if (attachedAlias)
            {
                // Runs only when the export failed between ATTACH and DETACH. A second failure is
                // logged, so the original error still returns false.
                try { await _databaseService.ExecuteAsync($"DETACH DATABASE {PlaintextAlias};"); }
                catch (Exception detachEx) { _logger.LogWarning(detachEx, "Impossible de détacher l'alias après erreur"); }
            }

            return false;
        }
        finally
        {
            // Toujours nettoyer le dossier temporaire
            if (Directory.Exists(tempDir))
            {
                // Runs on success, failure and early return alike, so the plaintext copy of the
                // database is removed from the temp folder.
                try { Directory.Delete(tempDir, recursive: true); }
                catch (Exception cleanEx) { _logger.LogWarning(cleanEx, "Impossible de supprimer le dossier temp {Dir}", tempDir); }
            }
        }
    }

    // ──────────────────────────────────────────────────────────────────────
    //  IMPORT
    // ──────────────────────────────────────────────────────────────────────

    public async Task<bool> ImportAsync(string sourceZipPath)
    {
        // CurrentUser.Id is needed below both as the secure-storage key and to locate the database
        // file.
        if (!_authService.IsAuthenticated || _authService.CurrentUser is null)
        {
            _logger.LogError("Import impossible : utilisateur non authentifié");
            return false;
        }

        string tempExtractDir = Path.Combine(Path.GetTempPath(), $"ergo_import_{Guid.NewGuid():N}");
        string tempBackupDir = Path.Combine(Path.GetTempPath(), $"ergo_backup_{Guid.NewGuid():N}");
        // The user id in "N" form is the secure-storage key for the database password.
        // TryRestoreBackupAsync parses it back into a Guid to find the database path.
        string oldPasswordKey = _authService.CurrentUser.Id.ToString("N");

        try
        {
            _logger.LogInformation("Import démarré depuis {Source}", sourceZipPath);

            // 1. Extraire le ZIP dans un dossier temporaire
            Directory.CreateDirectory(tempExtractDir);
            // Extracts into a folder that did not exist before, so no file is overwritten there.
            ZipFile.ExtractToDirectory(sourceZipPath, tempExtractDir);

            // 2. Vérifier la présence des fichiers essentiels
            string manifestPath = Path.Combine(tempExtractDir, ManifestFileName);
            // Each invalid-archive case returns false before any backup is taken or the connection
            // is closed, so the current database is untouched.
            if (!File.Exists(manifestPath))
            {
                _logger.LogError("Fichier manifest.json absent du ZIP → fichier invalide");
                return false;
            }

            string manifestJson = await File.ReadAllTextAsync(manifestPath);
            // Deserialize returns null when the JSON text is the literal null. Malformed JSON
            // throws instead, which reaches the catch block.
            var manifest = JsonSerializer.Deserialize<ExportManifest>(manifestJson);
            if (manifest is null)
            {
                _logger.LogError("Impossible de lire le manifest.json");
                return false;
            }

            string importedDbPath = Path.Combine(tempExtractDir, ExportDbFileName);
            if (!File.Exists(importedDbPath))
            {
                _logger.LogError("Fichier data.db absent du ZIP → fichier invalide");
                return false;
            }

            // 3. Version / schéma
            var applied = await _migrationService.GetAppliedMigrationsAsync();
            // Counts applied migrations the same way ExportAsync did, so both numbers are
            // comparable.
            int currentSchema = applied.Count;

            // A newer schema only logs a warning. The import still goes on, and only older schemas
            // are brought forward by the migrations below.
            if (manifest.SchemaVersion > currentSchema)
            {
                _logger.LogWarning(
                    "Schéma importé (v{Import}) supérieur au schéma actuel (v{Current}). Une mise à jour de l'application est peut-être nécessaire.",
                    manifest.SchemaVersion, currentSchema);
            }

            _logger.LogInformation(
                "Manifest lu : export du {Date}, schéma v{Schema}, app v{App}",
                manifest.ExportDate, manifest.SchemaVersion, manifest.AppVersion);

            // 4. Backup de rollback
            _logger.LogInformation("Création du backup avant import...");
            // Must run before CloseAsync, because the backup is made through the open encrypted
            // connection. It then serves as the rollback source in the catch block.
            await CreateBackupBeforeImportAsync(tempBackupDir);
            _logger.LogInformation("Backup créé dans {Dir}", tempBackupDir);

            // 5. Charger l'ancien mot de passe DB
            await _secureStorage.LoadAsync(oldPasswordKey);

            // 6. Fermer la connexion
            _logger.LogInformation("Fermeture de la connexion DB...");
            // Closed before the re-encryption and the file replacement, so the local file is not held open
            // while it is overwritten.
            await _databaseService.CloseAsync();

            // 7. Re-chiffrer la DB importée avec un nouveau mot de passe
            _logger.LogInformation("Re-chiffrement de la DB importée...");
            // A new 32-character password is generated for the imported data, rather than reusing
            // the exported file's state.
            string newPassword = _securityService.GenerateSecurePassword(32);

            // The re-encryption runs on the extracted copy, before that copy replaces the local file.
            await ReEncryptDatabaseAsync(importedDbPath, newPassword);
            _logger.LogInformation("DB importée re-chiffrée avec succès");

            // 8. Remplacer la DB locale
            var userId = _authService.CurrentUser.Id;
            // Same naming rule as the live database: jalrarix_<id>.db for a real user id.
            string dbPath = GetDatabasePath(userId);
            string localDataFolder = GetAppLocalDataFolder();

            // Supprimer les fichiers WAL/SHM avant de copier
            DeleteWalFiles(dbPath);

            // The imported file is already encrypted with newPassword at this point. The stored
            // password is only replaced afterwards, so a failure before StoreAsync leaves the
            // stored key matching the backup.
            File.Copy(importedDbPath, dbPath, overwrite: true);
            _logger.LogInformation("DB remplacée : {DbPath}", dbPath);

            // 9. Restaurer la signature si présente
            string importedSigPath = Path.Combine(tempExtractDir, SignatureFileName);
            if (File.Exists(importedSigPath))
            {
                string localSigPath = GetSignaturePath();
                // The roaming folder may not exist yet on this machine, so it is created before
                // copying.
                Directory.CreateDirectory(Path.GetDirectoryName(localSigPath)!);
                File.Copy(importedSigPath, localSigPath, overwrite: true);
                _logger.LogInformation("Signature importée");
            }

            // 10. Stocker le nouveau mot de passe
            await _secureStorage.StoreAsync(oldPasswordKey, newPassword);
            _logger.LogInformation("Nouveau mot de passe DB stocké dans ISecureStorage");

            // 11. Réouvrir la DB avec le nouveau mot de passe
            _logger.LogInformation("Réouverture de la DB avec le nouveau mot de passe...");
            // Opening with newPassword is the first use of the replaced file. A wrong or missing
            // key would throw here and trigger the restore.
            await _databaseService.InitializeAsync(newPassword, userId);

            // 12. Appliquer d'éventuelles migrations (schéma plus ancien)
            _logger.LogInformation("Application des migrations...");
            // Brings an older imported schema up to the current migration set. An equal schema has
            // nothing left to apply.
            await _migrationService.ApplyMigrationsAsync();

            // 13. Validation : nombre de tables présentes
            int tableCount = await _databaseService.ExecuteScalarAsync<int>(
                "SELECT count(*) FROM sqlite_master WHERE type='table';");
            // The count is only logged and is not compared with anything. Import is considered
            // successful once the query itself did not throw.
            _logger.LogInformation("Import validé : {TableCount} tables présentes", tableCount);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de l'import — tentative de restauration du backup");
            // The restore never throws, so the method still returns false even when rollback
            // fails.
            await TryRestoreBackupAsync(tempBackupDir, oldPasswordKey);
            return false;
        }
        finally
        {
            // Both temp folders hold plaintext copies of databases, and they are deleted whether
            // the import succeeded or not.
            CleanupTempDir(tempExtractDir);
            CleanupTempDir(tempBackupDir);
        }
    }

    // ──────────────────────────────────────────────────────────────────────
    //  MÉTHODES PRIVÉES
    // ──────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Crée un backup de la DB en clair dans le dossier donné (pour rollback).
    /// </summary>
    private async Task CreateBackupBeforeImportAsync(string backupDir)
    {
        // The caller passes a new, unique folder. Its data.db will be an unencrypted copy of the
        // current database.
        Directory.CreateDirectory(backupDir);

        // Same checkpoint as the export, so the backup includes pages still held in the
        // write-ahead log.
        await _databaseService.ExecuteAsync("PRAGMA wal_checkpoint(FULL);");

        string backupPath = Path.Combine(backupDir, ExportDbFileName);
        string escapedPath = EscapeSql(backupPath);

        // Same plaintext-alias technique as ExportAsync, reusing PlaintextAlias. That is why only
        // one of the two operations can have the alias attached at a time.
        await _databaseService.ExecuteAsync(
            $"ATTACH DATABASE '{escapedPath}' AS {PlaintextAlias} KEY '';");
        // The finally detaches even when the export fails, so the alias name is free for a later
        // ATTACH. The export error itself still propagates to ImportAsync.
        try
        {
            await _databaseService.ExecuteScalarAsync<int>(
                $"SELECT sqlcipher_export('{PlaintextAlias}');");
        }
        finally
        {
            // A detach failure is only logged, so it cannot hide an export error thrown in the
            // try.
            try { await _databaseService.ExecuteAsync($"DETACH DATABASE {PlaintextAlias};"); }
            catch (Exception detachEx) { _logger.LogWarning(detachEx, "Détachement alias backup"); }
        }

        // Copier aussi la signature
        string sigPath = GetSignaturePath();
        if (File.Exists(sigPath))
        {
            // The backup folder is fresh, so overwrite: false cannot collide. The signature is
            // kept so a rollback can put the previous one back.
            File.Copy(sigPath, Path.Combine(backupDir, SignatureFileName), overwrite: false);
        }
    }

    /// <summary>
    /// Re-chiffre une DB en clair avec un nouveau mot de passe via sqlcipher_export vers une copie chiffrée,
    /// en utilisant une connexion directe (pas le SqliteConnectionFactory pool).
    /// </summary>
    private async Task ReEncryptDatabaseAsync(string plainDbPath, string newPassword)
    {
        // No password is set, so the source file is opened as a plain SQLite database.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = plainDbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        };

        // Connexion directe, hors pool
        string encryptedPath = plainDbPath + ".enc";
        // Pooling=false makes closing the connection release the file handles. File.Move below
        // needs those handles gone to replace the file.
        await using var conn = new SqliteConnection(builder.ToString() + ";Pooling=false");
        await conn.OpenAsync();
        // Called on this connection before the command that invokes sqlcipher_export, since the
        // connection does not go through the database service.
        conn.AddSqlCipherExport();

        await using var cmd = conn.CreateCommand();
        // Three statements in one command text: attach an encrypted target keyed with newPassword,
        // copy everything into it, then detach. Both path and password are quote-escaped because
        // they are inlined.
        cmd.CommandText = $"ATTACH DATABASE '{EscapeSql(encryptedPath)}' AS ergo_reencrypt KEY '{EscapeSql(newPassword)}'; SELECT sqlcipher_export('ergo_reencrypt'); DETACH DATABASE ergo_reencrypt;";
        await cmd.ExecuteNonQueryAsync();

        await conn.CloseAsync();
        // The encrypted copy replaces the plaintext file under the same name. After the call,
        // plainDbPath holds an encrypted database and no ".enc" file remains.
        File.Move(encryptedPath, plainDbPath, overwrite: true);
    }

    /// <summary>
    /// Restaure le backup créé avant import en cas d'échec critique.
    /// </summary>
    private async Task TryRestoreBackupAsync(string backupDir, string passwordKey)
    {
        // Every failure inside is logged instead of rethrown, so ImportAsync's catch block can
        // always return false.
        try
        {
            // The backup folder is missing when the import failed before
            // CreateBackupBeforeImportAsync ran.
            if (!Directory.Exists(backupDir))
            {
                _logger.LogWarning("Pas de backup à restaurer (dossier absent)");
                return;
            }

            string backupDbPath = Path.Combine(backupDir, ExportDbFileName);
            if (!File.Exists(backupDbPath))
            {
                _logger.LogWarning("Pas de backup DB à restaurer");
                return;
            }

            // Récupérer l'ancien mot de passe
            string oldPassword = await _secureStorage.LoadAsync(passwordKey);
            // Whatever password storage currently holds is used to re-encrypt the backup. That
            // works whether or not ImportAsync reached StoreAsync, so the restored file and stored
            // key match.
            if (string.IsNullOrEmpty(oldPassword))
            {
                _logger.LogError("Restauration impossible : ancien mot de passe introuvable");
                return;
            }

            // Fermer la connexion si encore ouverte
            if (_databaseService.IsInitialized)
                await _databaseService.CloseAsync();

            // Copier le backup
            var userId = Guid.Parse(passwordKey);
            // passwordKey is the "N" form of the user id, so it parses back to the same Guid used
            // by ImportAsync.
            string dbPath = GetDatabasePath(userId);

            // Re-chiffrer le backup avec l'ancien mot de passe (au cas où il aurait été modifié)
            await ReEncryptDatabaseAsync(backupDbPath, oldPassword);

            // The backup is now encrypted with oldPassword, and it overwrites whatever ImportAsync
            // had copied in.
            File.Copy(backupDbPath, dbPath, overwrite: true);

            // Restaurer la signature
            string backupSigPath = Path.Combine(backupDir, SignatureFileName);
            if (File.Exists(backupSigPath))
            {
                string localSigPath = GetSignaturePath();
                // The copy overwrites any signature that was imported before the failure.
                File.Copy(backupSigPath, localSigPath, overwrite: true);
            }

            // Rouvrir
            await _databaseService.InitializeAsync(oldPassword, userId);
            await _migrationService.ApplyMigrationsAsync();

            _logger.LogInformation("Restauration du backup réussie");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Échec de la restauration du backup — intervention manuelle nécessaire");
        }
    }

    /// <summary>
    /// Any -wal or -shm file left by the previous database belongs to that file. Removing them
    /// keeps it from being read alongside the replaced file. A failed delete is only logged.
    /// </summary>
    private void DeleteWalFiles(string dbPath)
    {
        foreach (var suffix in new[] { "-wal", "-shm" })
        {
            var path = dbPath + suffix;
            if (File.Exists(path))
            {
                try { File.Delete(path); }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Impossible de supprimer {Path}", path);
                }
            }
        }
    }

    /// <summary>
    /// Used by ImportAsync's finally block. A folder that was never created is skipped, and a
    /// delete error is only logged so it cannot mask the import result.
    /// </summary>
    private void CleanupTempDir(string dir)
    {
        if (!Directory.Exists(dir)) return;
        try { Directory.Delete(dir, recursive: true); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Impossible de supprimer le dossier temp {Dir}", dir);
        }
    }

    // ──────────────────────────────────────────────────────────────────────
    //  HELPERS STATIQUES
    // ──────────────────────────────────────────────────────────────────────

    private string GetAppLocalDataFolder()
    {
        // Per-user local folder: the database files live here, unlike the signature, which is in
        // the roaming folder.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localAppData, "Jalrarix");
    }

    /// <summary>
    /// For example, a user id gives jalrarix_&lt;32 hex digits&gt;.db under
    /// LocalApplicationData\Jalrarix, while Guid.Empty gives jalrarix.db.
    /// </summary>
    private string GetDatabasePath(Guid userId)
    {
        var folder = GetAppLocalDataFolder();
        if (userId != Guid.Empty)
            return Path.Combine(folder, $"jalrarix_{userId:N}.db");
        return Path.Combine(folder, "jalrarix.db");
    }

    /// <summary>
    /// Export, backup, import and restore all read or write the signature at this one path,
    /// ApplicationData\Jalrarix\signature.png.
    /// </summary>
    private static string GetSignaturePath()
    {
        var roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(roamingAppData, "Jalrarix", SignatureFileName);
    }

    /// <summary>
    /// Doubles each single quote so a value can be placed inside a SQL string literal. For example,
    /// a'b becomes a''b. A null input comes back as null.
    /// </summary>
    private static string EscapeSql(string value) =>
        value?.Replace("'", "''") ?? value!;

    // ──────────────────────────────────────────────────────────────────────
    //  MANIFEST
    // ──────────────────────────────────────────────────────────────────────

    private sealed class ExportManifest
    {
        public DateTime ExportDate { get; set; }
        /// <summary>
        /// Holds the count of applied migrations at export time.
        /// </summary>
        public int SchemaVersion { get; set; }
        public string AppVersion { get; set; } = string.Empty;
        /// <summary>
        /// The exporting user's id in "N" form.
        /// </summary>
        public string UserId { get; set; } = string.Empty;
        /// <summary>
        /// Names of the entries in the archive, for example data.db alone, or data.db and
        /// signature.png.
        /// </summary>
        public string[] Files { get; set; } = Array.Empty<string>();
    }
}
