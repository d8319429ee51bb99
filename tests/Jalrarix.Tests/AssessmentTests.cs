/*
 * Drives the bilan (assessment) screens headlessly, as a user would. Bilan signs in, creates a
 * patient, shows an assessment window and waits until the view model has an id and is not saving.
 * The tests then add tests, click buttons and read back what the services stored. A handler
 * registered once records every window that opens in Opened, so a caller notes Opened.Count before
 * an action and takes the windows added after it. Until polls up to about five seconds and then
 * asserts, so a stalled save fails the test instead of hanging.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Jalrarix.ViewModels;
using Jalrarix.ViewModels.Bilans;
using Jalrarix.ViewModels.Tests;
using Jalrarix.Views;
using Jalrarix.Views.Bilans.Windows;
using Jalrarix.Views.Tests.Windows;
using Xunit;

namespace Jalrarix.Tests;

/// <summary>Opens a bilan as the user does (assessment window, patient picked, auto-save) and drives its windows.</summary>
internal static class Bilan
{
    /// <summary>
    /// Windows are appended in opening order. Comparing Count before and after an action isolates
    /// the windows that action opened. CloseAll empties the list.
    /// </summary>
    public static readonly List<Window> Opened = [];

    /// <summary>
    /// The static constructor runs before any member of Bilan is first used, so the handler is in
    /// place before the first window opens. It is registered for the Window class, so dialogs and
    /// test windows are recorded as well as the assessment window.
    /// </summary>
    static Bilan() => Window.WindowOpenedEvent.AddClassHandler(typeof(Window), (s, _) => Opened.Add((Window)s!));

    public static async Task Until(Func<bool> condition)
    {
        // Checks at most 200 times with a 25 ms pause (about 5 s) and stops as soon as the
        // condition holds. The assertion below evaluates the condition again, so a timeout fails
        // as a false assertion.
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    /// <summary>
    /// Each call stores a distinct patient who is eight years old today and has AESH support of 6
    /// hours a week; that 6 h reappears in the resources text checked by the conclusion test.
    /// </summary>
    public static async Task<Patient> NewPatientAsync(SchoolGrade grade, string firstName = "Léa", string lastName = "Martin")
        => await TestSession.Get<IPatientService>().CreateAsync(new Patient
        {
            FirstName = firstName, LastName = lastName, DateOfBirth = DateTime.Today.AddYears(-8),
            Gender = Gender.Male, SchoolGrade = grade, HasAesh = true, AeshHoursPerWeek = 6
        });

    /// <summary>Signs in, then picks a new patient in a new assessment window: the auto-save creates the bilan.</summary>
    public static async Task<(AssessmentDetailWindow Window, AssessmentDetailViewModel Vm)> OpenAsync(SchoolGrade grade, params string[] tests)
    {
        // The given test codes go to sign-in; the add-test theory relies on them to decide which
        // entries the dialog enables.
        await TestSession.SignInAsync(tests);
        var patient = await NewPatientAsync(grade);
        var vm = TestSession.Get<AssessmentDetailViewModel>();
        // Null starts a new, unsaved assessment; the first test passes an id instead to load a
        // stored one.
        await vm.InitializeAsync(null);
        var window = TestSession.Get<AssessmentDetailWindow>();
        window.DataContext = vm;
        window.Show();
        // The patient is taken from AvailablePatients so the selection is an item the view model
        // lists. Single throws if the new patient is missing or listed twice.
        vm.SelectedPatient = vm.AvailablePatients.Single(p => p.Id == patient.Id);
        // Requires both an id and IsSaving false, so callers never act while a save is still
        // running.
        await Until(() => vm.AssessmentId.HasValue && !vm.IsSaving);
        return (window, vm);
    }

    /// <summary>
    /// Carries the assessment view model, the test code and the window opened for that test.
    /// </summary>
    public sealed record Session(AssessmentDetailViewModel Vm, string Code, Window Test);

    /// <summary>A bilan for a new patient whose sign-in activated the test, with that test added and its window open.</summary>
    public static async Task<Session> OpenTestAsync(SchoolGrade grade, string code)
    {
        var (_, vm) = await OpenAsync(grade, code);
        return new Session(vm, code, await OpenTestAsync(vm, code));
    }

    /// <summary>Adds a test to the bilan and returns the window the assessment window opens for it.</summary>
    public static async Task<Window> OpenTestAsync(AssessmentDetailViewModel vm, string code)
    {
        // Exactly one window must open in response to adding the test, or Single throws.
        var count = Opened.Count;
        await vm.CreateAndOpenTestAsync(code);
        return Opened.Skip(count).Single();
    }

    /// <summary>
    /// Returns the first match in visual-tree order and throws when no descendant matches.
    /// </summary>
    public static T Find<T>(Window window, Func<T, bool> match) where T : Control
        => window.GetVisualDescendants().OfType<T>().First(match);

    /// <summary>
    /// Matches only buttons whose Content is exactly this string, emoji included; buttons with
    /// non-string content are never matched.
    /// </summary>
    public static Button Button(Window window, string content) => Find<Button>(window, b => b.Content as string == content);

    /// <summary>A left click in the middle of the control, through the window's pointer input.</summary>
    public static void Click(Control control)
    {
        // The control must sit in a Window, otherwise the cast or the null-forgiving operator
        // fails.
        var window = (Window)TopLevel.GetTopLevel(control)!;
        window.CaptureRenderedFrame(); // hit tests read the rendered scene
        // Centre of the control in its own coordinates, translated into window coordinates. For
        // example, a 100×40 button gives (50, 20) before translation.
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        // A press and release at the same point make a click.
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
    }

    /// <summary>Closes what a test left open (dialogs first), so that no window outlives it.</summary>
    public static void CloseAll()
    {
        // Reversed so the newest windows, such as dialogs, close before the windows that opened
        // them. Hidden windows are skipped, and ToList snapshots the list before closing.
        foreach (var window in Enumerable.Reverse(Opened).Where(w => w.IsVisible).ToList()) window.Close();
        Opened.Clear();
    }

    /// <summary>
    /// Reads the stored result through the service rather than the view model; exactly one result
    /// with this code must exist on the bilan.
    /// </summary>
    public static async Task<TestResult> SavedAsync(AssessmentDetailViewModel vm, string code)
        => (await TestSession.Get<ITestResultService>().GetByAssessmentIdAsync(vm.AssessmentId!.Value)).Single(t => t.TestCode == code);
}

/// <summary>
/// xUnit makes a new instance for each test and disposes it afterwards, so CloseAll runs after
/// every test.
/// </summary>
public class AssessmentTests : IDisposable
{
    public void Dispose() => Bilan.CloseAll();

    [AvaloniaFact]
    public async Task Bilan_is_created_edited_and_deleted_through_its_window()
    {
        var (window, vm) = await Bilan.OpenAsync(SchoolGrade.CP);
        var id = vm.AssessmentId!.Value;
        vm.Status = AssessmentStatus.Completed;
        vm.DiagnosticObjectives = "Vitesse d'écriture";
        vm.Title += " (reprise)";
        // The changes were made on the view model and are saved through the window's own button;
        // the window must close within the polling time.
        Bilan.Click(Bilan.Button(window, "✓ Valider"));
        await Bilan.Until(() => !window.IsVisible);

        // A fresh view model loads the bilan by id, so the assertions below read stored values
        // rather than the edited instance.
        var edit = TestSession.Get<AssessmentDetailViewModel>();
        await edit.InitializeAsync(id);
        // Only the prefix (last name, first name, fixed label) and the appended suffix are
        // checked, which keeps the date out of the assertion.
        Assert.StartsWith("Martin Léa - Bilan d'ergothérapie du ", edit.Title);
        Assert.EndsWith(" (reprise)", edit.Title);
        Assert.Equal("Léa", edit.SelectedPatient!.FirstName);
        Assert.Equal((AssessmentStatus.Completed, "Vitesse d'écriture"), (edit.Status, edit.DiagnosticObjectives));

        var editWindow = TestSession.Get<AssessmentDetailWindow>();
        editWindow.DataContext = edit;
        editWindow.Show();
        // The delete command opens a confirmation dialog, which is the single window opened after
        // this count.
        var count = Bilan.Opened.Count;
        await edit.DeleteCommand.ExecuteAsync(null);
        Bilan.Click(Bilan.Button(Bilan.Opened.Skip(count).Single(), "🗑️ Oui, supprimer"));
        await Bilan.Until(() => !editWindow.IsVisible);
        // Both the lookup by id and the full list must be empty, since this was the only bilan
        // created.
        Assert.Null(await TestSession.Get<IAssessmentService>().GetByIdAsync(id));
        Assert.Empty(await TestSession.Get<IAssessmentService>().GetAllAsync());
    }

    [AvaloniaFact]
    public async Task Search_box_of_the_list_keeps_the_bilans_whose_title_holds_the_term()
    {
        var (window, _) = await Bilan.OpenAsync(SchoolGrade.CE1);
        // The saved bilan stays after its window closes.
        window.Close();
        var paul = await Bilan.NewPatientAsync(SchoolGrade.CM1, "Paul", "Dupont");
        // A second bilan is created directly through the service, with Dupont in its title.
        await TestSession.Get<IAssessmentService>().CreateAsync(new Assessment
        {
            PatientId = paul.Id, Title = "Dupont Paul - Bilan d'ergothérapie", AssessmentDate = DateTime.Today
        });
        // Captures log output from here on; showing and filtering the list must log nothing.
        using var log = new LogCapture();
        var list = TestSession.Get<BilansViewModel>();
        var host = new Window { Content = new BilansView { DataContext = list } };
        host.Show();
        // The list loads asynchronously, so the test waits for both bilans.
        await Bilan.Until(() => list.Assessments.Count == 2);

        // The first TextBox in the view is used as the search box. The lowercase term still
        // matches the title "Dupont Paul …", so the search ignores case.
        Bilan.Find<TextBox>(host, _ => true).Text = "dupont";
        await Bilan.Until(() => list.Assessments.Count == 1);
        // PatientName puts the first name first, the reverse of the title order.
        Assert.Equal("Paul Dupont", list.Assessments[0].PatientName);
        // Clearing the term brings back both rows.
        Bilan.Find<TextBox>(host, _ => true).Text = "";
        await Bilan.Until(() => list.Assessments.Count == 2);
        Assert.Empty(log.Messages);
    }

    /// <summary>
    /// Each row gives the codes activated at sign-in, the code picked and whether it may be added.
    /// MCRO is allowed with nothing activated, BHK only when activated, and LESPARGOT not even when
    /// BHK is activated.
    /// </summary>
    [AvaloniaTheory]
    [InlineData(new string[0], "BHK", false)]
    [InlineData(new[] { "BHK" }, "BHK", true)]
    [InlineData(new[] { "BHK" }, "LESPARGOT", false)]
    [InlineData(new string[0], "MCRO", true)]
    public async Task Add_test_dialog_offers_only_the_tests_the_sign_in_activated(string[] activated, string code, bool allowed)
    {
        var (_, vm) = await Bilan.OpenAsync(SchoolGrade.CP, activated);
        var count = Bilan.Opened.Count;
        // AddTest opens the selection dialog, the one window opened after the count.
        vm.AddTest();
        var dialog = Bilan.Opened.Skip(count).Single();
        // Test entries are Borders tagged with their TestDefinitionViewModel; the entry is found
        // by code whether it is enabled or not.
        var entry = Bilan.Find<Border>(dialog, b => (b.Tag as TestDefinitionViewModel)?.TestCode == code);

        Bilan.Click(entry);
        Bilan.Click(Bilan.Button(dialog, "Ajouter"));
        // A fixed pause rather than a polled condition, because in the refused cases nothing
        // changes that could be waited for.
        await Task.Delay(600);

        // Allowed and refused cases go through the same clicks; a disabled entry must create no
        // stored result and open no test window.
        Assert.Equal(allowed, entry.IsEnabled);
        var created = await TestSession.Get<ITestResultService>().GetByAssessmentIdAsync(vm.AssessmentId!.Value);
        Assert.Equal(allowed, created.Any(t => t.TestCode == code));
        // Skipping count + 1 windows leaves out the dialog itself; only MCRO and BHK windows are
        // matched, the codes allowed in these rows.
        Assert.Equal(allowed, Bilan.Opened.Skip(count + 1).Any(w => w is MCROTestWindow or BhkTestWindow));
    }

    [AvaloniaFact]
    public async Task Conclusion_follows_completed_tests_until_edited_and_regenerates_on_demand()
    {
        var (_, vm) = await Bilan.OpenAsync(SchoolGrade.CP);
        var mcro = await Bilan.OpenTestAsync(vm, "MCRO");
        // Notes are empty before any test is completed.
        Assert.Equal("", vm.Notes);
        foreach (var activity in ((MCROTestViewModel)mcro.DataContext!).Activities)
            (activity.Rendement, activity.Satisfaction) = (4, 3);
        Bilan.Click(Bilan.Button(mcro, "💾 Sauvegarder"));

        const string line = "D'après les résultats de la MCRO, Léa obtient un rendement moyen de 4.0/10 et une satisfaction de 3.0/10.";
        // Saving the MCRO window is expected to fill the bilan's Notes asynchronously, so the test
        // polls for it.
        await Bilan.Until(() => vm.Notes == line);
        Assert.Equal("Léa présente des difficultés dans le rendement de ses activités (moyenne : 4.0/10).\n" +
                     "Léa exprime une faible satisfaction vis-à-vis de ses activités (moyenne : 3.0/10).", vm.DiagnosticDifficulties);

        // A practitioner edit: reloading the tests must keep it, while regenerating replaces it
        // with the generated line.
        vm.Notes = "Texte du praticien";
        await vm.LoadTestsAsync();
        Assert.Equal("Texte du praticien", vm.Notes);
        await vm.RegenerateConclusionCommand.ExecuteAsync(null);
        Assert.Equal(line, vm.Notes);

        // Resources begin with the AESH line taken from the patient (6 h/semaine), followed by
        // empty headings.
        await vm.PreFillResourcesCommand.ExecuteAsync(null);
        Assert.Equal("- Bénéficie d'une AESH (6 h/semaine).\n\n- Motivation du patient :\n- Soutien parental :\n- Adaptations mises en place :",
            vm.DiagnosticResources);
    }

    [AvaloniaTheory]
    [InlineData("MCRO", typeof(MCROTestWindow))]
    [InlineData("BHK", typeof(BhkTestWindow))]
    [InlineData("LESPARGOT", typeof(EspargotTestWindow))]
    public async Task Assessment_and_test_windows_open_headless_without_binding_or_resource_errors(string code, Type windowType)
    {
        // Each test window, and the assessment window behind it, must render a frame and leave the
        // log empty. CaptureRenderedFrame forces a render pass.
        using var log = new LogCapture();
        var test = (await Bilan.OpenTestAsync(SchoolGrade.CE1, code)).Test;
        Assert.IsType(windowType, test);
        Assert.NotNull(test.CaptureRenderedFrame());
        Assert.Empty(log.Messages);
    }
}
