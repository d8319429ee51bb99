using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Jalrarix.ViewModels.Messages;
using Jalrarix.ViewModels.Planning;
using Microsoft.Extensions.Logging;

namespace Jalrarix.ViewModels;

/// <summary>
/// ViewModel principal de la page Planning.
///
/// Architecture calendrier :
/// - DayColumns : ObservableCollection de DayColumnViewModel (structure pure)
/// - Layout trouvé PAR JOUR côté C# (pas via Binding MultiBinding)
/// - L'événement CalendarRefreshed signale à la vue qu'il faut vider/repopuler le panel
/// </summary>
public partial class PlanningViewModel : ViewModelBase
{
    // --- Services ---
    private readonly IAppointmentService _appointmentService;
    private readonly IPlanningSettingsService _planningSettingsService;
    private readonly IPatientService _patientService;
    private readonly IAuthService _authService;
    private readonly ILogger<PlanningViewModel> _logger;

    // --- Etat calendrier ---
    [ObservableProperty]
    private DateTime _currentWeekStart;

    [ObservableProperty]
    private PlanningSettings _settings = null!;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string _weekLabel = string.Empty;

    // --- Structure calendrier encodée ---
    // Chaque jour est un DayColumnViewModel avec ses RDVs positionnés.
    // Plus besoin de MultiBinding - le layout est calculé en C#.
    [ObservableProperty]
    private ObservableCollection<DayColumnViewModel> _dayColumns = new();

    // --- Événements (Dialog = C# only, jamais dans VM) ---
    /// <summary>
    /// La Vue doit ouvrir le dialog RDV (Ajout) quand un créneau est cliqué.
    /// </summary>
    public event EventHandler<DateTime>? CreateAppointmentRequested;

    /// <summary>
    /// La Vue doit ouvrir le dialog RDV (Édition) quand un RDV existant est cliqué.
    /// </summary>
    public event EventHandler<Guid>? EditAppointmentRequested;

    /// <summary>
    /// Le calendrier a été rechargé : la Vue doit vider et repopuler le panel.
    /// C'est l'inversion de contrôle propre MVVM (la VM notifie, la Vue réagit).
    /// </summary>
    public event EventHandler? CalendarRefreshed;

    /// <summary>
    /// Constructeur principal du PlanningViewModel.
    /// </summary>
    /// <param name="appointmentService">Service de gestion des rendez-vous.</param>
    /// <param name="planningSettingsService">Service de gestion des paramètres de planning.</param>
    /// <param name="patientService">Service de gestion des patients.</param>
    /// <param name="authService">Service d'authentification pour obtenir l'utilisateur courant.</param>
    /// <param name="logger">Logger pour enregistrer les événements et erreurs.</param>
    public PlanningViewModel(
        IAppointmentService appointmentService,
        IPlanningSettingsService planningSettingsService,
        IPatientService patientService,
        IAuthService authService,
        ILogger<PlanningViewModel> logger)
    {
        _appointmentService = appointmentService ?? throw new ArgumentNullException(nameof(appointmentService));
        _planningSettingsService = planningSettingsService ?? throw new ArgumentNullException(nameof(planningSettingsService));
        _patientService = patientService ?? throw new ArgumentNullException(nameof(patientService));
        _authService = authService ?? throw new ArgumentNullException(nameof(authService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Écouter les changements de paramètres
        // pour rafraîchir automatiquement le planning quand les paramètres changent.
        WeakReferenceMessenger.Default.Register<PlanningSettingsChangedMessage>(this, async (_, _) =>
        {
            // ReloadAfterSettingsChangedAsync catches its own exceptions, so nothing escapes this
            // handler. The messenger holds the registration weakly.
            await ReloadAfterSettingsChangedAsync();
        });
    }

    /// <summary>
    /// Initialise le planning : charge les réglages + la semaine courante.
    /// </summary>
    public async Task InitializeAsync()
    {
        // LoadWeekAsync catches and reports its own errors. This catch covers the settings load
        // and the navigation step.
        try
        {
            IsLoading = true;
            _logger.LogInformation("Initialisation du PlanningViewModel");

            // Naviguer vers la semaine courante (avant les settings : un échec de leur chargement laisse la navigation possible)
            NavigateToCurrentWeek();

            // Charger les settings pour l'utilisateur courant
            var userId = _authService.CurrentUser?.Id ?? Guid.Empty;
            // With no signed-in user, settings are fetched or created under Guid.Empty.
            Settings = await _planningSettingsService.GetOrCreateAsync(userId);

            // Charger les RDV de la semaine
            await LoadWeekAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de l'initialisation du planning");
            ErrorMessage = "Erreur lors du chargement du planning";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Calcule le lundi de la semaine courante.
    /// </summary>
    private void NavigateToCurrentWeek()
    {
        var today = DateTime.Today;
        // DayOfWeek: Sunday=0, Monday=1, ... Saturday=6
        // On convertit pour que Monday=0 ... Sunday=6
        int diff = ((int)today.DayOfWeek - 1 + 7) % 7;
        // DayOfWeek counts Sunday as 0, so the shift by 6 mod 7 makes Monday 0 and Sunday 6. On a
        // Sunday, diff = (0 - 1 + 7) % 7 = 6, giving the Monday six days earlier. On a Wednesday,
        // diff = (3 - 1 + 7) % 7 = 2.
        CurrentWeekStart = today.AddDays(-diff);

        _logger.LogInformation("Navigation vers la semaine du {WeekStart}", CurrentWeekStart.ToShortDateString());
    }

    /// <summary>
    /// Charge les RDVs de la semaine courante et construit DayColumns.
    /// Le layout est calculé ici en C# pur (plus de MultiBinding).
    /// </summary>
    private async Task LoadWeekAsync()
    {
        try
        {
            // The end bound is exclusive: the following Monday at 00:00. Both bounds go to UTC for
            // the query, and the per-day filter below converts StartTime back to local time.
            var nextMonday = CurrentWeekStart.AddDays(7);  // lundi suivant 00:00

            // Charger les rendez-vous de la semaine
            var appointments = await _appointmentService.GetByWeekAsync(
                CurrentWeekStart.ToUniversalTime(),
                nextMonday.ToUniversalTime());

            // Charger tous les patients pour affichage enrichi
            var patients = await _patientService.GetAllAsync();
            // ToDictionary throws on a duplicate patient Id. The catch below then sets
            // ErrorMessage and leaves the previous columns in place.
            var patientDict = patients.ToDictionary(p => p.Id);

            // Construire les colonnes jour avec layout calculé
            var dayColumns = new ObservableCollection<DayColumnViewModel>();
            // A null Settings, before the first successful settings load, shows all seven days.
            var numDays = (Settings?.ShowWeekends ?? true) ? 7 : 5; // 7 jours si weekend, sinon 5 (lundi-vendredi)
            for (int dayIndex = 0; dayIndex < numDays; dayIndex++)
            {
                // Appointments are assigned to a column by the local date of their StartTime. One
                // that falls on a hidden weekend day is loaded and counted in the log but placed
                // in no column.
                var date = CurrentWeekStart.AddDays(dayIndex);

                // RDVs du jour : créer les AppointmentSlotViewModels
                var dayAppointments = appointments
                    .Where(a => a.StartTime.ToLocalTime().Date == date.Date)
                    .OrderBy(a => a.StartTime)
                    .Select(a =>
                    {
                        // Appointments with no PatientId, or with an Id not in the patient list,
                        // get null names rather than being dropped.
                        var patient = a.PatientId.HasValue
                            && patientDict.TryGetValue(a.PatientId.Value, out var p) ? p : null;

                        return new AppointmentSlotViewModel(
                            a,
                            patient?.GetFullName(),      // nom complet du patient
                            patient?.FirstName);         // "Prénom" pour affichage dans la carte
                    })
                    .ToList();

                dayColumns.Add(new DayColumnViewModel(date, dayAppointments));
            }

            // The collection is replaced in one assignment instead of being edited in place. The
            // view rebuilds its panel from CalendarRefreshed, which fires only after the columns
            // and label are set. On failure the event does not fire.
            DayColumns = dayColumns;
            UpdateWeekLabel();

            _logger.LogInformation(
                "Semaine chargée : {Count} RDV sur {Days} jours",
                appointments.Count, numDays);

            // Notifier la Vue pour qu'elle vide et repopule le panel avec les colonnes + événements
            CalendarRefreshed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors du chargement de la semaine");
            ErrorMessage = "Erreur lors du chargement des rendez-vous";
        }
    }

    /// <summary>
    /// Met à jour le libellé de semaine.
    /// Format : "Semaine du 19 mai au 25 mai 2025"
    /// </summary>
    private void UpdateWeekLabel()
    {
        // Month names are always French, whatever the current culture.
        var culture = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
        // The label always runs Monday to Sunday, even when weekends are hidden. For a week
        // starting 19 May 2025 it reads "Semaine du 19 mai au 25 mai 2025". Only the end date
        // carries the year.
        var end = CurrentWeekStart.AddDays(6);
        var lundi = CurrentWeekStart.ToString("d MMMM", culture);
        var dimanche = end.ToString("d MMMM yyyy", culture);
        WeekLabel = $"Semaine du {lundi} au {dimanche}";
    }

    /// <summary>
    /// Clic sur un créneau vide → ouvrir dialog en CRÉATION.
    /// </summary>
    public void OnSlotClicked(DateTime dateTime)
    {
        _logger.LogInformation("Créneau cliqué : {DateTime}", dateTime);
        // With no subscriber attached, a click is logged and nothing opens.
        CreateAppointmentRequested?.Invoke(this, dateTime);
    }

    /// <summary>
    /// Clic sur un RDV existant → ouvrir dialog en ÉDITION.
    /// </summary>
    public void OnAppointmentClicked(Guid appointmentId)
    {
        _logger.LogInformation("RDV cliqué : {Id}", appointmentId);
        EditAppointmentRequested?.Invoke(this, appointmentId);
    }

    /// <summary>
    /// Appelé par le code-behind après sauvegarde d'un RDV.
    /// Recharge la semaine et signale à la Vue de repopuler le panel.
    /// </summary>
    public async Task RefreshAfterSaveAsync()
    {
        _logger.LogInformation("Rechargement du planning après sauvegarde RDV");
        // Reloads the same CurrentWeekStart without touching Settings or IsLoading.
        await LoadWeekAsync();
    }

    /// <summary>
    /// Recharge les paramètres et la semaine après changement depuis la page Paramètres.
    /// Appelé automatiquement quand PlanningSettingsChangedMessage est reçu.
    /// </summary>
    private async Task ReloadAfterSettingsChangedAsync()
    {
        try
        {
            _logger.LogInformation("Rechargement du planning suite à mise à jour des paramètres");

            var userId = _authService.CurrentUser?.Id ?? Guid.Empty;
            // If the settings reload fails, the error is only logged. The previous Settings and
            // week stay displayed, and ErrorMessage is not set.
            Settings = await _planningSettingsService.GetOrCreateAsync(userId);
            await LoadWeekAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors du rechargement du planning après changement de paramètres");
        }
    }

    // --- Commandes de navigation semaine ---

    /// <summary>
    /// Navigue vers la semaine précédente.
    /// </summary>
    [RelayCommand]
    private async Task PreviousWeekAsync()
    {
        CurrentWeekStart = CurrentWeekStart.AddDays(-7);
        _logger.LogInformation("Navigation semaine précédente : {Date}", CurrentWeekStart.ToShortDateString());
        IsLoading = true;
        try { await LoadWeekAsync(); }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Navigue vers la semaine suivante.
    /// </summary>
    [RelayCommand]
    private async Task NextWeekAsync()
    {
        CurrentWeekStart = CurrentWeekStart.AddDays(7);
        _logger.LogInformation("Navigation semaine suivante : {Date}", CurrentWeekStart.ToShortDateString());
        IsLoading = true;
        try { await LoadWeekAsync(); }
        finally { IsLoading = false; }
    }

    /// <summary>
    /// Navigue vers la semaine courante.
    /// Calcule le lundi de la semaine actuelle.
    /// </summary>
    [RelayCommand]
    private async Task TodayAsync()
    {
        var today = DateTime.Today;
        int diff = ((int)today.DayOfWeek - 1 + 7) % 7;
        // Same Monday calculation as NavigateToCurrentWeek. Both must agree, or "today" and the
        // initial load would land on different weeks.
        CurrentWeekStart = today.AddDays(-diff);
        _logger.LogInformation("Navigation aujourd'hui : {Date}", CurrentWeekStart.ToShortDateString());
        IsLoading = true;
        try { await LoadWeekAsync(); }
        finally { IsLoading = false; }
    }
}
