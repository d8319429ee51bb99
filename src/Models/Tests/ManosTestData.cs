using Jalrarix.Core;

namespace Jalrarix.Models.Tests;

/// <summary>
/// Données du test MAN.OS (TestResult.TestData, JSON)
/// </summary>
public class ManosTestData
{
    public Guid PatientId { get; set; }
    public SchoolGrade SchoolGrade { get; set; }
    public Gender Gender { get; set; }
    public string? NotesComplementaires { get; set; }
    public List<ManosExerciceResult> Exercices { get; set; } = new();
}

/// <summary>
/// Résultat d'un exercice MAN.OS
/// </summary>
public class ManosExerciceResult
{
    public ManosExerciceCode ExerciceCode { get; set; }
    public string? Outil { get; set; }
    public string Description { get; set; } = string.Empty;
    public ManosResultat Resultat { get; set; }
    public List<ManosObservation> Observations { get; set; } = new();
}

/// <summary>
/// Items cochés d'une catégorie d'observation MAN.OS
/// </summary>
public class ManosObservation
{
    public string Categorie { get; set; } = string.Empty;
    public List<string> ItemsCoches { get; set; } = new();
}
