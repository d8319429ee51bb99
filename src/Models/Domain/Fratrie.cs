namespace Jalrarix.Models.Domain;

/// <summary>
/// Frère ou sœur d'un patient. Gender est un libellé : "Garçon", "Fille" ou "Pas d'information".
/// </summary>
public class Fratrie
{
    public Guid Id { get; set; }
    public Guid PatientId { get; set; }
    public int Age { get; set; }
    public string Gender { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
