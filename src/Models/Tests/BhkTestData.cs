/*
 * Holds one BHK result stored as JSON. It keeps the context (gender, grade, version) and a count
 * with a DS value for each of thirteen numbered and nine lettered criteria plus a total. It adds a
 * quality label, speed figures, layout observations as flags and error tallies as counts.
 */
using Jalrarix.Core;

namespace Jalrarix.Models.Tests;

/// <summary>
/// Données du test BHK (TestResult.TestData, JSON)
/// </summary>
public class BhkTestData
{
    /// <summary>
    /// Unlike the other test data classes here, this one carries no PatientId.
    /// </summary>
    public Gender Gender { get; set; }
    public SchoolGrade SchoolGrade { get; set; }
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// Each criterion is a pair: _NB holds an integer count and _DS a double; they are independent
    /// properties, so nothing ties a DS to its count here.
    /// </summary>
    public int Critere1_NB { get; set; }
    public double Critere1_DS { get; set; }
    public int Critere2_NB { get; set; }
    public double Critere2_DS { get; set; }
    public int Critere3_NB { get; set; }
    public double Critere3_DS { get; set; }
    public int Critere4_NB { get; set; }
    public double Critere4_DS { get; set; }
    public int Critere5_NB { get; set; }
    public double Critere5_DS { get; set; }
    public int Critere6_NB { get; set; }
    public double Critere6_DS { get; set; }
    public int Critere7_NB { get; set; }
    public double Critere7_DS { get; set; }
    public int Critere8_NB { get; set; }
    public double Critere8_DS { get; set; }
    public int Critere9_NB { get; set; }
    public double Critere9_DS { get; set; }
    public int Critere10_NB { get; set; }
    public double Critere10_DS { get; set; }
    public int Critere11_NB { get; set; }
    public double Critere11_DS { get; set; }
    public int Critere12_NB { get; set; }
    public double Critere12_DS { get; set; }
    public int Critere13_NB { get; set; }
    public double Critere13_DS { get; set; }
    public int CritereA_NB { get; set; }
    public double CritereA_DS { get; set; }
    public int CritereB_NB { get; set; }
    public double CritereB_DS { get; set; }
    public int CritereC_NB { get; set; }
    public double CritereC_DS { get; set; }
    public int CritereD_NB { get; set; }
    public double CritereD_DS { get; set; }
    public int CritereE_NB { get; set; }
    public double CritereE_DS { get; set; }
    public int CritereF_NB { get; set; }
    public double CritereF_DS { get; set; }
    public int CritereG_NB { get; set; }
    public double CritereG_DS { get; set; }
    public int CritereH_NB { get; set; }
    public double CritereH_DS { get; set; }
    public int CritereI_NB { get; set; }
    public double CritereI_DS { get; set; }
    /// <summary>
    /// Total_NB is stored, not summed from the criteria, so it can differ from their sum if set
    /// separately.
    /// </summary>
    public int Total_NB { get; set; }
    public double Total_DS { get; set; }
    public string QualiteInterpretation { get; set; } = string.Empty;
    /// <summary>
    /// NombreCaracteres is an integer; MotsParMinute and Vitesse_DS are doubles stored alongside it
    /// rather than derived by this class.
    /// </summary>
    public int NombreCaracteres { get; set; }
    public double Vitesse_DS { get; set; }
    public double MotsParMinute { get; set; }
    public string VitesseInterpretation { get; set; } = string.Empty;
    public string PlacementTexte { get; set; } = string.Empty;
    public string EmpanVisuel { get; set; } = string.Empty;
    /// <summary>
    /// These booleans record observations; false also covers an item not observed or not answered.
    /// </summary>
    public bool EcritSurMemeLigne { get; set; }
    public bool TresGrandeMarge { get; set; }
    public bool NombreuxAllersRetours { get; set; }
    public bool NeRegardePasEcriture { get; set; }
    public bool LongTempsSeReprendre { get; set; }
    public bool SautMot { get; set; }
    public bool SautLigne { get; set; }
    public bool VerbaliseEcriture { get; set; }
    /// <summary>
    /// From here the fields are integer tallies rather than flags, defaulting to zero.
    /// </summary>
    public int PerduXFois { get; set; }
    public int AccentsNonFaits { get; set; }
    public int OublisLettres { get; set; }
    public int OublisPonctuation { get; set; }
    public int OublisMajuscule { get; set; }
    public int OublisMots { get; set; }
    public int TransformeMots { get; set; }
    public int RepetitionMots { get; set; }
    public int InverseLettres { get; set; }
    /// <summary>
    /// Only nullable field; null means no extra notes.
    /// </summary>
    public string? NotesComplementaires { get; set; }
}
