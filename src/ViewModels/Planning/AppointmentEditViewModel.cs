using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace Jalrarix.ViewModels.Planning;

/// <summary>
/// Formulaire de rendez-vous (création, édition, récurrence, suppression).
/// La fenêtre AppointmentEditWindow affiche les dialogues ; ce ViewModel fait les accès aux services.
/// </summary>
public partial class AppointmentEditViewModel : ViewModelBase
{
    private readonly IAppointmentService _appointmentService;
    private readonly IFactureService _factureService;
    private readonly IPatientService _patientService;
    private readonly IPlanningSettingsService _planningSettingsService;
    private readonly IAuthService _authService;
    private readonly ILogger<AppointmentEditViewModel> _logger;

    /// <summary>
    /// Null means create mode. IsEditMode, IsCreateMode, WindowTitle and CanHaveRecurrence all
    /// derive from it.
    /// </summary>
    private Guid? _appointmentId;
    private Guid? _recurrenceGroupId;
    /// <summary>
    /// Start time exactly as loaded, in UTC. DeleteSeriesAsync uses it to delete this occurrence
    /// and the later ones. It is set only in edit mode.
    /// </summary>
    private DateTime _loadedStartTimeUtc;
    private PlanningSettings? _settings;
    /// <summary>
    /// True while InitializeAsync fills the form. It stops dirty tracking and the default-price
    /// reset from reacting to loaded values.
    /// </summary>
    private bool _isLoading;

    public AppointmentEditViewModel(
        IAppointmentService appointmentService,
        IFactureService factureService,
        IPatientService patientService,
        IPlanningSettingsService planningSettingsService,
        IAuthService authService,
        ILogger<AppointmentEditViewModel> logger)
    {
        _appointmentService = appointmentService;
        _factureService = factureService;
        _patientService = patientService;
        _planningSettingsService = planningSettingsService;
        _authService = authService;
        _logger = logger;

        // Subscribed once here. InitializeAsync resets IsDirty after each load.
        EnableIsDirtyTracking();
    }

    // ── Événements écoutés par la fenêtre ─────────────────────────
    public event EventHandler? DeleteRequested;
    public event EventHandler? NewPatientRequested;
    public event EventHandler<AppointmentSavedEventArgs>? AppointmentSaved;

    // ── Champs du formulaire ──────────────────────────────────────
    public IReadOnlyList<AppointmentType> AppointmentTypes { get; } = Enum.GetValues<AppointmentType>();

    [ObservableProperty] private AppointmentType _appointmentType;
    [ObservableProperty] private Patient? _selectedPatient;
    [ObservableProperty] private string _location = string.Empty;
    [ObservableProperty] private DateTimeOffset? _startDate;
    [ObservableProperty] private string? _startDateError;
    [ObservableProperty] private TimeSpan? _startTime;
    [ObservableProperty] private int _durationMinutes = 60;
    [ObservableProperty] private decimal _price;
    [ObservableProperty] private string? _notes;

    [ObservableProperty] private bool _isRecurrenceEnabled;
    /// <summary>0 tous les jours, 1 toutes les semaines, 2/3/4 toutes les 2/3/4 semaines (ordre du ComboBox).</summary>
    [ObservableProperty] private int _recurrenceFrequencyIndex = 1;
    [ObservableProperty] private DateTimeOffset? _recurrenceUntil;

    [ObservableProperty] private string? _lastSaveStatus;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _isSaving;
    [ObservableProperty] private bool _isDirty;

    public ObservableCollection<Patient> AvailablePatients { get; } = new();

    public bool IsEditMode => _appointmentId.HasValue;
    public bool IsCreateMode => !_appointmentId.HasValue;
    public string WindowTitle => IsEditMode ? "Modifier le rendez-vous" : "Nouveau rendez-vous";
    /// <summary>Une série ne se crée qu'à la création d'un rendez-vous.</summary>
    public bool CanHaveRecurrence => IsCreateMode;
    public bool IsPartOfRecurrence => _recurrenceGroupId.HasValue;

    /// <summary>
    /// Changer de type reprend le tarif par défaut de ce type (paramètres du planning).
    /// </summary>
    partial void OnAppointmentTypeChanged(AppointmentType value)
    {
        // Skipped while loading so an edited appointment keeps its stored price. Before the first
        // initialisation _settings is null and nothing changes.
        if (!_isLoading && _settings is not null)
            Price = DefaultPriceFor(value);
    }

    /// <summary>
    /// Needs _settings loaded. Any type other than the three named ones takes DefaultPriceAutre.
    /// </summary>
    private decimal DefaultPriceFor(AppointmentType type) => type switch
    {
        AppointmentType.Bilan => _settings!.DefaultPriceBilan,
        AppointmentType.Suivi => _settings!.DefaultPriceSuivi,
        AppointmentType.Consultation => _settings!.DefaultPriceConsultation,
        _ => _settings!.DefaultPriceAutre
    };

    // ── Initialisation ────────────────────────────────────────────

    /// <summary>
    /// appointmentId null = création ; dateHint est en heure locale ; durationHint remplace la durée par défaut.
    /// </summary>
    public async Task InitializeAsync(Guid? appointmentId, DateTime? dateHint, int? durationHint)
    {
        try
        {
            _isLoading = true;
            _appointmentId = appointmentId;
            // Reset so a reused form does not keep the series of a previously loaded appointment.
            _recurrenceGroupId = null;
            ErrorMessage = null;
            LastSaveStatus = null;
            StartDateError = null;

            var userId = _authService.CurrentUser?.Id ?? Guid.Empty;
            _settings = await _planningSettingsService.GetOrCreateAsync(userId);
            // Patients are loaded first so that SelectedPatient can be matched by Id in
            // AvailablePatients.
            await LoadPatientsAsync();

            if (appointmentId.HasValue)
            {
                _logger.LogInformation("Initialisation formulaire RDV en mode EDIT {Id}", appointmentId);
                var appointment = await _appointmentService.GetByIdAsync(appointmentId.Value);
                if (appointment is null)
                {
                    // A missing appointment is reported through ErrorMessage, not thrown.
                    ErrorMessage = "Rendez-vous introuvable";
                }
                else
                {
                    // Stored in UTC. The date and time pickers work in local time.
                    var local = appointment.StartTime.ToLocalTime();
                    AppointmentType = appointment.Type;
                    // A patient absent from the list leaves SelectedPatient null.
                    SelectedPatient = AvailablePatients.FirstOrDefault(p => p.Id == appointment.PatientId);
                    Location = appointment.Title ?? string.Empty;
                    StartDate = new DateTimeOffset(local.Date);
                    StartTime = local.TimeOfDay;
                    DurationMinutes = appointment.DurationMinutes;
                    Price = appointment.Price;
                    Notes = appointment.Notes;
                    _recurrenceGroupId = appointment.RecurrenceGroupId;
                    // Kept unconverted so DeleteSeriesAsync passes the stored value back.
                    _loadedStartTimeUtc = appointment.StartTime;
                }
            }
            else
            {
                _logger.LogInformation("Initialisation formulaire RDV en mode CREATE (hint {Hint})", dateHint);
                // Without a hint: today at 09:00 local time.
                var start = dateHint ?? DateTime.Today.AddHours(9);
                AppointmentType = AppointmentTypes[0];
                SelectedPatient = null;
                Location = string.Empty;
                StartDate = new DateTimeOffset(start.Date);
                StartTime = start.TimeOfDay;
                DurationMinutes = durationHint ?? _settings.DefaultDurationMinutes;
                // Set explicitly because OnAppointmentTypeChanged does nothing while _isLoading is
                // true.
                Price = DefaultPriceFor(AppointmentType);
                Notes = null;
                IsRecurrenceEnabled = false;
                RecurrenceUntil = null;
            }

            // These computed properties depend on _appointmentId and _recurrenceGroupId, which
            // raise no notification themselves.
            OnPropertyChanged(nameof(IsEditMode));
            OnPropertyChanged(nameof(IsCreateMode));
            OnPropertyChanged(nameof(WindowTitle));
            OnPropertyChanged(nameof(CanHaveRecurrence));
            OnPropertyChanged(nameof(IsPartOfRecurrence));
            // Clears any dirty flag left from a previous use of the form.
            IsDirty = false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de l'initialisation du formulaire RDV");
            // Rethrown to the caller after logging. The finally block still clears _isLoading.
            throw;
        }
        finally
        {
            _isLoading = false;
        }
    }

    private async Task LoadPatientsAsync()
    {
        var patients = await _patientService.GetAllAsync();
        AvailablePatients.Clear();
        foreach (var p in patients.OrderBy(p => p.LastName).ThenBy(p => p.FirstName))
            AvailablePatients.Add(p);
    }

    /// <summary>
    /// Appelé par la fenêtre après la création d'un patient : recharge la liste et le sélectionne.
    /// </summary>
    public async Task OnNewPatientCreatedAsync(Guid patientId)
    {
        try
        {
            await LoadPatientsAsync();
            // If the new patient is not in the reloaded list, the selection becomes null.
            SelectedPatient = AvailablePatients.FirstOrDefault(p => p.Id == patientId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors du rechargement des patients");
            ErrorMessage = $"Erreur : {ex.Message}";
        }
    }

    // ── Sauvegarde ────────────────────────────────────────────────

    /// <summary>
    /// Crée (avec sa série éventuelle) ou met à jour le rendez-vous, puis lève AppointmentSaved.
    /// </summary>
    public async Task<bool> SaveAsync()
    {
        StartDateError = null;
        ErrorMessage = null;

        if (StartDate is null)
        {
            StartDateError = "La date est obligatoire";
            return false;
        }

        // The picked date and time are local wall-clock time, and a missing time means midnight.
        // The kind is forced to Local so ToUniversalTime converts from local time.
        var localStart = DateTime.SpecifyKind(StartDate.Value.Date + (StartTime ?? TimeSpan.Zero), DateTimeKind.Local);

        // Checked only for a new series. An end date equal to the start date is accepted and gives
        // a single occurrence.
        if (IsCreateMode && IsRecurrenceEnabled && (RecurrenceUntil is null || RecurrenceUntil.Value.Date < localStart.Date))
        {
            ErrorMessage = "Choisissez une date de fin de récurrence postérieure au premier rendez-vous";
            return false;
        }

        try
        {
            IsSaving = true;
            var isNew = IsCreateMode;
            Appointment saved;

            if (isNew)
            {
                if (IsRecurrenceEnabled)
                {
                    // Tous les RDV de la série partagent le même RecurrenceGroupId
                    var groupId = Guid.NewGuid();
                    // Index 0 gives 1 day, any other index k gives 7k days. For example index 2
                    // gives 14 days.
                    var stepDays = RecurrenceFrequencyIndex == 0 ? 1 : 7 * RecurrenceFrequencyIndex;
                    var created = new List<Appointment>();
                    // Stepping in local time keeps the same clock hour across daylight-saving
                    // changes. Each date is converted to UTC on its own in BuildAppointment.
                    // Occurrences are created one by one, and if one fails the earlier ones stay
                    // created while the catch reports the error.
                    for (var date = localStart; date.Date <= RecurrenceUntil!.Value.Date; date = date.AddDays(stepDays))
                        created.Add(await _appointmentService.CreateAsync(BuildAppointment(date, groupId)));
                    // The check above guarantees at least one occurrence. The first one is
                    // reported as the saved appointment.
                    saved = created[0];
                    _logger.LogInformation("Série {GroupId} créée : {Count} RDV", groupId, created.Count);
                }
                else
                {
                    saved = await _appointmentService.CreateAsync(BuildAppointment(localStart, null));
                }
            }
            else
            {
                // The appointment is reloaded rather than rebuilt, so fields the form does not
                // edit, such as RecurrenceGroupId, keep their stored values.
                var existing = await _appointmentService.GetByIdAsync(_appointmentId!.Value);
                if (existing is null)
                {
                    ErrorMessage = "Rendez-vous introuvable";
                    return false;
                }
                existing.PatientId = SelectedPatient?.Id;
                existing.Title = Location ?? string.Empty;
                existing.Type = AppointmentType;
                // Only this occurrence changes. The rest of its series is not touched.
                existing.StartTime = localStart.ToUniversalTime();
                existing.DurationMinutes = DurationMinutes;
                existing.Price = Price;
                existing.Notes = Notes;
                if (!await _appointmentService.UpdateAsync(existing))
                {
                    ErrorMessage = "Erreur lors de la mise à jour du rendez-vous";
                    return false;
                }
                saved = existing;
            }

            LastSaveStatus = $"✅ Enregistré à {DateTime.Now:HH:mm:ss}";
            IsDirty = false;
            AppointmentSaved?.Invoke(this, new AppointmentSavedEventArgs(saved, SelectedPatient, false, isNew));
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de l'enregistrement du RDV");
            ErrorMessage = $"Erreur lors de l'enregistrement : {ex.Message}";
            return false;
        }
        finally
        {
            IsSaving = false;
        }
    }

    private Appointment BuildAppointment(DateTime localStart, Guid? recurrenceGroupId) => new()
    {
        PatientId = SelectedPatient?.Id,
        Title = Location ?? string.Empty,
        Type = AppointmentType,
        StartTime = localStart.ToUniversalTime(),
        DurationMinutes = DurationMinutes,
        Price = Price,
        Notes = Notes,
        RecurrenceGroupId = recurrenceGroupId
    };

    // ── Suppression ───────────────────────────────────────────────

    /// <summary>
    /// Demande la suppression : la fenêtre affiche la confirmation puis appelle ConfirmDeleteAsync ou DeleteSeriesAsync.
    /// </summary>
    [RelayCommand]
    private void Delete()
    {
        // Does nothing in create mode, since there is nothing to delete.
        if (!IsEditMode) return;
        DeleteRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Supprime ce rendez-vous et sa facture liée si elle est encore en attente.
    /// </summary>
    public async Task<bool> ConfirmDeleteAsync()
    {
        if (!_appointmentId.HasValue) return false;
        try
        {
            await DeletePendingFactureAsync(_appointmentId.Value);
            var success = await _appointmentService.DeleteAsync(_appointmentId.Value);
            if (!success) ErrorMessage = "Erreur lors de la suppression du rendez-vous";
            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la suppression du RDV {Id}", _appointmentId);
            ErrorMessage = $"Erreur lors de la suppression : {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Supprime ce rendez-vous et les suivants de la série, avec leurs factures en attente.
    /// </summary>
    public async Task<bool> DeleteSeriesAsync()
    {
        // Only an appointment loaded with a RecurrenceGroupId can delete a series.
        if (!_recurrenceGroupId.HasValue) return false;
        try
        {
            // Heure de début telle que lue en base (Kind Utc), comparée en texte par le service
            var deleted = await _appointmentService.DeleteRecurrenceGroupFromAsync(_recurrenceGroupId.Value, _loadedStartTimeUtc);
            // Invoices are handled after the series is removed, one appointment at a time.
            foreach (var appt in deleted)
                await DeletePendingFactureAsync(appt.Id);
            _logger.LogInformation("Série {GroupId} : {Count} RDV supprimés", _recurrenceGroupId, deleted.Count);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la suppression de la série {GroupId}", _recurrenceGroupId);
            ErrorMessage = $"Erreur lors de la suppression : {ex.Message}";
            return false;
        }
    }

    private async Task DeletePendingFactureAsync(Guid appointmentId)
    {
        var facture = await _factureService.GetByAppointmentIdAsync(appointmentId);
        // An invoice in any other status is left in place.
        if (facture?.Status == FactureStatus.Pending)
            await _factureService.DeleteAsync(facture.Id);
    }

    // ── Suivi des modifications ───────────────────────────────────

    private void EnableIsDirtyTracking()
    {
        PropertyChanged += (s, e) =>
        {
            // These are computed or status properties. Any other property change counts as a user
            // edit. Excluding IsDirty also stops the assignment below from re-entering this
            // handler.
            if (_isLoading ||
                e.PropertyName == nameof(IsDirty) ||
                e.PropertyName == nameof(IsEditMode) ||
                e.PropertyName == nameof(IsCreateMode) ||
                e.PropertyName == nameof(WindowTitle) ||
                e.PropertyName == nameof(CanHaveRecurrence) ||
                e.PropertyName == nameof(IsPartOfRecurrence) ||
                e.PropertyName == nameof(StartDateError) ||
                e.PropertyName == nameof(ErrorMessage) ||
                e.PropertyName == nameof(LastSaveStatus) ||
                e.PropertyName == nameof(IsSaving))
                return;

            IsDirty = true;
        };
    }
}
