namespace Jalrarix.Models.Domain;

/// <summary>
/// Outil scolaire utilisé par le patient.
/// </summary>
public class OutilScolaire
{
    public Guid Id { get; set; }
    public Guid PatientId { get; set; }
    public string? ToolName { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
