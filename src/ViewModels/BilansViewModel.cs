using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalrarix.Services.Interfaces;
using Jalrarix.ViewModels.Bilans;
using Jalrarix.Views.Bilans.Windows;
using Microsoft.Extensions.Logging;

namespace Jalrarix.ViewModels;

/// <summary>
/// ViewModel pour la liste des bilans ergothérapiques
/// </summary>
public partial class BilansViewModel : ViewModelBase, IDisposable
{
    private readonly IAssessmentService _assessmentService;
    private readonly ITestResultService _testResultService;
    private readonly IPatientService _patientService;
    private readonly IWordExportService _wordExportService;
    private readonly ILogger<BilansViewModel> _logger;

    // Observable properties pour le binding
    [ObservableProperty]
    private ObservableCollection<AssessmentListItemViewModel> _assessments = new();

    /// <summary>
    /// Each set goes through the generated setter, which calls OnSearchTextChanged and restarts the
    /// debounce.
    /// </summary>
    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private AssessmentListItemViewModel? _selectedAssessment;

    [ObservableProperty]
    private string? _errorMessage;

    // Timer pour le debounce de la recherche
    private readonly System.Timers.Timer _searchDebounceTimer;

    /// <summary>
    /// Constructeur avec injection de dépendance
    /// </summary>
    public BilansViewModel(
        IAssessmentService assessmentService,
        ITestResultService testResultService,
        IPatientService patientService,
        IWordExportService wordExportService,
        ILogger<BilansViewModel> logger)
    {
        _assessmentService = assessmentService ?? throw new ArgumentNullException(nameof(assessmentService));
        _testResultService = testResultService ?? throw new ArgumentNullException(nameof(testResultService));
        _patientService = patientService ?? throw new ArgumentNullException(nameof(patientService));
        _wordExportService = wordExportService ?? throw new ArgumentNullException(nameof(wordExportService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Charger les bilans au démarrage
        LoadAssessmentsAsync();

        // Initialiser le timer de debounce (300ms)
        _searchDebounceTimer = new System.Timers.Timer(300);
        // Elapsed is raised on a thread-pool thread, so the search is dispatched to the UI thread; the
        // handler is async void, so its exceptions are not seen here.
        _searchDebounceTimer.Elapsed += async (s, e) => await Dispatcher.UIThread.InvokeAsync(PerformSearchAsync);
        // A single firing per Start: typing "abc" with 100 ms between keys gives one search, 300
        // ms after the "c".
        _searchDebounceTimer.AutoReset = false;
    }

    /// <summary>
    /// The toolkit generates LoadAssessmentsCommand from this method, dropping the Async suffix;
    /// the same applies to the other commands below.
    /// </summary>
    [RelayCommand]
    private async Task LoadAssessmentsAsync()
    {
        try
        {
            IsLoading = true;

            _logger.LogInformation("Chargement de la liste des bilans...");

            // Charger tous les bilans
            var assessments = await _assessmentService.GetAllAsync();

            // Mapper vers les view models
            var assessmentViewModels = new ObservableCollection<AssessmentListItemViewModel>();
            
            // Each assessment costs two more awaited lookups, run one after another: 10
            // assessments make 21 service calls.
            foreach (var assessment in assessments)
            {
                var testResults = await _testResultService.GetByAssessmentIdAsync(assessment.Id);
                var testCount = testResults.Count;
                
                // Récupérer le nom du patient
                var patient = await _patientService.GetByIdAsync(assessment.PatientId);
                // A missing patient still yields a row, shown with a placeholder name rather than
                // being dropped.
                var patientName = patient?.GetFullName() ?? "Patient inconnu";

                var viewModel = new AssessmentListItemViewModel(assessment, patientName, testCount);
                assessmentViewModels.Add(viewModel);
            }

            // The whole collection is swapped in one assignment, so bindings see one property
            // change instead of one per added row.
            Assessments = assessmentViewModels;

            _logger.LogInformation("{Count} bilans chargés", Assessments.Count);
        }
        catch (Exception ex)
        {
            // On failure the previous list stays displayed; nothing is shown to the user.
            _logger.LogError(ex, "Erreur lors du chargement des bilans");
        }
        finally
        {
            IsLoading = false;
        }
    }

    // Appelé automatiquement quand SearchText change (via ObservableProperty)
    partial void OnSearchTextChanged(string value)
    {
        // Redémarrer le timer pour le debounce
        _searchDebounceTimer.Stop();
        // Stop then Start restarts the 300 ms countdown, so only the last change within the window
        // triggers a search.
        _searchDebounceTimer.Start();
    }

    private async Task PerformSearchAsync()
    {
        try
        {
            IsLoading = true;

            // Empty or whitespace-only text falls back to the full list instead of searching.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                await LoadAssessmentsAsync();
                return;
            }

            _logger.LogInformation("Recherche de bilans avec le terme : {SearchTerm}", SearchText);

            // The term is passed as typed, untrimmed.
            var assessments = await _assessmentService.SearchAsync(SearchText);

            // Mapper vers les view models
            var assessmentViewModels = new ObservableCollection<AssessmentListItemViewModel>();
            
            foreach (var assessment in assessments)
            {
                var testResults = await _testResultService.GetByAssessmentIdAsync(assessment.Id);
                var testCount = testResults.Count;
                
                // Récupérer le nom du patient
                var patient = await _patientService.GetByIdAsync(assessment.PatientId);
                var patientName = patient?.GetFullName() ?? "Patient inconnu";

                var viewModel = new AssessmentListItemViewModel(assessment, patientName, testCount);
                assessmentViewModels.Add(viewModel);
            }

            Assessments = assessmentViewModels;

            _logger.LogInformation("{Count} bilans trouvés", Assessments.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la recherche de bilans");
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private async Task CreateNewAssessmentAsync()
    {
        try
        {
            _logger.LogInformation("Ouverture de la fenêtre de création de bilan");

            // Créer la fenêtre
            var window = App.GetService<AssessmentDetailWindow>();
            // Both are resolved from the container per call; InitializeAsync(null) puts the view
            // model in creation mode, while an id selects editing.
            var viewModel = App.GetService<AssessmentDetailViewModel>();
            
            // Initialiser le ViewModel pour création
            await viewModel.InitializeAsync(null);
            
            // DataContext is set only after initialisation, so the window first binds to a loaded
            // view model.
            window.DataContext = viewModel;

            // Afficher en dialog modal
            var result = await window.ShowDialog<bool?>(App.MainWindow!);

            // Recharger la liste si le bilan a été créé
            if (result == true)
            {
                _logger.LogInformation("Bilan créé avec succès");
                await LoadAssessmentsAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la création d'un bilan");
        }
    }

    [RelayCommand]
    private async Task EditAssessmentAsync(AssessmentListItemViewModel? assessment)
    {
        // The command may be invoked with no row selected; it then does nothing.
        if (assessment == null) return;

        try
        {
            _logger.LogInformation("Ouverture de la fenêtre d'édition du bilan {AssessmentId}", assessment.Id);

            // Créer la fenêtre
            var window = App.GetService<AssessmentDetailWindow>();
            var viewModel = App.GetService<AssessmentDetailViewModel>();
            
            // Initialiser le ViewModel pour édition
            await viewModel.InitializeAsync(assessment.Id);
            
            window.DataContext = viewModel;

            // Afficher en dialog modal
            var result = await window.ShowDialog<bool?>(App.MainWindow!);

            // Recharger la liste si le bilan a été modifié
            if (result == true)
            {
                _logger.LogInformation("Bilan modifié avec succès");
                await LoadAssessmentsAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de l'édition du bilan {AssessmentId}", assessment.Id);
        }
    }

    [RelayCommand]
    private async Task DeleteAssessmentAsync(AssessmentListItemViewModel? assessment)
    {
        if (assessment == null) return;

        try
        {
            _logger.LogInformation("Suppression du bilan {AssessmentId}", assessment.Id);

            // Supprimer (avec confirmation dans la vue)
            var success = await _assessmentService.DeleteAsync(assessment.Id);

            // A false result leaves the list unchanged and logs nothing.
            if (success)
            {
                _logger.LogInformation("Bilan supprimé avec succès");
                await LoadAssessmentsAsync();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la suppression du bilan {AssessmentId}", assessment.Id);
        }
    }

    /// <summary>
    /// Event déclenché quand l'utilisateur demande d'exporter un bilan
    /// </summary>
    public event EventHandler<Guid>? ExportAssessmentRequested;

    /// <summary>
    /// Only the assessment id leaves this class; a subscriber such as the view shows the export
    /// dialog.
    /// </summary>
    [RelayCommand]
    private void ExportAssessment(AssessmentListItemViewModel? assessment)
    {
        if (assessment == null)
            return;

        _logger.LogInformation("📄 Demande export Word pour bilan {AssessmentId}", assessment.Id);
        
        // Déclencher l'événement pour que BilansView puisse afficher le dialog
        OnExportAssessmentRequested(assessment.Id);
    }

    private void OnExportAssessmentRequested(Guid assessmentId)
    {
        // With no subscriber the request is silently dropped.
        ExportAssessmentRequested?.Invoke(this, assessmentId);
    }

    /// <summary>
    /// Every activation reloads the full list, even if SearchText still holds a term.
    /// </summary>
    public async Task OnNavigatedToAsync()
    {
        // Recharger la liste à chaque fois que l'onglet est activé
        // Pour avoir toujours les données à jour
        await LoadAssessmentsAsync();
    }

    /// <summary>
    /// Libère les ressources (timer)
    /// </summary>
    public void Dispose()
    {
        _searchDebounceTimer?.Stop();
        _searchDebounceTimer?.Dispose();
    }
}
