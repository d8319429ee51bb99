namespace Jalrarix.Models.Domain;

/// <summary>
/// Paramètres du planning (une ligne par profil). Les initialiseurs sont les valeurs d'une nouvelle ligne.
/// </summary>
public class PlanningSettings
{
    public Guid Id { get; set; }
    public Guid UserProfileId { get; set; }
    /// <summary>0 = dimanche, 1 = lundi</summary>
    public int FirstDayOfWeek { get; set; } = 1;
    public int DayStartHour { get; set; } = 6;
    public int DayEndHour { get; set; } = 20;
    public int DefaultDurationMinutes { get; set; } = 60;
    public bool ShowWeekends { get; set; } = true;
    public decimal DefaultPriceBilan { get; set; }
    public decimal DefaultPriceSuivi { get; set; }
    public decimal DefaultPriceConsultation { get; set; }
    public decimal DefaultPriceAutre { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
