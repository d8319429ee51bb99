using Jalrarix.Core;

namespace Jalrarix.Models.Domain;

/// <summary>
/// Licence de l'utilisateur (table License, reçue de /sync/full)
/// </summary>
public class License
{
    /// <summary>
    /// Période de grâce après EndDate (comme JwtManager.IsLicenseValid).
    /// </summary>
    public const int GracePeriodDays = 7;

    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public LicenseType Type { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public bool IsActive { get; set; }
    public string? StripeSubscriptionId { get; set; }
    public bool CancelAtPeriodEnd { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }

    /// <summary>
    /// Valide jusqu'à EndDate + 7 jours.
    /// </summary>
    public bool IsValidWithGracePeriod() => DateTime.UtcNow <= EndDate.AddDays(GracePeriodDays);

    /// <summary>
    /// EndDate dépassée mais encore dans les 7 jours de grâce.
    /// </summary>
    public bool IsInGracePeriod() => DateTime.UtcNow > EndDate && IsValidWithGracePeriod();
}
