/*
 * Loads invoices from the invoice service for the selected month, or all of them, turns each one
 * into a row carrying the patient's display name and email, and shows the rows through patient and
 * status filters applied in memory. It also keeps the displayed count and totals up to date. The
 * constructor builds the month list and selects the current month. InitializeAsync then loads the
 * practitioner settings and the first batch of invoices, and only after that does _isInitialized
 * let the change handlers react. A month change reloads from the service, while a status or
 * patient change only refilters _allRows. Commands export a PDF or CSV to the temp folder and open
 * it, open a mailto draft, and mark invoices paid or pending; every state change is followed by a
 * full reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Jalrarix.ViewModels.Facturation;
using Microsoft.Extensions.Logging;

namespace Jalrarix.ViewModels
{
    public partial class FacturationViewModel : ViewModelBase
    {
        private readonly IFactureService _factureService;
        private readonly IPatientService _patientService;
        private readonly IPdfService _pdfService;
        private readonly IPractitionerSettingsService _practitionerSettingsService;
        private readonly IAuthService _authService;
        private readonly ILogger<FacturationViewModel> _logger;

        /// <summary>
        /// Stays null until InitializeAsync loads it. ExportPdfAsync does nothing while it is null,
        /// and OpenMail then signs the mail with an empty name.
        /// </summary>
        private PractitionerSettings? _practitionerSettings;
        /// <summary>
        /// Blocks the three change handlers until initialization is done, so setting
        /// SelectedMonthOption inside the constructor does not start a reload. Because
        /// LoadFacturesAsync catches its own errors, this becomes true even when that first load
        /// fails, but it stays false if loading the settings throws.
        /// </summary>
        private bool _isInitialized;

        internal PractitionerSettings? PractitionerSettings => _practitionerSettings;
        /// <summary>
        /// Set by the view. It receives the payment method and returns the entered reference, or
        /// null. When it is unset, no reference is asked for and none is stored.
        /// </summary>
        public Func<string, Task<string?>>? ShowPaymentReferenceDialogAsync { get; set; }

        // ── Collections ────────────────────────────────────────────────────────
        private List<FactureRowViewModel> _allRows = new();

        [ObservableProperty] private ObservableCollection<MonthFilterOption> _availableMonthOptions = new();
        [ObservableProperty] private ObservableCollection<PatientFilterItem> _availablePatientFilters = new();
        /// <summary>
        /// ApplyFilter replaces this collection on every run rather than editing it in place.
        /// </summary>
        [ObservableProperty] private ObservableCollection<FactureRowViewModel> _rows = new();

        // ── Filtres ────────────────────────────────────────────────────────────
        [ObservableProperty] private MonthFilterOption _selectedMonthOption;
        /// <summary>
        /// Any value other than PendingOnly or PaidOnly shows invoices of every status.
        /// </summary>
        [ObservableProperty] private FactureStatusFilter _statusFilter;
        [ObservableProperty] private PatientFilterItem _selectedPatientFilter;

        // ── Sélection ──────────────────────────────────────────────────────────
        [ObservableProperty] private FactureRowViewModel? _selectedRow;

        // ── Compteurs (sur les factures affichées) ─────────────────────────────
        [ObservableProperty] private decimal _totalAmount;
        /// <summary>
        /// Sums only the pending rows currently displayed, not every invoice that was loaded.
        /// </summary>
        [ObservableProperty] private decimal _pendingAmount;
        [ObservableProperty] private int _totalCount;

        // ── État ───────────────────────────────────────────────────────────────
        [ObservableProperty] private bool _isLoading;
        /// <summary>
        /// The load paths clear this at their start. The commands set it on failure but never clear
        /// it on success.
        /// </summary>
        [ObservableProperty] private string? _errorMessage;

        // ── Constructeur ───────────────────────────────────────────────────────
        public FacturationViewModel(
            IFactureService factureService,
            IPatientService patientService,
            IPdfService pdfService,
            IPractitionerSettingsService practitionerSettingsService,
            IAuthService authService,
            ILogger<FacturationViewModel> logger)
        {
            // Every dependency is required, and a null one fails construction at once.
            _factureService = factureService ?? throw new ArgumentNullException(nameof(factureService));
            _patientService = patientService ?? throw new ArgumentNullException(nameof(patientService));
            _pdfService = pdfService ?? throw new ArgumentNullException(nameof(pdfService));
            _practitionerSettingsService = practitionerSettingsService ?? throw new ArgumentNullException(nameof(practitionerSettingsService));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Runs before _isInitialized is set, so the month selection it makes does not trigger
            // a load; InitializeAsync does the first load.
            BuildMonthOptions();
        }

        // ── Construction filtre patient ────────────────────────────────────────
        private void RebuildPatientFilters()
        {
            // Builds one entry per distinct PatientId, labelled with the name from the first row
            // of that group. Rows without a patient get no entry but still show under All. For
            // example, three rows for one patient plus one row with no patient give [All, that
            // patient].
            var patients = _allRows
                .Where(r => r.PatientId.HasValue)
                .GroupBy(r => r.PatientId!.Value)
                .Select(g => new PatientFilterItem(g.Key, g.First().PatientFullName))
                .OrderBy(p => p.Label)
                .ToList();

            // All always sits at index 0, which is why the log below reports Count - 1.
            patients.Insert(0, PatientFilterItem.All);

            // Restaurer la sélection précédente si le patient est toujours dans la liste
            var previousId = SelectedPatientFilter?.Id;
            // previousId is read before the list is replaced. When that patient has no invoice in
            // the new period, no item matches and All is selected instead.
            AvailablePatientFilters = new ObservableCollection<PatientFilterItem>(patients);

            SelectedPatientFilter = AvailablePatientFilters
                    .FirstOrDefault(p => p.Id == previousId)
                ?? PatientFilterItem.All;

            _logger.LogInformation("Liste patients filtre reconstruite : {Count} patient(s)", patients.Count - 1);
        }

        /// <summary>
        /// Recharge les factures après un changement de filtre mois.
        /// </summary>
        private async Task ReloadFacturesAsync()
        {
            // LoadFacturesAsync already catches and reports its own failures; this catch covers
            // anything thrown outside it.
            try
            {
                IsLoading = true;
                ErrorMessage = null;
                await LoadFacturesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors du rechargement des factures");
                ErrorMessage = "Erreur lors du chargement";
            }
            finally
            {
                IsLoading = false;
            }
        }

        // ── Construction des options de mois (pour combo) ──────────────────────
        private void BuildMonthOptions()
        {
            var options = new ObservableCollection<MonthFilterOption>();

            options.Add(MonthFilterOption.All);

            var today = DateTime.Today;
            // Twelve months going back from the current one. If today is in March, i = 0 gives the
            // first of March and i = 11 gives the first of April of the previous year.
            for (int i = 0; i < 12; i++)
            {
                // Starting from day 1 makes each option stand for a whole month, whatever today's
                // day is.
                var target = new DateTime(today.Year, today.Month, 1).AddMonths(-i);
                var label = target.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("fr-FR"));
                // The fr-FR month name comes out in lower case, so only its first letter is
                // raised.
                label = char.ToUpper(label[0]) + label.Substring(1); // "Juin 2026"
                options.Add(new MonthFilterOption(label, target.Month, target.Year));
            }

            AvailableMonthOptions = options;
            // Index 0 is All, so index 1 is the current month, and the first view shows only this
            // month's invoices.
            SelectedMonthOption = options[1];

            _logger.LogInformation(
                "Options mois construites : {Count} entrées, sélection : {Label}",
                options.Count,
                options[1].Label);
        }

        public async Task InitializeAsync()
        {
            try
            {
                IsLoading = true;
                ErrorMessage = null;

                var userId = _authService.CurrentUser?.Id ?? Guid.Empty;
                // Settings are loaded before the invoices so that PDF export and the mail
                // signature can use them.
                _practitionerSettings = await _practitionerSettingsService.GetOrCreateAsync(userId);

                await LoadFacturesAsync();
                // Set only after the first load, so handler-driven reloads cannot run ahead of it.
                _isInitialized = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de l'initialisation de la facturation");
                ErrorMessage = "Erreur lors du chargement des factures";
            }
            finally
            {
                IsLoading = false;
            }
        }

        // ── Chargement BDD + construction grid ─────────────────────────────────
        private async Task LoadFacturesAsync()
        {
            try
            {
                var selected = SelectedMonthOption;
                List<Facture> factures;

                // A null selection, or one without StartUtc, loads every invoice. When StartUtc is
                // set, EndUtc is expected to be set as well.
                if (selected?.StartUtc is not null)
                {
                    _logger.LogInformation(
                        "Chargement des factures pour {Label} ({Start:d} → {End:d})",
                        selected.Label, selected.StartUtc, selected.EndUtc);
                    factures = await _factureService.GetByPeriodAsync(
                        selected.StartUtc!.Value,
                        selected.EndUtc!.Value);
                }
                else
                {
                    _logger.LogInformation("Chargement de toutes les factures (aucun filtre mois)");
                    factures = await _factureService.GetAllAsync();
                }

                // Mapping batch (pas N+1)
                var allPatients = await _patientService.GetAllAsync();
                // All patients are fetched once and looked up by Id, instead of one query per
                // invoice. Duplicate Ids would make ToDictionary throw, which the catch below
                // reports.
                var patientDict = allPatients.ToDictionary(p => p.Id);

                _allRows = factures
                    .Select(f =>
                    {
                        Patient? p = null;
                        if (f.PatientId.HasValue)
                            patientDict.TryGetValue(f.PatientId.Value, out p);
                        // Shown as "LASTNAME Firstname". When the patient is missing or unknown
                        // the name is "—" and the email is null, so OpenMail refuses that row.
                        string name = p != null ? $"{p.LastName.ToUpper()} {p.FirstName}" : "—";
                        string? email = p?.Email;
                        return new FactureRowViewModel(f, name, email);
                    })
                    .ToList();

                _logger.LogInformation(
                    "{Count} factures chargées pour la période",
                    _allRows.Count);

                // The patient list must be rebuilt before ApplyFilter so the filter matches
                // patients in the new set of rows.
                RebuildPatientFilters();
                ApplyFilter();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors du chargement des factures");
                // On failure, _allRows and Rows keep what they held before.
                ErrorMessage = "Erreur lors du chargement des factures";
            }
        }

        // ── Filtre statut + patient sur la liste en mémoire ────────────────────
        public void ApplyFilter()
        {
            // Works only on the rows already in memory and makes no service call.
            IEnumerable<FactureRowViewModel> filtered = _allRows;

            // Filtre patient
            if (SelectedPatientFilter?.Id is { } patientId)
                filtered = filtered.Where(r => r.PatientId == patientId);

            // Filtre statut
            filtered = StatusFilter switch
            {
                FactureStatusFilter.PendingOnly => filtered.Where(r => r.Status == FactureStatus.Pending),
                FactureStatusFilter.PaidOnly => filtered.Where(r => r.Status == FactureStatus.Paid),
                _ => filtered
            };

            // The newest appointment comes first.
            var result = filtered
                .OrderByDescending(r => r.AppointmentDate)
                .ToList();

            Rows = new ObservableCollection<FactureRowViewModel>(result);

            TotalCount = result.Count;
            // Totals cover only the displayed rows. For example, one pending row of 50 and one
            // paid row of 70 give a count of 2, a total of 120 and a pending amount of 50.
            TotalAmount = result.Sum(r => r.Amount);
            PendingAmount = result.Where(r => r.Status == FactureStatus.Pending).Sum(r => r.Amount);

            _logger.LogInformation(
                "Filtre appliqué : {Count} factures affichées (Total : {Total:C})",
                TotalCount, TotalAmount);
        }

        // ── Changement filtre mois → rechargement DB ───────────────────────────
        partial void OnSelectedMonthOptionChanged(MonthFilterOption value)
        {
            // Ignores the selection made during construction. After initialization every month
            // change goes back to the service.
            if (!_isInitialized) return;
            _logger.LogInformation("Filtre mois changé : {Label} → rechargement", value?.Label ?? "Toutes");
            // Fire-and-forget. ReloadFacturesAsync catches its own exceptions, so none escape this
            // handler.
            _ = ReloadFacturesAsync();
        }

        // ── Changement statut → re-filtrage mémoire ────────────────────────────
        partial void OnStatusFilterChanged(FactureStatusFilter value)
        {
            // Status changes only refilter the loaded rows and never reload them.
            if (!_isInitialized) return;
            _logger.LogInformation("StatusFilter changé : {Value} → re-filtrage en mémoire", value);
            ApplyFilter();
        }

        // ── Changement patient → re-filtrage mémoire ───────────────────────────
        partial void OnSelectedPatientFilterChanged(PatientFilterItem value)
        {
            if (!_isInitialized) return;
            _logger.LogInformation(
                "Filtre patient changé : {Label} → re-filtrage en mémoire",
                value?.Label ?? "Tous");
            ApplyFilter();
        }

        // ── Commandes ──────────────────────────────────────────────────────────

        [RelayCommand]
        private async Task FilterAsync()
        {
            // Reloads from the service with the current month. No catch is needed because
            // LoadFacturesAsync handles its own errors, and finally still resets IsLoading.
            IsLoading = true;
            ErrorMessage = null;
            try
            {
                await LoadFacturesAsync();
            }
            finally
            {
                IsLoading = false;
            }
        }

        [RelayCommand]
        private async Task ExportPdfAsync(FactureRowViewModel? row)
        {
            // Without loaded settings the PDF cannot be built, so the command returns silently.
            if (row == null || _practitionerSettings == null) return;
            try
            {
                _logger.LogInformation("Génération PDF pour facture {InvoiceNumber}", row.InvoiceNumber);

                // The invoice is fetched again by Id so the PDF reflects what is stored, not the
                // row's copy.
                var facture = await _factureService.GetByIdAsync(row.Id);
                if (facture == null) { ErrorMessage = "Facture introuvable"; return; }

                // The patient stays null when the row has no PatientId or no patient matches, and
                // the generator receives it as null.
                var patients = await _patientService.GetAllAsync();
                var patient = row.PatientId.HasValue
                    ? patients.Find(p => p.Id == row.PatientId.Value)
                    : null;

                byte[] pdf = await _pdfService.GenerateFacturePdfAsync(facture, patient, _practitionerSettings);

                string tempPath = Path.Combine(
                    Path.GetTempPath(),
                    $"Facture_{row.InvoiceNumber.Replace("/", "-")}_{DateTime.Now:yyyyMMdd_HHmm}.pdf");

                await File.WriteAllBytesAsync(tempPath, pdf);

                // UseShellExecute hands the file to whatever application the system associates
                // with PDFs.
                Process.Start(new ProcessStartInfo { FileName = tempPath, UseShellExecute = true });

                _logger.LogInformation("PDF ouvert : {Path}", tempPath);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la génération du PDF");
                ErrorMessage = $"Erreur PDF : {ex.Message}";
            }
        }

        [RelayCommand]
        private void OpenMail(FactureRowViewModel? row)
        {
            // A null row and a patient without an email are both reported with the same message.
            if (row?.PatientEmail == null)
            {
                ErrorMessage = "Aucun email renseigné pour ce patient";
                return;
            }

            try
            {
                var frenchCulture = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");

                // Subject and body are percent-encoded for the mailto URI, so spaces and line
                // breaks survive as %20 and %0A.
                string subject = Uri.EscapeDataString(
                    $"Votre séance du {row.AppointmentDate:dd/MM/yyyy} - {row.TypeLabel}");

                string body = Uri.EscapeDataString(
                    $"Bonjour {row.PatientFullName},\n\n" +
                    $"Suite à votre séance du {row.AppointmentDate.ToString("dd MMMM yyyy", frenchCulture)} ({row.TypeLabel}), " +
                    $"veuillez trouver ci-joint la note d'honoraires N° {row.InvoiceNumber} " +
                    $"d'un montant de {row.Amount:C}.\n\n" +
                    $"Cordialement,\n{_practitionerSettings?.PractitionerName ?? string.Empty}");

                string mailto = $"mailto:{row.PatientEmail}?subject={subject}&body={body}";

                // The shell opens the default mail client with the draft already filled in.
                Process.Start(new ProcessStartInfo { FileName = mailto, UseShellExecute = true });

                _logger.LogInformation("Mailto ouvert pour {Email}", row.PatientEmail);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur ouverture mailto");
                ErrorMessage = $"Erreur email : {ex.Message}";
            }
        }

        [RelayCommand]
        private async Task AcquitterAvecMoyenAsync(string? moyenPaiement)
        {
            // The invoice comes from SelectedRow; the command parameter carries only the payment
            // method.
            var row = SelectedRow;
            if (row == null) return;

            try
            {
                string? paymentReference = null;
                // Only "Chèque" and "Virement" ask for a reference. Any other method, or null, is
                // stored without one.
                if (moyenPaiement == "Chèque" || moyenPaiement == "Virement")
                {
                    if (ShowPaymentReferenceDialogAsync != null)
                    {
                        paymentReference = await ShowPaymentReferenceDialogAsync(moyenPaiement!);
                        _logger.LogInformation(
                            "Référence paiement saisie : '{Ref}'", paymentReference ?? "(aucune)");
                    }
                }

                var facture = await _factureService.GetByIdAsync(row.Id);
                // When the invoice no longer exists the command returns without a message.
                if (facture == null) return;

                facture.Status = FactureStatus.Paid;
                facture.PaidAt = DateTime.UtcNow;
                facture.PaymentMethod = moyenPaiement;
                // A blank or whitespace reference is stored as null; anything else is trimmed
                // first.
                facture.PaymentReference = string.IsNullOrWhiteSpace(paymentReference)
                    ? null
                    : paymentReference.Trim();
                facture.UpdatedAt = DateTime.UtcNow;

                await _factureService.UpdateAsync(facture);

                _logger.LogInformation(
                    "Facture {InvoiceNumber} acquittée via {Moyen} | Réf: {Ref}",
                    row.InvoiceNumber,
                    moyenPaiement ?? "—",
                    facture.PaymentReference ?? "—");

                // The full reload refreshes the rows, the totals and the patient list after the
                // change.
                await LoadFacturesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de l'acquittement de la facture {InvoiceNumber}",
                    row.InvoiceNumber);
                ErrorMessage = $"Erreur : {ex.Message}";
            }
        }

        /// <summary>
        /// Unlike AcquitterAvecMoyenAsync, this leaves PaymentMethod and PaymentReference as they
        /// were.
        /// </summary>
        [RelayCommand]
        private async Task AcquitterAsync(FactureRowViewModel? row)
        {
            if (row == null) return;
            try
            {
                var facture = await _factureService.GetByIdAsync(row.Id);
                if (facture == null) return;

                facture.Status = FactureStatus.Paid;
                facture.PaidAt = DateTime.UtcNow;
                facture.UpdatedAt = DateTime.UtcNow;
                await _factureService.UpdateAsync(facture);

                _logger.LogInformation(
                    "Facture {InvoiceNumber} acquittée", row.InvoiceNumber);
                await LoadFacturesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de l'acquittement de la facture {InvoiceNumber}",
                    row.InvoiceNumber);
                ErrorMessage = $"Erreur : {ex.Message}";
            }
        }

        [RelayCommand]
        private async Task DesacquitterAsync(FactureRowViewModel? row)
        {
            if (row == null) return;
            try
            {
                var facture = await _factureService.GetByIdAsync(row.Id);
                if (facture == null) return;

                // Setting the invoice back to pending clears every payment field, so no stale
                // method or date stays behind.
                facture.Status = FactureStatus.Pending;
                facture.PaidAt = null;
                facture.PaymentMethod = null;
                facture.PaymentReference = null;   // ← Référence effacée aussi
                facture.UpdatedAt = DateTime.UtcNow;
                await _factureService.UpdateAsync(facture);

                _logger.LogInformation(
                    "Facture {InvoiceNumber} remise en attente", row.InvoiceNumber);
                await LoadFacturesAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors du désacquittement {InvoiceNumber}",
                    row.InvoiceNumber);
                ErrorMessage = $"Erreur : {ex.Message}";
            }
        }

        [RelayCommand]
        private async Task ExportCsvAsync()
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.Append('\uFEFF');
                // The file uses semicolons as separators, and the header columns follow the same
                // order as each line below.
                sb.AppendLine(
                    "N° Facture;Date génération;Patient;Catégorie;Date RDV;Montant;Statut;Date paiement");

                // Exports Rows, the filtered view, not every invoice loaded in _allRows.
                foreach (var r in Rows)
                {
                    // Values are written as they are, without quoting. The amount uses two
                    // decimals with the current culture's decimal separator, and the payment date
                    // is empty for unpaid invoices.
                    sb.AppendLine(
                        $"{r.InvoiceNumber};" +
                        $"{r.GeneratedAt:dd/MM/yyyy};" +
                        $"{r.PatientFullName};" +
                        $"{r.TypeLabel};" +
                        $"{r.AppointmentDate:dd/MM/yyyy};" +
                        $"{r.Amount:F2};" +
                        $"{r.StatusLabel};" +
                        $"{r.PaidAt?.ToString("dd/MM/yyyy") ?? ""}");
                }

                string tempDir = Path.GetTempPath();
                string filePath = Path.Combine(tempDir,
                    $"Facturation_{DateTime.Now:yyyyMMdd_HHmm}.csv");

                await File.WriteAllTextAsync(filePath, sb.ToString(),
                    new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));

                // The shell opens the file with the application associated with CSV files.
                Process.Start(new ProcessStartInfo { FileName = filePath, UseShellExecute = true });

                _logger.LogInformation("CSV exporté : {Path} ({Count} lignes)", filePath, Rows.Count);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de l'export CSV");
                ErrorMessage = $"Erreur export CSV : {ex.Message}";
            }
        }
    }
}
