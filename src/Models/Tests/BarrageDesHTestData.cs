/*
 * Combines the patient context (grade, gender, optional class adjustment) with a count, a
 * duration, a percentage and DS values with text interpretations. It adds observations on visual
 * strategy, the first marked position and a letter error flag.
 */
using Jalrarix.Core;

namespace Jalrarix.Models.Tests;

/// <summary>
/// Données du test Barrage des H (TestResult.TestData, JSON)
/// </summary>
public class BarrageDesHTestData
{
    public Guid PatientId { get; set; }
    public SchoolGrade SchoolGrade { get; set; }
    public Gender Gender { get; set; }
    public bool ClassAdjustmentApplied { get; set; }
    public string ClassAdjustmentReason { get; set; } = string.Empty;
    public int NombreHBarres { get; set; }
    public int DureeSecondes { get; set; }
    public double PercentageCorrect { get; set; }
    public double DSScore { get; set; }
    public string InterpretationScore { get; set; } = string.Empty;
    public double DSTemps { get; set; }
    public string InterpretationTemps { get; set; } = string.Empty;
    public string StrategieVisuelle { get; set; } = string.Empty;
    public bool ChangementStrategie { get; set; }
    /// <summary>
    /// Defaults to empty, so an unchanged strategy still holds an empty string rather than null.
    /// </summary>
    public string StrategieApresChangement { get; set; } = string.Empty;
    public Position3x3 PremierPointage { get; set; }
    public bool ErreurAutresLettresBarre { get; set; }
    /// <summary>
    /// The only nullable text field; null means no extra notes.
    /// </summary>
    public string? NotesComplementaires { get; set; }
}
