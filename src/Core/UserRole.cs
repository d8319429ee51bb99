namespace Jalrarix.Core;

/// <summary>
/// Rôle de l'utilisateur (stocké par son nom)
/// </summary>
public enum UserRole
{
    User,
    Admin
}
