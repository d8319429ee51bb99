/*
 * Holds one EVIC result as JSON. A shared context block comes first, then three keyboard tasks
 * prefixed DicteeOrdi, RepetitionOrdi and BhkCopieOrdi. Each task has counts, a speed, a DS value
 * and an interpretation. Each also has MainsDoigts and EmpanVisuel labels and the same sets of
 * DiffTouche and Correction flags.
 */
using Jalrarix.Core;

namespace Jalrarix.Models.Tests;

/// <summary>
/// Données du test EVIC (TestResult.TestData, JSON)
/// </summary>
public class EvicTestData
{
    public Guid PatientId { get; set; }
    public SchoolGrade SchoolGrade { get; set; }
    public Gender Gender { get; set; }
    public string? NotesComplementaires { get; set; }
    /// <summary>
    /// ClassAdjustmentReason defaults to empty rather than null.
    /// </summary>
    public bool ClassAdjustmentApplied { get; set; }
    public string ClassAdjustmentReason { get; set; } = string.Empty;
    /// <summary>
    /// Characters and seconds are integers; words per minute and DS are doubles stored as given,
    /// not computed here.
    /// </summary>
    public int DicteeOrdi_NombreCaracteres { get; set; }
    public int DicteeOrdi_DureeSecondes { get; set; }
    public double DicteeOrdi_MotsParMinute { get; set; }
    public double DicteeOrdi_DS { get; set; }
    public string DicteeOrdi_Interpretation { get; set; } = string.Empty;
    /// <summary>
    /// MainsDoigts and EmpanVisuel are labels, empty by default, so unset values remain empty
    /// strings rather than null.
    /// </summary>
    public string DicteeOrdi_MainsDoigts { get; set; } = string.Empty;
    public string DicteeOrdi_EmpanVisuel { get; set; } = string.Empty;
    /// <summary>
    /// Each DiffTouche flag stands alone, so several keys can be marked for one task.
    /// </summary>
    public bool DicteeOrdi_DiffTouche_Lettre { get; set; }
    public bool DicteeOrdi_DiffTouche_Ponctuation { get; set; }
    public bool DicteeOrdi_DiffTouche_Efface { get; set; }
    public bool DicteeOrdi_DiffTouche_RetourLigne { get; set; }
    public bool DicteeOrdi_DiffTouche_Espace { get; set; }
    /// <summary>
    /// Correction flags are independent as well; more than one method can be recorded.
    /// </summary>
    public bool DicteeOrdi_Correction_EffaceMot { get; set; }
    public bool DicteeOrdi_Correction_EffacePhrase { get; set; }
    public bool DicteeOrdi_Correction_Fleches { get; set; }
    public bool DicteeOrdi_Correction_Souris { get; set; }
    /// <summary>
    /// QualiteNotes flags are only booleans here, unlike the integer error tallies of the
    /// handwriting tests.
    /// </summary>
    public bool DicteeOrdi_QualiteNotes_AccentsNonFaits { get; set; }
    public bool DicteeOrdi_QualiteNotes_OublisLettres { get; set; }
    public bool DicteeOrdi_QualiteNotes_AjoutsLettres { get; set; }
    public bool DicteeOrdi_QualiteNotes_TransformationsMots { get; set; }
    /// <summary>
    /// Repetition adds an erased-word count and has no QualiteNotes flags, unlike the dictation and
    /// copy tasks.
    /// </summary>
    public int RepetitionOrdi_NombreMots { get; set; }
    public int RepetitionOrdi_NombreMotsEffaces { get; set; }
    public int RepetitionOrdi_DureeSecondes { get; set; }
    public double RepetitionOrdi_MotsParMinute { get; set; }
    public double RepetitionOrdi_DS { get; set; }
    public string RepetitionOrdi_Interpretation { get; set; } = string.Empty;
    public string RepetitionOrdi_MainsDoigts { get; set; } = string.Empty;
    public string RepetitionOrdi_EmpanVisuel { get; set; } = string.Empty;
    public bool RepetitionOrdi_DiffTouche_Lettre { get; set; }
    public bool RepetitionOrdi_DiffTouche_Ponctuation { get; set; }
    public bool RepetitionOrdi_DiffTouche_Efface { get; set; }
    public bool RepetitionOrdi_DiffTouche_RetourLigne { get; set; }
    public bool RepetitionOrdi_DiffTouche_Espace { get; set; }
    public bool RepetitionOrdi_Correction_EffaceMot { get; set; }
    public bool RepetitionOrdi_Correction_EffacePhrase { get; set; }
    public bool RepetitionOrdi_Correction_Fleches { get; set; }
    public bool RepetitionOrdi_Correction_Souris { get; set; }
    /// <summary>
    /// The copy task repeats every dictation field under its own prefix; a field added to one task
    /// is not present in the others unless added there too.
    /// </summary>
    public int BhkCopieOrdi_NombreCaracteres { get; set; }
    public int BhkCopieOrdi_DureeSecondes { get; set; }
    public double BhkCopieOrdi_MotsParMinute { get; set; }
    public double BhkCopieOrdi_DS { get; set; }
    public string BhkCopieOrdi_Interpretation { get; set; } = string.Empty;
    public string BhkCopieOrdi_MainsDoigts { get; set; } = string.Empty;
    public string BhkCopieOrdi_EmpanVisuel { get; set; } = string.Empty;
    public bool BhkCopieOrdi_DiffTouche_Lettre { get; set; }
    public bool BhkCopieOrdi_DiffTouche_Ponctuation { get; set; }
    public bool BhkCopieOrdi_DiffTouche_Efface { get; set; }
    public bool BhkCopieOrdi_DiffTouche_RetourLigne { get; set; }
    public bool BhkCopieOrdi_DiffTouche_Espace { get; set; }
    public bool BhkCopieOrdi_Correction_EffaceMot { get; set; }
    public bool BhkCopieOrdi_Correction_EffacePhrase { get; set; }
    public bool BhkCopieOrdi_Correction_Fleches { get; set; }
    public bool BhkCopieOrdi_Correction_Souris { get; set; }
    public bool BhkCopieOrdi_QualiteNotes_AccentsNonFaits { get; set; }
    public bool BhkCopieOrdi_QualiteNotes_OublisLettres { get; set; }
    public bool BhkCopieOrdi_QualiteNotes_AjoutsLettres { get; set; }
    public bool BhkCopieOrdi_QualiteNotes_TransformationsMots { get; set; }
}
