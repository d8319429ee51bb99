using System.Security.Cryptography;
using System.Text;
using Jalrarix.Services.Interfaces;

namespace Jalrarix.Services.Security;

/// <summary>
/// Service de sécurité avec chiffrement et utilitaires cryptographiques
/// </summary>
public class SecurityService : ISecurityService
{
    /// <summary>
    /// Entropie statique pour le chiffrement DPAPI
    /// </summary>
    private static readonly byte[] _entropy = Encoding.UTF8.GetBytes("Jalrarix-v1.0-Security");

    /// <summary>
    /// Chiffre du texte en clair en texte chiffré
    /// </summary>
    public string Encrypt(string plainText)
    {
        // Empty input is refused, so Encrypt never returns the ciphertext of an empty string.
        if (string.IsNullOrEmpty(plainText))
            throw new ArgumentException("Le texte ne peut pas être vide", nameof(plainText));

        // ProtectedData is Windows DPAPI. Elsewhere it throws PlatformNotSupportedException, which
        // this catch does not wrap. Changing _entropy makes every earlier ciphertext
        // undecryptable.
        try
        {
            // Convertit le texte en bytes UTF-8
            var plainBytes = Encoding.UTF8.GetBytes(plainText);

            // Chiffre avec DPAPI (CurrentUser pour chiffrement par utilisateur)
            var encryptedBytes = ProtectedData.Protect(
                plainBytes,
                _entropy,
                DataProtectionScope.CurrentUser);

            // Convertit le résultat en base64 pour stockage/transport
            return Convert.ToBase64String(encryptedBytes);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidOperationException("Erreur lors du chiffrement des données", ex);
        }
    }

    /// <summary>
    /// Déchiffre un texte chiffré en texte en clair
    /// </summary>
    public string Decrypt(string encryptedText)
    {
        if (string.IsNullOrEmpty(encryptedText))
            throw new ArgumentException("Le texte chiffré ne peut pas être vide", nameof(encryptedText));

        // Only the same Windows user, with the same entropy, can decrypt. Base64 errors and DPAPI
        // errors are reported with separate messages.
        try
        {
            // Convertit la base64 en bytes
            var encryptedBytes = Convert.FromBase64String(encryptedText);

            // Déchiffre avec DPAPI
            var plainBytes = ProtectedData.Unprotect(
                encryptedBytes,
                _entropy,
                DataProtectionScope.CurrentUser);

            // Convertit les bytes UTF-8 en texte en clair
            return Encoding.UTF8.GetString(plainBytes);
        }
        catch (CryptographicException ex)
        {
            throw new InvalidOperationException("Erreur lors du déchiffrement des données", ex);
        }
        catch (FormatException ex)
        {
            throw new InvalidOperationException("Format de données chiffrées invalide", ex);
        }
    }

    /// <summary>
    /// Génère un mot de passe sécurisé aléatoire
    /// </summary>
    public string GenerateSecurePassword(int length = 32)
    {
        // The minimum length is 8 and there is no upper bound. Each character consumes one random
        // byte.
        if (length < 8)
            throw new ArgumentException("La longueur doit être au moins 8 caractères", nameof(length));

        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!@#$%^&*()_+-=[]{}|;:,.<>?";

        using var rng = RandomNumberGenerator.Create();
        var randomBytes = new byte[length];
        rng.GetBytes(randomBytes);

        var password = new StringBuilder(length);
        foreach (var randomByte in randomBytes)
        {
            // The set holds 88 characters, mapped from 256 byte values: indices 0–79 are each
            // reached by three byte values, indices 80–87 by two.
            password.Append(chars[randomByte % chars.Length]);
        }

        return password.ToString();
    }
}
