/*
 * Backs the BHK handwriting test screen. It loads the patient and any saved data for one test
 * result, keeps the raw criterion scores and their computed D.S values in step as the user types,
 * and writes everything back as JSON together with a generated French report. InitializeAsync must
 * be awaited first: it walks TestResult → Assessment → Patient, picks the Enfants or Ados version
 * from the school grade, overlays any stored data, checks that data against the patient, and
 * recomputes every D.S once. After loading, each edit of a count goes through BhkDSCalculator to
 * refresh that criterion's D.S and the total. SaveAsync copies every property into a BhkTestData
 * and stores it on the re-fetched TestResult.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalrarix.Business.Bhk;
using Jalrarix.Models.Domain;
using Jalrarix.Models.Tests;
using Jalrarix.Services.Interfaces;

using Microsoft.Extensions.Logging;
using SchoolGrade = Jalrarix.Core.SchoolGrade;
using Gender = Jalrarix.Core.Gender;

namespace Jalrarix.ViewModels.Tests;

/// <summary>
/// ViewModel pour l'échelle BHK d'écriture (enfants ou ados).
/// </summary>
public partial class BhkTestViewModel : ViewModelBase
{
    /// <summary>
    /// Services used to resolve the chain from test result to assessment to patient, and later to
    /// persist the test result.
    /// </summary>
    private readonly ITestResultService _testResultService;
    private readonly IPatientService _patientService;
    private readonly IAssessmentService _assessmentService;
    /// <summary>
    /// Provides every D.S value and interpretation string. It is called with a version, a criterion
    /// key, a raw value, the grade and, for Enfants only, the gender.
    /// </summary>
    private readonly BhkDSCalculator _dsCalculator;
    private readonly ILogger<BhkTestViewModel> _logger;
    /// <summary>
    /// Identifies the single TestResult this view model reads at initialisation and updates on
    /// save; it is fetched again on each of those two occasions.
    /// </summary>
    private readonly Guid _testResultId;
    /// <summary>
    /// True only while InitializeAsync runs. The NB and character-count change hooks check it and
    /// skip their recalculations, so loading dozens of properties does not trigger a D.S
    /// computation for each one; RecalculateAllDS runs once at the end instead.
    /// </summary>
    private bool _isLoading = false;
    
    /// <summary>
    /// Indique si la version Enfants (CP-CE1-CE2-CM1-CM2) est sélectionnée
    /// </summary>
    public bool IsEnfantsVersion => Version == "Enfants";
    
    /// <summary>
    /// Indique si la version Ados (6ème-5ème-4ème-3ème) est sélectionnée
    /// </summary>
    public bool IsAdosVersion => Version == "Ados";
    
    /// <summary>
    /// Titre du test avec version, classe et genre en français
    /// </summary>
    public string TestTitle
    {
        // Recomputed on every read. Any Gender value other than Male is shown as "Fille". For
        // example, Version "Ados", grade Sixieme and a female patient give "Test BHK - Ados
        // (Sixième / Fille)". The Gender, SchoolGrade and Version hooks raise the change
        // notification for it.
        get
        {
            var genderFrench = Gender == Gender.Male ? "Garçon" : "Fille";
            var gradeFrench = GetSchoolGradeFrench(SchoolGrade);
            return $"Test BHK - {Version} ({gradeFrench} / {genderFrench})";
        }
    }
    
    /// <summary>
    /// Maps the nine supported grades to display labels with accents. Any other enum value falls
    /// back to its ToString name, so the title and the warning text never throw on an unexpected
    /// grade.
    /// </summary>
    private string GetSchoolGradeFrench(SchoolGrade grade)
    {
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
            _ => grade.ToString()
        };
    }
    
    /// <summary>
    /// Message d'avertissement si incohérence avec le patient actuel
    /// </summary>
    public string? InconsistencyWarning { get; private set; }

/// <summary>
/// Each [ObservableProperty] field produces a public property of the same name in Pascal case. That
/// property raises PropertyChanged and calls the matching partial On…Changed hook declared in this
/// class.
/// </summary>
[ObservableProperty]
    private string patientName = string.Empty;

    [ObservableProperty]
    private int patientAge = 0;

    [ObservableProperty]
    private Gender gender = Gender.Male;

    [ObservableProperty]
    private SchoolGrade schoolGrade = SchoolGrade.CP;

    /// <summary>
    /// Only the exact strings "Enfants" and "Ados" enable calculations. While Version keeps its
    /// empty default, every recalculate method leaves its D.S untouched.
    /// </summary>
    [ObservableProperty]
    private string version = string.Empty;

    /// <summary>
    /// Appelée automatiquement quand Gender change
    /// Force la notification TestTitle pour mettre à jour l'affichage
    /// </summary>
    partial void OnGenderChanged(Gender value)
    {
        // TestTitle is a computed getter and raises no notification of its own, so the hooks for
        // its inputs must raise one for it.
        OnPropertyChanged(nameof(TestTitle));
    }
    
    /// <summary>
    /// Appelée automatiquement quand SchoolGrade change
    /// Force la notification TestTitle pour mettre à jour l'affichage
    /// </summary>
    partial void OnSchoolGradeChanged(SchoolGrade value)
    {
        OnPropertyChanged(nameof(TestTitle));
    }
    
    /// <summary>
    /// Appelée automatiquement quand Version change
    /// Force la notification TestTitle pour mettre à jour l'affichage
    /// </summary>
    partial void OnVersionChanged(string value)
    {
        // IsEnfantsVersion and IsAdosVersion are derived from Version, so all three computed
        // properties are notified here. Unlike the score hooks, this is not gated by _isLoading.
        OnPropertyChanged(nameof(IsEnfantsVersion));
        OnPropertyChanged(nameof(IsAdosVersion));
        OnPropertyChanged(nameof(TestTitle));
    }

    // ===== Recalcul automatique à la saisie (hors chargement) =====

    partial void OnCritere1_NBChanged(int value)
    {
        // During loading the hook does nothing. Afterwards, the criterion's own D.S is recomputed
        // first and then the total, which sums the raw counts and derives its own D.S separately.
        if (!_isLoading)
        {
            RecalculateCritere1DS();
            RecalculateTotal();
        }
    }

    partial void OnCritere2_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritere2DS();
            RecalculateTotal();
        }
    }

    partial void OnCritere3_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritere3DS();
            RecalculateTotal();
        }
    }

    partial void OnCritere4_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritere4DS();
            RecalculateTotal();
        }
    }

    partial void OnCritere5_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritere5DS();
            RecalculateTotal();
        }
    }

    partial void OnCritere6_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritere6DS();
            RecalculateTotal();
        }
    }

    partial void OnCritere7_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritere7DS();
            RecalculateTotal();
        }
    }

    partial void OnCritere8_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritere8DS();
            RecalculateTotal();
        }
    }

    partial void OnCritere9_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritere9DS();
            RecalculateTotal();
        }
    }

    partial void OnCritere10_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritere10DS();
            RecalculateTotal();
        }
    }

    partial void OnCritere11_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritere11DS();
            RecalculateTotal();
        }
    }

    partial void OnCritere12_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritere12DS();
            RecalculateTotal();
        }
    }

    partial void OnCritere13_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritere13DS();
            RecalculateTotal();
        }
    }

    /// <summary>
    /// The Ados hooks mirror the Enfants ones. If the version does not match, the criterion
    /// recompute does nothing, but RecalculateTotal still runs and sums only the fields of the
    /// active version.
    /// </summary>
    partial void OnCritereA_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritereADS();
            RecalculateTotal();
        }
    }

    partial void OnCritereB_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritereBDS();
            RecalculateTotal();
        }
    }

    partial void OnCritereC_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritereCDS();
            RecalculateTotal();
        }
    }

    partial void OnCritereD_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritereDDS();
            RecalculateTotal();
        }
    }

    partial void OnCritereE_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritereEDS();
            RecalculateTotal();
        }
    }

    partial void OnCritereF_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritereFDS();
            RecalculateTotal();
        }
    }

    partial void OnCritereG_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritereGDS();
            RecalculateTotal();
        }
    }

    partial void OnCritereH_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritereHDS();
            RecalculateTotal();
        }
    }

    partial void OnCritereI_NBChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateCritereIDS();
            RecalculateTotal();
        }
    }

    /// <summary>
    /// A change in the character count affects only the speed figures (words per minute, speed D.S
    /// and its interpretation); the quality total is not recomputed here.
    /// </summary>
    partial void OnNombreCaracteresChanged(int value)
    {
        if (!_isLoading)
        {
            RecalculateVitesse();
        }
    }

    // ===== Critères Enfants (1-13) =====
    
    [ObservableProperty]
    private int critere1_NB = 0;

    /// <summary>
    /// Each _NB field holds an entered count, and its paired _DS field is written in this class
    /// only by the matching Recalculate…DS method. Both sets of fields exist at once, but only the
    /// set for the current Version is loaded, computed and totalled.
    /// </summary>
    [ObservableProperty]
    private double critere1_DS = 0.0;

    [ObservableProperty]
    private int critere2_NB = 0;

    [ObservableProperty]
    private double critere2_DS = 0.0;

    [ObservableProperty]
    private int critere3_NB = 0;

    [ObservableProperty]
    private double critere3_DS = 0.0;

    [ObservableProperty]
    private int critere4_NB = 0;

    [ObservableProperty]
    private double critere4_DS = 0.0;

    [ObservableProperty]
    private int critere5_NB = 0;

    [ObservableProperty]
    private double critere5_DS = 0.0;

    [ObservableProperty]
    private int critere6_NB = 0;

    [ObservableProperty]
    private double critere6_DS = 0.0;

    [ObservableProperty]
    private int critere7_NB = 0;

    [ObservableProperty]
    private double critere7_DS = 0.0;

    [ObservableProperty]
    private int critere8_NB = 0;

    [ObservableProperty]
    private double critere8_DS = 0.0;

    [ObservableProperty]
    private int critere9_NB = 0;

    [ObservableProperty]
    private double critere9_DS = 0.0;

    [ObservableProperty]
    private int critere10_NB = 0;

    [ObservableProperty]
    private double critere10_DS = 0.0;

    [ObservableProperty]
    private int critere11_NB = 0;

    [ObservableProperty]
    private double critere11_DS = 0.0;

    [ObservableProperty]
    private int critere12_NB = 0;

    [ObservableProperty]
    private double critere12_DS = 0.0;

    [ObservableProperty]
    private int critere13_NB = 0;

    [ObservableProperty]
    private double critere13_DS = 0.0;

    // ===== Critères Ados (A-I) =====
    
    [ObservableProperty]
    private int critereA_NB = 0;

    [ObservableProperty]
    private double critereA_DS = 0.0;

    [ObservableProperty]
    private int critereB_NB = 0;

    [ObservableProperty]
    private double critereB_DS = 0.0;

    [ObservableProperty]
    private int critereC_NB = 0;

    [ObservableProperty]
    private double critereC_DS = 0.0;

    [ObservableProperty]
    private int critereD_NB = 0;

    [ObservableProperty]
    private double critereD_DS = 0.0;

    [ObservableProperty]
    private int critereE_NB = 0;

    [ObservableProperty]
    private double critereE_DS = 0.0;

    [ObservableProperty]
    private int critereF_NB = 0;

    [ObservableProperty]
    private double critereF_DS = 0.0;

    [ObservableProperty]
    private int critereG_NB = 0;

    [ObservableProperty]
    private double critereG_DS = 0.0;

    [ObservableProperty]
    private int critereH_NB = 0;

    [ObservableProperty]
    private double critereH_DS = 0.0;

    [ObservableProperty]
    private int critereI_NB = 0;

    [ObservableProperty]
    private double critereI_DS = 0.0;

    // ===== Total =====
    
    [ObservableProperty]
    private int total_NB = 0;

    /// <summary>
    /// Total_NB is the plain sum of the active version's counts. Total_DS comes from the calculator
    /// for that sum, not from the individual criterion D.S values.
    /// </summary>
    [ObservableProperty]
    private double total_DS = 0.0;

    [ObservableProperty]
    private string qualiteInterpretation = string.Empty;

    // ===== Vitesse =====
    
    [ObservableProperty]
    private int nombreCaracteres = 0;

    /// <summary>
    /// Vitesse_DS and MotsParMinute are both derived from NombreCaracteres in RecalculateVitesse
    /// and are never entered directly.
    /// </summary>
    [ObservableProperty]
    private double vitesse_DS = 0.0;

    [ObservableProperty]
    private double motsParMinute = 0.0;

    [ObservableProperty]
    private string vitesseInterpretation = string.Empty;

    // ===== Observations cliniques =====
    
    [ObservableProperty]
    private string placementTexte = "Devant";

    /// <summary>
    /// The defaults "Devant" and "Mot à mot" are the same strings LoadFromExistingData substitutes
    /// through CleanComboBoxValue when a stored value is empty or holds a control type name.
    /// </summary>
    [ObservableProperty]
    private string empanVisuel = "Mot à mot";

    [ObservableProperty]
    private bool ecritSurMemeLigne = false;

    [ObservableProperty]
    private bool tresGrandeMarge = false;

    [ObservableProperty]
    private bool nombreuxAllersRetours = false;

    [ObservableProperty]
    private bool neRegardePasEcriture = false;

    /// <summary>
    /// A count rather than a flag. The report mentions it only when it is greater than zero.
    /// </summary>
    [ObservableProperty]
    private int perduXFois = 0;

    [ObservableProperty]
    private bool longTempsSeReprendre = false;

    [ObservableProperty]
    private bool sautMot = false;

    [ObservableProperty]
    private bool sautLigne = false;

    [ObservableProperty]
    private bool verbaliseEcriture = false;

    // ===== Fautes de copie =====
    
    [ObservableProperty]
    private int accentsNonFaits = 0;

    /// <summary>
    /// The eight copy-error counters feed into nothing here except GenerateAnalysisText, which sums
    /// them for a section header and lists each non-zero one.
    /// </summary>
    [ObservableProperty]
    private int oublisLettres = 0;

    [ObservableProperty]
    private int oublisPonctuation = 0;

    [ObservableProperty]
    private int oublisMajuscule = 0;

    [ObservableProperty]
    private int oublisMots = 0;

    [ObservableProperty]
    private int transformeMots = 0;

    [ObservableProperty]
    private int repetitionMots = 0;

    [ObservableProperty]
    private int inverseLettres = 0;

    // ===== Commentaires =====
    
    [ObservableProperty]
    private string notesComplementaires = string.Empty;

    // Données existantes en cache
    private BhkTestData? _existingData = null;
    
    // Niveau et genre du patient actuel (pour vérifier la cohérence)
    private SchoolGrade _currentPatientSchoolGrade = SchoolGrade.CP;
    /// <summary>
    /// Hold the patient's live grade and gender as read from the patient record. The public Gender
    /// and SchoolGrade may later be overwritten with the stored test's values, so these are the
    /// only copy kept for the consistency comparison.
    /// </summary>
    private Gender _currentPatientGender = Gender.Male;

    /// <summary>
    /// Constructeur avec injection de dépendances
    /// </summary>
    public BhkTestViewModel(
        ITestResultService testResultService,
        IPatientService patientService,
        IAssessmentService assessmentService,
        BhkDSCalculator dsCalculator,
        ILogger<BhkTestViewModel> logger,
        Guid testResultId,
        BhkTestData? existingData = null)
    {
        // Each service is required and throws ArgumentNullException if missing. testResultId and
        // existingData are stored unchecked, and no I/O happens until InitializeAsync is called.
        _testResultService = testResultService ?? throw new ArgumentNullException(nameof(testResultService));
        _patientService = patientService ?? throw new ArgumentNullException(nameof(patientService));
        _assessmentService = assessmentService ?? throw new ArgumentNullException(nameof(assessmentService));
        _dsCalculator = dsCalculator ?? throw new ArgumentNullException(nameof(dsCalculator));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _testResultId = testResultId;
        _existingData = existingData;
    }

    /// <summary>
    /// Initialisation asynchrone de la ViewModel (charge les données existantes ou fait les calculs par défaut)
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            // Set before any property is assigned, so none of the NB or character-count hooks
            // recalculates during the load.
            _isLoading = true;

            // Charger les informations du patient
            await LoadPatientInfoAsync();

            // Charger les données existantes si disponibles, sinon faire les calculs par défaut
            if (_existingData != null)
            {
                // Must run after LoadPatientInfoAsync: it overwrites Gender, SchoolGrade and
                // Version with the stored values, so the D.S computed next uses the norms the test
                // was recorded with. The patient's current values survive only in
                // _currentPatient*.
                LoadFromExistingData(_existingData);
                // Vérifier la cohérence avec le patient actuel
                CheckSchoolGradeConsistency();
            }

            // Calculer les D.S pour TOUS les critères (même ceux à 0)
            RecalculateAllDS();

            _logger.LogInformation("✅ BhkTestViewModel initialisé - Version: {Version}, Patient: {Patient}", 
                Version, PatientName);
        }
        catch (Exception ex)
        {
            // Any failure, including a missing record or an unsupported grade thrown from the
            // loading chain, ends here. It is only logged, so the view model keeps whatever was
            // set before the exception and InitializeAsync does not rethrow.
            _logger.LogError(ex, "❌ Erreur initialisation BhkTestViewModel");
        }
        finally
        {
            // Runs even after an exception, so the change hooks become active again whatever
            // happened during loading.
            _isLoading = false;
        }
    }

    /// <summary>
    /// Resolves the patient through three sequential lookups, because the test result holds only an
    /// assessment id and the assessment holds the patient id. Each missing record is logged and
    /// then thrown as a plain Exception, which InitializeAsync catches.
    /// </summary>
    private async Task LoadPatientInfoAsync()
    {
        // 1. Charger le TestResult
        var testResult = await _testResultService.GetByIdAsync(_testResultId);
        if (testResult == null)
        {
            _logger.LogError("❌ TestResult {Id} introuvable", _testResultId);
            throw new Exception($"TestResult {_testResultId} introuvable");
        }

        // 2. Charger l'Assessment pour avoir le PatientId
        var assessment = await _assessmentService.GetByIdAsync(testResult.AssessmentId);
        if (assessment == null)
        {
            _logger.LogError("❌ Assessment {Id} introuvable", testResult.AssessmentId);
            throw new Exception($"Assessment {testResult.AssessmentId} introuvable");
        }

        // 3. Charger le Patient pour avoir les infos
        var patient = await _patientService.GetByIdAsync(assessment.PatientId);
        if (patient == null)
        {
            _logger.LogError("❌ Patient {Id} introuvable", assessment.PatientId);
            throw new Exception($"Patient {assessment.PatientId} introuvable");
        }

        // 4. Remplir les infos du ViewModel
        PatientName = patient.GetFullName();
        PatientAge = patient.GetAge();
        Gender = patient.Gender;
        // Assigning Gender and SchoolGrade fires their hooks, which notify TestTitle. Version is
        // assigned last, after the grade it depends on is set.
        SchoolGrade = patient.SchoolGrade;
        
        // IMPORTANT : Mémoriser le niveau actuel du patient (pour vérifier la cohérence)
        _currentPatientSchoolGrade = patient.SchoolGrade;
        _currentPatientGender = patient.Gender;

        // 5. Déterminer la version (Enfants ou Ados selon la classe)
        Version = DetermineVersion(SchoolGrade);

        _logger.LogInformation("📝 Patient chargé : {Name}, {Age} ans, {Grade}, Version={Version}", 
            PatientName, PatientAge, SchoolGrade, Version);
    }

    /// <summary>
    /// Grades CP to CM2 map to "Enfants" and Sixieme to Troisieme map to "Ados". Any other grade
    /// throws ArgumentException, so a patient in an unsupported grade makes initialisation stop
    /// before any score is computed.
    /// </summary>
    private string DetermineVersion(SchoolGrade grade)
    {
        return grade switch
        {
            SchoolGrade.CP or SchoolGrade.CE1 or SchoolGrade.CE2 or SchoolGrade.CM1 or SchoolGrade.CM2 => "Enfants",
            SchoolGrade.Sixieme or SchoolGrade.Cinquieme or SchoolGrade.Quatrieme or SchoolGrade.Troisieme => "Ados",
            _ => throw new ArgumentException($"Classe non supportée pour le test BHK : {grade}")
        };
    }

    /// <summary>
    /// Vérifie si le niveau/genre du test correspond au niveau/genre actuel du patient.
    /// Si incohérence : affiche un message d'avertissement et recommande de supprimer et refaire le test.
    /// </summary>
    private void CheckSchoolGradeConsistency()
    {
        // Without stored data the displayed grade and gender came straight from the patient, so
        // there is nothing to compare.
        if (_existingData == null)
            return;
        
        // By this point these properties hold the values loaded from the stored test, not the
        // patient's current ones.
        var testSchoolGrade = SchoolGrade;
        var testGender = Gender;
        var testVersion = Version;
        
        // Comparer uniquement le niveau et le genre (normes différentes)
        if (_currentPatientSchoolGrade != testSchoolGrade || _currentPatientGender != testGender)
        {
            // Cannot throw here, because LoadPatientInfoAsync already ran DetermineVersion
            // successfully on this same grade.
            var currentVersion = DetermineVersion(_currentPatientSchoolGrade);
            var currentGradeFrench = GetSchoolGradeFrench(_currentPatientSchoolGrade);
            var testGradeFrench = GetSchoolGradeFrench(testSchoolGrade);
            
            // Appends a gender mention only when the gender differs. For example, a stored test
            // for CE1/Male viewed for a patient now in CE2/Female reads "…un Enfants en CE1, …
            // (actuellement Enfants en CE2 et de genre)".
            var genderInconsistency = _currentPatientGender != testGender 
                ? " et de genre" 
                : "";
            
            // Only assigned, never cleared, and only when a mismatch exists. A consistent test
            // leaves it null.
            InconsistencyWarning = $"⚠️ Attention, ce test BHK est paramétré pour un {testVersion} en {testGradeFrench}, " +
                                   $"ce qui ne correspond plus au patient en cours (actuellement {currentVersion} en {currentGradeFrench}{genderInconsistency}). " +
                                   $"Supprimez ce test et refaites-en un pour corriger.";
            
            _logger.LogWarning("⚠️ Incohérence BHK détectée - Test enregistré : {TestGrade}/{TestGender}, Patient actuel : {CurrentGrade}/{CurrentGender}",
                testSchoolGrade, testGender, _currentPatientSchoolGrade, _currentPatientGender);
        }
    }

    /// <summary>
    /// Copies the stored inputs only. All D.S, total and speed results are recomputed afterwards
    /// rather than read back, so they always reflect the current calculator.
    /// </summary>
    private void LoadFromExistingData(BhkTestData data)
    {
        _logger.LogInformation("📂 Chargement données existantes BHK");

        // Niveau/Genre/Version
        Gender = data.Gender;
        SchoolGrade = data.SchoolGrade;
        Version = data.Version;

        // Critères Enfants
        if (Version == "Enfants")
        {
            Critere1_NB = data.Critere1_NB;
            Critere2_NB = data.Critere2_NB;
            Critere3_NB = data.Critere3_NB;
            Critere4_NB = data.Critere4_NB;
            Critere5_NB = data.Critere5_NB;
            Critere6_NB = data.Critere6_NB;
            Critere7_NB = data.Critere7_NB;
            Critere8_NB = data.Critere8_NB;
            Critere9_NB = data.Critere9_NB;
            Critere10_NB = data.Critere10_NB;
            Critere11_NB = data.Critere11_NB;
            Critere12_NB = data.Critere12_NB;
            Critere13_NB = data.Critere13_NB;
        }
        // Critères Ados
        else
        {
            CritereA_NB = data.CritereA_NB;
            CritereB_NB = data.CritereB_NB;
            CritereC_NB = data.CritereC_NB;
            CritereD_NB = data.CritereD_NB;
            CritereE_NB = data.CritereE_NB;
            CritereF_NB = data.CritereF_NB;
            CritereG_NB = data.CritereG_NB;
            CritereH_NB = data.CritereH_NB;
            CritereI_NB = data.CritereI_NB;
        }

        // Vitesse
        NombreCaracteres = data.NombreCaracteres;

        // Observations (avec nettoyage des valeurs ComboBox invalides)
        PlacementTexte = CleanComboBoxValue(data.PlacementTexte, "Devant");
        // Stored combo values pass through CleanComboBoxValue so that an empty value or a control
        // type name saved by mistake shows as the default option.
        EmpanVisuel = CleanComboBoxValue(data.EmpanVisuel, "Mot à mot");
        EcritSurMemeLigne = data.EcritSurMemeLigne;
        TresGrandeMarge = data.TresGrandeMarge;
        NombreuxAllersRetours = data.NombreuxAllersRetours;
        NeRegardePasEcriture = data.NeRegardePasEcriture;
        PerduXFois = data.PerduXFois;
        LongTempsSeReprendre = data.LongTempsSeReprendre;
        SautMot = data.SautMot;
        SautLigne = data.SautLigne;
        VerbaliseEcriture = data.VerbaliseEcriture;

        // Fautes de copie
        AccentsNonFaits = data.AccentsNonFaits;
        OublisLettres = data.OublisLettres;
        OublisPonctuation = data.OublisPonctuation;
        OublisMajuscule = data.OublisMajuscule;
        OublisMots = data.OublisMots;
        TransformeMots = data.TransformeMots;
        RepetitionMots = data.RepetitionMots;
        InverseLettres = data.InverseLettres;

        // Notes
        NotesComplementaires = data.NotesComplementaires ?? string.Empty;

        // Les D.S seront recalculés après (dans InitializeAsync)
    }

    // ===== Méthodes de calcul D.S =====

    private void RecalculateCritere1DS()
    {
        // Guarded by version so that a stray edit to an Enfants field while the Ados version is
        // active leaves its D.S unchanged. The Enfants norms also take the gender.
        if (Version == "Enfants")
        {
            Critere1_DS = _dsCalculator.CalculateDS("Enfants", "1", Critere1_NB, SchoolGrade, Gender);
        }
    }

    private void RecalculateCritere2DS()
    {
        if (Version == "Enfants")
        {
            Critere2_DS = _dsCalculator.CalculateDS("Enfants", "2", Critere2_NB, SchoolGrade, Gender);
        }
    }

    private void RecalculateCritere3DS()
    {
        if (Version == "Enfants")
        {
            Critere3_DS = _dsCalculator.CalculateDS("Enfants", "3", Critere3_NB, SchoolGrade, Gender);
        }
    }

    private void RecalculateCritere4DS()
    {
        if (Version == "Enfants")
        {
            Critere4_DS = _dsCalculator.CalculateDS("Enfants", "4", Critere4_NB, SchoolGrade, Gender);
        }
    }

    private void RecalculateCritere5DS()
    {
        if (Version == "Enfants")
        {
            Critere5_DS = _dsCalculator.CalculateDS("Enfants", "5", Critere5_NB, SchoolGrade, Gender);
        }
    }

    private void RecalculateCritere6DS()
    {
        if (Version == "Enfants")
        {
            Critere6_DS = _dsCalculator.CalculateDS("Enfants", "6", Critere6_NB, SchoolGrade, Gender);
        }
    }

    private void RecalculateCritere7DS()
    {
        if (Version == "Enfants")
        {
            Critere7_DS = _dsCalculator.CalculateDS("Enfants", "7", Critere7_NB, SchoolGrade, Gender);
        }
    }

    private void RecalculateCritere8DS()
    {
        if (Version == "Enfants")
        {
            Critere8_DS = _dsCalculator.CalculateDS("Enfants", "8", Critere8_NB, SchoolGrade, Gender);
        }
    }

    private void RecalculateCritere9DS()
    {
        if (Version == "Enfants")
        {
            Critere9_DS = _dsCalculator.CalculateDS("Enfants", "9", Critere9_NB, SchoolGrade, Gender);
        }
    }

    private void RecalculateCritere10DS()
    {
        if (Version == "Enfants")
        {
            Critere10_DS = _dsCalculator.CalculateDS("Enfants", "10", Critere10_NB, SchoolGrade, Gender);
        }
    }

    private void RecalculateCritere11DS()
    {
        if (Version == "Enfants")
        {
            Critere11_DS = _dsCalculator.CalculateDS("Enfants", "11", Critere11_NB, SchoolGrade, Gender);
        }
    }

    private void RecalculateCritere12DS()
    {
        if (Version == "Enfants")
        {
            Critere12_DS = _dsCalculator.CalculateDS("Enfants", "12", Critere12_NB, SchoolGrade, Gender);
        }
    }

    private void RecalculateCritere13DS()
    {
        if (Version == "Enfants")
        {
            Critere13_DS = _dsCalculator.CalculateDS("Enfants", "13", Critere13_NB, SchoolGrade, Gender);
        }
    }

    /// <summary>
    /// Ados criteria pass null instead of the gender, so their D.S depends only on the grade and
    /// the count.
    /// </summary>
    private void RecalculateCritereADS()
    {
        if (Version == "Ados")
        {
            CritereA_DS = _dsCalculator.CalculateDS("Ados", "A", CritereA_NB, SchoolGrade, null);
        }
    }

    private void RecalculateCritereBDS()
    {
        if (Version == "Ados")
        {
            CritereB_DS = _dsCalculator.CalculateDS("Ados", "B", CritereB_NB, SchoolGrade, null);
        }
    }

    private void RecalculateCritereCDS()
    {
        if (Version == "Ados")
        {
            CritereC_DS = _dsCalculator.CalculateDS("Ados", "C", CritereC_NB, SchoolGrade, null);
        }
    }

    private void RecalculateCritereDDS()
    {
        if (Version == "Ados")
        {
            CritereD_DS = _dsCalculator.CalculateDS("Ados", "D", CritereD_NB, SchoolGrade, null);
        }
    }

    private void RecalculateCritereEDS()
    {
        if (Version == "Ados")
        {
            CritereE_DS = _dsCalculator.CalculateDS("Ados", "E", CritereE_NB, SchoolGrade, null);
        }
    }

    private void RecalculateCritereFDS()
    {
        if (Version == "Ados")
        {
            CritereF_DS = _dsCalculator.CalculateDS("Ados", "F", CritereF_NB, SchoolGrade, null);
        }
    }

    private void RecalculateCritereGDS()
    {
        if (Version == "Ados")
        {
            CritereG_DS = _dsCalculator.CalculateDS("Ados", "G", CritereG_NB, SchoolGrade, null);
        }
    }

    private void RecalculateCritereHDS()
    {
        if (Version == "Ados")
        {
            CritereH_DS = _dsCalculator.CalculateDS("Ados", "H", CritereH_NB, SchoolGrade, null);
        }
    }

    private void RecalculateCritereIDS()
    {
        if (Version == "Ados")
        {
            CritereI_DS = _dsCalculator.CalculateDS("Ados", "I", CritereI_NB, SchoolGrade, null);
        }
    }

    /// <summary>
    /// Sums the active version's counts and asks the calculator for the total's D.S under key "14"
    /// (Enfants) or "J" (Ados). For example, Critere1_NB 2 plus Critere5_NB 3 with all others at 0
    /// gives Total_NB 5. If Version matches neither, both totals keep their previous values and
    /// only the interpretation is refreshed.
    /// </summary>
    private void RecalculateTotal()
    {
        if (Version == "Enfants")
        {
            Total_NB = Critere1_NB + Critere2_NB + Critere3_NB + Critere4_NB + Critere5_NB +
                       Critere6_NB + Critere7_NB + Critere8_NB + Critere9_NB + Critere10_NB +
                       Critere11_NB + Critere12_NB + Critere13_NB;

            Total_DS = _dsCalculator.CalculateDS("Enfants", "14", Total_NB, SchoolGrade, Gender);
        }
        else if (Version == "Ados")
        {
            Total_NB = CritereA_NB + CritereB_NB + CritereC_NB + CritereD_NB + CritereE_NB +
                       CritereF_NB + CritereG_NB + CritereH_NB + CritereI_NB;

            Total_DS = _dsCalculator.CalculateDS("Ados", "J", Total_NB, SchoolGrade, null);
        }

        // Interpréter le résultat
        QualiteInterpretation = _dsCalculator.InterpretDS(Total_DS);

        _logger.LogDebug("📊 Total recalculé - NB: {NB}, DS: {DS:F2}, Interprétation: {Interp}",
            Total_NB, Total_DS, QualiteInterpretation);
    }

    /// <summary>
    /// Derives words per minute by dividing the character count by 25 and rounding to two decimals:
    /// 130 characters give 5.2 and 133 give 5.32. The speed D.S comes from the raw character count
    /// under key "15" (Enfants, with gender) or "K" (Ados), and its interpretation follows from
    /// that D.S.
    /// </summary>
    private void RecalculateVitesse()
    {
        // Calculer mots/min : caractères / 25
        MotsParMinute = Math.Round((double)NombreCaracteres / 25.0, 2);

        // Calculer le D.S selon la classe et le genre
        if (Version == "Enfants")
        {
            Vitesse_DS = _dsCalculator.CalculateDS("Enfants", "15", NombreCaracteres, SchoolGrade, Gender);
        }
        else if (Version == "Ados")
        {
            Vitesse_DS = _dsCalculator.CalculateDS("Ados", "K", NombreCaracteres, SchoolGrade, null);
        }

        // Interpréter
        VitesseInterpretation = _dsCalculator.InterpretDS(Vitesse_DS);

        _logger.LogDebug("⏱️ Vitesse recalculée - Caractères: {Chars}, Mots/min: {Mots:F2}, DS: {DS:F2}",
            NombreCaracteres, MotsParMinute, Vitesse_DS);
    }

    /// <summary>
    /// Recalcule forcément tous les D.S (utilisé au chargement initial)
    /// </summary>
    private void RecalculateAllDS()
    {
        // Called once at the end of InitializeAsync, while _isLoading is still true. It calls the
        // recalculate methods directly, because the guarded hooks were skipped during loading.
        _logger.LogDebug("🔄 Recalcul forcé de tous les D.S");

        // Recalculer tous les critères selon la version
        if (Version == "Enfants")
        {
            RecalculateCritere1DS();
            RecalculateCritere2DS();
            RecalculateCritere3DS();
            RecalculateCritere4DS();
            RecalculateCritere5DS();
            RecalculateCritere6DS();
            RecalculateCritere7DS();
            RecalculateCritere8DS();
            RecalculateCritere9DS();
            RecalculateCritere10DS();
            RecalculateCritere11DS();
            RecalculateCritere12DS();
            RecalculateCritere13DS();
        }
        else if (Version == "Ados")
        {
            RecalculateCritereADS();
            RecalculateCritereBDS();
            RecalculateCritereCDS();
            RecalculateCritereDDS();
            RecalculateCritereEDS();
            RecalculateCritereFDS();
            RecalculateCritereGDS();
            RecalculateCritereHDS();
            RecalculateCritereIDS();
        }

        // Recalculer total et vitesse
        RecalculateTotal();
        // Speed is recomputed here as well, because the character count set during loading did not
        // trigger RecalculateVitesse.
        RecalculateVitesse();

        _logger.LogInformation("✅ Tous les D.S recalculés");
    }

    /// <summary>
    /// The toolkit generates a SaveCommand for this method. The bool result reports whether the
    /// test result was updated: false for a missing record, a false return from UpdateAsync or any
    /// caught exception.
    /// </summary>
    [RelayCommand]
    public async Task<bool> SaveAsync()
    {
        try
        {
            _logger.LogInformation("💾 Sauvegarde test BHK...");

            // Créer le TestData (modèle interne)
            var testData = new BhkTestData
            {
                Gender = Gender,
                SchoolGrade = SchoolGrade,
                Version = Version,

                Critere1_NB = Critere1_NB,
                Critere1_DS = Critere1_DS,
                Critere2_NB = Critere2_NB,
                Critere2_DS = Critere2_DS,
                Critere3_NB = Critere3_NB,
                Critere3_DS = Critere3_DS,
                Critere4_NB = Critere4_NB,
                Critere4_DS = Critere4_DS,
                Critere5_NB = Critere5_NB,
                Critere5_DS = Critere5_DS,
                Critere6_NB = Critere6_NB,
                Critere6_DS = Critere6_DS,
                Critere7_NB = Critere7_NB,
                Critere7_DS = Critere7_DS,
                Critere8_NB = Critere8_NB,
                Critere8_DS = Critere8_DS,
                Critere9_NB = Critere9_NB,
                Critere9_DS = Critere9_DS,
                Critere10_NB = Critere10_NB,
                Critere10_DS = Critere10_DS,
                Critere11_NB = Critere11_NB,
                Critere11_DS = Critere11_DS,
                Critere12_NB = Critere12_NB,
                Critere12_DS = Critere12_DS,
                Critere13_NB = Critere13_NB,
                Critere13_DS = Critere13_DS,

                CritereA_NB = CritereA_NB,
                CritereA_DS = CritereA_DS,
                CritereB_NB = CritereB_NB,
                CritereB_DS = CritereB_DS,
                CritereC_NB = CritereC_NB,
                CritereC_DS = CritereC_DS,
                CritereD_NB = CritereD_NB,
                CritereD_DS = CritereD_DS,
                CritereE_NB = CritereE_NB,
                CritereE_DS = CritereE_DS,
                CritereF_NB = CritereF_NB,
                CritereF_DS = CritereF_DS,
                CritereG_NB = CritereG_NB,
                CritereG_DS = CritereG_DS,
                CritereH_NB = CritereH_NB,
                CritereH_DS = CritereH_DS,
                CritereI_NB = CritereI_NB,
                CritereI_DS = CritereI_DS,

                Total_NB = Total_NB,
                Total_DS = Total_DS,
                QualiteInterpretation = QualiteInterpretation,

                NombreCaracteres = NombreCaracteres,
                Vitesse_DS = Vitesse_DS,
                MotsParMinute = MotsParMinute,
                VitesseInterpretation = VitesseInterpretation,

                PlacementTexte = PlacementTexte,
                EmpanVisuel = EmpanVisuel,
                EcritSurMemeLigne = EcritSurMemeLigne,
                TresGrandeMarge = TresGrandeMarge,
                NombreuxAllersRetours = NombreuxAllersRetours,
                NeRegardePasEcriture = NeRegardePasEcriture,
                PerduXFois = PerduXFois,
                LongTempsSeReprendre = LongTempsSeReprendre,
                SautMot = SautMot,
                SautLigne = SautLigne,
                VerbaliseEcriture = VerbaliseEcriture,

                AccentsNonFaits = AccentsNonFaits,
                OublisLettres = OublisLettres,
                OublisPonctuation = OublisPonctuation,
                OublisMajuscule = OublisMajuscule,
                OublisMots = OublisMots,
                TransformeMots = TransformeMots,
                RepetitionMots = RepetitionMots,
                InverseLettres = InverseLettres,

                NotesComplementaires = NotesComplementaires
            };

            // Générer le texte d'analyse
            var analysisText = GenerateAnalysisText(testData);

            // Charger le TestResult existant
            var testResult = await _testResultService.GetByIdAsync(_testResultId);
            // The record is fetched fresh rather than cached, so the update applies to the current
            // stored version. A missing record is logged and reported as false without throwing.
            if (testResult == null)
            {
                _logger.LogError("❌ TestResult {Id} introuvable", _testResultId);
                return false;
            }

            // Mettre à jour les données
            testResult.TestData = JsonSerializer.Serialize(testData);
            // A smaller JSON object keeping only the two D.S values and their interpretations,
            // separate from the full TestData payload.
            testResult.CalculatedScores = JsonSerializer.Serialize(new
            {
                TotalDS = testData.Total_DS,
                VitesseDS = testData.Vitesse_DS,
                QualiteInterpretation = testData.QualiteInterpretation,
                VitesseInterpretation = testData.VitesseInterpretation
            });
            testResult.GeneratedAnalysis = analysisText;
            // Both timestamps are set to UTC on every save, so re-saving a completed test moves
            // CompletedAt forward.
            testResult.CompletedAt = DateTime.UtcNow;
            testResult.UpdatedAt = DateTime.UtcNow;

            // Sauvegarder
            var success = await _testResultService.UpdateAsync(testResult);

            if (success)
            {
                _logger.LogInformation("✅ Test BHK sauvegardé avec succès");
            }
            else
            {
                _logger.LogError("❌ Échec sauvegarde test BHK");
            }

            // The service's result is passed through unchanged. The view model's state stays as it
            // is whether the save succeeded or not.
            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur sauvegarde test BHK");
            return false;
        }
    }

    /// <summary>
    /// Génère le texte d'analyse à partir des données du test
    /// </summary>
    private string GenerateAnalysisText(BhkTestData data)
    {
        // Builds the French report from the snapshot, not from live properties, so it matches
        // exactly what is serialized. Sections appear in a fixed order: quality, speed,
        // observations, copy errors, notes.
        var sb = new StringBuilder();

        sb.AppendLine($"BHK - ÉCHELLE D'ÉVALUATION RAPIDE DE L'ÉCRITURE ({data.Version})");
        sb.AppendLine();

        // Score total
        sb.AppendLine($"QUALITÉ DE L'ÉCRITURE :");
        sb.AppendLine($"Score total : {data.Total_NB} (D.S = {data.Total_DS:F2})");
        sb.AppendLine($"Interprétation : {data.QualiteInterpretation}");
        // A fixed reference text, written the same way whatever the computed values are.
        sb.AppendLine($"Référence : La moyenne se situe entre -1,3 DS et +1,3 DS");
        sb.AppendLine();

        // Vitesse
        sb.AppendLine($"VITESSE D'ÉCRITURE :");
        sb.AppendLine($"Caractères écrits : {data.NombreCaracteres} ({data.MotsParMinute:F2} mots/min)");
        sb.AppendLine($"D.S Vitesse : {data.Vitesse_DS:F2}");
        sb.AppendLine($"Interprétation : {data.VitesseInterpretation}");
        sb.AppendLine();

        // Observations
        sb.AppendLine("OBSERVATIONS CLINIQUES :");
        sb.AppendLine($"Placement du texte : {data.PlacementTexte}");
        sb.AppendLine($"Empan visuel : {data.EmpanVisuel}");

        // Each observation flag adds a bullet only when true. Placement and visual span are always
        // written, even at their defaults.
        if (data.EcritSurMemeLigne)
            sb.AppendLine("• Écrit tout sur la même ligne");
        if (data.TresGrandeMarge)
            sb.AppendLine("• Très grande marge à gauche");
        if (data.NombreuxAllersRetours)
            sb.AppendLine("• Nombreux allers-retours visuels");
        if (data.NeRegardePasEcriture)
            sb.AppendLine("• Ne regarde pas ce qu'il/elle écrit");
        if (data.PerduXFois > 0)
            sb.AppendLine($"• S'est perdu(e) {data.PerduXFois} fois");
        if (data.LongTempsSeReprendre)
            sb.AppendLine("• Met beaucoup de temps à se reprendre");
        if (data.SautMot)
            sb.AppendLine("• Sauts de mots observés");
        if (data.SautLigne)
            sb.AppendLine("• Sauts de lignes observés");
        if (data.VerbaliseEcriture)
            sb.AppendLine("• Verbalise pendant l'écriture");

        // Fautes
        var totalFautes = data.AccentsNonFaits + data.OublisLettres + data.OublisPonctuation +
                         data.OublisMajuscule + data.OublisMots + data.TransformeMots +
                         data.RepetitionMots + data.InverseLettres;

        // The whole copy-error section is omitted when every counter is zero. Otherwise only the
        // non-zero counters are listed: with two missing accents and one missing word, the header
        // reads "(3 au total)" followed by two items.
        if (totalFautes > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"FAUTES DE COPIE ({totalFautes} au total) :");
            if (data.AccentsNonFaits > 0) sb.AppendLine($"  - {data.AccentsNonFaits} accents non faits");
            if (data.OublisLettres > 0) sb.AppendLine($"  - {data.OublisLettres} oublis de lettres");
            if (data.OublisPonctuation > 0) sb.AppendLine($"  - {data.OublisPonctuation} oublis de ponctuation");
            if (data.OublisMajuscule > 0) sb.AppendLine($"  - {data.OublisMajuscule} oublis de majuscule");
            if (data.OublisMots > 0) sb.AppendLine($"  - {data.OublisMots} oublis de mots");
            if (data.TransformeMots > 0) sb.AppendLine($"  - {data.TransformeMots} mots transformés");
            if (data.RepetitionMots > 0) sb.AppendLine($"  - {data.RepetitionMots} répétitions de mots");
            if (data.InverseLettres > 0) sb.AppendLine($"  - {data.InverseLettres} inversions de lettres");
        }

        // Commentaires
        if (!string.IsNullOrWhiteSpace(data.NotesComplementaires))
        {
            // Notes that are empty or only whitespace produce no section; non-empty notes are
            // appended verbatim.
            sb.AppendLine();
            sb.AppendLine("NOTES COMPLÉMENTAIRES :");
            sb.AppendLine(data.NotesComplementaires);
        }

        // The text is returned and stored in GeneratedAnalysis by SaveAsync, not shown here.
        return sb.ToString();
    }
    
    /// <summary>
    /// Nettoie les valeurs invalides des ComboBox (type complet au lieu de simple string)
    /// </summary>
    private string CleanComboBoxValue(string value, string defaultValue)
    {
        // Si la valeur contient un type .NET ou est vide, retourner la valeur par défaut
        if (string.IsNullOrWhiteSpace(value) || 
            value.Contains("ComboBoxItem") || 
            value.Contains("Avalonia.Controls"))
        {
            // IsNullOrWhiteSpace is checked first, so a null value returns the default before
            // Contains can be called on it. For example, a stored "Avalonia.Controls.ComboBoxItem"
            // comes back as "Devant" for the placement field.
            _logger.LogWarning("⚠️ Valeur ComboBox invalide détectée : '{Value}', remplacement par '{Default}'", value, defaultValue);
            return defaultValue;
        }
        
        // Any other string is kept as stored, including values that are not among the combo's
        // options.
        return value;
    }
}
