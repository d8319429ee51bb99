/*
 * Backs the EVIC keyboard typing-speed form for one stored test result, which covers three
 * computer typing tests: Dictée, Répétition and BHK/Copie. InitializeAsync must run after
 * construction. It follows the test result to its assessment and then to the patient, takes the
 * grade and gender from the patient, and then either applies grade-based default durations or
 * restores a saved EvicTestData snapshot from the result's JSON. Change handlers pass counts,
 * durations and grade to EvicCalculator and write back speed, DS and interpretation. The shared
 * _isLoading flag holds these recalculations back while loading, so a single RecalculateAll runs
 * at the end instead. SaveAsync serialises every field, computed values included, back into the
 * same test result.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Jalrarix.Core;
using Jalrarix.Business.Evic;
using Jalrarix.Models.Tests;
using Jalrarix.Services.Interfaces;

namespace Jalrarix.ViewModels.Tests;

/// <summary>
/// ViewModel pour le test EVIC - Vitesse de frappe au clavier
/// </summary>
public partial class EvicTestViewModel : ViewModelBase
{
    /// <summary>
    /// The services and calculator are only read after construction; _testResultService serves both
    /// the lookup at initialisation and the reread and update at save.
    /// </summary>
    private readonly ITestResultService _testResultService;
    private readonly IPatientService _patientService;
    private readonly IAssessmentService _assessmentService;
    private readonly EvicCalculator _calculator;
    private readonly ILogger<EvicTestViewModel> _logger;
    /// <summary>
    /// Identifies the one test result this instance edits; it is fixed at construction and both
    /// InitializeAsync and SaveAsync look the record up again by it.
    /// </summary>
    private readonly Guid _testResultId;

    // === FLAG DE CHARGEMENT ===
    private bool _isLoading = false;
    /// <summary>
    /// Assigned only once the test result, assessment and patient lookups have all succeeded, and
    /// copied into every saved snapshot; if initialisation stops early it is never assigned.
    /// </summary>
    private Guid _patientId;

    // === INFORMATIONS PATIENT ===
    
    [ObservableProperty]
    private string _patientName = string.Empty;
    
    /// <summary>
    /// Set from the patient during InitializeAsync; any assignment that changes the value runs
    /// OnSchoolGradeChanged, which resets all three durations and the class adjustment banner.
    /// </summary>
    [ObservableProperty]
    private SchoolGrade _schoolGrade;
    
    /// <summary>
    /// Read only by the BHK/Copie calculation, and there only when the grade is between CP and CM2.
    /// </summary>
    [ObservableProperty]
    private Gender _gender;
    
    /// <summary>
    /// Written only by CheckClassAdjustment, always together with ClassAdjustmentMessage: true with
    /// a reason text, or false with an empty message.
    /// </summary>
    [ObservableProperty]
    private bool _showClassAdjustmentWarning;
    
    [ObservableProperty]
    private string _classAdjustmentMessage = string.Empty;

    // === ÉPREUVE 1 : DICTÉE ORDI ===
    
    [ObservableProperty]
    private int _dicteeOrdiNombreCaracteres = 0;
    
    /// <summary>
    /// Replaced by SetDefaultDurations on first open or grade change (180 for CE1, 240 for CE2, 300
    /// otherwise) and by the saved value when existing data loads; it is the only duration the
    /// calculator receives.
    /// </summary>
    [ObservableProperty]
    private int _dicteeOrdiDureeSecondes = 300; // Default 5 minutes
    
    /// <summary>
    /// Speed, DS and interpretation for each test are written only by its Recalculate method; they
    /// are saved in the JSON but never read back, since loading recomputes them.
    /// </summary>
    [ObservableProperty]
    private double _dicteeOrdiMotsParMinute = 0;
    
    [ObservableProperty]
    private double _dicteeOrdiDS = 0;
    
    [ObservableProperty]
    private string _dicteeOrdiInterpretation = string.Empty;
    
    /// <summary>
    /// MainsDoigts, EmpanVisuel and the checkbox groups below are observation fields only: bound,
    /// loaded and saved, but never passed to the calculator.
    /// </summary>
    [ObservableProperty]
    private string _dicteeOrdiMainsDoigts = string.Empty;
    
    [ObservableProperty]
    private string _dicteeOrdiEmpanVisuel = string.Empty;
    
    // Différenciation touches (checkboxes)
    [ObservableProperty]
    private bool _dicteeOrdiDiffToucheLettre = false;
    
    [ObservableProperty]
    private bool _dicteeOrdiDiffTouchePonctuation = false;
    
    [ObservableProperty]
    private bool _dicteeOrdiDiffToucheEfface = false;
    
    [ObservableProperty]
    private bool _dicteeOrdiDiffToucheRetourLigne = false;
    
    [ObservableProperty]
    private bool _dicteeOrdiDiffToucheEspace = false;
    
    // Correction modalités (checkboxes)
    [ObservableProperty]
    private bool _dicteeOrdiCorrectionEffaceMot = false;
    
    [ObservableProperty]
    private bool _dicteeOrdiCorrectionEffacePhrase = false;
    
    [ObservableProperty]
    private bool _dicteeOrdiCorrectionFleches = false;
    
    [ObservableProperty]
    private bool _dicteeOrdiCorrectionSouris = false;
    
    // Qualité erreurs (checkboxes)
    [ObservableProperty]
    private bool _dicteeOrdiQualiteNotesAccentsNonFaits = false;
    
    [ObservableProperty]
    private bool _dicteeOrdiQualiteNotesOublisLettres = false;
    
    [ObservableProperty]
    private bool _dicteeOrdiQualiteNotesAjoutsLettres = false;
    
    [ObservableProperty]
    private bool _dicteeOrdiQualiteNotesTransformationsMots = false;

    // === ÉPREUVE 2 : RÉPÉTITION ORDI ===
    
    [ObservableProperty]
    private int _repetitionOrdiNombreMots = 0;
    
    /// <summary>
    /// Stored and saved but not passed to CalculateRepetitionOrdi, which receives only the word
    /// count and grade, so this value never enters the computed speed, DS or interpretation.
    /// </summary>
    [ObservableProperty]
    private int _repetitionOrdiDureeSecondes = 180; // Default 3 minutes
    
    [ObservableProperty]
    private double _repetitionOrdiMotsParMinute = 0;
    
    [ObservableProperty]
    private double _repetitionOrdiDS = 0;
    
    [ObservableProperty]
    private string _repetitionOrdiInterpretation = string.Empty;
    
    [ObservableProperty]
    private string _repetitionOrdiMainsDoigts = string.Empty;
    
    [ObservableProperty]
    private string _repetitionOrdiEmpanVisuel = string.Empty;
    
    // Différenciation touches (checkboxes)
    [ObservableProperty]
    private bool _repetitionOrdiDiffToucheLettre = false;
    
    [ObservableProperty]
    private bool _repetitionOrdiDiffTouchePonctuation = false;
    
    [ObservableProperty]
    private bool _repetitionOrdiDiffToucheEfface = false;
    
    [ObservableProperty]
    private bool _repetitionOrdiDiffToucheRetourLigne = false;
    
    [ObservableProperty]
    private bool _repetitionOrdiDiffToucheEspace = false;
    
    // Correction modalités (checkboxes)
    [ObservableProperty]
    private bool _repetitionOrdiCorrectionEffaceMot = false;
    
    [ObservableProperty]
    private bool _repetitionOrdiCorrectionEffacePhrase = false;
    
    [ObservableProperty]
    private bool _repetitionOrdiCorrectionFleches = false;
    
    [ObservableProperty]
    private bool _repetitionOrdiCorrectionSouris = false;
    
    /// <summary>
    /// A recorded count that is loaded and saved with the rest but takes no part in any
    /// calculation.
    /// </summary>
    [ObservableProperty]
    private int _repetitionOrdiNombreMotsEffaces = 0;

    // === ÉPREUVE 3 : BHK/COPIE ORDI ===
    
    [ObservableProperty]
    private int _bhkCopieOrdiNombreCaracteres = 0;
    
    /// <summary>
    /// Like the repetition duration, it is saved and restored but not passed to
    /// CalculateBhkCopieOrdi, and every grade change resets it to 300.
    /// </summary>
    [ObservableProperty]
    private int _bhkCopieOrdiDureeSecondes = 300; // Default 5 minutes
    
    [ObservableProperty]
    private double _bhkCopieOrdiMotsParMinute = 0;
    
    [ObservableProperty]
    private double _bhkCopieOrdiDS = 0;
    
    [ObservableProperty]
    private string _bhkCopieOrdiInterpretation = string.Empty;
    
    [ObservableProperty]
    private string _bhkCopieOrdiMainsDoigts = string.Empty;
    
    [ObservableProperty]
    private string _bhkCopieOrdiEmpanVisuel = string.Empty;
    
    // Différenciation touches (checkboxes)
    [ObservableProperty]
    private bool _bhkCopieOrdiDiffToucheLettre = false;
    
    [ObservableProperty]
    private bool _bhkCopieOrdiDiffTouchePonctuation = false;
    
    [ObservableProperty]
    private bool _bhkCopieOrdiDiffToucheEfface = false;
    
    [ObservableProperty]
    private bool _bhkCopieOrdiDiffToucheRetourLigne = false;
    
    [ObservableProperty]
    private bool _bhkCopieOrdiDiffToucheEspace = false;
    
    // Correction modalités (checkboxes)
    [ObservableProperty]
    private bool _bhkCopieOrdiCorrectionEffaceMot = false;
    
    [ObservableProperty]
    private bool _bhkCopieOrdiCorrectionEffacePhrase = false;
    
    [ObservableProperty]
    private bool _bhkCopieOrdiCorrectionFleches = false;
    
    [ObservableProperty]
    private bool _bhkCopieOrdiCorrectionSouris = false;
    
    // Qualité erreurs (checkboxes)
    [ObservableProperty]
    private bool _bhkCopieOrdiQualiteNotesAccentsNonFaits = false;
    
    [ObservableProperty]
    private bool _bhkCopieOrdiQualiteNotesOublisLettres = false;
    
    [ObservableProperty]
    private bool _bhkCopieOrdiQualiteNotesAjoutsLettres = false;
    
    [ObservableProperty]
    private bool _bhkCopieOrdiQualiteNotesTransformationsMots = false;

    // === NOTES COMPLÉMENTAIRES ===
    
    [ObservableProperty]
    private string _notesComplementaires = string.Empty;

    // === PROPRIÉTÉS COMPUTED ===
    
    public string TestTitle => $"Test EVIC - Vitesse de frappe au clavier - {GetSchoolGradeFrench(SchoolGrade)}";

    /// <summary>
    /// Only stores dependencies and the test result id; nothing is loaded here, so every property
    /// keeps its field initializer until InitializeAsync runs.
    /// </summary>
    public EvicTestViewModel(
        ITestResultService testResultService,
        IPatientService patientService,
        IAssessmentService assessmentService,
        EvicCalculator calculator,
        ILogger<EvicTestViewModel> logger,
        Guid testResultId)
    {
        _testResultService = testResultService;
        _patientService = patientService;
        _assessmentService = assessmentService;
        _calculator = calculator;
        _logger = logger;
        _testResultId = testResultId;

        _logger.LogInformation("✅ EvicTestViewModel initialisé pour TestResult {TestResultId}", testResultId);
    }

    /// <summary>
    /// Initialise le ViewModel en chargeant les données patient et les données existantes.
    /// Appelé après construction pour éviter appels async dans constructeur.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Any exception, including a JsonException from malformed TestData, is logged and
        // swallowed, leaving whatever was assigned before the failure in place.
        try
        {
            // While this is true, the count and duration handlers skip recalculation and
            // OnSchoolGradeChanged resets durations without recalculating, so results are never
            // computed from a half-filled set of fields.
            _isLoading = true; // ⚠️ Désactiver recalculs pendant chargement
            
            _logger.LogInformation("📝 Chargement données patient pour EVIC...");
            
            // 1️⃣ Charger données patient
            var testResult = await _testResultService.GetByIdAsync(_testResultId);
            // Each step of the chain from test result to assessment to patient ends initialisation
            // on a miss; the patient fields, grade and durations then stay as constructed and no
            // recalculation runs.
            if (testResult == null)
            {
                _logger.LogError("❌ TestResult {TestResultId} introuvable", _testResultId);
                return;
            }

            var assessment = await _assessmentService.GetByIdAsync(testResult.AssessmentId);
            if (assessment == null)
            {
                _logger.LogError("❌ Assessment {AssessmentId} introuvable", testResult.AssessmentId);
                return;
            }

            var patient = await _patientService.GetByIdAsync(assessment.PatientId);
            if (patient == null)
            {
                _logger.LogError("❌ Patient {PatientId} introuvable", assessment.PatientId);
                return;
            }
            _patientId = assessment.PatientId;

            // Mettre à jour informations patient
            PatientName = $"{patient.FirstName} {patient.LastName}";
            // When this changes the grade, OnSchoolGradeChanged runs but only resets durations and
            // the banner because loading is on; the explicit CheckClassAdjustment below covers the
            // case where the grade equals the current value and the handler never fires.
            SchoolGrade = patient.SchoolGrade;
            Gender = patient.Gender;
            
            _logger.LogInformation("📋 Patient chargé : {PatientName} ({SchoolGrade}, {Gender})", 
                PatientName, SchoolGrade, Gender);
            
            // 2️⃣ Vérifier ajustement automatique
            CheckClassAdjustment();

            // 3️⃣ Charger données existantes (si présentes)
            if (!string.IsNullOrWhiteSpace(testResult.TestData))
            {
                // A literal JSON null deserialises to null, in which case neither branch below
                // runs and the durations keep whatever the grade handler or field initializers
                // left.
                var data = JsonSerializer.Deserialize<EvicTestData>(testResult.TestData);
                if (data != null)
                {
                    // Vérifier si AUCUN résultat n'est saisi (toutes valeurs critiques = 0)
                    bool hasResults = !(data.DicteeOrdi_NombreCaracteres == 0 &&
                                        data.DicteeOrdi_DureeSecondes == 0 &&
                                        data.RepetitionOrdi_NombreMots == 0 &&
                                        data.BhkCopieOrdi_NombreCaracteres == 0);

                    // The data counts as empty only when all four values are zero. A form saved
                    // right after opening still carries a Dictée duration of 180, 240 or 300, so
                    // it takes the load branch. With empty data, the grade defaults are reapplied,
                    // and the recalculation writes nothing because every count is zero.
                    if (!hasResults)
                    {
                        // ⚠️ Données vides : utiliser valeurs par défaut
                        SetDefaultDurations();
                        // ✅ Recalculer
                        RecalculateAll();
                    }
                    else
                    {
                        // ✅ Données existantes : charger depuis JSON
                        // ✅ LoadFromExistingData appelle RecalculateAll à la fin
                        LoadFromExistingData(data);
                        _logger.LogInformation("📥 Données EVIC existantes chargées");
                    }
                }
            }
            else
            {
                // Première ouverture : appliquer durées par défaut
                SetDefaultDurations();
                // ✅ Recalculer en mode défaut pour que les informations d'état s'affichent quand même
                RecalculateAll();
            }

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors de l'initialisation EVIC");
        }
        finally
        {
            // Runs on every exit path, the early returns included, so later edits recalculate
            // again.
            _isLoading = false; // Réactiver recalculs
        }
    }

    /// <summary>
    /// Met à jour le titre, les durées par défaut et l'ajustement de classe quand la classe change.
    /// </summary>
    partial void OnSchoolGradeChanged(SchoolGrade value)
    {
        // TestTitle is computed from SchoolGrade, so its change has to be raised by hand for bound
        // views to show the new grade label.
        OnPropertyChanged(nameof(TestTitle));
        // Every grade change overwrites all three durations, including one the user has typed.
        // Outside loading, all three results are then recomputed for the new grade.
        SetDefaultDurations();
        // The banner depends only on the grade, so it is refreshed even during loading.
        CheckClassAdjustment();
        if (!_isLoading)
        {
            // Changing the Dictée duration above may already have recalculated Dictée; this
            // repeats it and brings Répétition and BHK/Copie in line with the new grade. Example:
            // moving from CM1 to CE1 with 500 characters recalculates Dictée once for the 300 to
            // 180 duration change and once more here.
            RecalculateAll();
        }
    }

    /// <summary>
    /// Only the Dictée count and duration and the Répétition and BHK/Copie counts have handlers in
    /// this class; each recalculates its own test only, and never while loading.
    /// </summary>
    partial void OnDicteeOrdiNombreCaracteresChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateDicteeOrdi();
        }
    }

    partial void OnDicteeOrdiDureeSecondesChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateDicteeOrdi();
        }
    }

    partial void OnRepetitionOrdiNombreMotsChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateRepetitionOrdi();
        }
    }

    partial void OnBhkCopieOrdiNombreCaracteresChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateBhkCopieOrdi();
        }
    }

    /// <summary>
    /// Vérifie si ajustement CE1 ou CE2 est applicable (Dictée/Répétition uniquement).
    /// </summary>
    private void CheckClassAdjustment()
    {
        // Appliquer à DictéeOrdi et RépétitionOrdi uniquement (pas papier, pas BHK/Copie)
        var (adjusted, originalGrade, reason) = _calculator.CheckClassAdjustment(SchoolGrade, "Dictée");
        
        // Only the Dictée adjustment is queried, and the message extends it to Répétition; the
        // returned original grade is discarded, so only the flag and reason reach the view.
        if (adjusted)
        {
            ShowClassAdjustmentWarning = true;
            ClassAdjustmentMessage = $"ℹ️ {reason} (pour Dictée et Répétition uniquement)";
            _logger.LogInformation("⚠️ Ajustement classe EVIC : {Reason}", reason);
        }
        else
        {
            ShowClassAdjustmentWarning = false;
            ClassAdjustmentMessage = string.Empty;
        }
    }

    /// <summary>
    /// Définit les durées par défaut selon la classe.
    /// </summary>
    private void SetDefaultDurations()
    {
        // Example: CE2 gives 240 s for Dictée, while Répétition and BHK/Copie get 180 and 300
        // whatever the grade. Each assignment that changes a value runs its change handler, so
        // outside loading a new Dictée duration recalculates Dictée at once.
        DicteeOrdiDureeSecondes = SchoolGrade switch
        {
            SchoolGrade.CE1 => 180, // 3 minutes
            SchoolGrade.CE2 => 240, // 4 minutes
            _ => 300               // 5 minutes par défaut pour les autres classes
        };
        
        RepetitionOrdiDureeSecondes = 180; // Toujours 3 minutes
        BhkCopieOrdiDureeSecondes = 300;   // Toujours 5 minutes
        
        // The log text repeats the fixed 180 and 300, so it has to follow any change to the two
        // assignments above.
        _logger.LogInformation("⏱️ Durées ajustées : Dictée={Dictee}s, Répétition=180s, BHK/Copie=300s", 
            DicteeOrdiDureeSecondes);
    }

    /// <summary>
    /// Recalcule l'épreuve Dictée ordi (si données complètes).
    /// </summary>
    private void RecalculateDicteeOrdi()
    {
        // A calculator exception only replaces the interpretation with an error text; speed and DS
        // keep their last values, and the exception does not reach the property setter that
        // triggered the recalculation.
        try
        {
            // Both inputs must be positive, which also keeps a zero duration out of the
            // calculator. When either is zero nothing is written, so speed, DS and interpretation
            // keep their previous values, for instance after a count is set back to zero.
            if (DicteeOrdiNombreCaracteres > 0 && DicteeOrdiDureeSecondes > 0)
            {
                var (vitesse, ds, interpretation) = _calculator.CalculateDicteeOrdi(
                    DicteeOrdiNombreCaracteres,
                    DicteeOrdiDureeSecondes,
                    SchoolGrade);

                DicteeOrdiMotsParMinute = vitesse;
                DicteeOrdiDS = ds;
                DicteeOrdiInterpretation = interpretation;

                _logger.LogDebug("🔄 Dictée ordi recalculée : {MotsMin} mots/min, DS={DS:F2}", 
                    DicteeOrdiMotsParMinute, DicteeOrdiDS);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur calcul Dictée ordi");
            DicteeOrdiInterpretation = "Erreur de calcul";
        }
    }

    /// <summary>
    /// Recalcule l'épreuve Répétition ordi (si données complètes).
    /// </summary>
    private void RecalculateRepetitionOrdi()
    {
        try
        {
            // Only the word count gates this test; the duration is neither checked nor passed.
            if (RepetitionOrdiNombreMots > 0)
            {
                var (vitesse, ds, interpretation) = _calculator.CalculateRepetitionOrdi(
                    RepetitionOrdiNombreMots,
                    SchoolGrade);

                RepetitionOrdiMotsParMinute = vitesse;
                RepetitionOrdiDS = ds;
                RepetitionOrdiInterpretation = interpretation;

                _logger.LogDebug("🔄 Répétition ordi recalculée : {MotsMin} mots/min, DS={DS:F2}", 
                    RepetitionOrdiMotsParMinute, RepetitionOrdiDS);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur calcul Répétition ordi");
            RepetitionOrdiInterpretation = "Erreur de calcul";
        }
    }

    /// <summary>
    /// Recalcule l'épreuve BHK/Copie ordi (si données complètes).
    /// </summary>
    private void RecalculateBhkCopieOrdi()
    {
        try
        {
            if (BhkCopieOrdiNombreCaracteres > 0)
            {
                // Gender is passed for CP through CM2 and null for every other grade. For example,
                // a CM2 patient sends their gender and a Sixième patient sends null.
                var (vitesse, ds, interpretation) = _calculator.CalculateBhkCopieOrdi(
                    BhkCopieOrdiNombreCaracteres,
                    SchoolGrade,
                    SchoolGrade is SchoolGrade.CP or SchoolGrade.CE1 or SchoolGrade.CE2 or SchoolGrade.CM1 or SchoolGrade.CM2
                        ? Gender
                        : null);

                BhkCopieOrdiMotsParMinute = vitesse;
                BhkCopieOrdiDS = ds;
                BhkCopieOrdiInterpretation = interpretation;

                _logger.LogDebug("🔄 BHK/Copie ordi recalculée : {MotsMin} mots/min, DS={DS:F2}", 
                    BhkCopieOrdiMotsParMinute, BhkCopieOrdiDS);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur calcul BHK/Copie ordi");
            BhkCopieOrdiInterpretation = "Erreur de calcul";
        }
    }

    /// <summary>
    /// Recalcule toutes les interprétations.
    /// </summary>
    private void RecalculateAll()
    {
        // The three tests run in sequence, each inside its own try/catch, so a failure in one
        // still lets the following ones compute.
        _logger.LogInformation("🔄 Recalcul de toutes les épreuves EVIC");
        RecalculateDicteeOrdi();
        RecalculateRepetitionOrdi();
        RecalculateBhkCopieOrdi();
    }

    /// <summary>
    /// Charge données existantes depuis EvicTestData.
    /// </summary>
    private void LoadFromExistingData(EvicTestData data)
    {
        // ✅ Charger TOUTES les propriétés depuis le JSON
        
        // Épreuve 1 : Dictée ordi
        DicteeOrdiNombreCaracteres = data.DicteeOrdi_NombreCaracteres;
        // Only input fields are restored. The saved speed, DS, interpretation, grade and gender
        // are ignored, so the final RecalculateAll uses the patient's current grade and gender.
        // Called from InitializeAsync with loading on, none of these assignments recalculates by
        // itself, and the saved duration replaces the grade default set just before.
        DicteeOrdiDureeSecondes = data.DicteeOrdi_DureeSecondes;
        DicteeOrdiMainsDoigts = data.DicteeOrdi_MainsDoigts;
        DicteeOrdiEmpanVisuel = data.DicteeOrdi_EmpanVisuel;
        DicteeOrdiDiffToucheLettre = data.DicteeOrdi_DiffTouche_Lettre;
        DicteeOrdiDiffTouchePonctuation = data.DicteeOrdi_DiffTouche_Ponctuation;
        DicteeOrdiDiffToucheEfface = data.DicteeOrdi_DiffTouche_Efface;
        DicteeOrdiDiffToucheRetourLigne = data.DicteeOrdi_DiffTouche_RetourLigne;
        DicteeOrdiDiffToucheEspace = data.DicteeOrdi_DiffTouche_Espace;
        DicteeOrdiCorrectionEffaceMot = data.DicteeOrdi_Correction_EffaceMot;
        DicteeOrdiCorrectionEffacePhrase = data.DicteeOrdi_Correction_EffacePhrase;
        DicteeOrdiCorrectionFleches = data.DicteeOrdi_Correction_Fleches;
        DicteeOrdiCorrectionSouris = data.DicteeOrdi_Correction_Souris;
        DicteeOrdiQualiteNotesAccentsNonFaits = data.DicteeOrdi_QualiteNotes_AccentsNonFaits;
        DicteeOrdiQualiteNotesOublisLettres = data.DicteeOrdi_QualiteNotes_OublisLettres;
        DicteeOrdiQualiteNotesAjoutsLettres = data.DicteeOrdi_QualiteNotes_AjoutsLettres;
        DicteeOrdiQualiteNotesTransformationsMots = data.DicteeOrdi_QualiteNotes_TransformationsMots;

        // Épreuve 2 : Répétition ordi
        RepetitionOrdiNombreMots = data.RepetitionOrdi_NombreMots;
        // Restored only for display and later saving, since the repetition calculation does not
        // use it.
        RepetitionOrdiDureeSecondes = data.RepetitionOrdi_DureeSecondes;
        RepetitionOrdiMainsDoigts = data.RepetitionOrdi_MainsDoigts;
        RepetitionOrdiEmpanVisuel = data.RepetitionOrdi_EmpanVisuel;
        RepetitionOrdiDiffToucheLettre = data.RepetitionOrdi_DiffTouche_Lettre;
        RepetitionOrdiDiffTouchePonctuation = data.RepetitionOrdi_DiffTouche_Ponctuation;
        RepetitionOrdiDiffToucheEfface = data.RepetitionOrdi_DiffTouche_Efface;
        RepetitionOrdiDiffToucheRetourLigne = data.RepetitionOrdi_DiffTouche_RetourLigne;
        RepetitionOrdiDiffToucheEspace = data.RepetitionOrdi_DiffTouche_Espace;
        RepetitionOrdiCorrectionEffaceMot = data.RepetitionOrdi_Correction_EffaceMot;
        RepetitionOrdiCorrectionEffacePhrase = data.RepetitionOrdi_Correction_EffacePhrase;
        RepetitionOrdiCorrectionFleches = data.RepetitionOrdi_Correction_Fleches;
        RepetitionOrdiCorrectionSouris = data.RepetitionOrdi_Correction_Souris;
        RepetitionOrdiNombreMotsEffaces = data.RepetitionOrdi_NombreMotsEffaces;

        // Épreuve 3 : BHK/Copie ordi
        BhkCopieOrdiNombreCaracteres = data.BhkCopieOrdi_NombreCaracteres;
        BhkCopieOrdiDureeSecondes = data.BhkCopieOrdi_DureeSecondes;
        BhkCopieOrdiMainsDoigts = data.BhkCopieOrdi_MainsDoigts;
        BhkCopieOrdiEmpanVisuel = data.BhkCopieOrdi_EmpanVisuel;
        BhkCopieOrdiDiffToucheLettre = data.BhkCopieOrdi_DiffTouche_Lettre;
        BhkCopieOrdiDiffTouchePonctuation = data.BhkCopieOrdi_DiffTouche_Ponctuation;
        BhkCopieOrdiDiffToucheEfface = data.BhkCopieOrdi_DiffTouche_Efface;
        BhkCopieOrdiDiffToucheRetourLigne = data.BhkCopieOrdi_DiffTouche_RetourLigne;
        BhkCopieOrdiDiffToucheEspace = data.BhkCopieOrdi_DiffTouche_Espace;
        BhkCopieOrdiCorrectionEffaceMot = data.BhkCopieOrdi_Correction_EffaceMot;
        BhkCopieOrdiCorrectionEffacePhrase = data.BhkCopieOrdi_Correction_EffacePhrase;
        BhkCopieOrdiCorrectionFleches = data.BhkCopieOrdi_Correction_Fleches;
        BhkCopieOrdiCorrectionSouris = data.BhkCopieOrdi_Correction_Souris;
        BhkCopieOrdiQualiteNotesAccentsNonFaits = data.BhkCopieOrdi_QualiteNotes_AccentsNonFaits;
        BhkCopieOrdiQualiteNotesOublisLettres = data.BhkCopieOrdi_QualiteNotes_OublisLettres;
        BhkCopieOrdiQualiteNotesAjoutsLettres = data.BhkCopieOrdi_QualiteNotes_AjoutsLettres;
        BhkCopieOrdiQualiteNotesTransformationsMots = data.BhkCopieOrdi_QualiteNotes_TransformationsMots;

        // Notes complémentaires
        NotesComplementaires = data.NotesComplementaires ?? string.Empty;

        // Recalculer interprétations
        RecalculateAll();
    }

    /// <summary>
    /// Sauvegarde données dans TestResult.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // Failures are only logged: a missing record, a false update result or an exception all
        // end the command normally, with nothing returned or thrown to its caller.
        try
        {
            _logger.LogInformation("💾 Sauvegarde données EVIC...");

            // The record is read again rather than kept from initialisation; only TestData,
            // CompletedAt and UpdatedAt are changed on it before it is written back.
            var testResult = await _testResultService.GetByIdAsync(_testResultId);
            if (testResult == null)
            {
                _logger.LogError("❌ TestResult {TestResultId} introuvable", _testResultId);
                return;
            }

            // Sérialiser données en JSON
            var evicData = new EvicTestData
            {
                PatientId = _patientId,
                SchoolGrade = SchoolGrade,
                Gender = Gender,
                
                // Épreuve 1 : Dictée ordi
                DicteeOrdi_NombreCaracteres = DicteeOrdiNombreCaracteres,
                DicteeOrdi_DureeSecondes = DicteeOrdiDureeSecondes,
                DicteeOrdi_MotsParMinute = DicteeOrdiMotsParMinute,
                DicteeOrdi_DS = DicteeOrdiDS,
                DicteeOrdi_Interpretation = DicteeOrdiInterpretation,
                DicteeOrdi_MainsDoigts = DicteeOrdiMainsDoigts,
                DicteeOrdi_EmpanVisuel = DicteeOrdiEmpanVisuel,
                DicteeOrdi_DiffTouche_Lettre = DicteeOrdiDiffToucheLettre,
                DicteeOrdi_DiffTouche_Ponctuation = DicteeOrdiDiffTouchePonctuation,
                DicteeOrdi_DiffTouche_Efface = DicteeOrdiDiffToucheEfface,
                DicteeOrdi_DiffTouche_RetourLigne = DicteeOrdiDiffToucheRetourLigne,
                DicteeOrdi_DiffTouche_Espace = DicteeOrdiDiffToucheEspace,
                DicteeOrdi_Correction_EffaceMot = DicteeOrdiCorrectionEffaceMot,
                DicteeOrdi_Correction_EffacePhrase = DicteeOrdiCorrectionEffacePhrase,
                DicteeOrdi_Correction_Fleches = DicteeOrdiCorrectionFleches,
                DicteeOrdi_Correction_Souris = DicteeOrdiCorrectionSouris,
                DicteeOrdi_QualiteNotes_AccentsNonFaits = DicteeOrdiQualiteNotesAccentsNonFaits,
                DicteeOrdi_QualiteNotes_OublisLettres = DicteeOrdiQualiteNotesOublisLettres,
                DicteeOrdi_QualiteNotes_AjoutsLettres = DicteeOrdiQualiteNotesAjoutsLettres,
                DicteeOrdi_QualiteNotes_TransformationsMots = DicteeOrdiQualiteNotesTransformationsMots,

                // Épreuve 2 : Répétition ordi
                RepetitionOrdi_NombreMots = RepetitionOrdiNombreMots,
                RepetitionOrdi_DureeSecondes = RepetitionOrdiDureeSecondes,
                RepetitionOrdi_MotsParMinute = RepetitionOrdiMotsParMinute,
                RepetitionOrdi_DS = RepetitionOrdiDS,
                RepetitionOrdi_Interpretation = RepetitionOrdiInterpretation,
                RepetitionOrdi_MainsDoigts = RepetitionOrdiMainsDoigts,
                RepetitionOrdi_EmpanVisuel = RepetitionOrdiEmpanVisuel,
                RepetitionOrdi_DiffTouche_Lettre = RepetitionOrdiDiffToucheLettre,
                RepetitionOrdi_DiffTouche_Ponctuation = RepetitionOrdiDiffTouchePonctuation,
                RepetitionOrdi_DiffTouche_Efface = RepetitionOrdiDiffToucheEfface,
                RepetitionOrdi_DiffTouche_RetourLigne = RepetitionOrdiDiffToucheRetourLigne,
                RepetitionOrdi_DiffTouche_Espace = RepetitionOrdiDiffToucheEspace,
                RepetitionOrdi_Correction_EffaceMot = RepetitionOrdiCorrectionEffaceMot,
                RepetitionOrdi_Correction_EffacePhrase = RepetitionOrdiCorrectionEffacePhrase,
                RepetitionOrdi_Correction_Fleches = RepetitionOrdiCorrectionFleches,
                RepetitionOrdi_Correction_Souris = RepetitionOrdiCorrectionSouris,
                RepetitionOrdi_NombreMotsEffaces = RepetitionOrdiNombreMotsEffaces,

                // Épreuve 3 : BHK/Copie ordi
                BhkCopieOrdi_NombreCaracteres = BhkCopieOrdiNombreCaracteres,
                BhkCopieOrdi_DureeSecondes = BhkCopieOrdiDureeSecondes,
                BhkCopieOrdi_MotsParMinute = BhkCopieOrdiMotsParMinute,
                BhkCopieOrdi_DS = BhkCopieOrdiDS,
                BhkCopieOrdi_Interpretation = BhkCopieOrdiInterpretation,
                BhkCopieOrdi_MainsDoigts = BhkCopieOrdiMainsDoigts,
                BhkCopieOrdi_EmpanVisuel = BhkCopieOrdiEmpanVisuel,
                BhkCopieOrdi_DiffTouche_Lettre = BhkCopieOrdiDiffToucheLettre,
                BhkCopieOrdi_DiffTouche_Ponctuation = BhkCopieOrdiDiffTouchePonctuation,
                BhkCopieOrdi_DiffTouche_Efface = BhkCopieOrdiDiffToucheEfface,
                BhkCopieOrdi_DiffTouche_RetourLigne = BhkCopieOrdiDiffToucheRetourLigne,
                BhkCopieOrdi_DiffTouche_Espace = BhkCopieOrdiDiffToucheEspace,
                BhkCopieOrdi_Correction_EffaceMot = BhkCopieOrdiCorrectionEffaceMot,
                BhkCopieOrdi_Correction_EffacePhrase = BhkCopieOrdiCorrectionEffacePhrase,
                BhkCopieOrdi_Correction_Fleches = BhkCopieOrdiCorrectionFleches,
                BhkCopieOrdi_Correction_Souris = BhkCopieOrdiCorrectionSouris,
                BhkCopieOrdi_QualiteNotes_AccentsNonFaits = BhkCopieOrdiQualiteNotesAccentsNonFaits,
                BhkCopieOrdi_QualiteNotes_OublisLettres = BhkCopieOrdiQualiteNotesOublisLettres,
                BhkCopieOrdi_QualiteNotes_AjoutsLettres = BhkCopieOrdiQualiteNotesAjoutsLettres,
                BhkCopieOrdi_QualiteNotes_TransformationsMots = BhkCopieOrdiQualiteNotesTransformationsMots,

                // Notes complémentaires
                NotesComplementaires = NotesComplementaires
            };

            // WriteIndented false is already the serializer default, so the JSON is written with
            // default options, matching the option-less Deserialize call in InitializeAsync.
            var json = JsonSerializer.Serialize(evicData, new JsonSerializerOptions
            {
                WriteIndented = false
            });

            testResult.TestData = json;
            // CompletedAt is stamped on every save, not only the first, so it holds the latest
            // save time; both stamps are in UTC.
            testResult.CompletedAt = DateTime.UtcNow;
            testResult.UpdatedAt = DateTime.UtcNow;

            // The boolean result only decides which log line is written.
            var success = await _testResultService.UpdateAsync(testResult);

            if (success)
            {
                _logger.LogInformation("✅ Données EVIC sauvegardées avec succès");
            }
            else
            {
                _logger.LogError("❌ Échec sauvegarde EVIC");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors de la sauvegarde EVIC");
        }
    }

    /// <summary>
    /// Convertit SchoolGrade en format français.
    /// </summary>
    private string GetSchoolGradeFrench(SchoolGrade grade)
    {
        // The French labels are written out for each listed grade, and any value without an arm
        // falls back to its enum name.
        return grade switch
        {
            SchoolGrade.CP => "CP",
            SchoolGrade.CE1 => "CE1",
            SchoolGrade.CE2 => "CE2",
            SchoolGrade.CM1 => "CM1",
            SchoolGrade.CM2 => "CM2",
            SchoolGrade.Sixieme => "6ème",
            SchoolGrade.Cinquieme => "5ème",
            SchoolGrade.Quatrieme => "4ème",
            SchoolGrade.Troisieme => "3ème",
            SchoolGrade.Seconde => "2nde",
            SchoolGrade.Premiere => "1ère",
            SchoolGrade.Terminale => "Terminale",
            _ => grade.ToString()
        };
    }
}
