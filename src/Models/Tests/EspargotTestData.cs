/*
 * Holds one Espargot result as JSON. A shared context block comes first, then dictation and
 * repetition parts. Each part has a count, a speed, a DS value, an interpretation and observation
 * flags. An optional copy part, flagged by IncludeCopie, mirrors the BHK layout fields and error
 * tallies.
 */
using Jalrarix.Core;

namespace Jalrarix.Models.Tests;

/// <summary>
/// Données du test L'Espargot (TestResult.TestData, JSON)
/// </summary>
public class EspargotTestData
{
    public Guid PatientId { get; set; }
    public SchoolGrade SchoolGrade { get; set; }
    public Gender Gender { get; set; }
    /// <summary>
    /// ClassAdjustmentReason defaults to an empty string, not null.
    /// </summary>
    public bool ClassAdjustmentApplied { get; set; }
    public string ClassAdjustmentReason { get; set; } = string.Empty;
    public string? NotesComplementaires { get; set; }
    /// <summary>
    /// Dictation stores characters and seconds as integers and words per minute as a double; no
    /// conversion happens in this class.
    /// </summary>
    public int Dictee_NombreCaracteres { get; set; }
    public int Dictee_DureeSecondes { get; set; }
    public double Dictee_MotsParMinute { get; set; }
    public double Dictee_DS { get; set; }
    public string Dictee_Interpretation { get; set; } = string.Empty;
    public bool Dictee_EcritureMauvaiseQualite { get; set; }
    public bool Dictee_MauvaiseLisibilite { get; set; }
    public bool Dictee_Chaotique { get; set; }
    public bool Dictee_DifficulteRelecture { get; set; }
    public bool Dictee_ErreursOrthographeAccordPhonemeSegmentation { get; set; }
    public bool Dictee_RayeCorrigeNombreusesFois { get; set; }
    public bool Dictee_DifficultesDoubleTache { get; set; }
    public bool Dictee_EcritureMieuxReguleeAvecLignes { get; set; }
    public bool Dictee_NonRespectLignesInterlignes { get; set; }
    /// <summary>
    /// Repetition has a word count but no duration field, unlike dictation and copy.
    /// </summary>
    public int Repetition_NombreMots { get; set; }
    public double Repetition_MotsParMinute { get; set; }
    public double Repetition_DS { get; set; }
    public string Repetition_Interpretation { get; set; } = string.Empty;
    /// <summary>
    /// Free text, empty by default, kept apart from the numeric speed.
    /// </summary>
    public string Repetition_VitesseEvolution { get; set; } = string.Empty;
    public bool Repetition_RetoucheSurFormeLettres { get; set; }
    public bool Repetition_ReflechitDirectionLettres { get; set; }
    public bool Repetition_GesteGraphiqueNonFluide { get; set; }
    public bool Repetition_AutomatisationDifficile { get; set; }
    public bool Repetition_ChoixEntreQualiteEtVitesse { get; set; }
    public bool Repetition_DouleurPoignetsForceArrets { get; set; }
    /// <summary>
    /// The Copie_ fields exist whatever this flag says; with it false they keep their zero, false
    /// or empty defaults unless assigned.
    /// </summary>
    public bool IncludeCopie { get; set; }
    public int Copie_NombreCaracteres { get; set; }
    public int Copie_DureeSecondes { get; set; }
    public double Copie_MotsParMinute { get; set; }
    public double Copie_DS { get; set; }
    public string Copie_Interpretation { get; set; } = string.Empty;
    public string Copie_PlacementTexte { get; set; } = string.Empty;
    public string Copie_EmpanVisuel { get; set; } = string.Empty;
    /// <summary>
    /// PerduXFois is a count, while the following flags are yes-or-no observations.
    /// </summary>
    public int Copie_PerduXFois { get; set; }
    public bool Copie_EcritSurMemeLigne { get; set; }
    public bool Copie_TresGrandeMarge { get; set; }
    public bool Copie_NombreuxAllersRetours { get; set; }
    public bool Copie_NeRegardePasEcriture { get; set; }
    public bool Copie_LongTempsSeReprendre { get; set; }
    public bool Copie_SautMot { get; set; }
    public bool Copie_SautLigne { get; set; }
    public bool Copie_VerbaliseEcriture { get; set; }
    /// <summary>
    /// Error tallies are integers starting at zero, one per kind of error.
    /// </summary>
    public int Copie_AccentsNonFaits { get; set; }
    public int Copie_OublisLettres { get; set; }
    public int Copie_OublisPonctuation { get; set; }
    public int Copie_OublisMajuscule { get; set; }
    public int Copie_OublisMots { get; set; }
    public int Copie_TransformeMots { get; set; }
    public int Copie_RepetitionMots { get; set; }
    public int Copie_InverseLettres { get; set; }
}
