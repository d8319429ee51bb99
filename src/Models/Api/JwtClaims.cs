/*
 * Keeps the license end date and the token expiry as separate dates; ActivatedTests defaults to an
 * empty array, so an unset list reads as no tests rather than null.
 */
namespace Jalrarix.Models.Api;

/// <summary>
/// Claims lus dans le JWT d'accès
/// </summary>
public class JwtClaims
{
    public Guid UserId { get; set; }
    public string Email { get; set; } = string.Empty;
    public string Role { get; set; } = string.Empty;
    public Jalrarix.Core.LicenseType LicenseType { get; set; }
    public DateTime LicenseEndDate { get; set; }
    public string[] ActivatedTests { get; set; } = Array.Empty<string>();
    public DateTime ExpiresAt { get; set; }
}
