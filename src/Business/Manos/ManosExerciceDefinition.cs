/*
 * Holds plain data and no logic: an exercise has a code, two text fields and a list of observation
 * categories, and each category has a name, its possible item strings and a string-to-string
 * Conflits map.
 */
using Jalrarix.Core;

namespace Jalrarix.Business.Manos;

public class ManosExerciceDefinition
{
    /// <summary>
    /// Code unique de l'exercice (enum centralisé)
    /// </summary>
    public ManosExerciceCode Code { get; set; }
    
    public string Outil { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<ManosCategorieObservation> Categories { get; set; } = new();
}

public class ManosCategorieObservation
{
    public string Nom { get; set; } = string.Empty;
    public List<string> ItemsPossibles { get; set; } = new();
    public Dictionary<string, string> Conflits { get; set; } = new();
}
