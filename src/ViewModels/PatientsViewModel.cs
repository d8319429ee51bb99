/*
 * Drives the patient list: it loads all patients sorted by last name, then first name, re-queries
 * the service once SearchText stops changing, opens a modal detail window to create or edit a
 * patient, and removes patients after deletion. The constructor starts the first load without
 * awaiting it and listens to its own PropertyChanged to debounce searches. Loading and searching
 * share IsLoading and ErrorMessage. They log failures and set a message rather than throwing. A
 * dialog that closes with true triggers a full reload.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalrarix.Services.Interfaces;
using Jalrarix.Views.Patients.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace Jalrarix.ViewModels
{
    public partial class PatientsViewModel : ViewModelBase
    {
        private readonly IPatientService _patientService;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<PatientsViewModel> _logger;
        /// <summary>
        /// Holds the token for the most recent pending debounce wait; each SearchText change
        /// cancels and replaces it.
        /// </summary>
        private CancellationTokenSource? _searchCts;

        [ObservableProperty]
        private ObservableCollection<PatientItemViewModel> _patients = new();

        [ObservableProperty]
        private PatientItemViewModel? _selectedPatient;

        [ObservableProperty]
        private bool _isLoading;

        [ObservableProperty]
        private string? _errorMessage;

        [ObservableProperty]
        private string _searchText = string.Empty;

        public PatientsViewModel(IPatientService patientService, IServiceProvider serviceProvider, ILogger<PatientsViewModel> logger)
        {
            _patientService = patientService ?? throw new ArgumentNullException(nameof(patientService));
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            
            // Not awaited, so the constructor returns before patients arrive; LoadPatientsAsync
            // catches its own exceptions.
            LoadPatientsAsync();

            // Every SearchText change cancels the pending wait and starts a new 300 ms wait followed by a search.
            PropertyChanged += async (s, e) =>
            {
                if (e.PropertyName == nameof(SearchText))
                {
                    _searchCts?.Cancel();
                    _searchCts?.Dispose();
                    // The local copy keeps this handler's delay tied to its own token even after a
                    // later change replaces the field.
                    var cts = _searchCts = new CancellationTokenSource();
                    try
                    {
                        // Typing "Du" then "Dup" within 300 ms cancels the first wait, so only the
                        // search for "Dup" runs.
                        await Task.Delay(300, cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    await SearchPatientsAsync();
                }
            };
        }

        private async Task LoadPatientsAsync()
        {
            try
            {
                IsLoading = true;
                ErrorMessage = null;
                _logger.LogInformation("📋 Chargement des patients...");

                var patients = await _patientService.GetAllAsync();

                // Clearing before re-adding makes the collection match the service result exactly,
                // in sorted order.
                Patients.Clear();
                foreach (var patient in patients.OrderBy(p => p.LastName).ThenBy(p => p.FirstName))
                {
                    Patients.Add(new PatientItemViewModel(patient));
                }

                _logger.LogInformation("✅ {Count} patients chargés", Patients.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Erreur lors du chargement des patients");
                ErrorMessage = "Erreur lors du chargement des patients";
            }
            finally
            {
                IsLoading = false;
            }
        }

        private async Task SearchPatientsAsync()
        {
            try
            {
                IsLoading = true;
                ErrorMessage = null;

                // A blank search falls back to the full list; LoadPatientsAsync clears IsLoading
                // in its own finally before this method's finally runs.
                if (string.IsNullOrWhiteSpace(SearchText))
                {
                    await LoadPatientsAsync();
                    return;
                }

                _logger.LogInformation("🔍 Recherche : {SearchText}", SearchText);

                // The query is captured before the await so the result can be checked against the
                // text still shown.
                var query = SearchText;
                var patients = await _patientService.SearchAsync(query);
                // If SearchText changed while the service call ran, the results are dropped, so a
                // slower, older search cannot overwrite the list; the newer debounced search fills
                // it instead.
                if (query != SearchText) return;

                Patients.Clear();
                foreach (var patient in patients.OrderBy(p => p.LastName).ThenBy(p => p.FirstName))
                {
                    Patients.Add(new PatientItemViewModel(patient));
                }

                _logger.LogInformation("✅ {Count} résultats trouvés", Patients.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Erreur lors de la recherche");
                ErrorMessage = "Erreur lors de la recherche";
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task CreateNewPatientAsync() => await ShowPatientDialogAsync(null);

        [RelayCommand]
        private async Task EditPatientAsync(PatientItemViewModel? patient)
        {
            if (patient is null) return;
            await ShowPatientDialogAsync(patient.Id);
        }

        [RelayCommand]
        private async Task DeletePatientAsync(PatientItemViewModel? patient)
        {
            if (patient is null) return;
            try
            {
                _logger.LogInformation("🗑️ Suppression patient : {FullName}", patient.FullName);
                // The row is removed from the local collection only when the service reports
                // success; otherwise it stays and an error message is shown.
                if (await _patientService.DeleteAsync(patient.Id))
                {
                    Patients.Remove(patient);
                    _logger.LogInformation("✅ Patient supprimé avec succès");
                }
                else
                {
                    ErrorMessage = "Erreur lors de la suppression du patient";
                    _logger.LogWarning("⚠️ Échec suppression patient {Id}", patient.Id);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Erreur suppression patient");
                ErrorMessage = "Erreur lors de la suppression du patient";
            }
        }
        
        /// <summary>
        /// The detail view model is resolved from the service provider and initialized before the
        /// window is built, so the window opens with its fields already filled.
        /// </summary>
        private async Task ShowPatientDialogAsync(Guid? patientId)
        {
            _logger.LogInformation("🆕 Ouverture modal patient : {Mode}", patientId == null ? "Create" : "Edit");

            // Récupère le ViewModel
            var vm = _serviceProvider.GetRequiredService<PatientDetailViewModel>();

            // Initialise les champs
            await vm.InitializeAsync(patientId);

            // Crée la fenêtre modal
            var window = new PatientDetailWindow
            {
                DataContext = vm
            };

            // Récupère MainWindow
            var mainWindow = GetMainWindow();

            // Affiche la modal (attendra le ShowDialog)
           var result = await window.ShowDialog<bool?>(mainWindow);

// Only an explicit true result reloads; false or null, as when the window is closed without a
// result, leaves the list unchanged.
if (result == true)
{
    await LoadPatientsAsync();
}
        }

        /// <summary>
        /// Only the classic desktop lifetime is supported; otherwise, or when MainWindow is null,
        /// this throws InvalidOperationException, which propagates out of ShowPatientDialogAsync.
        /// </summary>
        private global::Avalonia.Controls.Window GetMainWindow()
        {
            if (global::Avalonia.Application.Current?.ApplicationLifetime
                is global::Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d)
            {
                return d.MainWindow ?? throw new InvalidOperationException("MainWindow est null");
            }
            throw new InvalidOperationException("ApplicationLifetime n'est pas IClassicDesktopStyleApplicationLifetime");
        }
    }
}
