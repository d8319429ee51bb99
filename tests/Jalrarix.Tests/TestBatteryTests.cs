/*
 * Checks the EVIC, Barrage des H, Beery visual and MAN.OS windows end to end. Each case signs in
 * with the test's code, creates a patient and a bilan, shows AssessmentDetailWindow, and lets its
 * view model open the test window as an owned window. Values are set on the test window's view
 * model, then Enregistrer is clicked. SaveAsync reads the single stored result, checks that its
 * JSON names the bilan's patient, and deserializes it to the test's data type. The last theory
 * also checks that every resource key in a window's markup resolves.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Jalrarix.Business.Manos;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Models.Tests;
using Jalrarix.Services.Interfaces;
using Jalrarix.ViewModels.Bilans;
using Jalrarix.ViewModels.Tests;
using Jalrarix.Views.Bilans.Windows;
using Xunit;

namespace Jalrarix.Tests;

/// <summary>EVIC, Barrage des H, Beery visual and MAN.OS: opened from the assessment window, entered, saved.</summary>
public class TestBatteryTests
{
    /// <summary>Signs in with the test activated, adds it to a new bilan in the assessment window, returns the test window it opens.</summary>
    private static async Task<(Window Window, Guid AssessmentId)> OpenFromAssessmentAsync(string code, SchoolGrade grade, DateTime? birth = null)
    {
        // The test code is passed to the session sign-in, which activates that test for the user.
        await TestSession.SignInAsync(code);
        var patient = await TestSession.Get<IPatientService>().CreateAsync(new Patient
            { FirstName = "Léa", LastName = "Martin", DateOfBirth = birth ?? new DateTime(2016, 3, 1), Gender = Gender.Male, SchoolGrade = grade });
        var assessment = await TestSession.Get<IAssessmentService>().CreateAsync(new Assessment
            { PatientId = patient.Id, Title = "Bilan", AssessmentDate = DateTime.Today });
        var vm = TestSession.Get<AssessmentDetailViewModel>();
        await vm.InitializeAsync(assessment.Id);
        var owner = TestSession.Get<AssessmentDetailWindow>();
        owner.DataContext = vm;
        owner.Show();
        // CreateAndOpenTestAsync adds the test to the bilan and opens its window, which must be
        // the owner's only owned window.
        await vm.CreateAndOpenTestAsync(code);
        return (Assert.Single(owner.OwnedWindows), assessment.Id);
    }

    /// <summary>Presses the window's "Enregistrer" button and returns the stored TestData once the window has closed; it must name the bilan's patient.</summary>
    private static async Task<T> SaveAsync<T>(Window window, Guid assessmentId)
    {
        // The owner is captured before the window closes, because the window's Owner is needed
        // afterwards.
        var (owner, closed) = ((Window)window.Owner!, new TaskCompletionSource());
        // The TaskCompletionSource completes when the window raises Closed.
        window.Closed += (_, _) => closed.SetResult();
        window.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Enregistrer")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // WaitAsync throws a TimeoutException after 10 seconds if the window never closes.
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Closing the owner leaves no window open for the next test.
        owner.Close();
        // Exactly one result must be stored for the bilan, and it must be marked completed.
        var result = Assert.Single(await TestSession.Get<ITestResultService>().GetByAssessmentIdAsync(assessmentId));
        Assert.NotNull(result.CompletedAt);
        var assessment = await TestSession.Get<IAssessmentService>().GetByIdAsync(assessmentId);
        // PatientId is read from the raw JSON, independently of the data type T.
        Assert.Equal(assessment!.PatientId, JsonSerializer.Deserialize<JsonElement>(result.TestData).GetProperty("PatientId").GetGuid());
        return JsonSerializer.Deserialize<T>(result.TestData)!;
    }

    [AvaloniaFact]
    public async Task Evic_saves_the_speeds_and_deviations_of_its_subtests()
    {
        var (window, assessmentId) = await OpenFromAssessmentAsync("EVIC", SchoolGrade.CE1);
        var vm = (EvicTestViewModel)window.DataContext!;
        // The computer dictation duration defaults to 180 seconds.
        Assert.Equal(180, vm.DicteeOrdiDureeSecondes);
        vm.DicteeOrdiDureeSecondes = 60;
        vm.DicteeOrdiNombreCaracteres = 48;
        vm.RepetitionOrdiNombreMots = 36;

        var data = await SaveAsync<EvicTestData>(window, assessmentId);

        // 48 characters in 60 seconds must be saved as 8.00 words per minute, with a deviation of
        // 1.27 and the label "moyenne haute".
        Assert.Equal((8.00, 1.27, "moyenne haute"), (data.DicteeOrdi_MotsParMinute, data.DicteeOrdi_DS, data.DicteeOrdi_Interpretation));
        Assert.Equal((12.00, 1.26), (data.RepetitionOrdi_MotsParMinute, data.RepetitionOrdi_DS));
    }

    /// <summary>5e and 3e reach normed grades: 5e → 4e (Jan–Aug) or 6e, 3e → 2nde (Jan–Aug) or 4e.
    /// BHK/Copie keeps the pupil's own grade, whose norm counts characters.</summary>
    [AvaloniaTheory]
    [InlineData(SchoolGrade.Cinquieme, -2.19, -1.63, 371)]
    [InlineData(SchoolGrade.Troisieme, -3.71, -2.19, 430)]
    public async Task Evic_scores_5e_and_3e_against_a_neighbouring_grade(SchoolGrade grade, double dsJanuaryToAugust, double dsSeptemberToDecember, int bhkCopieMean)
    {
        var (window, _) = await OpenFromAssessmentAsync("EVIC", grade);
        var vm = (EvicTestViewModel)window.DataContext!;
        vm.DicteeOrdiDureeSecondes = 60;
        vm.DicteeOrdiNombreCaracteres = 48;
        vm.RepetitionOrdiNombreMots = 36;
        vm.BhkCopieOrdiNombreCaracteres = bhkCopieMean;

        // The expected deviation depends on the month the test runs: January to August uses the
        // first value, September to December the second.
        Assert.Equal(DateTime.Now.Month <= 8 ? dsJanuaryToAugust : dsSeptemberToDecember, vm.DicteeOrdiDS);
        Assert.NotEqual("Erreur de calcul", vm.RepetitionOrdiInterpretation);
        // The copy count is set to the grade's mean passed in the case, 371 or 430, so its
        // deviation is exactly 0.00.
        Assert.Equal((0.00, "dans la moyenne"), (vm.BhkCopieOrdiDS, vm.BhkCopieOrdiInterpretation));
        Assert.True(vm.ShowClassAdjustmentWarning);
        // A later grade change scores the copy again, on the other grade's norms.
        vm.SchoolGrade = grade == SchoolGrade.Cinquieme ? SchoolGrade.Troisieme : SchoolGrade.Cinquieme;
        // Switching to the other grade rescores the same copy count against that grade's mean, so
        // it no longer gives zero.
        Assert.NotEqual(0.00, vm.BhkCopieOrdiDS);
        ((Window)window.Owner!).Close();
    }

    [AvaloniaFact]
    public async Task Barrage_des_H_scores_a_6e_pupil_on_CM2_norms()
    {
        var (window, assessmentId) = await OpenFromAssessmentAsync("BARRAGE_DES_H", SchoolGrade.Sixieme);
        var vm = (BarrageDesHTestViewModel)window.DataContext!;
        // A 6e pupil is scored on CM2 norms, and the title says so.
        Assert.EndsWith("(Adapté CM2)", vm.TestTitle);
        vm.NombreHBarres = 27;
        vm.DureeSecondes = 90;

        var data = await SaveAsync<BarrageDesHTestData>(window, assessmentId);

        // 27 H crossed must be saved with 79.41 % correct, a deviation of -1.07 and the label
        // "moyenne basse".
        Assert.Equal((27, 79.41, -1.07, "moyenne basse"), (data.NombreHBarres, data.PercentageCorrect, data.DSScore, data.InterpretationScore));
        Assert.Equal((90, 0.00, "dans la moyenne"), (data.DureeSecondes, data.DSTemps, data.InterpretationTemps));
    }

    [AvaloniaFact]
    public async Task Beery_visual_gives_the_standard_score_for_the_patients_age()
    {
        // Born 7 years 5 months before today, which the saved data reports as age (7, 5).
        var (window, assessmentId) = await OpenFromAssessmentAsync("BEERY_VISUAL", SchoolGrade.CE1, DateTime.Today.AddYears(-7).AddMonths(-5));
        var vm = (BeeryVisualTestViewModel)window.DataContext!;
        vm.RawScore = 15; // entre 14 (4 ans 4 mois) et 16 (5 ans)
        // Raw score 15 lies halfway between 14 (52 months) and 16 (60 months), which gives 56
        // months, or 4 years 8 months.
        Assert.Equal((4, 8), (vm.EquivalentAgeYears, vm.EquivalentAgeMonths));
        vm.RawScore = 20;

        var data = await SaveAsync<BeeryVisualTestData>(window, assessmentId);

        Assert.Equal((7, 5), (data.PatientAgeYears, data.PatientAgeMonths));
        Assert.Equal((20, 95.0, "dans la moyenne", "7 ans"), (data.RawScore, data.StandardScore, data.Interpretation, data.EquivalentAgeFormatted));
    }

    [AvaloniaFact]
    public async Task Manos_saves_results_and_observations_the_narrative_knows()
    {
        var (window, assessmentId) = await OpenFromAssessmentAsync("MAN_OS", SchoolGrade.CE2);
        var vm = (ManosTestViewModel)window.DataContext!;
        // Every item offered has its sentence fragment for the Word export.
        Assert.All(vm.Exercices.SelectMany(e => e.Categories.SelectMany(c => c.Items.Select(i => (e.Code, c.Nom, i.Texte)))),
            x => Assert.NotNull(ManosNarrativeTemplates.GetItemFragment(x.Code, x.Nom, x.Texte)));
        var ciseaux = vm.Exercices.Single(e => e.Code == ManosExerciceCode.Ciseaux);
        // Result index 3 is saved as Echec, as checked below.
        ciseaux.ResultatIndex = 3;
        var geste = ciseaux.Categories.Single(c => c.Nom == "Geste");
        var (tropRapide, lenteur) = (geste.Items.Single(i => i.Texte == "Trop rapide"), geste.Items.Single(i => i.Texte == "Lenteur d'exécution"));
        tropRapide.IsChecked = true;
        // Trop rapide and Lenteur d'exécution exclude each other: checking one disables the other
        // until it is unchecked.
        Assert.False(lenteur.IsEnabled);
        tropRapide.IsChecked = false;
        lenteur.IsChecked = true;
        Assert.False(tropRapide.IsEnabled);
        // Result index 1 is saved as Reussite.
        vm.Exercices.Single(e => e.Code == ManosExerciceCode.Gomme).ResultatIndex = 1;

        var data = await SaveAsync<ManosTestData>(window, assessmentId);

        // All eight exercises are saved, including those left untouched.
        Assert.Equal(8, data.Exercices.Count);
        Assert.Equal(ManosResultat.Reussite, data.Exercices.Single(e => e.ExerciceCode == ManosExerciceCode.Gomme).Resultat);
        var saved = data.Exercices.Single(e => e.ExerciceCode == ManosExerciceCode.Ciseaux);
        Assert.Equal(ManosResultat.Echec, saved.Resultat);
        // Only checked items are saved, so the unchecked Trop rapide leaves a single observation
        // with one item.
        var observation = Assert.Single(saved.Observations);
        Assert.Equal("Geste", observation.Categorie);
        Assert.Equal(["Lenteur d'exécution"], observation.ItemsCoches);
    }

    /// <summary>
    /// CallerFilePath fills in the compile-time path of this source file, which is used below to
    /// find the window markup.
    /// </summary>
    private static string SourceFile([CallerFilePath] string path = "") => path;

    [AvaloniaTheory]
    [InlineData("EVIC")]
    [InlineData("BARRAGE_DES_H")]
    [InlineData("BEERY_VISUAL")]
    [InlineData("MAN_OS")]
    public async Task Test_window_opens_from_the_assessment_without_missing_resources(string code)
    {
        using var log = new LogCapture();
        var (window, _) = await OpenFromAssessmentAsync(code, SchoolGrade.CE2);

        // The rendered frame is saved as an image in the test data folder.
        window.CaptureRenderedFrame()!.Save(Path.Combine(TestApp.DataFolder, $"{code}.png"));

        Assert.Empty(log.Messages);
        // A DynamicResource that nothing defines is not logged: each key of the window's markup must resolve.
        var markup = File.ReadAllText(Path.Combine(Path.GetDirectoryName(SourceFile())!, "../../src/Views/Tests/Windows", window.GetType().Name + ".axaml"));
        // The pattern captures the keys of both {StaticResource X} and {DynamicResource X}. Each
        // distinct key must be found from the window under its current theme variant.
        Assert.Empty(Regex.Matches(markup, @"Resource (\w+)\}").Select(m => m.Groups[1].Value).Distinct()
            .Where(key => !window.TryFindResource(key, window.ActualThemeVariant, out _)));
        ((Window)window.Owner!).Close();
    }
}
