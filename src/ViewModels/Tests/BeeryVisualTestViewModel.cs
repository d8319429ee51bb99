/*
 * Loads a Beery visual test result, follows it to its assessment and then to the patient, and
 * shows the patient's age alongside scores computed by BeeryVisualCalculator. InitializeAsync must
 * run before the view is used: it fills the properties, restores any saved inputs from the stored
 * JSON, and then recalculates once. After that, each change to RawScore recalculates the derived
 * values through OnRawScoreChanged. The generated SaveCommand serializes the current inputs and
 * derived values back into the same TestResult record.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Jalrarix.Business.BeeryVisual;
using Jalrarix.Models.Domain;
using Jalrarix.Models.Tests;
using Jalrarix.Services.Interfaces;

namespace Jalrarix.ViewModels.Tests;

/// <summary>
/// ViewModel pour le test Beery Visual (VMI-4)
/// Récupère les données démographiques via TestResultId → Assessment → Patient
/// </summary>
public partial class BeeryVisualTestViewModel : ViewModelBase
{
    private readonly ITestResultService _testResultService;
    private readonly IPatientService _patientService;
    private readonly IAssessmentService _assessmentService;
    private readonly BeeryVisualCalculator _calculator;
    private readonly ILogger<BeeryVisualTestViewModel> _logger;
    /// <summary>
    /// Set once at construction and used by both loading and saving; it is a value type, so the
    /// null checks above do not cover it.
    /// </summary>
    private readonly Guid _testResultId;

    /// <summary>
    /// True only while InitializeAsync runs, so that setting RawScore during loading does not
    /// trigger a recalculation before the age is known.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Stays Guid.Empty until InitializeAsync has found the patient; SaveAsync writes it into the
    /// JSON as it stands.
    /// </summary>
    private Guid _patientId;

    /// <summary>
    /// Titre du test
    /// </summary>
    [ObservableProperty]
    private string _testTitle = "Test Beery Visual - Perception visuelle";

    /// <summary>
    /// Nom du patient
    /// </summary>
    [ObservableProperty]
    private string _patientName = string.Empty;

    /// <summary>
    /// Âge du patient en années
    /// </summary>
    [ObservableProperty]
    private int _patientAgeYears;

    /// <summary>
    /// Âge du patient en mois
    /// </summary>
    [ObservableProperty]
    private int _patientAgeMonths;

    /// <summary>
    /// Âge formaté pour affichage
    /// </summary>
    [ObservableProperty]
    private string _patientAgeFormatted = string.Empty;

    /// <summary>
    /// Avertissement si l'âge est hors plage
    /// </summary>
    [ObservableProperty]
    private string? _ageWarning;

    /// <summary>
    /// Score brut (0-30)
    /// </summary>
    [ObservableProperty]
    private int _rawScore;

    /// <summary>
    /// Score standardisé
    /// </summary>
    [ObservableProperty]
    private double _standardScore;

    /// <summary>
    /// Interprétation qualitative
    /// </summary>
    [ObservableProperty]
    private string _interpretation = string.Empty;

    /// <summary>
    /// Âge équivalent en années
    /// </summary>
    [ObservableProperty]
    private int _equivalentAgeYears;

    /// <summary>
    /// Âge équivalent en mois
    /// </summary>
    [ObservableProperty]
    private int _equivalentAgeMonths;

    /// <summary>
    /// Âge équivalent formaté pour affichage
    /// </summary>
    [ObservableProperty]
    private string _equivalentAgeFormatted = string.Empty;

    /// <summary>
    /// Erreur orientation
    /// </summary>
    [ObservableProperty]
    private bool _erreurOrientation;

    /// <summary>
    /// Erreur complétion image
    /// </summary>
    [ObservableProperty]
    private bool _erreurCompletionImage;

    /// <summary>
    /// Erreur proportion
    /// </summary>
    [ObservableProperty]
    private bool _erreurProportion;

    /// <summary>
    /// Interprétation clinique libre du praticien
    /// </summary>
    [ObservableProperty]
    private string _interpretationPraticien = string.Empty;

    /// <summary>
    /// Constructeur avec injection de dépendances
    /// </summary>
    public BeeryVisualTestViewModel(
        ITestResultService testResultService,
        IPatientService patientService,
        IAssessmentService assessmentService,
        BeeryVisualCalculator calculator,
        ILogger<BeeryVisualTestViewModel> logger,
        Guid testResultId)
    {
        _testResultService = testResultService ?? throw new ArgumentNullException(nameof(testResultService));
        _patientService = patientService ?? throw new ArgumentNullException(nameof(patientService));
        _assessmentService = assessmentService ?? throw new ArgumentNullException(nameof(assessmentService));
        _calculator = calculator ?? throw new ArgumentNullException(nameof(calculator));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _testResultId = testResultId;
    }

    /// <summary>
    /// Initialise le ViewModel avec les données existantes
    /// </summary>
    public async Task InitializeAsync()
    {
        // Set before any property is assigned, so the RawScore writes at the load or reset steps
        // return early in OnRawScoreChanged.
        _isLoading = true;

        try
        {
            _logger.LogInformation("📋 Initialisation BeeryVisualTestViewModel - TestResultId={TestResultId}", _testResultId);

            // 1. Charger TestResult
            var testResult = await _testResultService.GetByIdAsync(_testResultId);
            // A missing record stops initialization with an exception; the catch below logs it and
            // rethrows it to the caller.
            if (testResult == null)
            {
                throw new InvalidOperationException($"TestResult introuvable : {_testResultId}");
            }

            // 2. Charger Assessment pour récupérer PatientId
            var assessment = await _assessmentService.GetByIdAsync(testResult.AssessmentId);
            if (assessment == null)
            {
                throw new InvalidOperationException($"Assessment introuvable : {testResult.AssessmentId}");
            }

            // 3. Charger Patient
            var patient = await _patientService.GetByIdAsync(assessment.PatientId);
            if (patient == null)
            {
                throw new InvalidOperationException($"Patient introuvable : {assessment.PatientId}");
            }
            // Stored only once the patient lookup has succeeded, so a failed load leaves it empty.
            _patientId = assessment.PatientId;

            // 4. Données patient
            PatientName = $"{patient.FirstName} {patient.LastName}";
            // Must come before the age warning and RecalculateAll, because both read
            // PatientAgeYears and PatientAgeMonths.
            CalculatePatientAge(patient.DateOfBirth);

            // 5. Vérifier si l'âge est dans la plage Beery Visual
            AgeWarning = _calculator.GetAgeWarning(PatientAgeYears, PatientAgeMonths);

            // 6. Charger données existantes si présentes
            if (!string.IsNullOrWhiteSpace(testResult.TestData) && testResult.TestData != "{}")
            {
                // An empty or "{}" payload counts as no saved data. Parse errors are caught inside
                // LoadFromExistingData, so a bad payload leaves the defaults in place.
                LoadFromExistingData(testResult.TestData);
            }
            else
            {
                // While _isLoading is true this triggers no recalculation; the explicit call below
                // computes the values once.
                RawScore = 0;
            }

            // 7. Calculer
            RecalculateAll();

            _logger.LogInformation("✅ BeeryVisualTestViewModel initialisé");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur initialisation BeeryVisualTestViewModel");
            // The bare throw keeps the original stack trace, and the caller must handle the
            // failure.
            throw;
        }
        finally
        {
            // Reset even after a failure, so later score edits still recalculate.
            _isLoading = false;
        }
    }

    /// <summary>
    /// Calcule l'âge du patient en années et mois
    /// </summary>
    private void CalculatePatientAge(DateTime birthDate)
    {
        // Example: born on day 15 of month 5, today is day 10 of month 3, six calendar years
        // later. That gives years=6, months=-2, then -3 because day 10 is before day 15, then
        // years=5, months=9.
        var today = DateTime.Today;
        int years = today.Year - birthDate.Year;
        int months = today.Month - birthDate.Month;

        // If the birthday's day of the month has not yet come, the current month is not yet
        // complete and is not counted.
        if (today.Day < birthDate.Day)
        {
            months--;
        }

        if (months < 0)
        {
            years--;
            months += 12;
        }

        PatientAgeYears = years;
        PatientAgeMonths = months;

        // Formater l'âge pour affichage
        PatientAgeFormatted = months == 0 ? $"{years} ans" : $"{years} ans et {months} mois";

        _logger.LogInformation("👤 Âge patient calculé : {Age}", PatientAgeFormatted);
    }

    /// <summary>
    /// Charge les données depuis JSON existant
    /// </summary>
    private void LoadFromExistingData(string jsonData)
    {
        try
        {
            // Default serializer options are used, matching those SaveAsync writes with, so
            // property names round-trip.
            var data = JsonSerializer.Deserialize<BeeryVisualTestData>(jsonData);

            // A JSON literal null gives a null object; in that case the fields keep their current
            // values.
            if (data == null)
            {
                _logger.LogWarning("⚠️ Désérialisation TestData retournée null");
                return;
            }

            // Only the inputs are restored; saved derived values such as StandardScore are ignored
            // and recomputed by RecalculateAll.
            RawScore = data.RawScore;
            ErreurOrientation = data.ErreurOrientation;
            ErreurCompletionImage = data.ErreurCompletionImage;
            ErreurProportion = data.ErreurProportion;
            InterpretationPraticien = data.InterpretationPraticien ?? string.Empty;

            _logger.LogInformation("✅ Données existantes Beery Visual chargées");
        }
        catch (Exception ex)
        {
            // The error is swallowed, so initialization goes on with whatever values are already
            // set.
            _logger.LogError(ex, "❌ Erreur chargement données existantes Beery Visual");
        }
    }

    /// <summary>
    /// Recalcule score standardisé, interprétation et âge équivalent
    /// </summary>
    private void RecalculateAll()
    {
        try
        {
            // 1. Score standardisé
            var (ds, interpretation) = _calculator.CalculateStandardScore(RawScore, PatientAgeYears, PatientAgeMonths);
            // Math.Round uses banker's rounding by default, so 84.5 becomes 84 and 85.5 becomes
            // 86.
            StandardScore = Math.Round(ds, 0);
            Interpretation = interpretation;

            // 2. Âge équivalent
            var (ageYears, ageMonths, ageFormatted) = _calculator.CalculateEquivalentAge(RawScore);
            EquivalentAgeYears = ageYears;
            EquivalentAgeMonths = ageMonths;
            EquivalentAgeFormatted = ageFormatted;

            _logger.LogDebug("📊 Beery Visual recalculé : Score={Score}/30 → DS={DS} ({Interp}), ÂgeÉquiv={AgeEquiv}", 
                RawScore, StandardScore, Interpretation, EquivalentAgeFormatted);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur recalcul Beery Visual");
            // On failure only these two fields are marked. StandardScore and the equivalent-age
            // numbers may keep their earlier values or hold ones set before the exception.
            Interpretation = "Erreur de calcul";
            EquivalentAgeFormatted = "Erreur";
        }
    }

    /// <summary>
    /// Méthode appelée automatiquement quand RawScore change
    /// </summary>
    partial void OnRawScoreChanged(int value)
    {
        // The generated setter calls this hook only when the value actually changes.
        if (_isLoading)
        {
            return;
        }

        RecalculateAll();
    }

    /// <summary>
    /// Enregistre les données
    /// </summary>
    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            _logger.LogInformation("💾 Enregistrement Beery Visual - TestResultId={TestResultId}", _testResultId);

            // The snapshot holds both inputs and derived values, so the JSON holds the displayed
            // results as well as what is needed to rebuild them.
            var data = new BeeryVisualTestData
            {
                PatientId = _patientId,
                PatientAgeYears = PatientAgeYears,
                PatientAgeMonths = PatientAgeMonths,
                RawScore = RawScore,
                StandardScore = StandardScore,
                Interpretation = Interpretation,
                EquivalentAgeYears = EquivalentAgeYears,
                EquivalentAgeMonths = EquivalentAgeMonths,
                EquivalentAgeFormatted = EquivalentAgeFormatted,
                ErreurOrientation = ErreurOrientation,
                ErreurCompletionImage = ErreurCompletionImage,
                ErreurProportion = ErreurProportion,
                InterpretationPraticien = InterpretationPraticien
            };

            var jsonData = JsonSerializer.Serialize(data, new JsonSerializerOptions
            {
                WriteIndented = false
            });

            // The record is fetched again rather than kept from initialization, so the update is
            // based on the stored state at save time.
            var testResult = await _testResultService.GetByIdAsync(_testResultId);
            if (testResult == null)
            {
                throw new InvalidOperationException($"TestResult introuvable : {_testResultId}");
            }

            testResult.TestData = jsonData;
            // Overwritten on every save, so it records the last save rather than the first
            // completion.
            testResult.CompletedAt = DateTime.UtcNow;
            testResult.UpdatedAt = DateTime.UtcNow;

            // A false result is only logged. No exception is raised, so the caller cannot tell
            // this failure apart from a successful save.
            var success = await _testResultService.UpdateAsync(testResult);

            if (success)
            {
                _logger.LogInformation("✅ Beery Visual enregistré avec succès");
            }
            else
            {
                _logger.LogError("❌ Échec enregistrement Beery Visual");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur enregistrement Beery Visual");
            // Unlike a false result from UpdateAsync, exceptions reach the caller of the command.
            throw;
        }
    }
}
