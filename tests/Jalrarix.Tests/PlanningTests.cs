/*
 * Exercises the planning's appointment form, week view and confirmation-email window through the
 * app's own services in a headless Avalonia session. Most tests sign in with TestSession, create
 * appointments next week or later through AppointmentEditViewModel (FormAsync, then SaveAsync),
 * and read them back through IAppointmentService over a fixed span of weeks. The UI tests show
 * real windows, drive them with simulated mouse input or raised Click events, and poll with
 * WaitUntil, which pumps the UI dispatcher between checks. Dialogs are answered by a window-opened
 * class handler that records each title and text in a shared list.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Auth;
using Jalrarix.Services.Domain;
using Jalrarix.Services.Interfaces;
using Jalrarix.ViewModels;
using Jalrarix.ViewModels.Planning;
using Jalrarix.Views;
using Jalrarix.Views.Planning.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Jalrarix.Tests;

public class PlanningTests
{
    /// <summary>
    /// Monday of the current week at midnight. DayOfWeek counts Sunday as 0, so adding 6 modulo 7
    /// gives the days since Monday: a Sunday (0) steps back 6 days and a Wednesday (3) steps back
    /// 2.
    /// </summary>
    private static DateTime Monday => DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));

    /// <summary>Un jour de la semaine suivante (0 = lundi), à l'heure locale donnée.</summary>
    private static DateTime NextWeek(int day, int hour, int minute = 0) => Monday.AddDays(7 + day).AddHours(hour).AddMinutes(minute);

    /// <summary>
    /// Resolves a fresh form from the session's container. A null id opens it for a new
    /// appointment, with hint as the proposed start; an existing id loads that appointment.
    /// </summary>
    private static async Task<AppointmentEditViewModel> FormAsync(Guid? id = null, DateTime? hint = null)
    {
        var form = TestSession.Get<AppointmentEditViewModel>();
        await form.InitializeAsync(id, hint, null);
        return form;
    }

    /// <summary>
    /// Saves one appointment at start with the form's defaults, or a series ending weeksOfSeries
    /// weeks later. The saved appointment is taken from the AppointmentSaved event, and a refused
    /// save fails the test with the form's ErrorMessage as the reason.
    /// </summary>
    private static async Task<Appointment> CreateAsync(DateTime start, int weeksOfSeries = 0)
    {
        var form = await FormAsync(hint: start);
        Appointment? saved = null;
        form.AppointmentSaved += (_, e) => saved = e.Appointment;
        // With weeksOfSeries 0, recurrence stays off even though RecurrenceUntil is still set, to
        // start itself.
        form.IsRecurrenceEnabled = weeksOfSeries > 0;
        form.RecurrenceUntil = start.AddDays(7 * weeksOfSeries);
        Assert.True(await form.SaveAsync(), form.ErrorMessage);
        return saved!;
    }

    /// <summary>
    /// Covers the previous Monday up to ten weeks after this one. That span holds every appointment
    /// these tests create; the furthest lies 35 days after this Monday.
    /// </summary>
    private static Task<List<Appointment>> AllAsync()
        => TestSession.Get<IAppointmentService>().GetByPeriodAsync(Monday.AddDays(-7), Monday.AddDays(70));

    [AvaloniaFact]
    public async Task Created_appointment_appears_in_its_weeks_day_column_at_its_time()
    {
        await TestSession.SignInAsync();
        var start = NextWeek(2, 10, 30);
        await CreateAsync(start);

        var planning = TestSession.Get<PlanningViewModel>();
        await planning.InitializeAsync();
        // The appointment lies next week, so the opening week shows nothing until NextWeekCommand
        // moves the view forward.
        Assert.Empty(planning.DayColumns.SelectMany(d => d.Appointments));
        await planning.NextWeekCommand.ExecuteAsync(null);

        // Exactly one day column must carry the start's date, and it must hold exactly one
        // appointment. The 60-minute duration is the form's default, because the test set none.
        var slot = Assert.Single(Assert.Single(planning.DayColumns, d => d.Date == start.Date).Appointments);
        Assert.Equal(start, slot.StartTime);
        Assert.Equal(60, slot.DurationMinutes);
        // TodayCommand brings the view back to the current week's Monday.
        await planning.TodayCommand.ExecuteAsync(null);
        Assert.Equal(Monday, planning.CurrentWeekStart);
    }

    [AvaloniaFact]
    public async Task Week_navigation_still_works_when_the_settings_could_not_be_loaded()
    {
        var auth = TestSession.Get<IAuthService>();
        // Signing out only when a session is open keeps this test independent of whatever ran
        // before it.
        if (auth.IsAuthenticated) await auth.LogoutAsync(); // base fermée : le chargement des réglages échoue
        var planning = TestSession.Get<PlanningViewModel>();
        await planning.InitializeAsync();
        // The failed settings load surfaces as ErrorMessage rather than as an exception.
        Assert.NotNull(planning.ErrorMessage);

        await planning.PreviousWeekCommand.ExecuteAsync(null);

        // Navigation still works from the current Monday and moves exactly one week back.
        Assert.Equal(Monday.AddDays(-7), planning.CurrentWeekStart);
    }

    [AvaloniaFact]
    public async Task Edit_keeps_the_change()
    {
        await TestSession.SignInAsync();
        var created = await CreateAsync(NextWeek(1, 9));

        var form = await FormAsync(created.Id);
        // Loading an existing id puts the form in edit mode and starts it clean. Changing any of
        // the fields below makes it dirty.
        Assert.True(form.IsEditMode);
        Assert.False(form.IsDirty);
        form.StartTime = TimeSpan.FromHours(14);
        form.DurationMinutes = 45;
        form.Location = "Domicile";
        Assert.True(form.IsDirty);
        Assert.True(await form.SaveAsync(), form.ErrorMessage);

        var stored = await TestSession.Get<IAppointmentService>().GetByIdAsync(created.Id);
        // Stored times are compared after ToLocalTime. The new 14:00 start keeps the original day,
        // next Tuesday.
        Assert.Equal(NextWeek(1, 14), stored!.StartTime.ToLocalTime());
        // The Location typed in the form is read back from the stored Title.
        Assert.Equal((45, "Domicile"), (stored.DurationMinutes, stored.Title));
    }

    /// <summary>
    /// The start is next Monday at 08:15, and the end is midnight untilDays later, so an occurrence
    /// falling on the end day still counts. Weekly with 28 days gives days 0, 7, 14, 21 and 28,
    /// which is five. Every two weeks with 27 gives days 0 and 14, because day 28 passes the end.
    /// With -1 the end comes before the first occurrence, so the save is refused.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(1, 28, 5)]   // toutes les semaines, 4 semaines plus tard inclus
    [InlineData(0, 3, 4)]    // tous les jours
    [InlineData(2, 27, 2)]   // toutes les 2 semaines, la fin tombant avant la 3e
    [InlineData(1, -1, 0)]   // fin avant le premier : refusé, rien n'est créé
    public async Task A_series_until_a_date_creates_one_appointment_per_step_with_one_group_id(int frequencyIndex, int untilDays, int expected)
    {
        await TestSession.SignInAsync();
        var start = NextWeek(0, 8, 15);
        var form = await FormAsync(hint: start);
        form.IsRecurrenceEnabled = true;
        form.RecurrenceFrequencyIndex = frequencyIndex;
        form.RecurrenceUntil = new DateTimeOffset(start.Date.AddDays(untilDays));

        // SaveAsync must report success exactly when the case expects appointments to be created.
        Assert.Equal(expected > 0, await form.SaveAsync());

        var series = (await AllAsync()).OrderBy(a => a.StartTime).ToList();
        Assert.Equal(expected, series.Count);
        // Allowing at most one distinct value lets the refused case pass with no appointments.
        // Otherwise every stored appointment must carry a group id, and they must all share it.
        Assert.True(series.Select(a => a.RecurrenceGroupId).Distinct().Count() <= 1 && series.All(a => a.RecurrenceGroupId.HasValue));
        // Frequency index 0 steps one day; index n steps n weeks.
        var step = frequencyIndex == 0 ? 1 : 7 * frequencyIndex;
        Assert.Equal(Enumerable.Range(0, expected).Select(i => start.AddDays(i * step)), series.Select(a => a.StartTime.ToLocalTime()));
    }

    [AvaloniaFact]
    public async Task Deleting_the_rest_of_a_series_leaves_the_earlier_ones_and_removes_their_pending_invoices()
    {
        await TestSession.SignInAsync();
        // The test later indexes series[3], so a three-week end from Thursday 16:00, with the
        // default frequency, must yield four occurrences.
        await CreateAsync(NextWeek(3, 16), weeksOfSeries: 3);
        var series = (await AllAsync()).OrderBy(a => a.StartTime).ToList();
        var factures = TestSession.Get<IFactureService>();
        // A pending invoice is attached to the last occurrence, to check that deleting the series
        // takes the invoice with it.
        var invoice = await factures.CreateAsync(new Facture { AppointmentId = series[3].Id, InvoiceNumber = "FACT-T-1", Amount = 40, Status = FactureStatus.Pending });

        var form = await FormAsync(series[2].Id);
        Assert.True(form.IsPartOfRecurrence);
        // DeleteSeriesAsync from the third occurrence removes that occurrence and the one after
        // it.
        Assert.True(await form.DeleteSeriesAsync(), form.ErrorMessage);

        // Only the first two occurrences remain, still in start order.
        Assert.Equal(series.Take(2).Select(a => a.Id), (await AllAsync()).OrderBy(a => a.StartTime).Select(a => a.Id));
        Assert.Null(await factures.GetByIdAsync(invoice.Id));

        form = await FormAsync(series[0].Id);
        // ConfirmDeleteAsync on the first occurrence removes only that one, so the second is left
        // alone.
        Assert.True(await form.ConfirmDeleteAsync(), form.ErrorMessage);
        Assert.Equal(series[1].Id, Assert.Single(await AllAsync()).Id);
    }

    [AvaloniaFact]
    public async Task Dragging_an_appointment_in_the_planning_moves_its_start_and_keeps_its_duration()
    {
        await TestSession.SignInAsync();
        // Today at 10:00, so the appointment shows in the week the planning opens on.
        var created = await CreateAsync(DateTime.Today.AddHours(10));
        var window = await OpenPlanningAsync();
        // The appointment block is the only Border with a context menu. Single would fail if any
        // other appointment were displayed.
        var block = window.GetVisualDescendants().OfType<Border>().Single(b => b.ContextMenu != null);

        // 2 heures plus bas à 48 px/h
        var from = block.TranslatePoint(new Point(20, 10), window)!.Value;
        window.MouseDown(from, MouseButton.Left);
        // The pointer moves in eight steps of 12 px rather than one jump, ending 96 px lower. At
        // 48 px per hour that is two hours.
        for (var dy = 12; dy <= 96; dy += 12)
            window.MouseMove(from + new Point(0, dy), RawInputModifiers.LeftMouseButton);
        window.MouseUp(from + new Point(0, 96), MouseButton.Left);

        var appointments = TestSession.Get<IAppointmentService>();
        Appointment? moved = null;
        // The move is saved asynchronously, so the stored appointment is polled until its start
        // differs from the original.
        await WaitUntil(async () => (moved = await appointments.GetByIdAsync(created.Id))!.StartTime != created.StartTime);
        // 10:00 plus two hours gives 12:00 the same day, with the duration untouched.
        Assert.Equal(DateTime.Today.AddHours(12), moved!.StartTime.ToLocalTime());
        Assert.Equal(created.DurationMinutes, moved.DurationMinutes);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Planning_view_and_appointment_window_open_without_missing_resources()
    {
        await TestSession.SignInAsync();
        // LogCapture collects log messages while both windows open, and the test ends by requiring
        // that none were logged.
        using var log = new LogCapture();
        var window = await OpenPlanningAsync();
        // A non-null rendered frame shows that the view actually renders.
        Assert.NotNull(window.CaptureRenderedFrame());

        // Clic sur un créneau libre : le formulaire s'ouvre à l'heure du créneau
        AppointmentEditWindow? opened = null;
        // The class handler catches the form window as it opens. Disposing the returned handle at
        // the end removes the handler.
        using var _ = Window.WindowOpenedEvent.AddClassHandler<AppointmentEditWindow>((w, _) => opened = w);
        // The day grid is the first Canvas that has a cursor set.
        var canvas = window.GetVisualDescendants().OfType<Canvas>().First(c => c.Cursor != null);
        // x = 30 falls in the first day column, Monday. y = 84 + 9 × 48 + 1 = 517 px, which the
        // assertion below expects to land on 15:00.
        var slot = canvas.TranslatePoint(new Point(30, 84 + 9 * 48 + 1), window)!.Value;
        window.MouseDown(slot, MouseButton.Left);
        window.MouseUp(slot, MouseButton.Left);
        // The window opens and fills its form asynchronously, so the test waits until the form has
        // a start time.
        await WaitUntil(() => Task.FromResult(opened?.DataContext is AppointmentEditViewModel { StartTime: not null }));
        var form = (AppointmentEditViewModel)opened!.DataContext!;
        Assert.Equal((Monday, TimeSpan.FromHours(15)), (form.StartDate!.Value.Date, form.StartTime!.Value));
        Assert.NotNull(opened.CaptureRenderedFrame());
        // A form opened from a slot starts with no changes.
        Assert.False(form.IsDirty);
        opened.Close();
        window.Close();

        Assert.Empty(log.Messages);
    }

    [AvaloniaFact]
    public async Task Confirmation_reaches_the_stand_ins_outbox_and_with_it_stopped_the_offline_message_comes_back()
    {
        await TestSession.SignInAsync();
        var patient = await TestSession.Get<IPatientService>().CreateAsync(
            new Patient { FirstName = "Léa", LastName = "Martin", Email = "lea.martin@example.org", DateOfBirth = new DateTime(2016, 4, 2) });
        // The test reads the single file in StandIn's Outbox folder as the sent message.
        using var standIn = await StandIn.StartAsync();
        var dialogs = new List<(string Title, string Text)>();
        // Every dialog during the test is answered with the send button when offered, otherwise
        // with its last button. Each title and text is recorded in dialogs.
        using var answer = AnswerDialogs(dialogs, "📤 Envoyer");
        var start = NextWeek(4, 11, 15);

        await SaveThroughWindowAsync(standIn.Url, patient.Id, start, dialogs);
        var sent = JsonDocument.Parse(File.ReadAllText(Assert.Single(Directory.GetFiles(standIn.Outbox)))).RootElement;
        Assert.Equal("lea.martin@example.org", sent.GetProperty("toEmail").GetString());
        // The startTime sent in the message parses back to the local start that was chosen.
        Assert.Equal(start, DateTime.Parse(sent.GetProperty("startTime").GetString()!));
        Assert.Equal("✅ Email envoyé", dialogs[^1].Title);

        // Stopping the server before the second save means the second save finds no connection.
        standIn.Dispose();
        await SaveThroughWindowAsync(standIn.Url, patient.Id, start.AddDays(1), dialogs);
        // The last dialog must be the offline notice, with its exact text.
        Assert.Equal(("📴 Hors ligne", "Vous êtes hors ligne — l'email de confirmation ne peut pas être envoyé."), dialogs[^1]);
    }

    // ── Aides privées ─────────────────────────────────────────────

    private static async Task<Window> OpenPlanningAsync()
    {
        // The window is large enough to lay out the whole week grid.
        var window = new Window { Width = 1200, Height = 1000, Content = new PlanningView { DataContext = TestSession.Get<PlanningViewModel>() } };
        window.Show();
        // The view is ready once the day grid, the Canvas with a cursor, has been laid out with a
        // nonzero width.
        await WaitUntil(() => Task.FromResult(window.GetVisualDescendants().OfType<Canvas>().Any(c => c.Cursor != null && c.Bounds.Width > 0)));
        return window;
    }

    /// <summary>Enregistre un RDV pour le patient par la fenêtre du programme, connectivité et email passant par le stand-in
    /// (comme App les construit sur Api:BaseUrl).</summary>
    private static async Task SaveThroughWindowAsync(string url, Guid patientId, DateTime start, List<(string Title, string Text)> dialogs)
    {
        // Dialogs already shown are counted first, so the wait below looks only at dialogs from
        // this save.
        var shown = dialogs.Count;
        var form = await FormAsync(hint: start);
        form.SelectedPatient = form.AvailablePatients.Single(p => p.Id == patientId);
        // Both services point at url. ActivatorUtilities fills AuthService's other constructor
        // arguments from the app container and uses this HttpClient explicitly.
        var email = new EmailService(new HttpClient { BaseAddress = new Uri(url) }, TestSession.Get<ILogger<EmailService>>());
        var auth = ActivatorUtilities.CreateInstance<AuthService>(App.Services!, new HttpClient { BaseAddress = new Uri(url) });
        var window = new AppointmentEditWindow(email, auth, null) { DataContext = form };
        window.Show();
        // Raises Click directly on the save button, which is found by its label.
        window.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "💾 Enregistrer")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Waits for one of the three final email outcomes: sent, failed or offline.
        await WaitUntil(() => Task.FromResult(dialogs.Skip(shown).Any(d => d.Title is "✅ Email envoyé" or "❌ Échec envoi" or "📴 Hors ligne")));
        // A completed save closes the form window.
        Assert.False(window.IsVisible);
    }

    /// <summary>Répond aux dialogues (ContentDialog) : le bouton nommé s'il y est, sinon le bouton de fermeture.</summary>
    private static IDisposable AnswerDialogs(List<(string Title, string Text)> shown, string answer)
        => Window.WindowOpenedEvent.AddClassHandler<Window>((w, _) =>
        {
            // Only a window whose content is a DockPanel with exactly these three children, in
            // this order, is treated as a dialog. Any other window is ignored.
            if (w.Content is not DockPanel { Children: [TextBlock, StackPanel buttons, ContentControl body] }) return;
            // The recorded text is empty when the body is not a TextBlock.
            shown.Add((w.Title!, (body.Content as TextBlock)?.Text ?? ""));
            var all = buttons.Children.OfType<Button>().ToList();
            // When no button has the given label, the last button is used.
            var button = all.FirstOrDefault(b => b.Content as string == answer) ?? all[^1];
            // The click is posted, so it runs after the window has finished opening rather than
            // inside the opened event.
            Dispatcher.UIThread.Post(() => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)));
        });

    private static async Task WaitUntil(Func<Task<bool>> done)
    {
        // The wait gives up after 20 seconds.
        var end = DateTime.UtcNow.AddSeconds(20);
        // The condition is checked first, so the wait returns at once when it already holds.
        while (!await done())
        {
            // Once the deadline passes, the test fails with the message "délai dépassé".
            Assert.True(DateTime.UtcNow < end, "délai dépassé");
            // Runs queued UI work, such as bindings and posted clicks, so the condition can change
            // between polls.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
    }
}
