/*
 * Loads one stored Barrage des H test result, follows it to its assessment and then to the patient
 * to fill the header, restores any saved answers from JSON, and derives the percentage, D.S.
 * values and interpretations through the injected calculator. InitializeAsync must run first: it
 * sets the grade the calculator depends on. While _isLoading is set, the change handlers are
 * muted, so recalculation runs once at the end. After that, editing the H count or the duration
 * recalculates through the generated change hooks. SaveAsync packs every field into a
 * BarrageDesHTestData, serializes it to compact JSON and writes it back onto the same test result
 * with fresh timestamps.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Jalrarix.Business.BarrageDesH;
using Jalrarix.Services.Interfaces;
using Jalrarix.Models.Domain;
using Jalrarix.Models.Tests;
using Jalrarix.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Text.Json;

namespace Jalrarix.ViewModels.Tests;

/// <summary>
/// ViewModel pour le test Barrage des H.
/// </summary>
public partial class BarrageDesHTestViewModel : ViewModelBase
{
    #region Dependencies (readonly)

    private readonly ITestResultService _testResultService;
    private readonly IPatientService _patientService;
    /// <summary>
    /// Used only to resolve the assessment of the test result, which is the sole source of the
    /// patient id.
    /// </summary>
    private readonly IAssessmentService _assessmentService;
    /// <summary>
    /// Returns a (ds, interpretation) tuple for a score or a duration, both depending on
    /// SchoolGrade.
    /// </summary>
    private readonly BarrageDesHCalculator _calculator;
    private readonly ILogger<BarrageDesHTestViewModel> _logger;
    /// <summary>
    /// Fixed at construction; both loading and saving read and write the record with this id.
    /// </summary>
    private readonly Guid _testResultId;

    #endregion

    #region State Flags

    /// <summary>
    /// True only while InitializeAsync runs, so the property assignments made during loading do not
    /// each trigger a recalculation.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Filled from the assessment during InitializeAsync and written into the saved JSON; it keeps
    /// its default value if SaveAsync runs before initialization.
    /// </summary>
    private Guid _patientId;

    #endregion

    #region Observable Properties

    /// <summary>Titre du test affiché dans le header.</summary>
    [ObservableProperty]
    private string _testTitle = string.Empty;

    /// <summary>Nom du patient affiché dans le header.</summary>
    [ObservableProperty]
    private string _patientName = string.Empty;

    /// <summary>Niveau scolaire du patient.</summary>
    [ObservableProperty]
    private SchoolGrade _schoolGrade;

    /// <summary>Genre du patient.</summary>
    [ObservableProperty]
    private Gender _gender;

    // ── Résultats test ──

    /// <summary>Nombre de H correctement barrés (sur 34).</summary>
    [ObservableProperty]
    private int _nombreHBarres;

    /// <summary>Durée en secondes.</summary>
    [ObservableProperty]
    private int _dureeSecondes;

    /// <summary>Pourcentage correct (auto-computed, lecture seule).</summary>
    [ObservableProperty]
    private double _percentageCorrect;

    /// <summary>D.S. score (auto-computed, lecture seule).</summary>
    [ObservableProperty]
    private double _dSScore;

    /// <summary>Interprétation score (auto-computed, lecture seule).</summary>
    [ObservableProperty]
    private string _interpretationScore = string.Empty;

    /// <summary>D.S. temps (auto-computed, lecture seule).</summary>
    [ObservableProperty]
    private double _dSTemps;

    /// <summary>Interprétation temps (auto-computed, lecture seule).</summary>
    [ObservableProperty]
    private string _interpretationTemps = string.Empty;

    // ── Stratégie ──

    /// <summary>Stratégie visuelle observée.</summary>
    [ObservableProperty]
    private string _strategieVisuelle = string.Empty;

    /// <summary>S'il y a changement de stratégie au milieu.</summary>
    [ObservableProperty]
    private bool _changementStrategie;

    /// <summary>Stratégie après changement.</summary>
    [ObservableProperty]
    private string _strategieApresChangement = string.Empty;

    // ── Observations ──

    /// <summary>Position 3×3 du premier pointage.</summary>
    [ObservableProperty]
    private Position3x3 _premierPointage;

    /// <summary>Y a-t-il erreur sur d'autres lettres que H.</summary>
    [ObservableProperty]
    private bool _erreurAutresLettresBarre;

    /// <summary>Notes complémentaires libres.</summary>
    [ObservableProperty]
    private string _notesComplementaires = string.Empty;

    #endregion

    #region Commands

    /// <summary>
    /// The toolkit generates an async SaveCommand from this method. It stores the derived scores as
    /// they currently stand, yet LoadFromExistingData ignores them and recomputes from the count
    /// and duration.
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        // Sauvegarder le résultat du test Barrage des H
        try
        {
            // The payload always records ClassAdjustmentApplied as false with an empty reason,
            // whatever the grade.
            _logger.LogInformation(
                "💾 Enregistrement Barrage des H - TestResultId={TestResultId}",
                _testResultId
            );

            // 1. Préparer les données du test
            var testData = new BarrageDesHTestData
            {
                PatientId = _patientId,
                SchoolGrade = SchoolGrade,
                Gender = Gender,
                ClassAdjustmentApplied = false,
                ClassAdjustmentReason = "",

                NombreHBarres = NombreHBarres,
                DureeSecondes = DureeSecondes,
                PercentageCorrect = PercentageCorrect,
                DSScore = DSScore,
                InterpretationScore = InterpretationScore,

                DSTemps = DSTemps,
                InterpretationTemps = InterpretationTemps,

                StrategieVisuelle = StrategieVisuelle,

                ChangementStrategie = ChangementStrategie,
                StrategieApresChangement = StrategieApresChangement,

                PremierPointage = PremierPointage,
                ErreurAutresLettresBarre = ErreurAutresLettresBarre,

                NotesComplementaires = NotesComplementaires
            };

            // 2. Sérialiser en JSON
            var json = System.Text.Json.JsonSerializer.Serialize(testData, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = false
            });

            // 3. Mettre à jour TestResult
            var testResult = await _testResultService.GetByIdAsync(_testResultId);
            // A missing record aborts the save by throwing; the catch below logs it and rethrows
            // it to the command.
            if (testResult == null)
                throw new InvalidOperationException($"TestResult introuvable : {_testResultId}");

            // The new JSON replaces the previous TestData entirely; nothing from the earlier
            // content is merged.
            testResult.TestData = json;
            // Set on every save, so saving again moves the completion time forward.
            testResult.CompletedAt = DateTime.UtcNow;
            testResult.UpdatedAt = DateTime.UtcNow;

            // A false result only logs an error, and the method then returns normally without
            // throwing.
            var updateSuccess = await _testResultService.UpdateAsync(testResult);

            if (updateSuccess)
            {
                _logger.LogInformation("✅ Barrage des H enregistré avec succès");
            }
            else
            {
                _logger.LogError("❌ Échec enregistrement Barrage des H");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur enregistrement Barrage des H");
            // Rethrowing with a bare throw keeps the original stack trace for the caller.
            throw;
        }
    }

    #endregion

    #region Constructor

    /// <summary>
    /// Each service is required and a null one throws at once; testResultId is stored without any
    /// check.
    /// </summary>
    public BarrageDesHTestViewModel(
        ITestResultService testResultService,
        IPatientService patientService,
        IAssessmentService assessmentService,
        BarrageDesHCalculator calculator,
        ILogger<BarrageDesHTestViewModel> logger,
        Guid testResultId)
    {
        _testResultService = testResultService ?? throw new ArgumentNullException(nameof(testResultService));
        _patientService = patientService ?? throw new ArgumentNullException(nameof(patientService));
        _assessmentService = assessmentService ?? throw new ArgumentNullException(nameof(assessmentService));
        _calculator = calculator ?? throw new ArgumentNullException(nameof(calculator));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _testResultId = testResultId;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Charge les données du test depuis la DB, charge le patient, et initialise
    /// les propriétés avec des valeurs par défaut.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Set before the try, so the finally block clears it even when a lookup throws.
        _isLoading = true;
        try
        {
            _logger.LogInformation(
                "📋 Initialisation BarrageDesHTestViewModel - TestResultId={TestResultId}",
                _testResultId
            );

            // 1. Charger TestResult
            var testResult = await _testResultService.GetByIdAsync(_testResultId);
            // Each missing link in the chain, from test result to assessment to patient, stops
            // initialization with an exception that is logged and rethrown.
            if (testResult == null)
                throw new InvalidOperationException($"TestResult introuvable : {_testResultId}");

            // 2. Charger Assessment
            var assessment = await _assessmentService.GetByIdAsync(testResult.AssessmentId);
            if (assessment == null)
                throw new InvalidOperationException($"Assessment introuvable : {testResult.AssessmentId}");

            // 3. Charger Patient
            var patient = await _patientService.GetByIdAsync(assessment.PatientId);
            if (patient == null)
                throw new InvalidOperationException($"Patient introuvable : {assessment.PatientId}");

            // 4. Préremplir depuis Patient
            _patientId = assessment.PatientId;
            // SchoolGrade must be set before the data is loaded and recalculated, because both
            // calculator calls read it.
            SchoolGrade = patient.SchoolGrade;
            Gender = patient.Gender;
            PatientName = $"{patient.FirstName} {patient.LastName}";

            // 5. Titre avec indication adaptation CM2
            string classFrench = GetSchoolGradeFrench(SchoolGrade);
            // True for any grade outside the six supported ones. For example, Sixieme gives the
            // title "Test Barrage des H - Sixième (Adapté CM2)".
            bool isAdapted = IsGradeAdaptedToCM2(SchoolGrade);
            TestTitle = isAdapted
                ? $"Test Barrage des H - {classFrench} (Adapté CM2)"
                : $"Test Barrage des H - {classFrench}";

            // 6. Valider grade supporté
            ValidateSchoolGrade();

            // 7. Charger TestData existant OU défauts
            if (!string.IsNullOrWhiteSpace(testResult.TestData) && testResult.TestData != "{}")
            {
                // A whitespace-only or "{}" TestData counts as never saved and takes the default
                // branch instead.
                LoadFromExistingData(testResult.TestData);
            }
            else
            {
                // Only the count and the duration get defaults; the other fields keep the values
                // they already hold.
                NombreHBarres = 0;
                DureeSecondes = 180; // Durée standard 180s
            }

            // 8. Recalculs
            RecalculateScore();
            // Both recalculations are called explicitly here because the change handlers stay
            // muted while _isLoading is true.
            RecalculateTime();

            _logger.LogInformation("✅ BarrageDesHTestViewModel initialisé");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur initialisation BarrageDesHTestViewModel");
            throw;
        }
        finally
        {
            // From here on, edits to the count or the duration recalculate automatically.
            _isLoading = false;
        }
    }

    #endregion

    #region Private Helpers

    /// <summary>
    /// An unsupported grade only produces a warning and loading continues. This list must stay in
    /// step with the one in IsGradeAdaptedToCM2, which marks the same grades as CM2-adapted.
    /// </summary>
    private void ValidateSchoolGrade()
    {
        var supportedGrades = new[]
        {
            SchoolGrade.GrandeSection, SchoolGrade.CP, SchoolGrade.CE1,
            SchoolGrade.CE2, SchoolGrade.CM1, SchoolGrade.CM2
        };

        if (!Array.Exists(supportedGrades, g => g == SchoolGrade))
        {
            _logger.LogWarning(
                "⚠️ Classe non supportée pour Barrage des H : {Classe}",
                SchoolGrade
            );
        }
    }

    private void LoadFromExistingData(string jsonData)
    {
        // Désérialiser JSON pour charger les données existantes
        try
        {
            // Null options mean the System.Text.Json defaults, which use the same property names
            // SaveAsync writes, so saved data reads back field for field.
            var testData = System.Text.Json.JsonSerializer.Deserialize<BarrageDesHTestData>(
                jsonData,
                (System.Text.Json.JsonSerializerOptions?)null
            );

            // A JSON literal null deserializes to null; the fields are then left untouched.
            if (testData == null)
            {
                _logger.LogWarning("⚠️ Désérialisation TestData retournée null");
                return;
            }

            // Charger les propriétés
            NombreHBarres = testData.NombreHBarres;
            DureeSecondes = testData.DureeSecondes;
            StrategieVisuelle = testData.StrategieVisuelle;
            ChangementStrategie = testData.ChangementStrategie;
            StrategieApresChangement = testData.StrategieApresChangement;
            PremierPointage = testData.PremierPointage;
            ErreurAutresLettresBarre = testData.ErreurAutresLettresBarre;
            // A missing or null notes value falls back to an empty string.
            NotesComplementaires = testData.NotesComplementaires ?? string.Empty;

            _logger.LogInformation("✅ Données existantes chargées");
        }
        catch (Exception ex)
        {
            // The exception is swallowed. If deserialization fails, the fields keep their prior
            // values; on a fresh instance the duration stays 0 rather than the 180 default.
            _logger.LogError(ex, "❌ Erreur chargement données existantes");
            // Continuer sans données pré-remplies en cas d'erreur
        }
    }

    /// <summary>
    /// The percentage is computed locally against 34 targets. For example, 17 gives 50, and 30
    /// gives 88.235…, rounded to 88.24.
    /// </summary>
    private void RecalculateScore()
    {
        // A count of zero or below skips the calculator and clears the score outputs.
        if (NombreHBarres > 0)
        {
            try
            {
                // Calculer score D.S. avec le calculator (retourne tuple)
                var result = _calculator.CalculateScore(NombreHBarres, SchoolGrade);

                // Extraire les propriétés du tuple
                double ds = result.ds;
                string interpretation = result.interpretation;

                // Calculer percentage localement
                double percentage = Math.Round((NombreHBarres / 34.0) * 100, 2);

                // Assigner aux propriétés observables
                PercentageCorrect = percentage;
                DSScore = Math.Round(ds, 2);
                InterpretationScore = interpretation;

                _logger.LogDebug(
                    "📊 D.S. Score recalculé : {NombreH}/34 → DS={DS:F2} ({Interp})",
                    NombreHBarres, DSScore, InterpretationScore
                );
            }
            catch (Exception ex)
            {
                // On a calculator failure the previous percentage, D.S. and interpretation values
                // stay as they were.
                _logger.LogError(ex, "❌ Erreur recalcul D.S. Score");
            }
        }
        else
        {
            // Valeurs par défaut quand pas de résultats
            PercentageCorrect = 0;
            DSScore = 0;
            InterpretationScore = string.Empty;
        }
    }

    private void RecalculateTime()
    {
        // A duration of zero or below skips the calculator and clears the time outputs.
        if (DureeSecondes > 0)
        {
            try
            {
                // Calculer temps D.S. avec le calculator (retourne tuple)
                var result = _calculator.CalculateTime(DureeSecondes, SchoolGrade);

                // Extraire les propriétés du tuple
                double ds = result.ds;
                string interpretation = result.interpretation;

                // Assigner aux propriétés observables
                DSTemps = Math.Round(ds, 2);
                InterpretationTemps = interpretation;

                _logger.LogDebug(
                    "📊 D.S. Temps recalculé : {Duree}s → DS={DS:F2} ({Interp})",
                    DureeSecondes, DSTemps, InterpretationTemps
                );
            }
            catch (Exception ex)
            {
                // On failure DSTemps and InterpretationTemps keep their previous values.
                _logger.LogError(ex, "❌ Erreur recalcul D.S. Temps");
            }
        }
        else
        {
            // Valeurs par défaut quand pas de temps
            DSTemps = 0;
            InterpretationTemps = string.Empty;
        }
    }

    #endregion

    #region Property Change Handlers

    /// <summary>
    /// The generated setter calls this only when the value actually changes. Changing SchoolGrade
    /// alone triggers no recalculation.
    /// </summary>
    partial void OnNombreHBarresChanged(int value)
    {
        if (!_isLoading)
            RecalculateScore();
    }

    partial void OnDureeSecondesChanged(int value)
    {
        if (!_isLoading)
            RecalculateTime();
    }

    #endregion

    #region Static Helpers

    /// <summary>
    /// Les classes au-delà du CM2 passent le test avec les normes CM2.
    /// </summary>
    private static bool IsGradeAdaptedToCM2(SchoolGrade grade)
    {
        var supported = new[]
        {
            SchoolGrade.GrandeSection, SchoolGrade.CP, SchoolGrade.CE1,
            SchoolGrade.CE2, SchoolGrade.CM1, SchoolGrade.CM2
        };
        // Returns true for every grade not in the list, including any enum value with no French
        // label below.
        return !Array.Exists(supported, g => g == grade);
    }

    private static string GetSchoolGradeFrench(SchoolGrade grade)
    {
        // Grades without an explicit arm fall back to the enum member's name.
        return grade switch
        {
            SchoolGrade.GrandeSection => "Grande Section",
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

    #endregion
}
