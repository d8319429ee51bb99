/*
 * Records one Beery visual result: patient age in years and months, raw and standard scores, and
 * an equivalent age kept both as numbers and as formatted text. It also holds three error flags
 * and an optional practitioner note.
 */
namespace Jalrarix.Models.Tests;

/// <summary>
/// Données du test Beery visuel (TestResult.TestData, JSON)
/// </summary>
public class BeeryVisualTestData
{
    public Guid PatientId { get; set; }
    public int PatientAgeYears { get; set; }
    public int PatientAgeMonths { get; set; }
    public int RawScore { get; set; }
    public double StandardScore { get; set; }
    public string Interpretation { get; set; } = string.Empty;
    public int EquivalentAgeYears { get; set; }
    public int EquivalentAgeMonths { get; set; }
    public string EquivalentAgeFormatted { get; set; } = string.Empty;
    public bool ErreurOrientation { get; set; }
    public bool ErreurCompletionImage { get; set; }
    public bool ErreurProportion { get; set; }
    public string? InterpretationPraticien { get; set; }
}
