/*
 * Backs a settings screen that edits two separately stored groups of settings, planning and
 * practitioner, and starts data export and import. InitializeAsync loads both models into the
 * private fields and copies them into observable properties for binding. The save commands copy
 * the properties back onto those same model instances before calling each service's UpdateAsync,
 * so saving only works after a successful load. Each command reports its outcome through a status
 * string instead of throwing, and a successful planning save broadcasts a
 * PlanningSettingsChangedMessage to listeners.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Jalrarix.ViewModels.Messages;
using Microsoft.Extensions.Logging;

namespace Jalrarix.ViewModels.Settings;

public partial class SettingsViewModel : ViewModelBase
{
    private readonly IPlanningSettingsService _planningSettingsService;
    private readonly IPractitionerSettingsService _practitionerSettingsService;
    private readonly IAuthService _authService;
    private readonly IImportExportService _importExportService;
    private readonly ILogger<SettingsViewModel> _logger;

    /// <summary>
    /// These hold the loaded model instances. They stay null until InitializeAsync succeeds, and
    /// the save commands return early while they are null. Saving overwrites these same objects in
    /// place.
    /// </summary>
    private PlanningSettings? _planningSettings;
    private PractitionerSettings? _practitionerSettings;

    // --- Observables Planning ---
    [ObservableProperty] private int _firstDayOfWeek = 1;
    /// <summary>
    /// The generator turns each [ObservableProperty] field into a public property with change
    /// notification. The initial values only show until InitializeAsync replaces them.
    /// </summary>
    [ObservableProperty] private int _dayStartHour = 6;
    [ObservableProperty] private int _dayEndHour = 20;
    [ObservableProperty] private int _defaultDurationMinutes = 60;
    [ObservableProperty] private bool _showWeekends = true;
    [ObservableProperty] private decimal _defaultPriceBilan;
    [ObservableProperty] private decimal _defaultPriceSuivi;
    [ObservableProperty] private decimal _defaultPriceConsultation;
    [ObservableProperty] private decimal _defaultPriceAutre;

    // --- Observables Praticien ---
    [ObservableProperty] private string _practitionerName = string.Empty;
    [ObservableProperty] private string _address = string.Empty;
    [ObservableProperty] private string _city = string.Empty;
    [ObservableProperty] private string _postalCode = string.Empty;
    [ObservableProperty] private string _phone = string.Empty;
    [ObservableProperty] private string _practitionerEmail = string.Empty;
    [ObservableProperty] private string _adeliNumber = string.Empty;
    [ObservableProperty] private string _siret = string.Empty;
    /// <summary>
    /// Used only until load; on save a blank prefix is replaced by FACT anyway.
    /// </summary>
    [ObservableProperty] private string _invoicePrefix = "FACT";
    [ObservableProperty] private bool _acceptEspeces;
    /// <summary>
    /// These payment defaults are overwritten on load by checking the model's stored method names.
    /// </summary>
    [ObservableProperty] private bool _acceptCheque = true;
    [ObservableProperty] private bool _acceptVirement = true;
    [ObservableProperty] private bool _acceptCb;
    [ObservableProperty] private PdfColorOption? _selectedPdfColor;

    /// <summary>
    /// The order matters: entry 0 is the fallback both when the stored colour is unknown and when
    /// nothing is selected.
    /// </summary>
    public List<PdfColorOption> AvailablePdfColors { get; } = new()
    {
        new PdfColorOption("Bleu Jalrarix (défaut)", "#1565C0"),
        new PdfColorOption("Vert",                    "#2E7D32"),
        new PdfColorOption("Violet",                  "#6D28D9"),
        new PdfColorOption("Bordeaux",                "#9B1C1C"),
        new PdfColorOption("Gris Pro",                "#374151"),
        new PdfColorOption("Orange Pro",              "#C2410C"),
    };

    [ObservableProperty] private string _iban = string.Empty;
    [ObservableProperty] private string _signatureImagePath = string.Empty;

    // --- États ---
    [ObservableProperty] private bool   _isLoading;
    /// <summary>
    /// ErrorMessage is set only by a failed load, SaveStatus by the save commands and
    /// DataTransferStatus by export and import, so each area of the screen reports separately.
    /// </summary>
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _saveStatus;
    [ObservableProperty] private bool   _isExporting;
    [ObservableProperty] private bool   _isImporting;
    [ObservableProperty] private string _dataTransferStatus = string.Empty;

    public SettingsViewModel(
        IPlanningSettingsService planningSettingsService,
        IPractitionerSettingsService practitionerSettingsService,
        IAuthService authService,
        IImportExportService importExportService,
        ILogger<SettingsViewModel> logger)
    {
        // Each dependency is checked here, so a missing registration fails at construction rather
        // than at first use.
        _planningSettingsService     = planningSettingsService     ?? throw new ArgumentNullException(nameof(planningSettingsService));
        _practitionerSettingsService = practitionerSettingsService ?? throw new ArgumentNullException(nameof(practitionerSettingsService));
        _authService                 = authService                 ?? throw new ArgumentNullException(nameof(authService));
        _importExportService         = importExportService         ?? throw new ArgumentNullException(nameof(importExportService));
        _logger                      = logger                      ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Meant to be awaited once the view opens and before any save command runs, since the saves
    /// depend on the fields it fills.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            IsLoading    = true;
            ErrorMessage = null;
            SaveStatus   = null;

            // With no current user, Guid.Empty is passed on to both services unchanged.
            var userId  = _authService.CurrentUser?.Id ?? Guid.Empty;

            // Charger les deux groupes de paramètres en parallèle
            var planningTask     = _planningSettingsService.GetOrCreateAsync(userId);
            var practitionerTask = _practitionerSettingsService.GetOrCreateAsync(userId);

            // If either call faults, the await rethrows and the catch below sets ErrorMessage.
            // Because the fields are assigned only after this line, a failed first load leaves
            // them null and every save command does nothing.
            await Task.WhenAll(planningTask, practitionerTask);

            // Reading Result here does not block, because WhenAll has already completed both
            // tasks.
            _planningSettings     = planningTask.Result;
            _practitionerSettings = practitionerTask.Result;

            MapPlanningSettingsToVm(_planningSettings);
            MapPractitionerSettingsToVm(_practitionerSettings);

            _logger.LogInformation("Paramètres chargés");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors du chargement des paramètres");
            ErrorMessage = "Erreur lors du chargement des paramètres";
        }
        finally
        {
            // Runs on success and failure alike, so the loading flag never stays set.
            IsLoading = false;
        }
    }

    // ── Mapping Modèles → VM ─────────────────────────────────────────────────

    private void MapPlanningSettingsToVm(PlanningSettings s)
    {
        FirstDayOfWeek          = s.FirstDayOfWeek;
        DayStartHour            = s.DayStartHour;
        DayEndHour              = s.DayEndHour;
        DefaultDurationMinutes  = s.DefaultDurationMinutes;
        ShowWeekends            = s.ShowWeekends;
        DefaultPriceBilan       = s.DefaultPriceBilan;
        DefaultPriceSuivi       = s.DefaultPriceSuivi;
        DefaultPriceConsultation = s.DefaultPriceConsultation;
        DefaultPriceAutre       = s.DefaultPriceAutre;
    }

    private void MapPractitionerSettingsToVm(PractitionerSettings s)
    {
        PractitionerName  = s.PractitionerName;
        Address           = s.Address;
        City              = s.City;
        PostalCode        = s.PostalCode;
        Phone             = s.Phone;
        PractitionerEmail = s.PractitionerEmail;
        AdeliNumber       = s.AdeliNumber;
        Siret             = s.Siret;
        InvoicePrefix     = s.InvoicePrefix;
        // Each checkbox is true only if the exact string is in the stored list; these literals
        // must match those written back in MapVmToPractitionerSettings, or a method saved under
        // another spelling loads as unchecked.
        AcceptEspeces     = s.AcceptedPaymentMethods.Contains("Espèces");
        AcceptCheque      = s.AcceptedPaymentMethods.Contains("Chèque");
        AcceptVirement    = s.AcceptedPaymentMethods.Contains("Virement");
        AcceptCb          = s.AcceptedPaymentMethods.Contains("CB");
        // The match is an exact, case-sensitive string comparison. A stored colour such as
        // "#1565c0" or one not in the list selects entry 0, and the next practitioner save then
        // writes entry 0's hex over it.
        SelectedPdfColor  = AvailablePdfColors.FirstOrDefault(c => c.Hex == s.PdfPrimaryColor)
                            ?? AvailablePdfColors[0];
        Iban               = s.Iban;
        SignatureImagePath = s.SignatureImagePath;
    }

    // ── Mapping VM → Modèles ─────────────────────────────────────────────────

    private void MapVmToPlanningSettings(PlanningSettings s)
    {
        s.FirstDayOfWeek         = FirstDayOfWeek;
        s.DayStartHour           = DayStartHour;
        s.DayEndHour             = DayEndHour;
        s.DefaultDurationMinutes = DefaultDurationMinutes;
        s.ShowWeekends           = ShowWeekends;
        s.DefaultPriceBilan      = DefaultPriceBilan;
        s.DefaultPriceSuivi      = DefaultPriceSuivi;
        s.DefaultPriceConsultation = DefaultPriceConsultation;
        s.DefaultPriceAutre      = DefaultPriceAutre;
        // Planning values are copied as is, with no range check between DayStartHour and
        // DayEndHour.
        s.UpdatedAt              = DateTime.UtcNow;
    }

    private void MapVmToPractitionerSettings(PractitionerSettings s)
    {
        s.PractitionerName  = PractitionerName.Trim();
        s.Address           = Address.Trim();
        s.City              = City.Trim();
        s.PostalCode        = PostalCode.Trim();
        s.Phone             = Phone.Trim();
        s.PractitionerEmail = PractitionerEmail.Trim();
        s.AdeliNumber       = AdeliNumber.Trim();
        s.Siret             = Siret.Trim();
        // A blank or whitespace prefix falls back to FACT; otherwise it is trimmed and upper-cased
        // with the current culture, so " fact " becomes "FACT".
        s.InvoicePrefix     = string.IsNullOrWhiteSpace(InvoicePrefix) ? "FACT" : InvoicePrefix.Trim().ToUpper();
        s.PdfPrimaryColor   = SelectedPdfColor?.Hex ?? "#1565C0";
        s.Iban              = Iban.Trim();
        // Unlike the text fields above, the signature path is stored without trimming.
        s.SignatureImagePath = SignatureImagePath;
        s.UpdatedAt         = DateTime.UtcNow;

        // The list is rebuilt from the four checkboxes in a fixed order, so unchecking all of them
        // stores an empty list.
        var methods = new List<string>();
        if (AcceptEspeces)  methods.Add("Espèces");
        if (AcceptCheque)   methods.Add("Chèque");
        if (AcceptVirement) methods.Add("Virement");
        if (AcceptCb)       methods.Add("CB");
        s.AcceptedPaymentMethods = methods;
    }

    // ── Commandes de sauvegarde ───────────────────────────────────────────────

    [RelayCommand]
    private async Task SavePlanningSettingsAsync()
    {
        // The generator exposes this method as SavePlanningSettingsCommand for binding.
        if (_planningSettings == null) return;

        try
        {
            SaveStatus = null;
            // The model is changed before the update call, so if UpdateAsync returns false or
            // throws, the in-memory object still holds the unsaved values.
            MapVmToPlanningSettings(_planningSettings);

            var success = await _planningSettingsService.UpdateAsync(_planningSettings);
            SaveStatus  = success
                ? $"✅ Paramètres Planning sauvegardés à {DateTime.Now:HH:mm}"
                : "❌ Erreur lors de la sauvegarde";

            _logger.LogInformation("Paramètres planning sauvegardés : {Ok}", success);

            // Notifier le PlanningViewModel pour qu'il se recharge immédiatement
            if (success)
            {
                _logger.LogInformation("Envoi PlanningSettingsChangedMessage pour rafraîchir le planning");
                // The message goes to whatever recipients are registered on the default
                // weak-reference messenger, and only after a save that reported success.
                WeakReferenceMessenger.Default.Send(new PlanningSettingsChangedMessage());
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur sauvegarde paramètres planning");
            SaveStatus = $"❌ Erreur : {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task SavePractitionerSettingsAsync()
    {
        // Exposed as SavePractitionerSettingsCommand. Unlike the planning save, no message is sent
        // after this one succeeds.
        if (_practitionerSettings == null) return;

        try
        {
            SaveStatus = null;
            MapVmToPractitionerSettings(_practitionerSettings);

            var success = await _practitionerSettingsService.UpdateAsync(_practitionerSettings);
            SaveStatus  = success
                ? $"✅ Paramètres Praticien sauvegardés à {DateTime.Now:HH:mm}"
                : "❌ Erreur lors de la sauvegarde";

            _logger.LogInformation("Paramètres praticien sauvegardés : {Ok}", success);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur sauvegarde paramètres praticien");
            SaveStatus = $"❌ Erreur : {ex.Message}";
        }
    }

    [RelayCommand]
    private async Task ExportDataAsync(string destinationPath)
    {
        // An empty or whitespace path returns silently, without touching IsExporting or the status
        // text.
        if (string.IsNullOrWhiteSpace(destinationPath)) return;
        try
        {
            IsExporting          = true;
            DataTransferStatus   = "Export en cours...";
            var ok = await _importExportService.ExportAsync(destinationPath);
            // Only the file name is shown on success, so "backups/data.zip" displays as
            // "data.zip"; the full path goes to the log only.
            DataTransferStatus = ok
                ? $"✅ Export réussi : {Path.GetFileName(destinationPath)}"
                : "❌ Erreur lors de l'export — consultez les logs";
            _logger.LogInformation("ExportData : {Success} → {Path}", ok, destinationPath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur inattendue lors de l'export");
            DataTransferStatus = $"❌ Erreur : {ex.Message}";
        }
        finally
        {
            IsExporting = false;
        }
    }

    [RelayCommand]
    private async Task ImportDataAsync(string sourcePath)
    {
        // The same silent early return as export applies to an empty source path.
        if (string.IsNullOrWhiteSpace(sourcePath)) return;
        try
        {
            IsImporting        = true;
            DataTransferStatus = "Import en cours... Ne fermez pas l'application.";
            var ok = await _importExportService.ImportAsync(sourcePath);
            DataTransferStatus = ok
                ? "✅ Import réussi — Veuillez redémarrer l'application pour voir vos données"
                : "❌ Erreur lors de l'import — vos données ont été restaurées automatiquement";
            _logger.LogInformation("ImportData : {Success} ← {Path}", ok, sourcePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur inattendue lors de l'import");
            DataTransferStatus = $"❌ Erreur : {ex.Message}";
        }
        finally
        {
            // The flag is cleared in finally so the import controls are re-enabled even after an
            // exception.
            IsImporting = false;
        }
    }

    [RelayCommand]
    private async Task SaveAllAsync()
    {
        // Both models must be loaded, because this command writes both groups at once.
        if (_planningSettings == null || _practitionerSettings == null) return;

        try
        {
            SaveStatus = null;

            MapVmToPlanningSettings(_planningSettings);
            MapVmToPractitionerSettings(_practitionerSettings);

            // The two updates run concurrently. If either throws, the catch reports that
            // exception, but the other update may already have been applied.
            var planningTask     = _planningSettingsService.UpdateAsync(_planningSettings);
            var practitionerTask = _practitionerSettingsService.UpdateAsync(_practitionerSettings);

            await Task.WhenAll(planningTask, practitionerTask);

            var (okPlanning, okPractitioner) = (planningTask.Result, practitionerTask.Result);
            // A single failure marks the whole save as failed; for example, planning true and
            // practitioner false shows the error text.
            SaveStatus = (okPlanning && okPractitioner)
                ? $"✅ Tous les paramètres sauvegardés à {DateTime.Now:HH:mm}"
                : "❌ Erreur lors de la sauvegarde";

            _logger.LogInformation("Tous les paramètres sauvegardés");

            // Notifier le PlanningViewModel pour qu'il se recharge immédiatement
            if (planningTask.Result)
            {
                _logger.LogInformation("Envoi PlanningSettingsChangedMessage pour rafraîchir le planning");
                WeakReferenceMessenger.Default.Send(new PlanningSettingsChangedMessage());
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur sauvegarde globale paramètres");
            SaveStatus = $"❌ Erreur : {ex.Message}";
        }
    }

    /// <summary>Accès interne aux settings Planning pour Save externe.</summary>
    internal PlanningSettings? CurrentPlanningSettings      => _planningSettings;
    /// <summary>Accès interne aux settings Praticien pour SaveAsync externe.</summary>
    internal PractitionerSettings? CurrentPractitionerSettings => _practitionerSettings;
}
