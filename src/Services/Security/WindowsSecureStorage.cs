using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace Jalrarix.Services.Security;

/// <summary>
/// Stockage sécurisé des données utilisant ProtectedData (DPAPI) et Entropy unique par installation
/// Protège les clés de chiffrement de la base de données et les tokens d'authentification
/// </summary>
public class WindowsSecureStorage : ISecureStorage
{
    private readonly ILogger<WindowsSecureStorage> _logger;
    private readonly Lazy<byte[]> _entropy;

    public WindowsSecureStorage(ILogger<WindowsSecureStorage> logger)
    {
        _logger = logger;
        // The Lazy defers reading or creating the entropy until the first Protect or Unprotect
        // call, and runs LoadOrGenerateEntropy at most once per instance. That first call can
        // therefore delete every stored .dbkey_* file if the entropy has to be regenerated.
        _entropy = new Lazy<byte[]>(LoadOrGenerateEntropy);
    }

    /// <summary>
    /// Stocke une valeur sensible de manière sécurisée
    /// </summary>
    /// <param name="key">Clé d'identification de la donnée</param>
    /// <param name="value">Valeur à stocker</param>
    public async Task StoreAsync(string key, string value)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("La clé ne peut pas être vide", nameof(key));

        // Empty or whitespace values are rejected, so an empty value cannot be stored; use
        // DeleteAsync to clear a key.
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("La valeur ne peut pas être vide", nameof(value));

        try
        {
            _logger.LogInformation("💾 Stockage sécurisé pour la clé : {Key}", key);
            
            // Convertir la valeur en bytes UTF-8
            var valueBytes = Encoding.UTF8.GetBytes(value);
            // Protect and Unprotect must use the same 32-byte entropy and the CurrentUser scope. A
            // different entropy or another Windows user makes Unprotect throw
            // CryptographicException.
            _logger.LogInformation("🔐 Chiffrement de {Size} bytes avec DPAPI...", valueBytes.Length);
            
            // Chiffrer avec ProtectedData (DPAPI) et Entropy unique par installation
            var encryptedBytes = ProtectedData.Protect(
                valueBytes,
                _entropy.Value,
                DataProtectionScope.CurrentUser
            );

            _logger.LogInformation("✅ Données chiffrées ({Size} bytes chiffrés)", encryptedBytes.Length);
            
            // Écrire directement dans le fichier
            var filePath = GetSecureFilePath(key);
            _logger.LogInformation("📁 Écriture dans : {FilePath}", filePath);
            // WriteAllBytesAsync replaces any existing file, so storing the same key again
            // overwrites the previous value.
            await File.WriteAllBytesAsync(filePath, encryptedBytes);
            
            // Vérifier que le fichier existe
            if (File.Exists(filePath))
            {
                var fileInfo = new FileInfo(filePath);
                _logger.LogInformation("✅ Donnée stockée avec succès pour la clé {Key} ({Size} bytes)", key, fileInfo.Length);
            }
            else
            {
                _logger.LogError("❌ Le fichier n'existe pas après l'écriture pour la clé {Key} !", key);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors du stockage sécurisé pour la clé {Key} : {Message}", key, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Charge une valeur stockée de manière sécurisée
    /// </summary>
    /// <param name="key">Clé de la donnée à charger</param>
    /// <returns>Valeur stockée ou null si inexistante</returns>
    public async Task<string?> LoadAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("La clé ne peut pas être vide", nameof(key));

        try
        {
            var filePath = GetSecureFilePath(key);
            _logger.LogInformation("🔍 Chargement sécurisé pour la clé : {Key}", key);
            _logger.LogInformation("📁 Chemin du fichier : {FilePath}", filePath);
            
            // A missing file and an undecryptable file both return null, so callers cannot tell
            // "never stored" from "stored under another entropy".
            if (!File.Exists(filePath))
            {
                _logger.LogWarning("⚠️ Aucune donnée trouvée pour la clé {Key} (fichier inexistant)", key);
                return null;
            }

            var encryptedBytes = await File.ReadAllBytesAsync(filePath);
            _logger.LogInformation("📄 Fichier lu : {Size} bytes chiffrés", encryptedBytes.Length);
            _logger.LogInformation("🔓 Déchiffrement avec DPAPI...");

            // Déchiffrer avec ProtectedData (DPAPI) et Entropy unique par installation
            var decryptedBytes = ProtectedData.Unprotect(
                encryptedBytes,
                _entropy.Value,
                DataProtectionScope.CurrentUser
            );

            // The decoding must stay UTF-8 to match the encoding in StoreAsync.
            var value = Encoding.UTF8.GetString(decryptedBytes);
            _logger.LogInformation("✅ Donnée chargée avec succès pour la clé {Key} ({Size} bytes déchiffrés)", key, decryptedBytes.Length);
            return value;
        }
        catch (CryptographicException ex)
        {
            // Erreur de déchiffrement - souvent due à une entropy différente (fichier corrompu/regénéré)
            _logger.LogError(ex, "❌ Erreur de déchiffrement pour la clé {Key} : {Message}. Cause possible : entropy différente ou fichier corrompu", key, ex.Message);
            // Decryption failure is treated as "no value" rather than an error. The unreadable
            // file is left on disk until a later StoreAsync overwrites it or a regeneration cleans
            // it up.
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors du chargement sécurisé pour la clé {Key} : {Message}", key, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Supprime une donnée sécurisée
    /// </summary>
    /// <param name="key">Clé de la donnée à supprimer</param>
    public Task DeleteAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("La clé ne peut pas être vide", nameof(key));

        try
        {
            var filePath = GetSecureFilePath(key);
            
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
                _logger.LogInformation("Donnée supprimée avec succès pour la clé {Key}", key);
            }
            else
            {
                _logger.LogInformation("Aucune donnée à supprimer pour la clé {Key}", key);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la suppression sécurisée pour la clé {Key}", key);
            throw;
        }

        // This method is not async, so the ArgumentException above and delete errors are thrown at
        // call time rather than through the returned task.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Charge l'index des comptes depuis le stockage sécurisé
    /// </summary>
    /// <returns>Dictionnaire email → UserId</returns>
    public async Task<Dictionary<string, Guid>> LoadAccountsIndexAsync()
    {
        try
        {
            var indexJson = await LoadAsync("accounts_index");
            // Null here covers a missing, undecryptable or unreadable index, and all of them yield
            // an empty index.
            if (string.IsNullOrEmpty(indexJson))
            {
                _logger.LogInformation("Aucun index de comptes trouvé - création d'un index vide");
                return new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            }

            var index = new Dictionary<string, Guid>(
                JsonSerializer.Deserialize<Dictionary<string, Guid>>(indexJson) 
                       ?? new Dictionary<string, Guid>(),
                StringComparer.OrdinalIgnoreCase);
            _logger.LogInformation("Index de comptes chargé : {Count} compte(s)", index.Count);
            
            // Afficher tous les emails dans l'index
            foreach (var kvp in index)
            {
                _logger.LogInformation("📧 Index entry: {Email} → {UserId}", kvp.Key, kvp.Value);
            }
            
            return index;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors du chargement de l'index des comptes");
            // A load failure is rethrown so that AddAccountToIndexAsync never saves an index
            // holding only the new entry.
            throw;
        }
    }

    /// <summary>
    /// Sauvegarde l'index des comptes dans le stockage sécurisé
    /// </summary>
    /// <param name="index">Index à sauvegarder</param>
    public async Task SaveAccountsIndexAsync(Dictionary<string, Guid> index)
    {
        try
        {
            var indexJson = JsonSerializer.Serialize(index);
            await StoreAsync("accounts_index", indexJson);
            _logger.LogInformation("Index de comptes sauvegardé : {Count} compte(s)", index.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la sauvegarde de l'index des comptes");
            throw;
        }
    }

    /// <summary>
    /// Récupère l'UserId unique pour un email depuis l'index
    /// </summary>
    /// <param name="email">Email de l'utilisateur</param>
    /// <returns>UserId unique ou null si non trouvé</returns>
    public async Task<Guid?> GetUserIdForEmailAsync(string email)
    {
        try
        {
            var index = await LoadAccountsIndexAsync();
            // Lookup ignores case. A null email makes TryGetValue throw, and the catch below turns
            // that into null.
            if (index.TryGetValue(email, out var userId))
            {
                _logger.LogInformation("UserId trouvé pour {Email}: {UserId}", email, userId);
                return userId;
            }

            _logger.LogInformation("Aucun UserId trouvé pour {Email}", email);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la recherche du UserId pour {Email}", email);
            return null;
        }
    }

    /// <summary>
    /// Ajoute ou met à jour un compte dans l'index
    /// </summary>
    /// <param name="email">Email du compte</param>
    /// <param name="userId">UserId unique du compte</param>
    public async Task AddAccountToIndexAsync(string email, Guid userId)
    {
        try
        {
            var index = await LoadAccountsIndexAsync();
            // The indexer adds or replaces. On a case-insensitive match the stored key keeps its
            // first spelling and only the UserId changes.
            index[email] = userId;
            await SaveAccountsIndexAsync(index);
            _logger.LogInformation("Compte ajouté/mis à jour dans l'index : {Email} → {UserId}", email, userId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de l'ajout du compte dans l'index");
            throw;
        }
    }

    /// <summary>
    /// Obtient le chemin du fichier sécurisé pour une clé
    /// </summary>
    private static string GetSecureFilePath(string key)
    {
        // The folder is created as a side effect of every call, including loads and deletes.
        var appDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Jalrarix");

        // Créer le répertoire s'il n'existe pas
        Directory.CreateDirectory(appDataPath);

        // Utiliser un nom de fichier sécurisé
        var fileName = $".dbkey_{key}";
        // The ".dbkey_" prefix must match the pattern in CleanupObsoleteSecureFiles, so every
        // stored value is removed on regeneration. For example, key "accounts_index" gives
        // ".dbkey_accounts_index".
        return Path.Combine(appDataPath, fileName);
    }

    /// <summary>
    /// Supprime les fichiers .dbkey_* obsolètes lors de la régénération de l'entropy
    /// Ces fichiers ont pu être chiffrés avec une entropy différente et sont illisibles
    /// </summary>
    private void CleanupObsoleteSecureFiles()
    {
        try
        {
            // This folder must stay the same as in GetSecureFilePath and LoadOrGenerateEntropy.
            var appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Jalrarix");

            if (!Directory.Exists(appDataPath))
            {
                _logger.LogInformation("Dossier Jalrarix inexistant, aucun nettoyage nécessaire");
                return;
            }

            // The pattern also matches the accounts index file, so regeneration clears the index
            // along with every stored value.
            var secureFiles = Directory.GetFiles(appDataPath, ".dbkey_*");
            if (secureFiles.Length == 0)
            {
                _logger.LogInformation("Aucun fichier .dbkey_* à nettoyer");
                return;
            }

            _logger.LogWarning("🧹 NETTOYAGE : Suppression de {Count} fichier(s) .dbkey_* obsolètes (entropy régénérée)", secureFiles.Length);

            int deletedCount = 0;
            int errorCount = 0;

            // Each deletion has its own try, so one locked file does not stop the others from
            // being removed.
            foreach (var file in secureFiles)
            {
                try
                {
                    File.Delete(file);
                    deletedCount++;
                    _logger.LogInformation("  ✅ Supprimé : {FileName}", Path.GetFileName(file));
                }
                catch (Exception deleteEx)
                {
                    errorCount++;
                    _logger.LogWarning(deleteEx, "  ⚠️ Impossible de supprimer {FileName} : {Message}", 
                        Path.GetFileName(file), deleteEx.Message);
                }
            }

            _logger.LogInformation("🧹 Nettoyage terminé : {DeletedCount} fichier(s) supprimé(s), {ErrorCount} erreur(s)", 
                deletedCount, errorCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors du nettoyage des fichiers .dbkey_* : {Message}", ex.Message);
            // Non-bloquant: on continue même si le nettoyage échoue
        }
    }

    /// <summary>
    /// Charge l'Entropy existante ou en génère une nouvelle unique à cette installation
    /// </summary>
    private byte[] LoadOrGenerateEntropy()
    {
        // Stocker l'entropy hors du motif .dbkey_* pour qu'elle échappe au nettoyage
        var entropyFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Jalrarix",
            ".entropy");

        // Vérifier si l'Entropy existe déjà
        if (File.Exists(entropyFilePath))
        {
            _logger.LogInformation("Fichier .entropy trouvé : {EntropyFile}", entropyFilePath);

            try
            {
                var entropy = File.ReadAllBytes(entropyFilePath);
                // Only exactly 32 bytes are accepted. A file of any other length is treated as
                // unusable and leads to regeneration and cleanup.
                if (entropy.Length == 32)
                {
                    _logger.LogInformation("✅ Entropy chargée avec succès ({Size} bytes)", entropy.Length);
                    return entropy;
                }
                else
                {
                    _logger.LogWarning("❌ Entropy invalide (taille {Size}, attendu {ExpectedSize}). Regénération...", entropy.Length, 32);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Erreur lors du chargement de l'entropy : {Message}", ex.Message);
                throw;
            }
        }
        else
        {
            _logger.LogWarning("⚠️ Fichier .entropy INTROUVABLE : {EntropyFile}", entropyFilePath);
        }

        // Générer une nouvelle Entropy aléatoire de 256 bits (32 bytes)
        _logger.LogInformation("🔄 Génération d'une nouvelle entropy ({Size} bytes)...", 32);
        // The new entropy is 32 random bytes from the cryptographic generator, the same length
        // checked on load.
        var newEntropy = new byte[32];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(newEntropy);
        }
        // Cleanup runs before the new entropy is written. Files encrypted with the old entropy
        // could no longer be decrypted by Unprotect.
        _logger.LogInformation("✅ Nouvelle entropy générée");

        // Nettoyer les fichiers .dbkey_* obsolètes (chiffrés avec ancienne entropy)
        CleanupObsoleteSecureFiles();

        // Stocker l'Entropy
        try
        {
            // The folder may not exist yet, because the entropy is loaded before GetSecureFilePath
            // runs in StoreAsync.
            var directory = Path.GetDirectoryName(entropyFilePath);
            _logger.LogInformation("📁 Dossier cible : {Directory}", directory);
            
            if (!string.IsNullOrEmpty(directory))
            {
                if (!Directory.Exists(directory))
                {
                    _logger.LogInformation("📁 Création du dossier {Directory}...", directory);
                    Directory.CreateDirectory(directory);
                    _logger.LogInformation("✅ Dossier créé");
                }
                else
                {
                    _logger.LogInformation("✅ Dossier existe déjà");
                }
            }
            
            // Tenter l'écriture
            _logger.LogInformation("💾 Tentative d'écriture de {Size} bytes dans {EntropyFile}...", newEntropy.Length, entropyFilePath);
            File.WriteAllBytes(entropyFilePath, newEntropy);
            
            // Vérifier que le fichier existe
            if (File.Exists(entropyFilePath))
            {
                var fileInfo = new FileInfo(entropyFilePath);
                _logger.LogInformation("✅ Entropy stockée avec succès : {EntropyFile} ({Size} bytes)", entropyFilePath, fileInfo.Length);
            }
            else
            {
                _logger.LogError("❌ Le fichier n'existe pas après l'écriture !");
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogError(ex, "❌ ACCÈS REFUSÉ lors du stockage de l'entropy : {Message}. Vérifiez les permissions du dossier {Folder}", ex.Message, Path.GetDirectoryName(entropyFilePath));
        }
        catch (IOException ex)
        {
            _logger.LogError(ex, "❌ ERREUR I/O lors du stockage de l'entropy : {Message}", ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ ERREUR INATTENDUE lors du stockage de l'entropy : Type={ExceptionType}, Message={Message}", ex.GetType().Name, ex.Message);
        }

        // The new entropy is returned even if writing it failed. In that case it lives only in
        // this instance, and a later instance would regenerate it and delete files stored in the
        // meantime.
        return newEntropy;
    }
}
