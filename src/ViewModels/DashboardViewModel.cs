/*
 * Builds the dashboard from the auth service: user identity, license state, activated tests,
 * connectivity, last sync date and offline validity. It can also add appointment and invoice
 * totals for the previous, current and next month when those optional services are supplied. The
 * constructor subscribes to the auth service's tests-updated event and starts a load without
 * awaiting it. LoadDashboardDataAsync in turn starts LoadPlanningStatsAsync without awaiting it,
 * so the statistics can arrive after the rest of the dashboard. A successful manual sync reloads
 * everything through the same path. The yearly CSV export queries each month of the selected year
 * separately, and Dispose removes the event subscription.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalrarix.Core;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace Jalrarix.ViewModels
{
    public partial class DashboardViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Required dependency that supplies the user, license, test codes, connectivity check,
        /// persisted sync date, JWT expiry and the sync operation itself.
        /// </summary>
        private readonly IAuthService _authService;
        /// <summary>
        /// Both services are optional; when one is null its statistics keep their default of zero,
        /// and when both are null LoadPlanningStatsAsync returns at once.
        /// </summary>
        private readonly IAppointmentService? _appointmentService;
        private readonly IFactureService? _factureService;
        private readonly ILogger<DashboardViewModel> _logger;

        /// <summary>
        /// Each [ObservableProperty] field produces a public property (here UserName) whose setter
        /// raises PropertyChanged, so the code below always assigns through the property rather
        /// than the field.
        /// </summary>
        [ObservableProperty]
        private string _userName = string.Empty;

        [ObservableProperty]
        private string _userEmail = string.Empty;

        /// <summary>
        /// These defaults stay visible while the first load is running, and they also stay when the
        /// auth service has no license, because that branch only logs.
        /// </summary>
        [ObservableProperty]
        private string _licenseType = "Free";

        [ObservableProperty]
        private string _licenseStatus = "Active";

        [ObservableProperty]
        private bool _isInGracePeriod;

        [ObservableProperty]
        private string _licenseEndDate = "-";

        [ObservableProperty]
        private bool _isOnline;

        [ObservableProperty]
        private string _onlineStatus = "Vérification...";

        [ObservableProperty]
        private string _lastSyncTime = "Jamais synchronisé";

        /// <summary>
        /// Whole days left before license EndDate, never negative; see the clamp in
        /// LoadDashboardDataAsync.
        /// </summary>
        [ObservableProperty]
        private int _daysUntilExpiration;

        /// <summary>
        /// Comes straight from the auth service; it is computed apart from OfflineValidityDisplay,
        /// which is derived from the JWT expiry instead.
        /// </summary>
        [ObservableProperty]
        private int _offlineValidityDaysRemaining;

        [ObservableProperty]
        private string _offlineValidityDisplay = "Calcul en cours...";

        /// <summary>
        /// The list is always replaced, never mutated, so the generated setter fires and
        /// OnActivatedTestsChanged refreshes ActivatedTestsDisplay; adding items in place would
        /// notify nothing.
        /// </summary>
        [ObservableProperty]
        private List<string> _activatedTests = new();

        [ObservableProperty]
        private bool _isSyncing;

        [ObservableProperty]
        private int _lastMonthAppointmentCount;

        [ObservableProperty]
        private decimal _lastMonthRevenue;

        [ObservableProperty]
        private decimal _lastMonthPaidRevenue;

        [ObservableProperty]
        private int _currentMonthAppointmentCount;

        [ObservableProperty]
        private decimal _currentMonthRevenue;

        [ObservableProperty]
        private decimal _currentMonthPaidRevenue;

        [ObservableProperty]
        private int _nextMonthAppointmentCount;

        /// <summary>
        /// Starts at the current year when the instance is built, and the two year commands keep it
        /// between 2020 and next year.
        /// </summary>
        [ObservableProperty]
        private int _selectedYear = DateTime.Today.Year;

        /// <summary>
        /// Computed property with no setter, so the UI learns of its changes only through the
        /// notification raised in OnActivatedTestsChanged.
        /// </summary>
        public string ActivatedTestsDisplay =>
            ActivatedTests.Any()
                ? string.Join(", ", ActivatedTests)
                : "Aucun test activé pour le moment.";

        /// <summary>
        /// Appointment and invoice services default to null, which leaves those dashboard figures
        /// at zero without treating it as an error.
        /// </summary>
        public DashboardViewModel(IAuthService authService, ILogger<DashboardViewModel> logger, IAppointmentService? appointmentService = null, IFactureService? factureService = null)
        {
            _authService = authService;
            _appointmentService = appointmentService;
            _factureService = factureService;
            _logger = logger;

            // GetHashCode serves only as an instance tag in the log, to tell apart several
            // dashboard instances.
            _logger.LogInformation("🏗️ DashboardViewModel constructor called - Instance ID: {InstanceId}, User: {User}",
                GetHashCode(), authService.CurrentUser?.Email ?? "NULL");

            // This subscription keeps the instance reachable from the auth service until Dispose
            // removes it. The initial load that follows is fire-and-forget, so the constructor
            // returns before any data is set.
            _authService.ActivatedTestsUpdated += OnActivatedTestsUpdated;

            // Load initial data
            _ = LoadDashboardDataAsync();
        }

        /// <summary>
        /// Fills the properties in a fixed order, awaiting the connectivity check and the sync date
        /// lookup. Any exception is caught and logged, so the properties already assigned before
        /// the failure keep their new values and the later ones keep their old ones.
        /// </summary>
        private async Task LoadDashboardDataAsync()
        {
            _logger.LogInformation("📊 Loading dashboard data...");

            try
            {
                // Load user info
                _logger.LogInformation("🛠️ Loading user information from AuthService");
                var user = _authService.CurrentUser;

                if (user != null)
                {
                    // Only assigned when a user exists; on a reload with no user the previous name
                    // and email remain.
                    UserName = user.FullName;
                    UserEmail = user.Email;
                    _logger.LogInformation("✅ User data loaded: {UserName} ({Email})", UserName, UserEmail);
                }
                else
                {
                    _logger.LogWarning("⚠️ No user data found in AuthService");
                }

                // Load license info
                _logger.LogInformation("🛠️ Loading license information from AuthService");
                var license = _authService.CurrentLicense;

                if (license != null)
                {
                    // The grace period check comes before IsActive, so a license that is in grace
                    // shows "Période de grâce" whatever IsActive returns.
                    LicenseType = license.Type.ToString();
                    IsInGracePeriod = license.IsInGracePeriod();

                    if (IsInGracePeriod)
                    {
                        LicenseStatus = "Période de grâce";
                        _logger.LogInformation("⚠️ License in grace period - Type={Type}, EndDate={EndDate}", LicenseType, license.EndDate);
                    }
                    else if (license.IsActive)
                    {
                        LicenseStatus = "Active";
                        _logger.LogInformation("✅ License active - Type={Type}, EndDate={EndDate}", LicenseType, license.EndDate);
                    }
                    else
                    {
                        LicenseStatus = "Expirée";
                        _logger.LogWarning("⚠️ License expired - Type={Type}, EndDate={EndDate}", LicenseType, license.EndDate);
                    }

                    // In a custom format "/" is the date separator of the current culture, so the
                    // text depends on the culture the app runs under.
                    LicenseEndDate = license.EndDate.ToString("dd/MM/yyyy");

                    // Days until expiration
                    var daysUntilExpiration = (license.EndDate - DateTime.UtcNow).Days;
                    // TimeSpan.Days truncates toward zero, so 2 days 23 hours gives 2. A past
                    // EndDate gives a negative number, which is shown as 0.
                    DaysUntilExpiration = Math.Max(0, daysUntilExpiration);
                    _logger.LogInformation("📅 Days until license expiration: {Days}", DaysUntilExpiration);
                }
                else
                {
                    _logger.LogWarning("⚠️ No license data found in AuthService");
                }

                // Load activated tests
                _logger.LogInformation("🛠️ Loading activated tests from AuthService");
                // ToList builds a new list, which is what makes the setter raise change
                // notifications even when the codes are the same.
                ActivatedTests = _authService.ActivatedTestCodes.ToList();
                _logger.LogInformation("✅ Activated tests loaded: {Count} test(s)", ActivatedTests.Count);

                // Check internet connectivity
                _logger.LogInformation("🛠️ Checking connectivity status...");
                // The auth service returns both the flag and the text to show, so this view model
                // does not compose the status text itself.
                var (isConnected, onlineStatus) = await _authService.CheckConnectivityAsync();
                IsOnline = isConnected;
                OnlineStatus = onlineStatus;
                _logger.LogInformation("🌐 Connectivity: IsOnline={IsOnline}, Status={Status}", IsOnline, OnlineStatus);

                // Last sync from database (persisted value)
                _logger.LogInformation("🛠️ Loading last sync date from database...");
                var syncDate = await _authService.GetLastSyncDateAsync();
                if (syncDate.HasValue)
                {
                    // The persisted date is turned into French relative text; see GetRelativeTime
                    // for the thresholds.
                    LastSyncTime = GetRelativeTime(syncDate.Value);
                    _logger.LogInformation("✅ Last sync date: {LastSyncDate} ({RelativeTime})", syncDate.Value, LastSyncTime);
                }
                else
                {
                    LastSyncTime = "Jamais synchronisé";
                    _logger.LogInformation("⚠️ No sync date found in database");
                }

                // Calculate offline validity remaining
                _logger.LogInformation("🛠️ Calculating offline validity remaining...");
                OfflineValidityDaysRemaining = _authService.GetOfflineDaysRemaining();

                // Three cases: a future expiry is spelled out in days, hours and minutes, an
                // expiry now or in the past shows "Expiré", and a missing expiry shows "Non
                // disponible".
                var jwtExpiration = _authService.GetJwtExpirationDate();
                if (jwtExpiration.HasValue)
                {
                    var remaining = jwtExpiration.Value - DateTime.UtcNow;
                    if (remaining.TotalSeconds > 0)
                    {
                        OfflineValidityDisplay = FormatOfflineValidity(remaining);
                        _logger.LogInformation("✅ Offline validity: {Display}", OfflineValidityDisplay);
                    }
                    else
                    {
                        OfflineValidityDisplay = "Expiré";
                        _logger.LogWarning("⚠️ JWT expired");
                    }
                }
                else
                {
                    OfflineValidityDisplay = "Non disponible";
                    _logger.LogWarning("⚠️ JWT expiration date not available");
                }

                // Not awaited: the "loaded successfully" log and the method's return can come
                // before the stats are filled. The stats method catches its own errors, so they
                // never reach the catch below.
                _ = LoadPlanningStatsAsync();

                _logger.LogInformation("✅ Dashboard data loaded successfully");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Error loading dashboard data");
            }
        }

        private async Task LoadPlanningStatsAsync()
        {
            if (_appointmentService == null && _factureService == null) return;

            try
            {
                var today = DateTime.Today;
                // Local month boundaries. For 15 March: previous month runs from 1 Feb to 1 Mar,
                // current month from 1 Mar to 1 Apr, next month from 1 Apr to 1 May. In January,
                // AddMonths(-1) rolls back to 1 December of the prior year.
                var lastMonthStart = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
                var lastMonthEnd = new DateTime(today.Year, today.Month, 1);
                var monthStart = new DateTime(today.Year, today.Month, 1);
                var monthEnd = monthStart.AddMonths(1);
                var nextMonthStart = monthEnd;
                var nextMonthEnd = nextMonthStart.AddMonths(1);

                if (_appointmentService != null)
                {
                    // These DateTimes have Kind Unspecified, so ToUniversalTime treats them as
                    // local time before the services query. The three periods are awaited one
                    // after another.
                    var lastMonthAppts = await _appointmentService.GetByPeriodAsync(lastMonthStart.ToUniversalTime(), lastMonthEnd.ToUniversalTime());
                    var currentAppts = await _appointmentService.GetByPeriodAsync(monthStart.ToUniversalTime(), monthEnd.ToUniversalTime());
                    var nextAppts = await _appointmentService.GetByPeriodAsync(nextMonthStart.ToUniversalTime(), nextMonthEnd.ToUniversalTime());

                    LastMonthAppointmentCount = lastMonthAppts.Count;
                    CurrentMonthAppointmentCount = currentAppts.Count;
                    NextMonthAppointmentCount = nextAppts.Count;

                    _logger.LogInformation("Stats RDV : mois dernier={Last}, ce mois={Current}, mois prochain={Next}",
                        LastMonthAppointmentCount, CurrentMonthAppointmentCount, NextMonthAppointmentCount);
                }

                if (_factureService != null)
                {
                    var lastMonthFactures = await _factureService.GetByPeriodAsync(lastMonthStart.ToUniversalTime(), lastMonthEnd.ToUniversalTime());
                    var currentFactures = await _factureService.GetByPeriodAsync(monthStart.ToUniversalTime(), monthEnd.ToUniversalTime());

                    // The invoiced total counts every invoice in the period, while the paid total
                    // counts only those with status Paid; Sum over an empty list gives 0.
                    LastMonthRevenue = lastMonthFactures.Sum(f => f.Amount);
                    LastMonthPaidRevenue = lastMonthFactures.Where(f => f.Status == FactureStatus.Paid).Sum(f => f.Amount);
                    CurrentMonthRevenue = currentFactures.Sum(f => f.Amount);
                    CurrentMonthPaidRevenue = currentFactures.Where(f => f.Status == FactureStatus.Paid).Sum(f => f.Amount);

                    // The :C format in the log uses the current culture's currency, not
                    // necessarily euros.
                    _logger.LogInformation("Stats factures : mois dernier facturé={LastRev:C} acquitté={LastPaid:C}, ce mois facturé={CurRev:C} acquitté={CurPaid:C}",
                        LastMonthRevenue, LastMonthPaidRevenue, CurrentMonthRevenue, CurrentMonthPaidRevenue);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors du chargement des stats planning");
            }
        }

        /// <summary>
        /// The lower bound of 2020 and the upper bound of next year are fixed here; the export
        /// covers whatever year these commands allow.
        /// </summary>
        [RelayCommand]
        private void DecrementYear() => SelectedYear = Math.Max(2020, SelectedYear - 1);

        [RelayCommand]
        private void IncrementYear() => SelectedYear = Math.Min(DateTime.Today.Year + 1, SelectedYear + 1);

        [RelayCommand]
        private async Task ExportAnnualStatsAsync()
        {
            _logger.LogInformation("📊 Export annuel CSV demandé pour l'année {Year}", SelectedYear);
            try
            {
                var frCulture = CultureInfo.GetCultureInfo("fr-FR");
                var monthNames = frCulture.DateTimeFormat.MonthNames;
                var csv = new StringBuilder();
                csv.Append('\uFEFF');
                // Semicolons separate the columns because the amounts are formatted with fr-FR and
                // so use a decimal comma.
                csv.AppendLine("Mois;Nb RDV;Total Facturé (€);Total Acquitté (€)");

                for (int month = 1; month <= 12; month++)
                {
                    // For December, end is 1 January of the next year, so each month is queried
                    // from its first day to the first day of the next month.
                    var start = new DateTime(SelectedYear, month, 1);
                    var end = start.AddMonths(1);
                    int rdvCount = 0;
                    decimal facture = 0, acquitte = 0;

                    if (_appointmentService != null)
                    {
                        var appts = await _appointmentService.GetByPeriodAsync(start.ToUniversalTime(), end.ToUniversalTime());
                        rdvCount = appts.Count;
                        _logger.LogInformation("Mois {Month}/{Year} : {Count} RDV", month, SelectedYear, rdvCount);
                    }

                    if (_factureService != null)
                    {
                        var factures = await _factureService.GetByPeriodAsync(start.ToUniversalTime(), end.ToUniversalTime());
                        facture = factures.Sum(f => f.Amount);
                        acquitte = factures.Where(f => f.Status == FactureStatus.Paid).Sum(f => f.Amount);
                        _logger.LogInformation("Mois {Month}/{Year} : facturé={Facture:C} acquitté={Acquitte:C}", month, SelectedYear, facture, acquitte);
                    }

                    // fr-FR month names are lowercase, so the first letter is raised: "janvier"
                    // becomes "Janvier". Only indices 0 to 11 of MonthNames are read.
                    var moisNom = char.ToUpper(monthNames[month - 1][0]) + monthNames[month - 1].Substring(1);
                    // F2 with fr-FR writes 1234.5 as "1234,50", with no thousands separator that
                    // could be confused with the column separator.
                    csv.AppendLine($"{moisNom} {SelectedYear};{rdvCount};{facture.ToString("F2", frCulture)};{acquitte.ToString("F2", frCulture)}");
                }

                // The file name uses local time to the minute, so two exports of the same year in
                // the same minute write to the same path and the second overwrites the first.
                var path = Path.Combine(Path.GetTempPath(), $"Stats_{SelectedYear}_{DateTime.Now:yyyyMMdd_HHmm}.csv");
                await File.WriteAllTextAsync(path, csv.ToString(), new UTF8Encoding(true));
                _logger.LogInformation("✅ Export annuel CSV généré : {Path}", path);
                // UseShellExecute opens the CSV with whatever application the operating system has
                // set for that file type.
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Erreur lors de l'export annuel CSV pour {Year}", SelectedYear);
            }
        }

        [RelayCommand]
        private async Task SyncDataAsync()
        {
            _logger.LogInformation("🔄 Sync data requested by user");

            // The flag is checked before the first await and set right after, so a second
            // invocation while a sync is running returns without doing anything.
            if (IsSyncing)
            {
                _logger.LogWarning("⚠️ Sync already in progress - ignoring new request");
                return;
            }

            try
            {
                IsSyncing = true;
                _logger.LogInformation("🛠️ Starting data synchronization with server...");

                var syncSuccess = await _authService.SyncDataAsync();
                if (syncSuccess)
                {
                    // These values are set right away. The awaited reload then checks connectivity
                    // again and reads the persisted sync date, which can replace them.
                    LastSyncTime = "À l'instant";
                    IsOnline = true;
                    OnlineStatus = "En ligne";
                    _logger.LogInformation("✅ Synchronization successful - data retrieved from server");
                    _logger.LogInformation("🔄 Reloading dashboard data with fresh server data");
                    await LoadDashboardDataAsync();
                    _logger.LogInformation("🎉 Sync completed successfully - dashboard updated");
                }
                else
                {
                    _logger.LogWarning("⚠️ Synchronization failed - server returned failure");
                    IsOnline = false;
                    // IsOnline is forced to false even if the connectivity check reports a
                    // connection; only the status text is taken from it.
                    var (_, onlineStatus) = await _authService.CheckConnectivityAsync();
                    OnlineStatus = onlineStatus;
                    _logger.LogInformation("📴 Status mis à jour : {Status}", OnlineStatus);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Error during synchronization process");
                IsOnline = false;
                // Same recovery as a failed sync. If this check throws too, the exception leaves
                // the command once the finally block has reset IsSyncing.
                var (_, onlineStatus) = await _authService.CheckConnectivityAsync();
                OnlineStatus = onlineStatus;
                _logger.LogInformation("📴 Status mis à jour après erreur : {Status}", OnlineStatus);
            }
            finally
            {
                // Always cleared in finally, so a failed or throwing sync does not block later
                // ones.
                IsSyncing = false;
                _logger.LogInformation("✅ Sync process completed (IsSyncing set to false)");
            }
        }

        /// <summary>
        /// Compares against UtcNow. A month counts as 30 days and a year as 365, so 45 days gives
        /// "Il y a 1 mois" and 400 days gives "Il y a 1 an". A date in the future gives a negative
        /// span and falls into "À l'instant".
        /// </summary>
        private string GetRelativeTime(DateTime dateTime)
        {
            var timeSpan = DateTime.UtcNow - dateTime;

            if (timeSpan.TotalMinutes < 1)
                return "À l'instant";

            if (timeSpan.TotalMinutes < 60)
            {
                // The cast truncates, so 59.9 minutes reads "Il y a 59 minutes".
                var minutes = (int)timeSpan.TotalMinutes;
                return $"Il y a {minutes} minute{(minutes > 1 ? "s" : "")}";
            }

            if (timeSpan.TotalHours < 24)
            {
                var hours = (int)timeSpan.TotalHours;
                return $"Il y a {hours} heure{(hours > 1 ? "s" : "")}";
            }

            if (timeSpan.TotalDays < 30)
            {
                var days = (int)timeSpan.TotalDays;
                return $"Il y a {days} jour{(days > 1 ? "s" : "")}";
            }

            if (timeSpan.TotalDays < 365)
            {
                var months = (int)(timeSpan.TotalDays / 30);
                return $"Il y a {months} mois";
            }

            var years = (int)(timeSpan.TotalDays / 365);
            return $"Il y a {years} an{(years > 1 ? "s" : "")}";
        }

        /// <summary>
        /// Uses only the Days, Hours and Minutes parts, drops the seconds and skips any zero part.
        /// For example, 1 day, 0 hours, 5 minutes gives "1 jour, 5 minutes".
        /// </summary>
        private string FormatOfflineValidity(TimeSpan remaining)
        {
            var parts = new List<string>();

            if (remaining.Days > 0)
                parts.Add($"{remaining.Days} jour{(remaining.Days > 1 ? "s" : "")}");

            if (remaining.Hours > 0)
                parts.Add($"{remaining.Hours} heure{(remaining.Hours > 1 ? "s" : "")}");

            if (remaining.Minutes > 0)
                parts.Add($"{remaining.Minutes} minute{(remaining.Minutes > 1 ? "s" : "")}");

            if (parts.Count == 0)
                return "Moins d'une minute";

            return string.Join(", ", parts);
        }

        private void OnActivatedTestsUpdated()
        {
            _logger.LogInformation("🔔 ActivatedTestsUpdated reçu - rechargement du dashboard");
            // The event may be raised off the UI thread, so the reload is posted to Avalonia's UI
            // thread. The returned operation is not awaited, so the handler returns at once.
            Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () => await LoadDashboardDataAsync());
        }

        /// <summary>
        /// Generated hook that runs after ActivatedTests changes, and passes the change on to the
        /// computed display text.
        /// </summary>
        partial void OnActivatedTestsChanged(List<string> value) => OnPropertyChanged(nameof(ActivatedTestsDisplay));

        /// <summary>
        /// Removes the handler added in the constructor, so later test updates no longer reload
        /// this instance.
        /// </summary>
        public void Dispose() => _authService.ActivatedTestsUpdated -= OnActivatedTestsUpdated;
    }
}
