using System;
using System.Linq;
using Jalrarix.Core;

namespace Jalrarix.Business.BarrageDesH;

/// <summary>
/// Clé pour identifier une formule de calcul D.S. dans le contexte du Barrage des H
/// Permet de récupérer la bonne moyenne et écart-type selon le type de métrique et la classe
/// </summary>
public record BarrageDesHFormulaKey
{
    /// <summary>
    /// Classes valides pour l'épreuve Barrage des H (GS à CM2)
    /// </summary>
    private static readonly SchoolGrade[] ValidGrades = new[]
    {
        SchoolGrade.GrandeSection,
        SchoolGrade.CP,
        SchoolGrade.CE1,
        SchoolGrade.CE2,
        SchoolGrade.CM1,
        SchoolGrade.CM2
    };
    /// <summary>
    /// Type de métrique : "Score" ou "Temps"
    /// </summary>
    public string MetricType { get; init; }

    /// <summary>
    /// Classe scolaire de l'élève
    /// </summary>
    public SchoolGrade SchoolGrade { get; init; }

    /// <summary>
    /// Constructeur principal avec validation et normalisation
    /// </summary>
    public BarrageDesHFormulaKey(string metricType, SchoolGrade schoolGrade)
    {
        // Null is rejected here. Any other string is accepted and is only rejected later by
        // IsValid or EnsureValid.
        MetricType = metricType ?? throw new ArgumentNullException(nameof(metricType));
        SchoolGrade = schoolGrade;

        // Normaliser la classe lors de la création pour garantir cohérence
        NormalizedGrade = NormalizeSchoolGrade(schoolGrade);
    }

    /// <summary>
    /// Classe scolaire normalisée pour lookup (valeur interne calculée)
    /// </summary>
    public SchoolGrade NormalizedGrade { get; init; }

    /// <summary>
    /// Normalise une classe scolaire vers une classe valide
    /// </summary>
    private static SchoolGrade NormalizeSchoolGrade(SchoolGrade grade)
    {
        // Vérifier si c'est une des 6 classes valides
        if (ValidGrades.Contains(grade))
        {
            return grade;
        }

        // Fallback vers CM2 si classe invalide
        return SchoolGrade.CM2;
    }

    /// <summary>
    /// Génère la clé de recherche dans le dictionnaire des formules
    /// </summary>
    public string ToKey()
    {
        // Note: On utilise NormalizedGrade, pas SchoolGrade original
        var gradePart = ConvertSchoolGradeToString(NormalizedGrade);
        // This produces keys such as "Score_CE1", which must match the dictionary keys in
        // BarrageDesHFormulas exactly. The metric comparison is case-sensitive.
        return $"{MetricType}_{gradePart}";
    }

    /// <summary>
    /// Valide que la clé est correctement formée
    /// </summary>
    public bool IsValid()
    {
        // MetricType doit être "Score" ou "Temps"
        if (MetricType != "Score" && MetricType != "Temps")
        {
            // Only the metric type is checked. After normalization, the grade is always one of the
            // six supported grades.
            return false;
        }

        return true;
    }

    /// <summary>
    /// Valide que la clé est correctement formée et lance une exception si invalide
    /// </summary>
    public void EnsureValid()
    {
        if (MetricType != "Score" && MetricType != "Temps")
        {
            throw new ArgumentException(
                $"Type de métrique invalide : '{MetricType}'. Attendu : 'Score' ou 'Temps'",
                nameof(MetricType));
        }
    }

    /// <summary>
    /// Convertit une SchoolGrade en représentation string pour la clé
    /// </summary>
    private static string ConvertSchoolGradeToString(SchoolGrade schoolGrade)
    {
        // When called from ToKey, the default arm cannot be reached, because NormalizedGrade is
        // always one of the listed grades.
        return schoolGrade switch
        {
            SchoolGrade.GrandeSection => "GS",
            SchoolGrade.CP => "CP",
            SchoolGrade.CE1 => "CE1",
            SchoolGrade.CE2 => "CE2",
            SchoolGrade.CM1 => "CM1",
            SchoolGrade.CM2 => "CM2",
            _ => throw new ArgumentException(
                $"Classe non supportée pour Barrage des H : {schoolGrade}",
                nameof(schoolGrade))
        };
    }
}
