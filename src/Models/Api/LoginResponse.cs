namespace Jalrarix.Models.Api;

/// <summary>
/// Réponse de POST /auth/login et /auth/refresh, ou résultat local (échec, connexion offline).
/// </summary>
public class LoginResponse
{
    private bool _isSuccess;

    /// <summary>
    /// Envoyé par le serveur ; une connexion offline réussie compte aussi comme un succès.
    /// </summary>
    public bool IsSuccess
    {
        get => _isSuccess || IsOfflineLogin;
        set => _isSuccess = value;
    }

    public string? FailureReason { get; set; }
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public DateTime ExpiresAt { get; set; }
    public string Role { get; set; } = string.Empty;
    public string UserEmail { get; set; } = string.Empty;
    public bool IsOfflineLogin { get; set; }
}
