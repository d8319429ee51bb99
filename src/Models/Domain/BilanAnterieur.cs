namespace Jalrarix.Models.Domain;

/// <summary>
/// Bilan antérieur réalisé par un autre professionnel.
/// </summary>
public class BilanAnterieur
{
    public Guid Id { get; set; }
    public Guid PatientId { get; set; }
    public DateTime AssessmentDate { get; set; }
    public string Specialty { get; set; } = string.Empty;
    public string PractitionerName { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
