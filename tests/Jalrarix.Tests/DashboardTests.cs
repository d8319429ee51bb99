/*
 * Checks the dashboard's monthly figures, its annual CSV export and its licence sync against the
 * licence served by LicensedServer. AddInvoicedAppointment stores an appointment and an invoice
 * with the same price and date, after the test has signed in. Until here only polls, for up to
 * about five seconds, and never asserts; the assertions that follow fail if the figures never
 * arrive.
 */
using System.Text;
using Avalonia.Headless.XUnit;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Jalrarix.ViewModels;
using Xunit;

namespace Jalrarix.Tests;

public class DashboardTests
{
    private static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(25);
    }

    /// <summary>One appointment of each (start, price) and its invoice; paid when asked.</summary>
    private static async Task AddInvoicedAppointment(DateTime start, decimal price, bool paid)
    {
        var appointment = await TestSession.Get<IAppointmentService>().CreateAsync(
            new Appointment { Title = "RDV", StartTime = start, DurationMinutes = 60, Price = price });
        // The invoice number comes from the appointment Guid, so each call gets its own number.
        await TestSession.Get<IFactureService>().CreateAsync(new Facture
        {
            AppointmentId = appointment.Id, InvoiceNumber = $"T-{appointment.Id:N}", GeneratedAt = DateTime.UtcNow,
            Amount = price, AppointmentDate = start, Status = paid ? FactureStatus.Paid : FactureStatus.Pending
        });
    }

    [AvaloniaFact]
    public async Task Figures_count_and_sum_the_appointments_and_invoices_of_each_month()
    {
        await TestSession.SignInAsync();
        // Midnight, local time, on the first day of the current month.
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        // Local times on both sides of the month boundaries.
        await AddInvoicedAppointment(month.AddMinutes(-30), 40m, paid: true);
        await AddInvoicedAppointment(month.AddMinutes(30), 50m, paid: true);
        await AddInvoicedAppointment(month.AddDays(10), 60.5m, paid: false);
        await AddInvoicedAppointment(month.AddMonths(1).AddMinutes(-30), 70m, paid: false);
        await AddInvoicedAppointment(month.AddMonths(1).AddMinutes(30), 80m, paid: false);
        await AddInvoicedAppointment(month.AddMonths(2).AddMinutes(30), 90m, paid: false);

        var dashboard = TestSession.Get<DashboardViewModel>();
        // Waits until the view model has filled both next-month count and current paid revenue,
        // which load asynchronously.
        await Until(() => dashboard.NextMonthAppointmentCount != 0 && dashboard.CurrentMonthPaidRevenue != 0);

        Assert.Equal((1, 3, 1), (dashboard.LastMonthAppointmentCount, dashboard.CurrentMonthAppointmentCount, dashboard.NextMonthAppointmentCount));
        Assert.Equal((40m, 40m), (dashboard.LastMonthRevenue, dashboard.LastMonthPaidRevenue));
        // Current revenue is 50 + 60.5 + 70 = 180.5, of which only the 50 is paid.
        Assert.Equal((180.5m, 50m), (dashboard.CurrentMonthRevenue, dashboard.CurrentMonthPaidRevenue));
        // The licence end date shown is the one the local server returns, formatted
        // day/month/year.
        Assert.Equal(("Active", LicensedServer.LicenseEndDate.ToString("dd/MM/yyyy")), (dashboard.LicenseStatus, dashboard.LicenseEndDate));
    }

    [AvaloniaFact]
    public async Task Annual_csv_has_a_line_per_month_with_its_figures()
    {
        await TestSession.SignInAsync();
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        await AddInvoicedAppointment(month.AddDays(3), 45.5m, paid: true);
        await AddInvoicedAppointment(month.AddDays(4), 30m, paid: false);
        var dashboard = TestSession.Get<DashboardViewModel>();
        // Lower bound for the file's write time, set one second back, so CSV files from earlier
        // runs are ignored.
        var before = DateTime.UtcNow.AddSeconds(-1);

        await dashboard.ExportAnnualStatsCommand.ExecuteAsync(null);

        // Stats_<year>_*.csv files in the temp folder written since the lower bound; the newest
        // one is read.
        var csv = new DirectoryInfo(Path.GetTempPath()).GetFiles($"Stats_{month.Year}_*.csv")
            .Where(f => f.LastWriteTimeUtc >= before).OrderBy(f => f.LastWriteTimeUtc).Last();
        var lines = File.ReadAllLines(csv.FullName, Encoding.UTF8);
        // Thirteen lines: a header, then one line per month, so lines[month.Month] is the current
        // month's line.
        Assert.Equal(13, lines.Length);
        var name = System.Globalization.CultureInfo.GetCultureInfo("fr-FR").DateTimeFormat.MonthNames[month.Month - 1];
        // Capitalised French month name and year, count 2, total 45.50 + 30 = 75.50 and paid
        // 45.50, with comma decimals and semicolon separators.
        Assert.Equal($"{char.ToUpper(name[0])}{name[1..]} {month.Year};2;75,50;45,50", lines[month.Month]);
        csv.Delete();
    }

    [AvaloniaTheory]
    [InlineData(true, "À l'instant", "Période de grâce")]
    [InlineData(false, "Jamais synchronisé", "Active")]
    public async Task Sync_now_brings_the_servers_licence_to_the_dashboard(bool online, string lastSync, string status)
    {
        await TestSession.SignInAsync();
        var dashboard = TestSession.Get<DashboardViewModel>();
        // Waits for the first status check to finish before changing what the server returns.
        await Until(() => dashboard.OnlineStatus != "Vérification...");
        // An end date two days past. Online, the synced licence shows the grace period; offline,
        // the dashboard keeps Active from sign-in and reports no sync.
        LicensedServer.LicenseEndDate = DateTime.UtcNow.AddDays(-2);
        LicensedServer.Online = online;
        // West of UTC, so that a sync time read back as local time would show hours ago.
        var zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "America/New_York");
        // TimeZoneInfo caches the local zone, so the cache is cleared after each TZ change for the
        // new value to take effect.
        TimeZoneInfo.ClearCachedData();
        try { await dashboard.SyncDataCommand.ExecuteAsync(null); }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
            // Restores the server defaults, Online included, whether or not the sync threw.
            LicensedServer.Reset();
        }

        Assert.Equal((online, lastSync, status), (dashboard.IsOnline, dashboard.LastSyncTime, dashboard.LicenseStatus));
    }
}
