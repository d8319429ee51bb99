namespace Jalrarix.Models.Domain;

/// <summary>
/// Valeur d'un champ personnalisé pour un patient, stockée en texte.
/// </summary>
public class CustomFieldValue
{
    public Guid Id { get; set; }
    public Guid CustomFieldDefinitionId { get; set; }
    public Guid PatientId { get; set; }
    public string Value { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
