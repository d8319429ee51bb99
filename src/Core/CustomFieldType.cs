namespace Jalrarix.Core;

/// <summary>
/// Type d'un champ personnalisé (stocké en int : ne pas renuméroter).
/// </summary>
public enum CustomFieldType
{
    Text = 0,
    Select = 1,
    MultilineText = 2,
    Number = 3,
    Bool = 4,
    Date = 5
}
