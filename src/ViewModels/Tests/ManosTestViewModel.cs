/*
 * Loads a test result, its assessment and its patient in that order, builds the exercise tree for
 * the patient's school grade from the catalog, then overlays any saved JSON answers on that tree.
 * SaveAsync walks the same tree back into a ManosTestData object, serializes it and writes it onto
 * a freshly read copy of the test result. InitializeAsync has to run before a save, because it
 * sets _patientId, SchoolGrade and Gender, which the saved data copies. The exercise tree must
 * also exist before saved data is loaded, since loading only updates entries it can match by code,
 * category name and item text.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalrarix.Business.Manos;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Models.Tests;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace Jalrarix.ViewModels.Tests;

/// <summary>
/// ViewModel pour le test MAN.OS.
/// </summary>
public partial class ManosTestViewModel : ViewModelBase
{
    /// <summary>
    /// Injected services, each checked for null in the constructor; the load and the save both go
    /// through the test result service.
    /// </summary>
    private readonly ITestResultService _testResultService;
    private readonly IPatientService _patientService;
    private readonly IAssessmentService _assessmentService;
    private readonly ILogger<ManosTestViewModel> _logger;

    /// <summary>
    /// Fixed at construction, so InitializeAsync and SaveAsync always read and write the same
    /// record.
    /// </summary>
    private readonly Guid _testResultId;
    private bool _isLoading = false;
    /// <summary>
    /// Set only after all three lookups succeed; until then it stays Guid.Empty, and a save made in
    /// that state writes Guid.Empty as the patient id.
    /// </summary>
    private Guid _patientId;

    // ================================================================
    // PROPRIETES OBSERVABLES
    // ================================================================

    [ObservableProperty]
    private string _testTitle = string.Empty;

    [ObservableProperty]
    private string _patientName = string.Empty;

    /// <summary>
    /// Copied from the patient and used twice: to pick the exercise list from the catalog and to
    /// build the display title.
    /// </summary>
    [ObservableProperty]
    private SchoolGrade _schoolGrade;

    [ObservableProperty]
    private Gender _gender;

    /// <summary>
    /// Rebuilt by InitializeExercices, which clears it first, so calling initialization again
    /// replaces the exercises instead of adding to them.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ManosExerciceViewModel> _exercices = new();

    [ObservableProperty]
    private string _notesComplementaires = string.Empty;

    // ================================================================
    // CONSTRUCTEUR
    // ================================================================

    public ManosTestViewModel(
        ITestResultService testResultService,
        IPatientService patientService,
        IAssessmentService assessmentService,
        ILogger<ManosTestViewModel> logger,
        Guid testResultId)
    {
        _testResultService = testResultService ?? throw new ArgumentNullException(nameof(testResultService));
        _patientService = patientService ?? throw new ArgumentNullException(nameof(patientService));
        _assessmentService = assessmentService ?? throw new ArgumentNullException(nameof(assessmentService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        _testResultId = testResultId;
    }

    // ================================================================
    // INITIALISATION
    // ================================================================

    public async Task InitializeAsync()
    {
        _isLoading = true;

        try
        {
            _logger.LogInformation(
                "📋 Initialisation ManosTestViewModel - TestResultId={TestResultId}",
                _testResultId);

            // Charger le TestResult
            var testResult = await _testResultService.GetByIdAsync(_testResultId);
            // Each missing record throws; nothing on the view model has been assigned before this
            // chain finishes, so a failure leaves the previous state untouched.
            if (testResult == null)
                throw new InvalidOperationException($"TestResult introuvable : {_testResultId}");

            // Charger l'Assessment pour obtenir le PatientId
            var assessment = await _assessmentService.GetByIdAsync(testResult.AssessmentId);
            if (assessment == null)
                throw new InvalidOperationException($"Assessment introuvable : {testResult.AssessmentId}");

            // Charger les informations patient
            var patient = await _patientService.GetByIdAsync(assessment.PatientId);
            if (patient == null)
                throw new InvalidOperationException($"Patient introuvable : {assessment.PatientId}");

            // The patient id is taken from the assessment, the same value used for the lookup just
            // above.
            _patientId = assessment.PatientId;

            // Simplifier : on utilise directement le champ SchoolGrade du Patient (enum)
            SchoolGrade = patient.SchoolGrade;
            Gender = patient.Gender;

            // Mise a jour affichage
            PatientName = $"{patient.FirstName} {patient.LastName}";

            // Simple conversion en francais pour l'affichage
            var classeDisplay = GetSchoolGradeFrench(SchoolGrade);
            // For a patient in CE1 this gives "Test MAN.OS - CE1"; grades with no case in the
            // switch fall back to the enum name.
            TestTitle = $"Test MAN.OS - {classeDisplay}";

            // Initialiser les exercices
            InitializeExercices();

            // Charger les donnees existantes si presentes
            if (!string.IsNullOrWhiteSpace(testResult.TestData) && testResult.TestData != "{}")
            {
                // Skipped for null, blank or a literal "{}", so a new test keeps every exercise
                // NonEvalue with no item checked.
                LoadFromExistingData(testResult.TestData);
            }

            _logger.LogInformation(
                "✅ ManosTestViewModel initialise - {NbExercices} exercices",
                Exercices.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur initialisation ManosTestViewModel");
            // After logging, the exception is rethrown so the caller knows initialization failed.
            throw;
        }
        finally
        {
            _isLoading = false;
        }
    }

    private void InitializeExercices()
    {
        Exercices.Clear();

        var exercicesDefinitions = ManosExercicesCatalog.GetExercicesForGrade(SchoolGrade);

        foreach (var def in exercicesDefinitions)
        {
            var exerciceVM = new ManosExerciceViewModel
            {
                Code = def.Code,
                Outil = def.Outil,
                Description = def.Description,
                Resultat = ManosResultat.NonEvalue,
                Categories = new ObservableCollection<ManosCategorieViewModel>()
            };

            foreach (var cat in def.Categories)
            {
                var catVM = new ManosCategorieViewModel
                {
                    Nom = cat.Nom,
                    Items = new ObservableCollection<ManosItemViewModel>()
                };

                foreach (var item in cat.ItemsPossibles)
                {
                    // When an item has no conflict entry, TryGetValue leaves conflitItem null, and
                    // InitializeConflicts then attaches no handler to that item.
                    cat.Conflits.TryGetValue(item, out var conflitItem);

                    var itemVM = new ManosItemViewModel
                    {
                        Texte = item,
                        IsChecked = false,
                        ConflictItemName = conflitItem
                    };
                    // Every item is added before InitializeConflicts runs, because handlers are
                    // attached only to items already in the collection and the conflict lookup
                    // searches the same collection.
                    catVM.Items.Add(itemVM);
                }

                // Initialiser les conflits
                catVM.InitializeConflicts();

                exerciceVM.Categories.Add(catVM);
            }

            Exercices.Add(exerciceVM);
        }

        _logger.LogInformation(
            "📋 {NbExercices} exercices initialises pour {Classe}",
            Exercices.Count, SchoolGrade);
    }

    private void LoadFromExistingData(string jsonData)
    {
        try
        {
            // Malformed JSON throws here and is caught below, logged but not rethrown, so the view
            // keeps the catalog defaults or whatever was loaded before the error.
            var data = JsonSerializer.Deserialize<ManosTestData>(jsonData);
            if (data == null)
            {
                _logger.LogWarning("⚠️ Deserialisation ManosTestData retournee null");
                return;
            }

            NotesComplementaires = data.NotesComplementaires ?? string.Empty;

            // ✅ Les exercices sont déjà initialisés dans InitializeExercices()
            // On charge juste les valeurs sauvegardées
            foreach (var exerciceData in data.Exercices)
            {
                // Exercises are matched by code, so saved entries whose code is not in the current
                // grade's catalog are ignored.
                var exerciceVM = Exercices.FirstOrDefault(e => e.Code == exerciceData.ExerciceCode);
                if (exerciceVM != null)
                {
                    exerciceVM.Resultat = exerciceData.Resultat;

                    foreach (var obsData in exerciceData.Observations)
                    {
                        // Categories are matched by name and items by exact text; an entry with no
                        // match is skipped without a warning.
                        var catVM = exerciceVM.Categories.FirstOrDefault(c => c.Nom == obsData.Categorie);
                        if (catVM != null)
                        {
                            foreach (var itemCoche in obsData.ItemsCoches)
                            {
                                var itemVM = catVM.Items.FirstOrDefault(i => i.Texte == itemCoche);
                                if (itemVM != null)
                                {
                                    // Setting IsChecked fires the conflict handlers wired during
                                    // InitializeExercices, so checking an item here can uncheck
                                    // and disable its conflicting partner while the data loads.
                                    itemVM.IsChecked = true;
                                }
                            }
                        }
                    }
                }
            }

            _logger.LogInformation("✅ Donnees existantes chargees");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur chargement donnees existantes");
        }
    }

    // ================================================================
    // COMMANDES
    // ================================================================

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            _logger.LogInformation(
                "💾 Enregistrement MAN.OS - TestResultId={TestResultId}",
                _testResultId);

            // Only checked item texts are stored, and categories with nothing checked are dropped.
            // For example, an exercise with one checked item in one category out of three saves a
            // single observation, and an exercise with nothing checked saves an empty list.
            var data = new ManosTestData
            {
                PatientId = _patientId,
                SchoolGrade = SchoolGrade,
                Gender = Gender,
                NotesComplementaires = NotesComplementaires,
                Exercices = Exercices.Select(e => new ManosExerciceResult
                {
                    ExerciceCode = e.Code,
                    Outil = e.Outil,
                    Description = e.Description,
                    Resultat = e.Resultat,
                    Observations = e.Categories
                        .Select(c => new ManosObservation
                        {
                            Categorie = c.Nom,
                            ItemsCoches = c.Items.Where(i => i.IsChecked).Select(i => i.Texte).ToList()
                        })
                        .Where(o => o.ItemsCoches.Count > 0)
                        .ToList()
                }).ToList()
            };

            var jsonData = JsonSerializer.Serialize(data, new JsonSerializerOptions
            {
                WriteIndented = false
            });

            // The record is read again before the update so that its fields other than TestData,
            // CompletedAt and UpdatedAt keep their stored values.
            var testResult = await _testResultService.GetByIdAsync(_testResultId);
            if (testResult == null)
                throw new InvalidOperationException($"TestResult introuvable : {_testResultId}");

            testResult.TestData = jsonData;
            // CompletedAt is stamped on every save, not only the first one, so it always holds the
            // time of the latest save.
            testResult.CompletedAt = DateTime.UtcNow;
            testResult.UpdatedAt = DateTime.UtcNow;

            var success = await _testResultService.UpdateAsync(testResult);

            // A false result from UpdateAsync is only logged; unlike an exception, it does not
            // reach the caller.
            if (success)
            {
                _logger.LogInformation("✅ MAN.OS enregistre avec succes");
            }
            else
            {
                _logger.LogError("❌ Echec enregistrement MAN.OS");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur enregistrement MAN.OS");
            throw;
        }
    }

    /// <summary>
    /// Traduction manuelle claire des grades scolaires en français pour l'affichage.
    /// </summary>
    private static string GetSchoolGradeFrench(SchoolGrade grade)
    {
        // Only the display text is mapped here, while the catalog lookup uses the enum value
        // itself; any grade without a case shows its enum name.
        return grade switch
        {
            SchoolGrade.GrandeSection => "Grande Section",
            SchoolGrade.CP => "CP",
            SchoolGrade.CE1 => "CE1",
            SchoolGrade.CE2 => "CE2",
            SchoolGrade.CM1 => "CM1",
            SchoolGrade.CM2 => "CM2",
            SchoolGrade.Sixieme => "Sixieme",
            SchoolGrade.Cinquieme => "Cinquieme",
            SchoolGrade.Quatrieme => "Quatrieme",
            SchoolGrade.Troisieme => "Troisieme",
            SchoolGrade.Seconde => "Seconde",
            SchoolGrade.Premiere => "Premiere",
            SchoolGrade.Terminale => "Terminale",
            _ => grade.ToString()
        };
    }
}
