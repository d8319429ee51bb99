/*
 * Covers invoicing from the planning calendar and the billing screen. The tests generate and pay
 * invoices from a calendar block's context menu, apply month, status and patient filters with
 * their totals, pay by cheque with a reference and undo it, and export CSV and PDF. Helpers create
 * a patient with each appointment, store invoices directly through the service and host views in a
 * 1280×800 window. Settle pumps the UI dispatcher so asynchronous loads complete, and
 * OnWindowOpened lets a test answer or close dialogs as they open. InTempFolderAsync points TMPDIR
 * at a new folder so the single file an export writes can be found.
 */
using System.Diagnostics;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Jalrarix.ViewModels;
using Jalrarix.Views;
using Jalrarix.Views.Facturation;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Jalrarix.Tests;

public class InvoiceTests
{
    /// <summary>
    /// Noon on the 10th keeps this date, the day after and the same day a month earlier inside
    /// their months, even after conversion to UTC.
    /// </summary>
    private static readonly DateTime ThisMonth = new(DateTime.Today.Year, DateTime.Today.Month, 10, 12, 0, 0, DateTimeKind.Local);

    [AvaloniaFact]
    public async Task Calendar_generates_the_invoice_with_the_appointments_amount_type_date_and_the_next_number()
    {
        await TestSession.SignInAsync();
        // Two patients with different last names, so each calendar block can be found by name.
        var first = await NewAppointmentAsync("Durand", AppointmentType.Bilan, 120m, DateTime.Today.AddHours(9));
        var second = await NewAppointmentAsync("Martin", AppointmentType.Suivi, 45m, DateTime.Today.AddHours(14));
        var planning = Show(new PlanningView { DataContext = TestSession.Get<PlanningViewModel>() });

        // Generating shows a dialog whose title is returned. Numbers follow click order, so Durand
        // gets 001 and Martin 002.
        Assert.Equal("✅ Facture générée", await ClickCalendarMenuAsync(planning, "Durand", "📄 Générer la facture"));
        Assert.Equal("✅ Facture générée", await ClickCalendarMenuAsync(planning, "Martin", "📄 Générer la facture"));

        var factures = TestSession.Get<IFactureService>();
        var invoice = (await factures.GetByAppointmentIdAsync(second.Id))!;
        // Amount, type code and date are copied from the appointment, and the new invoice is
        // Pending.
        Assert.Equal((45m, (int)AppointmentType.Suivi, second.StartTime, FactureStatus.Pending),
            (invoice.Amount, invoice.AppointmentType, invoice.AppointmentDate, invoice.Status));
        Assert.Equal($"FACT-{DateTime.Now.Year}-001", (await factures.GetByAppointmentIdAsync(first.Id))!.InvoiceNumber);
        Assert.Equal($"FACT-{DateTime.Now.Year}-002", invoice.InvoiceNumber);
    }

    [AvaloniaFact]
    public async Task Calendar_marks_the_appointments_invoice_paid()
    {
        await TestSession.SignInAsync();
        var appointment = await NewAppointmentAsync("Durand", AppointmentType.Bilan, 120m, DateTime.Today.AddHours(9));
        var invoice = await NewInvoiceAsync(appointment, FactureStatus.Pending);
        var planning = Show(new PlanningView { DataContext = TestSession.Get<PlanningViewModel>() });

        // Null means no dialog opened when the invoice was marked paid.
        Assert.Null(await ClickCalendarMenuAsync(planning, "Durand", "✅ Acquitter la facture"));

        var paid = (await TestSession.Get<IFactureService>().GetByIdAsync(invoice.Id))!;
        Assert.Equal(FactureStatus.Paid, paid.Status);
        Assert.NotNull(paid.PaidAt);
    }

    [AvaloniaFact]
    public async Task Month_status_and_patient_filters_narrow_the_rows_and_the_totals_follow()
    {
        await TestSession.SignInAsync();
        var durand = await NewAppointmentAsync("Durand", AppointmentType.Bilan, 120m, ThisMonth);
        await NewInvoiceAsync(durand, FactureStatus.Pending);
        await NewInvoiceAsync(await NewAppointmentAsync("Martin", AppointmentType.Suivi, 45m, ThisMonth.AddDays(1)), FactureStatus.Paid);
        await NewInvoiceAsync(await NewAppointmentAsync("Petit", AppointmentType.Suivi, 30m, ThisMonth.AddMonths(-1)), FactureStatus.Pending);
        var vm = TestSession.Get<FacturationViewModel>();
        await vm.InitializeAsync();
        (int, int, decimal, decimal) Totals() => (vm.Rows.Count, vm.TotalCount, vm.TotalAmount, vm.PendingAmount);

        // Current month by default: Durand 120 pending and Martin 45 paid give 2 rows, 165 in
        // total and 120 pending. Petit, last month, is left out.
        Assert.Equal((2, 2, 165m, 120m), Totals());              // mois courant (sélection par défaut)
        vm.SelectedMonthOption = vm.AvailableMonthOptions[0];    // toutes les factures
        await Settle();
        // With all months, Petit's 30 joins: 195 in total and 150 pending.
        Assert.Equal((3, 3, 195m, 150m), Totals());
        vm.StatusFilter = FactureStatusFilter.PendingOnly;
        // No Settle is needed, so the status filter recomputes at once: the two pending invoices,
        // 120 + 30.
        Assert.Equal((2, 2, 150m, 150m), Totals());
        vm.SelectedPatientFilter = vm.AvailablePatientFilters.Single(p => p.Id == durand.PatientId);
        // The patient filter leaves only Durand's pending 120.
        Assert.Equal((1, 1, 120m, 120m), Totals());
        vm.StatusFilter = FactureStatusFilter.PaidOnly;
        // Durand has no paid invoice, so every figure drops to zero.
        Assert.Equal((0, 0, 0m, 0m), Totals());
    }

    [AvaloniaFact]
    public async Task Chosen_patient_stays_chosen_when_the_month_changes_and_when_an_invoice_is_paid()
    {
        await TestSession.SignInAsync();
        var durand = await NewAppointmentAsync("Durand", AppointmentType.Bilan, 120m, ThisMonth);
        await NewInvoiceAsync(durand, FactureStatus.Pending);
        await NewInvoiceAsync(await NewAppointmentAsync("Martin", AppointmentType.Suivi, 45m, ThisMonth), FactureStatus.Pending);
        var vm = TestSession.Get<FacturationViewModel>();
        Show(new FacturationView { DataContext = vm });
        await Settle();
        // The filter is chosen once the view has loaded; neither the month change nor the payment
        // below may reset it.
        vm.SelectedPatientFilter = vm.AvailablePatientFilters.Single(p => p.Id == durand.PatientId);

        vm.SelectedMonthOption = vm.AvailableMonthOptions[0];    // toutes les factures
        await Settle();
        // Assert.Single also checks that only Durand's invoice is shown.
        Assert.Equal((durand.PatientId, durand.PatientId), (vm.SelectedPatientFilter?.Id, Assert.Single(vm.Rows).PatientId));
        vm.SelectedRow = vm.Rows.Single();
        // This cash payment runs with no dialog handler set up.
        await vm.AcquitterAvecMoyenCommand.ExecuteAsync("Espèces");
        await Settle();
        Assert.Equal((durand.PatientId, FactureStatus.Paid), (vm.SelectedPatientFilter?.Id, Assert.Single(vm.Rows).Status));
    }

    [AvaloniaFact]
    public async Task Paid_by_cheque_stores_method_and_reference_and_unpaid_clears_them()
    {
        await TestSession.SignInAsync();
        var invoice = await NewInvoiceAsync(await NewAppointmentAsync("Durand", AppointmentType.Bilan, 120m, ThisMonth), FactureStatus.Pending);
        var vm = TestSession.Get<FacturationViewModel>();
        using var log = new LogCapture();
        Show(new FacturationView { DataContext = vm });
        await Settle();

        vm.SelectedRow = vm.Rows.Single();
        // The handler types the reference with spaces around it and clicks save; the stored
        // reference below has no spaces.
        using (OnWindowOpened(w =>
        {
            // Any other window opened meanwhile is ignored.
            if (w is not PaymentReferenceDialog dialog) return;
            dialog.FindControl<TextBox>("ReferenceInput")!.Text = " 1234567 ";
            dialog.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "✅ Enregistrer")
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }))
            await vm.AcquitterAvecMoyenCommand.ExecuteAsync("Chèque");

        var factures = TestSession.Get<IFactureService>();
        var paid = (await factures.GetByIdAsync(invoice.Id))!;
        Assert.Equal((FactureStatus.Paid, "Chèque", "1234567"), (paid.Status, paid.PaymentMethod, paid.PaymentReference));
        Assert.NotNull(paid.PaidAt);

        // Unpaying clears the paid date, the method and the reference together.
        await vm.DesacquitterCommand.ExecuteAsync(vm.Rows.Single());
        var unpaid = (await factures.GetByIdAsync(invoice.Id))!;
        Assert.Equal((FactureStatus.Pending, null, null, null), (unpaid.Status, unpaid.PaidAt, unpaid.PaymentMethod, unpaid.PaymentReference));
        Assert.Empty(log.Messages);
    }

    [AvaloniaFact]
    public async Task Csv_export_has_one_line_per_shown_invoice()
    {
        await TestSession.SignInAsync();
        await NewInvoiceAsync(await NewAppointmentAsync("Durand", AppointmentType.Bilan, 120m, ThisMonth), FactureStatus.Pending);
        await NewInvoiceAsync(await NewAppointmentAsync("Martin", AppointmentType.Suivi, 45m, ThisMonth), FactureStatus.Paid);
        var vm = TestSession.Get<FacturationViewModel>();
        await vm.InitializeAsync();
        // Only Martin's paid invoice stays shown, so the export holds a header line plus one
        // invoice line.
        vm.StatusFilter = FactureStatusFilter.PaidOnly;

        var lines = await InTempFolderAsync(() => vm.ExportCsvCommand.ExecuteAsync(null), "Facturation_*.csv", path => File.ReadAllLinesAsync(path));

        Assert.Equal(2, lines.Length);
        Assert.StartsWith("FACT-", lines[1]);
        // Upper-case last name before the first name, then the type name, separated by semicolons.
        Assert.Contains(";MARTIN Léa;Suivi;", lines[1]);
    }

    [AvaloniaFact]
    public async Task Pdf_of_a_paid_invoice_with_a_signature_holds_practitioner_patient_number_amount_and_stamp()
    {
        await TestSession.SignInAsync();
        var auth = TestSession.Get<IAuthService>();
        var practitioners = TestSession.Get<IPractitionerSettingsService>();
        var settings = await practitioners.GetOrCreateAsync(auth.CurrentUser!.Id);
        settings.PractitionerName = "Camille Roux";
        settings.SignatureImagePath = Path.Combine(TestApp.DataFolder, "signature.png");
        // A 150×60 navy PNG is written as the signature, and its path is saved in the practitioner
        // settings.
        using (var signature = new Image<Rgba32>(150, 60, Color.Navy)) await signature.SaveAsPngAsync(settings.SignatureImagePath);
        await practitioners.UpdateAsync(settings);
        var invoice = await NewInvoiceAsync(await NewAppointmentAsync("Durand", AppointmentType.Bilan, 120m, ThisMonth), FactureStatus.Paid);
        var vm = TestSession.Get<FacturationViewModel>();
        await vm.InitializeAsync();

        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("fr-FR");   // poste du praticien : {Amount:C} en euros
        string text;
        try
        {
            text = await InTempFolderAsync(() => vm.ExportPdfCommand.ExecuteAsync(vm.Rows.Single()), "Facture_*.pdf", async pdf =>
            {
                Assert.StartsWith("%PDF-", await File.ReadAllTextAsync(pdf));
                // pdftotext must be on the PATH; -layout keeps the page layout and "-" sends the
                // text to standard output.
                return await Run("pdftotext", "-layout", pdf, "-");
            });
        }
        finally { CultureInfo.CurrentCulture = culture; }

        foreach (var expected in new[] { "Camille Roux E.I.", "DURAND Léa", invoice.InvoiceNumber, "120,00 €", "✓ ACQUITTÉE", "Signature du praticien" })
            Assert.Contains(expected, text.Replace('\u202F', ' ').Replace('\u00A0', ' '));
    }

    // ── Aides ─────────────────────────────────────────────────────────────

    private static async Task<Appointment> NewAppointmentAsync(string lastName, AppointmentType type, decimal price, DateTime start)
    {
        // Every appointment gets its own patient, named Léa with the given last name.
        var patient = await TestSession.Get<IPatientService>().CreateAsync(new Patient { FirstName = "Léa", LastName = lastName, DateOfBirth = new DateTime(2015, 3, 2) });
        return await TestSession.Get<IAppointmentService>().CreateAsync(new Appointment
        {
            PatientId = patient.Id, Type = type, Price = price, StartTime = start.ToUniversalTime(), DurationMinutes = 45
        });
    }

    private static Task<Facture> NewInvoiceAsync(Appointment appointment, FactureStatus status)
        => TestSession.Get<IFactureService>().CreateAsync(new Facture
        {
            AppointmentId = appointment.Id, PatientId = appointment.PatientId, Amount = appointment.Price,
            InvoiceNumber = $"FACT-{DateTime.Now.Year}-{Random.Shared.Next(1000):D3}", GeneratedAt = DateTime.UtcNow,
            AppointmentType = (int)appointment.Type, AppointmentDate = appointment.StartTime, Status = status,
            PaidAt = status == FactureStatus.Paid ? DateTime.UtcNow : null
        });

    private static Window Show(Control content)
    {
        var window = new Window { Content = content, Width = 1280, Height = 800 };
        window.Show();
        return window;
    }

    private static async Task Settle()
    {
        // Five rounds of running queued UI jobs and waiting 20 ms (about 100 ms in all) let
        // asynchronous continuations post more UI work and have it run.
        for (var i = 0; i < 5; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>Runs <paramref name="action"/> on each window opened while alive (after it has opened).</summary>
    private static IDisposable OnWindowOpened(Action<Window> action)
        => Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) => Dispatcher.UIThread.Post(() => action(w)));

    /// <summary>Clicks a calendar block's context-menu item; returns the title of the dialog it showed (closed at once), if any.</summary>
    private static async Task<string?> ClickCalendarMenuAsync(Window planning, string patientName, string header)
    {
        // Lets the calendar finish loading before its blocks are searched.
        await Settle();
        // Blocks are Borders with a context menu whose tooltip contains the patient name in any
        // case; exactly one block must match.
        var block = planning.GetVisualDescendants().OfType<Border>()
            .Single(b => b.ContextMenu != null && ToolTip.GetTip(b) is string tip && tip.Contains(patientName, StringComparison.OrdinalIgnoreCase));
        string? title = null;
        // Each dialog that opens while the handler is live has its title recorded and is closed at
        // once; disposing the handler at the end of the block stops this.
        using (OnWindowOpened(w => { title = w.Title; w.Close(); }))
        {
            // The click is raised directly on the menu item, without opening the menu.
            block.ContextMenu!.Items.OfType<MenuItem>().Single(m => m.Header as string == header)
                .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
            await Settle();
        }
        return title;
    }

    /// <summary>Runs an export with the temporary folder pointed at a fresh folder and reads the one file it wrote.</summary>
    private static async Task<T> InTempFolderAsync<T>(Func<Task> export, string pattern, Func<string, Task<T>> read)
    {
        var previous = Environment.GetEnvironmentVariable("TMPDIR");
        // A new, uniquely named folder for each export, so Assert.Single below sees only this
        // export's file.
        var folder = Directory.CreateTempSubdirectory("jalrarix-export-").FullName;
        // On Unix, Path.GetTempPath reads TMPDIR, so the export writes into the new folder. The
        // previous value is put back even if the export throws.
        Environment.SetEnvironmentVariable("TMPDIR", folder);
        try { await export(); }
        finally { Environment.SetEnvironmentVariable("TMPDIR", previous); }
        return await read(Assert.Single(Directory.GetFiles(folder, pattern)));
    }

    private static Task<string> Run(string tool, params string[] args)
    {
        var process = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true })!;
        // Standard output is redirected and read to its end, which completes once the tool closes
        // its output.
        return process.StandardOutput.ReadToEndAsync();
    }
}
