using Jalrarix.Core;

namespace Jalrarix.Models.Domain;

/// <summary>
/// Profil de l'utilisateur connecté (table UserProfile, reçu de /sync/full)
/// </summary>
public class UserProfile
{
    public Guid Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public UserRole Role { get; set; }
    public bool EmailConfirmed { get; set; }
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
