namespace Jalrarix.Models.Domain;

/// <summary>
/// Suivi antérieur ou en cours ; EndDate reste null tant que le suivi est d'actualité.
/// </summary>
public class SuiviAnterieur
{
    public Guid Id { get; set; }
    public Guid PatientId { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public bool IsOngoing { get; set; }
    public string Specialty { get; set; } = string.Empty;
    public string PractitionerName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
