/*
 * Edits an MCRO test as a list of activity view models, keeps live average performance and
 * satisfaction scores, and saves the result onto an existing test record. Activities come either
 * from saved data or as five blank defaults. Each activity's PropertyChanged and the collection's
 * CollectionChanged both feed CalculateAverages, so the averages follow every edit. The add
 * command refuses to go beyond ten activities and the remove command refuses to go below one.
 * SaveAsync rebuilds an MCROTestData model, lets it compute the averages, builds a French text
 * report, and writes the serialized data, scores and report onto the TestResult fetched by the
 * stored id.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Jalrarix.Models.Domain;
using Jalrarix.Models.Tests;
using Jalrarix.Services.Interfaces;

namespace Jalrarix.ViewModels.Tests;

/// <summary>
/// ViewModel pour le test MCRO (Mesure Canadienne du Rendement Occupationnel).
/// </summary>
public partial class MCROTestViewModel : ViewModelBase
{
    /// <summary>
    /// Source and sink of the TestResult record: SaveAsync reads it by _testResultId and writes it
    /// back.
    /// </summary>
    private readonly ITestResultService _testResultService;
    private readonly ILogger<MCROTestViewModel> _logger;
    /// <summary>
    /// Id of the TestResult that SaveAsync loads and updates; fixed at construction.
    /// </summary>
    private readonly Guid _testResultId;
    
    /// <summary>
    /// The constructor hooks CollectionChanged on the collection instance present at construction.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<MCROActivityViewModel> _activities = new();
    
    /// <summary>
    /// Mean of the activities' Rendement values, rounded to two decimals, or 0 when the list is
    /// empty; SaveAsync overwrites it with the model's value.
    /// </summary>
    [ObservableProperty]
    private double _averageRendement;
    
    [ObservableProperty]
    private double _averageSatisfaction;
    
    [ObservableProperty]
    private string _notes = string.Empty;
    
    /// <summary>
    /// When existingData is given, its saved activities and notes are restored; otherwise five
    /// empty activities are created. A null service or logger throws ArgumentNullException.
    /// </summary>
    public MCROTestViewModel(
        ITestResultService testResultService,
        ILogger<MCROTestViewModel> logger,
        Guid testResultId,
        MCROTestData? existingData = null)
    {
        _testResultService = testResultService ?? throw new ArgumentNullException(nameof(testResultService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _testResultId = testResultId;
        
        // Both branches add activities before the CollectionChanged handler below is attached,
        // which is why each ends with its own CalculateAverages call.
        if (existingData != null)
        {
            LoadFromData(existingData);
        }
        else
        {
            InitializeDefaultActivities();
        }
        
        // Recalculer moyennes quand activités changent
        Activities.CollectionChanged += (s, e) => CalculateAverages();
        
        _logger.LogInformation("✅ MCROTestViewModel initialisé avec {Count} activités", Activities.Count);
    }
    
    /// <summary>
    /// Initialise avec 5 activités par défaut (protocole MCRO standard).
    /// </summary>
    private void InitializeDefaultActivities()
    {
        // Five slots, each with its own PropertyChanged hook, so any edit to an activity field
        // recomputes the averages.
        for (int i = 0; i < 5; i++)
        {
            var activity = new MCROActivityViewModel();
            activity.PropertyChanged += (s, e) => CalculateAverages();
            Activities.Add(activity);
        }
        
        CalculateAverages();
    }
    
    /// <summary>
    /// Charge données depuis modèle existant.
    /// </summary>
    private void LoadFromData(MCROTestData data)
    {
        // Each saved activity is wrapped in a view model and hooked like the default ones; an
        // empty saved list leaves Activities empty and the averages at 0.
        foreach (var activity in data.Activities)
        {
            var vm = MCROActivityViewModel.FromModel(activity);
            vm.PropertyChanged += (s, e) => CalculateAverages();
            Activities.Add(vm);
        }
        
        // Null notes become an empty string, so the bound text is never null.
        Notes = data.Notes ?? string.Empty;
        CalculateAverages();
    }
    
    /// <summary>
    /// Recalcule moyennes rendement et satisfaction.
    /// </summary>
    private void CalculateAverages()
    {
        // Guards the Average calls below, which throw on an empty sequence.
        if (Activities == null || Activities.Count == 0)
        {
            AverageRendement = 0;
            AverageSatisfaction = 0;
            return;
        }
        
        // Example: Rendement values 7, 8 and 5 average 6.666..., which is stored as 6.67.
        AverageRendement = Math.Round(Activities.Average(a => a.Rendement), 2);
        AverageSatisfaction = Math.Round(Activities.Average(a => a.Satisfaction), 2);
        
        _logger.LogDebug("📊 Moyennes recalculées - Rendement: {Rendement:F2}, Satisfaction: {Satisfaction:F2}", 
            AverageRendement, AverageSatisfaction);
    }
    
    // === COMMANDES ===
    
    [RelayCommand]
    private void AddActivity()
    {
        // Caps the list at ten activities. The new entry's PropertyChanged hook covers later
        // edits, and the CollectionChanged hook recomputes the averages for the add itself.
        if (Activities.Count >= 10)
        {
            _logger.LogWarning("⚠️ Nombre maximum d'activités atteint (10)");
            return;
        }
        
        var activity = new MCROActivityViewModel();
        activity.PropertyChanged += (s, e) => CalculateAverages();
        Activities.Add(activity);
        
        _logger.LogInformation("➕ Activité ajoutée (total: {Count})", Activities.Count);
    }
    
    [RelayCommand]
    private void RemoveActivity(MCROActivityViewModel? activity)
    {
        // A null argument and a single remaining activity are both refused with the same warning;
        // otherwise the activity is removed and CollectionChanged recomputes the averages.
        if (activity == null || Activities.Count <= 1)
        {
            _logger.LogWarning("⚠️ Impossible de supprimer : minimum 1 activité requise");
            return;
        }
        
        Activities.Remove(activity);
        _logger.LogInformation("➖ Activité supprimée (total: {Count})", Activities.Count);
    }
    
    /// <summary>
    /// Returns true only when UpdateAsync reports success; a missing record, a failed update or any
    /// exception logs an error and returns false.
    /// </summary>
    [RelayCommand]
    public async Task<bool> SaveAsync()
    {
        try
        {
            _logger.LogInformation("💾 Sauvegarde test MCRO...");
            
            // 1. Créer modèle
            var testData = new MCROTestData
            {
                Activities = Activities.Select(a => a.ToModel()).ToList(),
                Notes = Notes
            };
            
            // The model's own averages are copied back to the view, so the displayed scores equal
            // the ones about to be saved.
            testData.CalculateAverages();
            AverageRendement = testData.AverageRendement;
            AverageSatisfaction = testData.AverageSatisfaction;
            
            // 2. Générer analyse textuelle
            var analysisText = GenerateAnalysisText(testData);
            
            // 3. Sauvegarder dans TestResult
            var testResult = await _testResultService.GetByIdAsync(_testResultId);
            // The analysis text is built before this lookup, so a missing record simply discards
            // it.
            if (testResult == null)
            {
                _logger.LogError("❌ TestResult {Id} introuvable", _testResultId);
                return false;
            }
            
            // TestData holds the full model as JSON, while CalculatedScores holds only the two
            // averages as a small anonymous JSON object.
            testResult.TestData = JsonSerializer.Serialize(testData);
            testResult.CalculatedScores = JsonSerializer.Serialize(new
            {
                AverageRendement = testData.AverageRendement,
                AverageSatisfaction = testData.AverageSatisfaction
            });
            testResult.GeneratedAnalysis = analysisText;
            // Both timestamps are UTC and are set on every save, so saving again also moves
            // CompletedAt.
            testResult.CompletedAt = DateTime.UtcNow;
            testResult.UpdatedAt = DateTime.UtcNow;
            
            var success = await _testResultService.UpdateAsync(testResult);
            
            if (success)
            {
                _logger.LogInformation("✅ Test MCRO sauvegardé avec succès");
            }
            else
            {
                _logger.LogError("❌ Échec sauvegarde test MCRO");
            }
            
            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur sauvegarde test MCRO");
            return false;
        }
    }
    
    /// <summary>
    /// Génère le texte d'analyse du test MCRO.
    /// </summary>
    private string GenerateAnalysisText(MCROTestData data)
    {
        // The report has a title, the activity count and the two averages with their labels. The
        // priority, low-satisfaction and notes sections follow, each only when it has content.
        var sb = new StringBuilder();
        sb.AppendLine("MESURE CANADIENNE DU RENDEMENT OCCUPATIONNEL (MCRO)");
        sb.AppendLine();
        sb.AppendLine($"Nombre d'activités évaluées : {data.Activities.Count}");
        sb.AppendLine();
        sb.AppendLine("RÉSULTATS MOYENS :");
        sb.AppendLine($"• Rendement moyen : {data.AverageRendement:F2}/10 {InterpretScore(data.AverageRendement, "rendement")}");
        sb.AppendLine($"• Satisfaction moyenne : {data.AverageSatisfaction:F2}/10 {InterpretScore(data.AverageSatisfaction, "satisfaction")}");
        sb.AppendLine();
        
        // Activités prioritaires (importance élevée + rendement faible)
        var priorities = data.Activities
            .Where(a => !string.IsNullOrWhiteSpace(a.ActivityName) &&
                       a.Importance >= 7 && 
                       a.Rendement <= 4)
            .OrderByDescending(a => a.Importance)
            .ToList();
        
        // Example: an activity with Importance 9 and Rendement 3 is listed, while Importance 6,
        // Rendement 5 or a blank name keeps it out. The highest importance comes first.
        if (priorities.Any())
        {
            sb.AppendLine("ACTIVITÉS PRIORITAIRES (Importance élevée + Rendement faible) :");
            foreach (var activity in priorities)
            {
                sb.AppendLine($"• {activity.ActivityName} (Importance: {activity.Importance}/10, Rendement: {activity.Rendement}/10)");
            }
            sb.AppendLine();
        }
        
        // Activités avec satisfaction faible
        var lowSatisfaction = data.Activities
            .Where(a => !string.IsNullOrWhiteSpace(a.ActivityName) &&
                       a.Satisfaction <= 4)
            .OrderBy(a => a.Satisfaction)
            .ToList();
        
        // Lists every named activity with Satisfaction 4 or less, lowest first; one activity can
        // appear both here and in the priority list.
        if (lowSatisfaction.Any())
        {
            sb.AppendLine("ACTIVITÉS AVEC SATISFACTION FAIBLE :");
            foreach (var activity in lowSatisfaction)
            {
                sb.AppendLine($"• {activity.ActivityName} (Satisfaction: {activity.Satisfaction}/10)");
            }
            sb.AppendLine();
        }
        
        // Notes cliniques
        if (!string.IsNullOrWhiteSpace(data.Notes))
        {
            sb.AppendLine("NOTES CLINIQUES :");
            sb.AppendLine(data.Notes);
        }
        
        return sb.ToString();
    }
    
    /// <summary>
    /// A score of 6 or less gets the failing wording and anything above gets the passing one: for
    /// rendement, 6.00 gives "(échoué)" and 6.01 gives "(réussi)". Any type other than
    /// "satisfaction" uses the rendement wording.
    /// </summary>
    private string InterpretScore(double score, string type)
    {
        if (score <= 6)
            return type == "satisfaction" ? "(insatisfaisant)" : "(échoué)";
        
        return type == "satisfaction" ? "(satisfaisant)" : "(réussi)";
    }
}
