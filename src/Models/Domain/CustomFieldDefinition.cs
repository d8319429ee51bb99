using Jalrarix.Core;

namespace Jalrarix.Models.Domain;

/// <summary>
/// Définition d'un champ personnalisé d'un praticien. FieldType est stocké en int ;
/// SelectOptions sépare les choix par ";".
/// </summary>
public class CustomFieldDefinition
{
    public Guid Id { get; set; }
    public Guid UserId { get; set; }
    public string FieldName { get; set; } = string.Empty;
    public CustomFieldType FieldType { get; set; }
    public string? Section { get; set; }
    public string? SelectOptions { get; set; }
    public bool IsRequired { get; set; }
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
}
