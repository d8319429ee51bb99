namespace Jalrarix.Models.Security;

/// <summary>
/// Jeton "Se souvenir de moi" (stocké en JSON dans le stockage sécurisé)
/// </summary>
public class RememberMeToken
{
    public string Email { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }

    public bool IsValid() => DateTimeOffset.UtcNow < ExpiresAt;
}
