/*
 * Keeps string secrets in the desktop Secret Service by running the secret-tool command, one item
 * per key, matched by the service and key attribute pairs. Store, load and delete each start one
 * secret-tool process through RunSecretToolAsync, then turn its exit code and standard error into
 * a result or an InvalidOperationException. On top of these, a JSON map from email to user id
 * lives under the key "accounts_index" and is rewritten whole on every addition. Nothing is
 * cached, so every call goes back to the Secret Service.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Jalrarix.Services.Interfaces;

namespace Jalrarix.Services.Security;

/// <summary>
/// Stockage sécurisé pour Linux
/// Secrets rangés dans le Secret Service (libsecret) via secret-tool, attributs service=Jalrarix et key=<clé>
/// </summary>
public class LinuxSecureStorage : ISecureStorage
{
    public async Task StoreAsync(string key, string value)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("La clé ne peut pas être vide", nameof(key));
        // Whitespace-only values are refused as well as empty ones, so a blank secret can never be
        // stored under a key.
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("La valeur ne peut pas être vide", nameof(value));

        // Le secret passe par l'entrée standard, jamais par la ligne de commande
        var (exitCode, _, error) = await RunSecretToolAsync(value, "store", $"--label=Jalrarix {key}", "service", ServiceName, "key", key);
        if (exitCode != 0)
            throw new InvalidOperationException($"secret-tool store a échoué ({exitCode}) : {error}");
    }

    public async Task<string?> LoadAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("La clé ne peut pas être vide", nameof(key));

        var (exitCode, output, error) = await RunSecretToolAsync(null, "lookup", "service", ServiceName, "key", key);
        // The output is returned exactly as read, with no trimming; only the error text is
        // trimmed.
        if (exitCode == 0)
            return output;
        // Code 1 sans message : aucune entrée pour cette clé
        if (string.IsNullOrWhiteSpace(error))
            return null;
        throw new InvalidOperationException($"secret-tool lookup a échoué ({exitCode}) : {error}");
    }

    public async Task DeleteAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("La clé ne peut pas être vide", nameof(key));

        // Code 1 sans message : rien à supprimer
        var (exitCode, _, error) = await RunSecretToolAsync(null, "clear", "service", ServiceName, "key", key);
        // An exception needs both conditions, so any exit code that comes with an empty error text
        // counts as success.
        if (exitCode != 0 && !string.IsNullOrWhiteSpace(error))
            throw new InvalidOperationException($"secret-tool clear a échoué ({exitCode}) : {error}");
    }

    public async Task<Dictionary<string, Guid>> LoadAccountsIndexAsync()
    {
        // Comme WindowsSecureStorage : index absent → index vide ; index illisible → exception,
        // pour qu'AddAccountToIndexAsync n'enregistre jamais un index réduit au nouveau compte
        var indexJson = await LoadAsync("accounts_index");
        if (string.IsNullOrEmpty(indexJson))
            return new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);

        // The deserialized map uses the default case-sensitive comparer and is copied into a
        // case-insensitive one, so lookups ignore the case of the email. JSON with two emails that
        // differ only by case makes this copy throw ArgumentException, and a JSON null gives an
        // empty map.
        return new Dictionary<string, Guid>(
            JsonSerializer.Deserialize<Dictionary<string, Guid>>(indexJson) ?? new Dictionary<string, Guid>(),
            StringComparer.OrdinalIgnoreCase);
    }

    public async Task SaveAccountsIndexAsync(Dictionary<string, Guid> index)
    {
        await StoreAsync("accounts_index", JsonSerializer.Serialize(index));
    }

    public async Task<Guid?> GetUserIdForEmailAsync(string email)
    {
        try
        {
            var index = await LoadAccountsIndexAsync();
            return index.TryGetValue(email, out var userId) ? userId : null;
        }
        catch (Exception)
        {
            // Any failure while loading or parsing the index, including a Secret Service error, is
            // reported as an unknown email.
            return null;
        }
    }

    public async Task AddAccountToIndexAsync(string email, Guid userId)
    {
        var index = await LoadAccountsIndexAsync();
        // The indexer adds or overwrites, so adding an email again replaces its user id before the
        // whole map is written back.
        index[email] = userId;
        await SaveAccountsIndexAsync(index);
    }

    private const string ServiceName = "Jalrarix";

    /// <summary>
    /// Lance secret-tool (libsecret, paquet libsecret-tools) ; il faut un bus D-Bus de session et un Secret Service déverrouillé
    /// </summary>
    private static async Task<(int ExitCode, string Output, string Error)> RunSecretToolAsync(string? input, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("secret-tool")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        // Each argument goes through ArgumentList as one item, so a key containing spaces is never
        // split.
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo)!;
        // Both output streams are read at the same time, before any input is written, so the child
        // cannot stall on a full pipe while this side waits.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        if (input != null)
        {
            var bytes = Encoding.UTF8.GetBytes(input);
            await process.StandardInput.BaseStream.WriteAsync(bytes);
        }
        // Closing standard input gives secret-tool end-of-file, even when no input was written.
        process.StandardInput.Close();
        await process.WaitForExitAsync();
        return (process.ExitCode, await outputTask, (await errorTask).Trim());
    }
}
