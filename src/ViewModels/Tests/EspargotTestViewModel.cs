/*
 * Drives the data-entry screen for a three-part handwriting-speed test: dictation, repetition and
 * an optional copy task. InitializeAsync follows the chain TestResult → Assessment → Patient to
 * get the patient's name and school grade, then restores earlier raw entries from the record's
 * JSON TestData, or applies default durations for a new test. While the user types, the generated
 * change hooks send the raw counts and durations through EspargotCalculator to get words per
 * minute, a DS score and an interpretation. The shared _isLoading flag blocks these hooks during
 * loading, so one RecalculateAllTests call does the work at the end instead. SaveAsync puts all
 * properties into an EspargotTestData, stores it as indented JSON, and stores a French narrative
 * report built by the Generate* methods.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalrarix.Core;
using Jalrarix.Models.Tests;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;
using Jalrarix.Business.Espargot;
using Jalrarix.Models.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Jalrarix.ViewModels.Tests;

/// <summary>
/// ViewModel pour le test LESPARGOT (Lenteur d'écriture : Dictée, Répétition, Copie)
/// </summary>
public partial class EspargotTestViewModel : ViewModelBase
{
    /// <summary>
    /// The three services and the calculator are injected. They are used only inside
    /// InitializeAsync, SaveAsync and the Recalculate* methods, never in the constructor.
    /// </summary>
    private readonly ITestResultService _testResultService;
    private readonly IPatientService _patientService;
    private readonly IAssessmentService _assessmentService;
    private readonly EspargotCalculator _calculator;
    private readonly ILogger<EspargotTestViewModel> _logger;
    /// <summary>
    /// Key of the single TestResult record this screen edits. InitializeAsync and SaveAsync each
    /// fetch the record again from this id, so no entity instance is kept between the two calls.
    /// </summary>
    private readonly Guid _testResultId;

    /// <summary>
    /// Set to true at the start of InitializeAsync and reset to false in its finally block. Because
    /// of that reset, an exception or an early return during loading cannot leave automatic
    /// recalculation switched off.
    /// </summary>
    private bool _isLoading = false; // Empêche auto-calcul pendant InitializeAsync

    /// <summary>
    /// Built as "FirstName LastName" during loading. GenerateAnalysisText reads it directly for the
    /// report header.
    /// </summary>
    [ObservableProperty]
    private string _patientName = string.Empty;

    /// <summary>
    /// Every CalculateDS call reads this grade when it runs. Changing it refreshes the title and
    /// the adjustment warning through OnSchoolGradeChanged, but it does not recalculate the scores
    /// already shown.
    /// </summary>
    [ObservableProperty]
    private SchoolGrade _schoolGrade;

    /// <summary>
    /// Drives the visibility of the class-adjustment notice. CheckClassAdjustment keeps this value
    /// and ClassAdjustmentMessage in step.
    /// </summary>
    [ObservableProperty]
    private bool _showClassAdjustmentWarning;

    [ObservableProperty]
    private string _classAdjustmentMessage = string.Empty;

    /// <summary>
    /// A computed property with no backing field, so it raises no change event of its own.
    /// OnSchoolGradeChanged raises it by hand.
    /// </summary>
    public string TestTitle => $"Test LESPARGOT - Lenteur d'écriture - {GetSchoolGradeFrench(SchoolGrade)}";

    // ========== DICTÉE ==========
    [ObservableProperty]
    private int _dicteeNombreCaracteres;

    /// <summary>
    /// Starting value before SetDefaultDurations runs. It stays in effect if TestData holds JSON
    /// that deserializes to null, because that path applies no defaults.
    /// </summary>
    [ObservableProperty]
    private int _dicteeDureeSecondes = 180;

    /// <summary>
    /// The three derived dictation fields are written only by RecalculateDictee. They are saved as
    /// they are, so they keep their last computed values if the raw inputs later drop to zero.
    /// </summary>
    [ObservableProperty]
    private double _dicteeMotsParMinute;

    [ObservableProperty]
    private double _dicteeDS;

    [ObservableProperty]
    private string _dicteeInterpretation = string.Empty;

    // Observations Dictée (9 critères)
    [ObservableProperty]
    private bool _dicteeEcritureMauvaiseQualite;

    [ObservableProperty]
    private bool _dicteeMauvaiseLisibilite;

    [ObservableProperty]
    private bool _dicteeChaotique;

    [ObservableProperty]
    private bool _dicteeDifficulteRelecture;

    /// <summary>
    /// This one flag becomes a single long clause in the dictation narrative that covers spelling,
    /// agreement, phoneme-to-grapheme and segmentation errors.
    /// </summary>
    [ObservableProperty]
    private bool _dicteeErreursOrthographeAccordPhonemeSegmentation;

    [ObservableProperty]
    private bool _dicteeRayeCorrigeNombreusesFois;

    [ObservableProperty]
    private bool _dicteeDifficultesDoubleTache;

    [ObservableProperty]
    private bool _dicteeEcritureMieuxReguleeAvecLignes;

    [ObservableProperty]
    private bool _dicteeNonRespectLignesInterlignes;

    // ========== RÉPÉTITION ==========
    [ObservableProperty]
    private int _repetitionNombreMots;

    /// <summary>
    /// Repetition has no duration field. RecalculateRepetition always divides over a fixed 300
    /// seconds.
    /// </summary>
    [ObservableProperty]
    private double _repetitionMotsParMinute;

    [ObservableProperty]
    private double _repetitionDS;

    [ObservableProperty]
    private string _repetitionInterpretation = string.Empty;

    // Observations Répétition
    [ObservableProperty]
    private bool _repetitionRetoucheSurFormeLettres;

    [ObservableProperty]
    private bool _repetitionReflechitDirectionLettres;

    [ObservableProperty]
    private bool _repetitionGesteGraphiqueNonFluide;

    [ObservableProperty]
    private bool _repetitionAutomatisationDifficile;

    /// <summary>
    /// Free text, not a flag. It is lower-cased and inserted after "une vitesse" in the repetition
    /// narrative, and it is skipped when blank or whitespace.
    /// </summary>
    [ObservableProperty]
    private string _repetitionVitesseEvolution = string.Empty;

    [ObservableProperty]
    private bool _repetitionChoixEntreQualiteEtVitesse;

    [ObservableProperty]
    private bool _repetitionDouleurPoignetsForceArrets;

    // ========== COPIE ==========
    [ObservableProperty]
    private bool _includeCopie;

    /// <summary>
    /// The raw copy inputs are used only while IncludeCopie is true. They are still written to the
    /// saved JSON when it is false.
    /// </summary>
    [ObservableProperty]
    private int _copieNombreCaracteres;

    /// <summary>
    /// Default copy duration. SetDefaultDurations does not change it, so it is 300 s for every
    /// grade unless the user or loaded data changes it.
    /// </summary>
    [ObservableProperty]
    private int _copieDureeSecondes = 300;

    [ObservableProperty]
    private double _copieMotsParMinute;

    [ObservableProperty]
    private double _copieDS;

    [ObservableProperty]
    private string _copieInterpretation = string.Empty;

    // Observations Copie
    [ObservableProperty]
    private string _copiePlacementTexte = string.Empty;

    [ObservableProperty]
    private string _copieEmpanVisuel = string.Empty;

    [ObservableProperty]
    private bool _copieEcritSurMemeLigne;

    [ObservableProperty]
    private bool _copieTresGrandeMarge;

    [ObservableProperty]
    private bool _copieNombreuxAllersRetours;

    [ObservableProperty]
    private bool _copieNeRegardePasEcriture;

    /// <summary>
    /// Count of times the patient lost their place. Any value above zero appears as "N perte(s)" in
    /// the copy narrative.
    /// </summary>
    [ObservableProperty]
    private int _copiePerduXFois;

    [ObservableProperty]
    private bool _copieLongTempsSeReprendre;

    [ObservableProperty]
    private bool _copieSautMot;

    [ObservableProperty]
    private bool _copieSautLigne;

    [ObservableProperty]
    private bool _copieVerbaliseEcriture;

    /// <summary>
    /// The eight copy error counters from here to CopieInverseLettres are merged by
    /// GenerateCopieObservationsNarrative into one "fautes de copie" clause. Only counters above
    /// zero are listed.
    /// </summary>
    [ObservableProperty]
    private int _copieAccentsNonFaits;

    [ObservableProperty]
    private int _copieOublisLettres;

    [ObservableProperty]
    private int _copieOublisPonctuation;

    [ObservableProperty]
    private int _copieOublisMajuscule;

    [ObservableProperty]
    private int _copieOublisMots;

    [ObservableProperty]
    private int _copieTransformeMots;

    [ObservableProperty]
    private int _copieRepetitionMots;

    [ObservableProperty]
    private int _copieInverseLettres;

    // ========== NOTES ==========
    [ObservableProperty]
    private string _notesComplementaires = string.Empty;

    /// <summary>
    /// Only stores its dependencies; nothing is loaded here. InitializeAsync must be awaited before
    /// the properties reflect the stored test.
    /// </summary>
    public EspargotTestViewModel(
        ITestResultService testResultService,
        IPatientService patientService,
        IAssessmentService assessmentService,
        EspargotCalculator calculator,
        ILogger<EspargotTestViewModel> logger,
        Guid testResultId)
    {
        _testResultService = testResultService;
        _patientService = patientService;
        _assessmentService = assessmentService;
        _calculator = calculator;
        _logger = logger;
        _testResultId = testResultId;

        _logger.LogInformation("✅ EspargotTestViewModel initialisé pour TestResult {TestResultId}", testResultId);
    }

    /// <summary>
    /// Vérifie si un ajustement classe LESPARGOT est applicable
    /// </summary>
    private void CheckClassAdjustment()
    {
        // The calculator decides whether the patient's grade needs an adjustment and gives the
        // reason text. The effective grade it returns is not used here.
        var (needsAdjustment, effectiveGrade, reason) = _calculator.CheckClassAdjustment(SchoolGrade);

        // Both branches write both properties, so a grade change that no longer needs an
        // adjustment also clears a notice shown earlier.
        if (needsAdjustment)
        {
            ShowClassAdjustmentWarning = true;
            ClassAdjustmentMessage = $"ℹ️ {reason}";
            _logger.LogInformation("⚠️ Ajustement classe LESPARGOT : {Reason}", reason);
        }
        else
        {
            ShowClassAdjustmentWarning = false;
            ClassAdjustmentMessage = string.Empty;
        }
    }

    /// <summary>
    /// Définit les durées par défaut selon la classe scolaire
    /// CE1 : Dictée 3min, CE2 : Dictée 4min, autres classes : Dictée 5min
    /// </summary>
    private void SetDefaultDurations()
    {
        // Durées par défaut selon le protocole LESPARGOT
        DicteeDureeSecondes = SchoolGrade switch
        {
            SchoolGrade.CE1 => 180,      // 3 minutes pour CE1
            SchoolGrade.CE2 => 240,      // 4 minutes pour CE2
            _ => 300                      // 5 minutes pour les autres classes
        };

        // Logs the chosen duration. During InitializeAsync this setter triggers no recalculation
        // because _isLoading is true at that moment.
        _logger.LogInformation("⏱️ Durée Dictée ajustée : {Duree}s pour {Grade}", DicteeDureeSecondes, SchoolGrade);
    }

    partial void OnSchoolGradeChanged(SchoolGrade value)
    {
        // Tells the view that TestTitle changed, because its text includes the grade label.
        OnPropertyChanged(nameof(TestTitle));
        // Runs on every real grade change, including the assignment made during InitializeAsync.
        CheckClassAdjustment();
    }

    // ========== PROPRIÉTÉS CALCULÉES ==========

    /// <summary>
    /// Recalcule les scores quand les valeurs brutes changent
    /// </summary>
    partial void OnDicteeNombreCaracteresChanged(int value)
    {
        // Skipped while loading, so deserialized values do not set off a series of partial
        // recalculations. LoadFromExistingData recalculates once at the end instead.
        if (!_isLoading)
        {
            RecalculateDictee();
        }
    }

    /// <summary>
    /// A duration change recalculates dictation like a count change does. Setting either value to 0
    /// fails the guard in RecalculateDictee and leaves earlier results shown.
    /// </summary>
    partial void OnDicteeDureeSecondesChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateDictee();
        }
    }

    /// <summary>
    /// Only the word count triggers repetition recalculation, since its duration is a constant.
    /// </summary>
    partial void OnRepetitionNombreMotsChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateRepetition();
        }
    }

    /// <summary>
    /// Turning the copy task on recalculates at once from any raw values still held. Turning it off
    /// clears only the three derived results and keeps the raw counts and observations for when it
    /// is turned back on.
    /// </summary>
    partial void OnIncludeCopieChanged(bool value)
    {
        if (!_isLoading)
        {
            if (value)
            {
                RecalculateCopie();
            }
            else
            {
                // The results are cleared here because RecalculateCopie would never reset them:
                // its guard only ever writes values, it never zeroes them.
                CopieMotsParMinute = 0;
                CopieDS = 0;
                CopieInterpretation = string.Empty;
            }
        }
    }

    partial void OnCopieNombreCaracteresChanged(int value)
    {
        // Raw copy edits have no effect while the copy task is excluded. Its results are
        // calculated when IncludeCopie becomes true.
        if (!_isLoading && IncludeCopie)
        {
            RecalculateCopie();
        }
    }

    partial void OnCopieDureeSecondesChanged(int value)
    {
        if (!_isLoading && IncludeCopie)
        {
            RecalculateCopie();
        }
    }

    /// <summary>
    /// Charge les données patient au démarrage
    /// </summary>
    public async Task InitializeAsync()
    {
        // Every early return below still goes through the finally block, so _isLoading is always
        // reset.
        try
        {
            _isLoading = true;
            _logger.LogInformation("📝 Chargement données patient pour LESPARGOT...");

            // Charger le TestResult
            var testResult = await _testResultService.GetByIdAsync(_testResultId);
            // A missing TestResult, Assessment or Patient stops loading after an error log. The
            // screen then keeps its initial values and the loader is not told of the failure.
            if (testResult == null)
            {
                _logger.LogError("❌ TestResult {TestResultId} introuvable", _testResultId);
                return;
            }

            // Charger l'Assessment
            var assessment = await _assessmentService.GetByIdAsync(testResult.AssessmentId);
            if (assessment == null)
            {
                _logger.LogError("❌ Assessment {AssessmentId} introuvable", testResult.AssessmentId);
                return;
            }

            // Charger le Patient
            var patient = await _patientService.GetByIdAsync(assessment.PatientId);
            if (patient == null)
            {
                _logger.LogError("❌ Patient {PatientId} introuvable", assessment.PatientId);
                return;
            }

            // Afficher les infos patient
            PatientName = $"{patient.FirstName} {patient.LastName}";
            // If the grade differs from the current value, this assignment already runs
            // OnSchoolGradeChanged. The explicit CheckClassAdjustment call below covers the case
            // where the value is unchanged and the generated setter raises no callback.
            SchoolGrade = patient.SchoolGrade;

            _logger.LogInformation("📋 Patient chargé : {PatientName} ({SchoolGrade})", PatientName, SchoolGrade);

            // Vérifier ajustement classe LESPARGOT
            CheckClassAdjustment();

            // Charger les données existantes si présentes
            if (!string.IsNullOrWhiteSpace(testResult.TestData))
            {
                // A malformed JSON string throws here. The outer catch logs it, the raw fields
                // stay at their defaults, and the finally block still re-enables recalculation.
                var existingData = System.Text.Json.JsonSerializer.Deserialize<EspargotTestData>(testResult.TestData);
                if (existingData != null)
                {
                    // Charger les données brutes des épreuves
                    bool dicteeVide = existingData.Dictee_NombreCaracteres == 0 && existingData.Dictee_DureeSecondes == 0;
                    bool repetitionVide = existingData.Repetition_NombreMots == 0;
                    bool copieVide = !existingData.IncludeCopie && existingData.Copie_NombreCaracteres == 0 && existingData.Copie_DureeSecondes == 0;

                    // Stored JSON with no raw data is handled like a new test, so the grade-based
                    // dictation duration replaces the stored 0 seconds.
                    if (dicteeVide && repetitionVide && copieVide)
                    {
                        SetDefaultDurations();
                        // For an empty record every guard fails on the zero counts, so this call
                        // computes nothing new. It mostly keeps the new-test and empty-record
                        // paths the same.
                        RecalculateAllTests();
                        return;
                    }

                    // Used as soon as any raw field is non-zero or the copy task was included. The
                    // stored dictation duration is then kept as is, even if it is 0.
                    LoadFromExistingData(existingData);
                    _logger.LogInformation("📥 Données LESPARGOT existantes chargées");
                    return;
                }
            }
            else
            {
                // Nouveau test - appliquer durées par défaut
                SetDefaultDurations();
                RecalculateAllTests();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors de l'initialisation LESPARGOT");
        }
        finally
        {
            // Runs after every path, including the successful ones and any exception, so later
            // edits recalculate automatically.
            _isLoading = false;
        }
    }

    /// <summary>
    /// Recalcule les scores de l'épreuve Dictée
    /// </summary>
    private void RecalculateDictee()
    {
        try
        {
            // Both the character count and the duration must be positive before the calculator is
            // called. Otherwise the derived fields keep whatever values they already had.
            if (DicteeNombreCaracteres > 0 && DicteeDureeSecondes > 0)
            {
                DicteeMotsParMinute = _calculator.CalculateMotsParMinute("Dictée", DicteeNombreCaracteres, DicteeDureeSecondes);
                // The DS depends on the words per minute computed on the line above and on the
                // current SchoolGrade, so the order of these three calls matters.
                DicteeDS = _calculator.CalculateDS("Dictée", DicteeMotsParMinute, SchoolGrade);
                DicteeInterpretation = _calculator.InterpretDS(DicteeDS);

                _logger.LogInformation("🔄 Dictée recalculée : {MotsMin} mots/min, DS={DS:F2}",
                    DicteeMotsParMinute, DicteeDS);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur calcul Dictée");
            // Only the interpretation text shows the failure. The numeric fields keep their last
            // values, which may be from the previous successful run or partly updated by this one.
            DicteeInterpretation = "Erreur de calcul";
        }
    }

    /// <summary>
    /// Recalcule les scores de l'épreuve Répétition
    /// Calculé sur 5 minutes (300s)
    /// </summary>
    private void RecalculateRepetition()
    {
        try
        {
            // A repetition count of zero or less leaves the previous repetition results in place.
            if (RepetitionNombreMots > 0)
            {
                // Répétition : calcul sur 5 minutes (300s)
                const int dureeSecondes = 300;
                // The fixed 300 seconds ignores both dictation and copy durations.
                RepetitionMotsParMinute = _calculator.CalculateMotsParMinute("Répétition", RepetitionNombreMots, dureeSecondes);
                RepetitionDS = _calculator.CalculateDS("Répétition", RepetitionMotsParMinute, SchoolGrade);
                RepetitionInterpretation = _calculator.InterpretDS(RepetitionDS);

                _logger.LogInformation("🔄 Répétition recalculée : {MotsMin} mots/min, DS={DS:F2}",
                    RepetitionMotsParMinute, RepetitionDS);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur calcul Répétition");
            RepetitionInterpretation = "Erreur de calcul";
        }
    }

    /// <summary>
    /// Recalcule les scores de l'épreuve Copie
    /// </summary>
    private void RecalculateCopie()
    {
        try
        {
            // Same guard as dictation. Callers also check IncludeCopie first, because this method
            // does not check it itself.
            if (CopieNombreCaracteres > 0 && CopieDureeSecondes > 0)
            {
                CopieMotsParMinute = _calculator.CalculateMotsParMinute("Copie", CopieNombreCaracteres, CopieDureeSecondes);
                CopieDS = _calculator.CalculateDS("Copie", CopieMotsParMinute, SchoolGrade);
                CopieInterpretation = _calculator.InterpretDS(CopieDS);

                _logger.LogInformation("🔄 Copie recalculée : {MotsMin} mots/min, DS={DS:F2}",
                    CopieMotsParMinute, CopieDS);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur calcul Copie");
            // Only the copy interpretation is replaced with the error text; CopieMotsParMinute and
            // CopieDS are left as they were.
            CopieInterpretation = "Erreur de calcul";
        }
    }

    /// <summary>
    /// Recalcule tous les scores
    /// </summary>
    private void RecalculateAllTests()
    {
        // Called once after loading and for the default-duration path, while the individual change
        // hooks are still blocked by _isLoading.
        _logger.LogInformation("🔄 Recalcul de toutes les épreuves LESPARGOT");
        RecalculateDictee();
        RecalculateRepetition();

        // The copy task is recalculated only when included, which matches the gating in the change
        // hooks.
        if (IncludeCopie)
        {
            RecalculateCopie();
        }
    }

    /// <summary>
    /// Charge les données brutes existantes puis recalcule les scores
    /// </summary>
    private void LoadFromExistingData(EspargotTestData data)
    {
        // Dictée
        DicteeNombreCaracteres = data.Dictee_NombreCaracteres;
        // Property setters are used instead of fields so the view is notified. Their recalculation
        // hooks do nothing here because the caller has set _isLoading.
        DicteeDureeSecondes = data.Dictee_DureeSecondes;
        DicteeEcritureMauvaiseQualite = data.Dictee_EcritureMauvaiseQualite;
        DicteeMauvaiseLisibilite = data.Dictee_MauvaiseLisibilite;
        DicteeChaotique = data.Dictee_Chaotique;
        DicteeDifficulteRelecture = data.Dictee_DifficulteRelecture;
        DicteeErreursOrthographeAccordPhonemeSegmentation = data.Dictee_ErreursOrthographeAccordPhonemeSegmentation;
        DicteeRayeCorrigeNombreusesFois = data.Dictee_RayeCorrigeNombreusesFois;
        DicteeDifficultesDoubleTache = data.Dictee_DifficultesDoubleTache;
        DicteeEcritureMieuxReguleeAvecLignes = data.Dictee_EcritureMieuxReguleeAvecLignes;
        DicteeNonRespectLignesInterlignes = data.Dictee_NonRespectLignesInterlignes;

        // Répétition
        RepetitionNombreMots = data.Repetition_NombreMots;
        RepetitionRetoucheSurFormeLettres = data.Repetition_RetoucheSurFormeLettres;
        RepetitionReflechitDirectionLettres = data.Repetition_ReflechitDirectionLettres;
        RepetitionGesteGraphiqueNonFluide = data.Repetition_GesteGraphiqueNonFluide;
        RepetitionAutomatisationDifficile = data.Repetition_AutomatisationDifficile;
        RepetitionVitesseEvolution = data.Repetition_VitesseEvolution;
        RepetitionChoixEntreQualiteEtVitesse = data.Repetition_ChoixEntreQualiteEtVitesse;
        RepetitionDouleurPoignetsForceArrets = data.Repetition_DouleurPoignetsForceArrets;

        // Copie
        IncludeCopie = data.IncludeCopie;
        if (IncludeCopie)
        {
            CopieNombreCaracteres = data.Copie_NombreCaracteres;
            CopieDureeSecondes = data.Copie_DureeSecondes;
            CopiePlacementTexte = data.Copie_PlacementTexte;
            CopieEmpanVisuel = data.Copie_EmpanVisuel;
            CopieEcritSurMemeLigne = data.Copie_EcritSurMemeLigne;
            CopieTresGrandeMarge = data.Copie_TresGrandeMarge;
            CopieNombreuxAllersRetours = data.Copie_NombreuxAllersRetours;
            CopieNeRegardePasEcriture = data.Copie_NeRegardePasEcriture;
            CopiePerduXFois = data.Copie_PerduXFois;
            CopieLongTempsSeReprendre = data.Copie_LongTempsSeReprendre;
            CopieSautMot = data.Copie_SautMot;
            CopieSautLigne = data.Copie_SautLigne;
            CopieVerbaliseEcriture = data.Copie_VerbaliseEcriture;
            CopieAccentsNonFaits = data.Copie_AccentsNonFaits;
            CopieOublisLettres = data.Copie_OublisLettres;
            CopieOublisPonctuation = data.Copie_OublisPonctuation;
            CopieOublisMajuscule = data.Copie_OublisMajuscule;
            CopieOublisMots = data.Copie_OublisMots;
            CopieTransformeMots = data.Copie_TransformeMots;
            CopieRepetitionMots = data.Copie_RepetitionMots;
            CopieInverseLettres = data.Copie_InverseLettres;
        }

        // Notes
        NotesComplementaires = data.NotesComplementaires ?? string.Empty;

        // Recalculer tous les scores
        RecalculateAllTests();
    }

    /// <summary>
    /// Sauvegarde les données du test et le compte rendu généré
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            _logger.LogInformation("💾 Sauvegarde données LESPARGOT...");

            // The record is fetched again instead of reusing one from InitializeAsync, so the
            // update applies to the stored state at save time.
            var testResult = await _testResultService.GetByIdAsync(_testResultId);
            if (testResult == null)
            {
                _logger.LogError("❌ TestResult {TestResultId} introuvable", _testResultId);
                return;
            }

            // Charger le patient pour les données sérialisées
            var assessment = await _assessmentService.GetByIdAsync(testResult.AssessmentId);
            // A missing assessment or patient does not stop the save. PatientId then gets its
            // default value and Gender falls back to Male in the object built below.
            var patient = assessment != null ? await _patientService.GetByIdAsync(assessment.PatientId) : null;

            // The adjustment is checked again from the current grade instead of reading
            // ShowClassAdjustmentWarning, so the saved flag and reason match this grade even if
            // the UI state is stale.
            var (needsAdjustment, effectiveGrade, reason) = _calculator.CheckClassAdjustment(SchoolGrade);

            // Créer l'objet de données LESPARGOT complet
            var data = new EspargotTestData
            {
                // Classe scolaire et ajustements
                PatientId = assessment != null ? assessment.PatientId : default,
                SchoolGrade = SchoolGrade,
                ClassAdjustmentApplied = needsAdjustment,
                ClassAdjustmentReason = reason,
                Gender = patient?.Gender ?? Gender.Male,

                // Dictée
                Dictee_NombreCaracteres = DicteeNombreCaracteres,
                Dictee_DureeSecondes = DicteeDureeSecondes,
                Dictee_MotsParMinute = DicteeMotsParMinute,
                Dictee_DS = DicteeDS,
                Dictee_Interpretation = DicteeInterpretation,

                // Observations Dictée (9 critères)
                Dictee_EcritureMauvaiseQualite = DicteeEcritureMauvaiseQualite,
                Dictee_MauvaiseLisibilite = DicteeMauvaiseLisibilite,
                Dictee_Chaotique = DicteeChaotique,
                Dictee_DifficulteRelecture = DicteeDifficulteRelecture,
                Dictee_ErreursOrthographeAccordPhonemeSegmentation = DicteeErreursOrthographeAccordPhonemeSegmentation,
                Dictee_RayeCorrigeNombreusesFois = DicteeRayeCorrigeNombreusesFois,
                Dictee_DifficultesDoubleTache = DicteeDifficultesDoubleTache,
                Dictee_EcritureMieuxReguleeAvecLignes = DicteeEcritureMieuxReguleeAvecLignes,
                Dictee_NonRespectLignesInterlignes = DicteeNonRespectLignesInterlignes,

                // Répétition
                Repetition_NombreMots = RepetitionNombreMots,
                Repetition_MotsParMinute = RepetitionMotsParMinute,
                Repetition_DS = RepetitionDS,
                Repetition_Interpretation = RepetitionInterpretation,

                // Observations Répétition
                Repetition_RetoucheSurFormeLettres = RepetitionRetoucheSurFormeLettres,
                Repetition_ReflechitDirectionLettres = RepetitionReflechitDirectionLettres,
                Repetition_GesteGraphiqueNonFluide = RepetitionGesteGraphiqueNonFluide,
                Repetition_AutomatisationDifficile = RepetitionAutomatisationDifficile,
                Repetition_VitesseEvolution = RepetitionVitesseEvolution,
                Repetition_ChoixEntreQualiteEtVitesse = RepetitionChoixEntreQualiteEtVitesse,
                Repetition_DouleurPoignetsForceArrets = RepetitionDouleurPoignetsForceArrets,

                // Copie
                IncludeCopie = IncludeCopie,
                Copie_NombreCaracteres = CopieNombreCaracteres,
                Copie_DureeSecondes = CopieDureeSecondes,
                Copie_MotsParMinute = CopieMotsParMinute,
                Copie_DS = CopieDS,
                Copie_Interpretation = CopieInterpretation,

                // Observations Copie
                Copie_PlacementTexte = CopiePlacementTexte,
                Copie_EmpanVisuel = CopieEmpanVisuel,
                Copie_EcritSurMemeLigne = CopieEcritSurMemeLigne,
                Copie_TresGrandeMarge = CopieTresGrandeMarge,
                Copie_NombreuxAllersRetours = CopieNombreuxAllersRetours,
                Copie_NeRegardePasEcriture = CopieNeRegardePasEcriture,
                Copie_PerduXFois = CopiePerduXFois,
                Copie_LongTempsSeReprendre = CopieLongTempsSeReprendre,
                Copie_SautMot = CopieSautMot,
                Copie_SautLigne = CopieSautLigne,
                Copie_VerbaliseEcriture = CopieVerbaliseEcriture,
                Copie_AccentsNonFaits = CopieAccentsNonFaits,
                Copie_OublisLettres = CopieOublisLettres,
                Copie_OublisPonctuation = CopieOublisPonctuation,
                Copie_OublisMajuscule = CopieOublisMajuscule,
                Copie_OublisMots = CopieOublisMots,
                Copie_TransformeMots = CopieTransformeMots,
                Copie_RepetitionMots = CopieRepetitionMots,
                Copie_InverseLettres = CopieInverseLettres,

                // Notes
                NotesComplementaires = NotesComplementaires
            };

            // Sérialiser en JSON
            var jsonData = System.Text.Json.JsonSerializer.Serialize(data, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = true
            });

            // Générer le CR narratif automatique
            var crNarratif = GenerateAnalysisText(data);

            // The raw and derived data and the narrative are written together, so
            // GeneratedAnalysis always describes the same snapshot as TestData.
            testResult.TestData = jsonData;
            testResult.GeneratedAnalysis = crNarratif;
            // CompletedAt and UpdatedAt each read the clock separately, and CompletedAt is
            // overwritten on every save, including a second save of an already completed test.
            testResult.CompletedAt = DateTime.UtcNow;
            testResult.UpdatedAt = DateTime.UtcNow;

            await _testResultService.UpdateAsync(testResult);

            _logger.LogInformation("✅ Données LESPARGOT sauvegardées avec succès");
        }
        catch (Exception ex)
        {
            // Failures are only logged. The command returns normally, so the view gets no error
            // signal, and on failure the record stays as it was before UpdateAsync.
            _logger.LogError(ex, "❌ Erreur lors de la sauvegarde LESPARGOT");
        }
    }

    /// <summary>
    /// Génère le texte narratif d'analyse automatique pour un compte rendu
    /// </summary>
    private string GenerateAnalysisText(EspargotTestData data)
    {
        var sb = new System.Text.StringBuilder();

        sb.AppendLine("=== TEST LESPARGOT ===");
        // The header uses the view model's PatientName and SchoolGrade, not fields of data. The
        // data parameter supplies everything after this.
        sb.AppendLine($"Patient : {PatientName}");
        sb.AppendLine($"Classe : {GetSchoolGradeFrench(SchoolGrade)}");

        if (data.ClassAdjustmentApplied)
        {
            // Printed only when the adjustment flag computed at save time is true, using the
            // calculator's reason text.
            sb.AppendLine($"⚠️ {data.ClassAdjustmentReason}");
        }

        sb.AppendLine();
        sb.AppendLine("--- DICTÉE ---");
        // Interpolation with F2 formats in the current culture, so the decimal separator follows
        // the machine settings; for example 12.5 prints as "12,50" under French settings.
        sb.AppendLine($"Vitesse : {data.Dictee_MotsParMinute:F2} mots/min");
        sb.AppendLine($"D.S : {data.Dictee_DS:F2} ({data.Dictee_Interpretation})");

        var dicteeObs = GenerateDicteeObservationsNarrative(data);
        // An empty string from the helper means no dictation flag was set, and the narrative line
        // is left out.
        if (!string.IsNullOrWhiteSpace(dicteeObs))
        {
            sb.AppendLine(dicteeObs);
        }

        sb.AppendLine();
        sb.AppendLine("--- RÉPÉTITION ---");
        sb.AppendLine($"Vitesse : {data.Repetition_MotsParMinute:F2} mots/min");
        sb.AppendLine($"D.S : {data.Repetition_DS:F2} ({data.Repetition_Interpretation})");

        var repetitionObs = GenerateRepetitionObservationsNarrative(data);
        if (!string.IsNullOrWhiteSpace(repetitionObs))
        {
            sb.AppendLine(repetitionObs);
        }

        // This blank line is always written, so it separates repetition from the copy block or
        // from the notes when copy is excluded.
        sb.AppendLine();
        // The whole copy section, including its observations, is left out when the copy task is
        // excluded, even though the copy fields are still in the JSON.
        if (data.IncludeCopie)
        {
            sb.AppendLine("--- COPIE ---");
            sb.AppendLine($"Vitesse : {data.Copie_MotsParMinute:F2} mots/min");
            sb.AppendLine($"D.S : {data.Copie_DS:F2} ({data.Copie_Interpretation})");

            var copieObs = GenerateCopieObservationsNarrative(data);
            if (!string.IsNullOrWhiteSpace(copieObs))
            {
                sb.AppendLine(copieObs);
            }

            sb.AppendLine();
        }

        // Notes are added last and only when they contain non-whitespace text. They are copied
        // verbatim, line breaks included.
        if (!string.IsNullOrWhiteSpace(data.NotesComplementaires))
        {
            sb.AppendLine("--- NOTES COMPLÉMENTAIRES ---");
            sb.AppendLine(data.NotesComplementaires);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Génère le texte narratif des observations Dictée
    /// </summary>
    private string GenerateDicteeObservationsNarrative(EspargotTestData data)
    {
        // Each true flag adds one French noun phrase, in a fixed order. That order decides where
        // each phrase appears in the sentence.
        var observations = new System.Collections.Generic.List<string>();

        if (data.Dictee_EcritureMauvaiseQualite)
            observations.Add("une écriture de mauvaise qualité");
        if (data.Dictee_MauvaiseLisibilite)
            observations.Add("une mauvaise lisibilité");
        if (data.Dictee_Chaotique)
            observations.Add("une écriture chaotique");
        if (data.Dictee_DifficulteRelecture)
            observations.Add("des difficultés de relecture");
        if (data.Dictee_ErreursOrthographeAccordPhonemeSegmentation)
            observations.Add("des erreurs d'orthographe, d'accord, de transcription de phonème en graphème et de segmentation");
        if (data.Dictee_RayeCorrigeNombreusesFois)
            observations.Add("de nombreuses ratures et corrections");
        if (data.Dictee_DifficultesDoubleTache)
            observations.Add("des difficultés de double tâche");
        if (data.Dictee_EcritureMieuxReguleeAvecLignes)
            observations.Add("une écriture mieux régulée grâce aux lignes");
        if (data.Dictee_NonRespectLignesInterlignes)
            observations.Add("un non-respect des lignes et interlignes");

        // With no flags set, an empty string is returned so the caller can skip the line
        // completely.
        if (observations.Count == 0)
            return string.Empty;

        var sb = new System.Text.StringBuilder();
        sb.Append("Durant l'épreuve de dictée, le patient a présenté ");

        if (observations.Count == 1)
        {
            sb.Append(observations[0]);
        }
        else
        {
            // Builds a natural list: all items but the last are joined with commas, then "et"
            // comes before the last one. For example, the items A, B and C give "A, B et C"; with
            // a single item, the branch above simply appends it.
            sb.Append(string.Join(", ", observations.Take(observations.Count - 1)));
            sb.Append(" et ");
            sb.Append(observations.Last());
        }

        sb.Append(".");
        return sb.ToString();
    }

    /// <summary>
    /// Génère le texte narratif des observations Répétition
    /// </summary>
    private string GenerateRepetitionObservationsNarrative(EspargotTestData data)
    {
        var observations = new System.Collections.Generic.List<string>();

        if (data.Repetition_RetoucheSurFormeLettres)
            observations.Add("des retouches sur la forme des lettres");
        if (data.Repetition_ReflechitDirectionLettres)
            observations.Add("une réflexion sur la direction des lettres");
        if (data.Repetition_GesteGraphiqueNonFluide)
            observations.Add("un geste graphique non fluide");
        if (data.Repetition_AutomatisationDifficile)
            observations.Add("une automatisation difficile");
        // Any non-blank evolution text becomes an extra item, lower-cased with the current
        // culture, so "Ralentit" becomes "une vitesse ralentit".
        if (!string.IsNullOrWhiteSpace(data.Repetition_VitesseEvolution))
            observations.Add($"une vitesse {data.Repetition_VitesseEvolution.ToLower()}");
        if (data.Repetition_ChoixEntreQualiteEtVitesse)
            observations.Add("un choix entre qualité et vitesse");
        if (data.Repetition_DouleurPoignetsForceArrets)
            observations.Add("des douleurs au poignet forçant des arrêts");

        if (observations.Count == 0)
            return string.Empty;

        var sb = new System.Text.StringBuilder();
        sb.Append("Durant l'épreuve de répétition, le patient a présenté ");

        if (observations.Count == 1)
        {
            sb.Append(observations[0]);
        }
        else
        {
            // Uses the same comma-and-"et" joining as the dictation narrative, so two items give
            // "A et B".
            sb.Append(string.Join(", ", observations.Take(observations.Count - 1)));
            sb.Append(" et ");
            sb.Append(observations.Last());
        }

        sb.Append(".");
        return sb.ToString();
    }

    /// <summary>
    /// Génère le texte narratif des observations Copie
    /// </summary>
    private string GenerateCopieObservationsNarrative(EspargotTestData data)
    {
        var observations = new System.Collections.Generic.List<string>();

        // Free-text placement and visual-span values are quoted and lower-cased. For example, a
        // value of "Haut" gives "un placement du texte 'haut'".
        if (!string.IsNullOrWhiteSpace(data.Copie_PlacementTexte))
            observations.Add($"un placement du texte '{data.Copie_PlacementTexte.ToLower()}'");
        if (!string.IsNullOrWhiteSpace(data.Copie_EmpanVisuel))
            observations.Add($"un empan visuel de type '{data.Copie_EmpanVisuel.ToLower()}'");
        if (data.Copie_EcritSurMemeLigne)
            observations.Add("une écriture sur la même ligne");
        if (data.Copie_TresGrandeMarge)
            observations.Add("une très grande marge à gauche");
        if (data.Copie_NombreuxAllersRetours)
            observations.Add("de nombreux allers-retours visuels");
        if (data.Copie_NeRegardePasEcriture)
            observations.Add("une absence de regard sur l'écriture");
        // Only positive counts are listed. A count of 0 or less adds nothing.
        if (data.Copie_PerduXFois > 0)
            observations.Add($"{data.Copie_PerduXFois} perte(s) durant le test");
        if (data.Copie_LongTempsSeReprendre)
            observations.Add("un temps long pour se reprendre");
        if (data.Copie_SautMot)
            observations.Add("des sauts de mot(s)");
        if (data.Copie_SautLigne)
            observations.Add("des sauts de ligne(s)");
        if (data.Copie_VerbaliseEcriture)
            observations.Add("une verbalisation pendant l'écriture");

        // The error counters are gathered in their own list so they form one item of the outer
        // list instead of separate items.
        var fautesList = new System.Collections.Generic.List<string>();
        if (data.Copie_AccentsNonFaits > 0)
            fautesList.Add($"{data.Copie_AccentsNonFaits} accent(s) non fait(s)");
        if (data.Copie_OublisLettres > 0)
            fautesList.Add($"{data.Copie_OublisLettres} oubli(s) de lettre(s)");
        if (data.Copie_OublisPonctuation > 0)
            fautesList.Add($"{data.Copie_OublisPonctuation} oubli(s) de ponctuation");
        if (data.Copie_OublisMajuscule > 0)
            fautesList.Add($"{data.Copie_OublisMajuscule} oubli(s) de majuscule");
        if (data.Copie_OublisMots > 0)
            fautesList.Add($"{data.Copie_OublisMots} oubli(s) de mot(s)");
        if (data.Copie_TransformeMots > 0)
            fautesList.Add($"{data.Copie_TransformeMots} mot(s) transformé(s)");
        if (data.Copie_RepetitionMots > 0)
            fautesList.Add($"{data.Copie_RepetitionMots} répétition(s) de mot(s)");
        if (data.Copie_InverseLettres > 0)
            fautesList.Add($"{data.Copie_InverseLettres} inversion(s) de lettre(s)");

        // The errors inside this item are joined only with commas, so one copy sentence can read
        // "..., X et des fautes de copie incluant 2 accent(s) non fait(s), 1 oubli(s) de mot(s)."
        if (fautesList.Count > 0)
            observations.Add($"des fautes de copie incluant {string.Join(", ", fautesList)}");

        // Returns empty only when no observation and no error counter is positive.
        if (observations.Count == 0)
            return string.Empty;

        var sb = new System.Text.StringBuilder();
        sb.Append("Durant l'épreuve de copie, le patient a présenté ");

        if (observations.Count == 1)
        {
            sb.Append(observations[0]);
        }
        else
        {
            // The final "et" applies only to the outer list. The error group counts as a single
            // item, and when present it is always last because it is added last.
            sb.Append(string.Join(", ", observations.Take(observations.Count - 1)));
            sb.Append(" et ");
            sb.Append(observations.Last());
        }

        sb.Append(".");
        return sb.ToString();
    }

    /// <summary>
    /// The generated CancelCommand only writes a log entry. It does not reset any property or touch
    /// the stored record.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        _logger.LogInformation("🚫 Annulation LESPARGOT");
    }

    /// <summary>
    /// Converts the grade to its French display label, used in both TestTitle and the report
    /// header.
    /// </summary>
    private string GetSchoolGradeFrench(SchoolGrade grade)
    {
        // The twelve named grades get fixed labels. Any other enum value falls back to its enum
        // name through ToString.
        return grade switch
        {
            SchoolGrade.CP => "CP",
            SchoolGrade.CE1 => "CE1",
            SchoolGrade.CE2 => "CE2",
            SchoolGrade.CM1 => "CM1",
            SchoolGrade.CM2 => "CM2",
            SchoolGrade.Sixieme => "Sixième",
            SchoolGrade.Cinquieme => "Cinquième",
            SchoolGrade.Quatrieme => "Quatrième",
            SchoolGrade.Troisieme => "Troisième",
            SchoolGrade.Seconde => "Seconde",
            SchoolGrade.Premiere => "Première",
            SchoolGrade.Terminale => "Terminale",
            _ => grade.ToString()
        };
    }
}
