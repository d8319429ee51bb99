/*
 * Opens each scoring test window from a bilan through the Bilan helpers, fills its view model,
 * clicks its save button by label and reads back the stored TestResult. Each test checks the
 * CalculatedScores JSON, the TestData reread into its model class and the text of
 * GeneratedAnalysis. Dispose closes the windows once each test ends, since xUnit disposes the
 * class after every test.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using Jalrarix.Core;
using Jalrarix.Models.Tests;
using Jalrarix.ViewModels.Tests;
using Xunit;

namespace Jalrarix.Tests;

/// <summary>Each test window, opened from the bilan, given its items, saves its scores in TestResult.</summary>
public class ScoringTests : IDisposable
{
    public void Dispose() => Bilan.CloseAll();

    /// <summary>
    /// The test window hides once its save ends, so the wait on IsVisible comes before the stored
    /// result is read for that test code.
    /// </summary>
    private static async Task<Models.Domain.TestResult> SaveAsync(Bilan.Session bilan, string saveButton)
    {
        Bilan.Click(Bilan.Button(bilan.Test, saveButton));
        await Bilan.Until(() => !bilan.Test.IsVisible);
        return await Bilan.SavedAsync(bilan.Vm, bilan.Code);
    }

    [AvaloniaFact]
    public async Task Mcro_saves_rounded_averages_and_its_analysis()
    {
        var bilan = await Bilan.OpenTestAsync(SchoolGrade.CE1, "MCRO");
        var vm = (MCROTestViewModel)bilan.Test.DataContext!;
        while (vm.Activities.Count > 3) vm.RemoveActivityCommand.Execute(vm.Activities[^1]);
        (string, int, int, int)[] rows = [("Écrire", 8, 7, 3), ("S'habiller", 5, 8, 4), ("Découper", 9, 8, 5)];
        foreach (var (activity, (name, importance, rendement, satisfaction)) in vm.Activities.Zip(rows))
            (activity.ActivityName, activity.Importance, activity.Rendement, activity.Satisfaction) = (name, importance, rendement, satisfaction);

        var saved = await SaveAsync(bilan, "💾 Sauvegarder");

        // Rendement (7+8+8)/3 = 7.666… becomes 7.67, and satisfaction (3+4+5)/3 = 4 is written as
        // 4.
        Assert.Equal("""{"AverageRendement":7.67,"AverageSatisfaction":4}""", saved.CalculatedScores);
        Assert.Equal(7.67, JsonSerializer.Deserialize<MCROTestData>(saved.TestData)!.AverageRendement);
        Assert.Contains("(réussi)", saved.GeneratedAnalysis);
        Assert.Contains("(insatisfaisant)", saved.GeneratedAnalysis);
        // Écrire and S'habiller, scored 3 and 4, follow each other in the list; line endings are
        // normalised so the "\n" in the check matches on every platform.
        Assert.Contains("• Écrire (Satisfaction: 3/10)\n• S'habiller (Satisfaction: 4/10)", saved.GeneratedAnalysis!.ReplaceLineEndings("\n"));
        Assert.NotNull(saved.CompletedAt);
    }

    [AvaloniaTheory]
    [InlineData(SchoolGrade.CP, 34, 0, -2.00, "en-dessous de la moyenne", -2.30, "en-dessous de la moyenne")]
    [InlineData(SchoolGrade.Sixieme, 24, 272, -2.09, "en-dessous de la moyenne", -1.00, "moyenne basse")]
    public async Task Bhk_saves_total_and_speed_deviations_for_the_patients_version(
        SchoolGrade grade, int errors, int characters, double totalDs, string quality, double speedDs, string speed)
    {
        var bilan = await Bilan.OpenTestAsync(grade, "BHK");
        var vm = (BhkTestViewModel)bilan.Test.DataContext!;
        // The error count goes into Critere1_NB or CritereA_NB, depending on the version of the
        // test that applies to the grade.
        if (vm.IsEnfantsVersion) vm.Critere1_NB = errors; else vm.CritereA_NB = errors;
        vm.NombreCaracteres = characters;

        var saved = await SaveAsync(bilan, "Enregistrer");

        var scores = JsonDocument.Parse(saved.CalculatedScores!).RootElement;
        Assert.Equal((totalDs, quality), (scores.GetProperty("TotalDS").GetDouble(), scores.GetProperty("QualiteInterpretation").GetString()));
        Assert.Equal((speedDs, speed), (scores.GetProperty("VitesseDS").GetDouble(), scores.GetProperty("VitesseInterpretation").GetString()));
        var data = JsonSerializer.Deserialize<BhkTestData>(saved.TestData)!;
        // Words per minute are characters over 25, rounded to two places: 272 / 25 = 10.88, and 0
        // gives 0.
        Assert.Equal((errors, Math.Round(characters / 25.0, 2)), (data.Total_NB, data.MotsParMinute));
        Assert.Contains($"Score total : {errors}", saved.GeneratedAnalysis);
    }

    [AvaloniaFact]
    public async Task Espargot_saves_speeds_and_deviations_on_the_adjusted_grade_norms()
    {
        var bilan = await Bilan.OpenTestAsync(SchoolGrade.CP, "LESPARGOT");
        var vm = (EspargotTestViewModel)bilan.Test.DataContext!;
        // A CP patient brings up the class adjustment warning before any entry.
        Assert.True(vm.ShowClassAdjustmentWarning);
        (vm.DicteeNombreCaracteres, vm.DicteeDureeSecondes, vm.RepetitionNombreMots) = (48, 60, 60);

        var saved = await SaveAsync(bilan, "Enregistrer");

        var data = JsonSerializer.Deserialize<EspargotTestData>(saved.TestData)!;
        // Speeds and deviations are asserted as computed on the adjusted norms, along with their
        // interpretation labels.
        Assert.Equal((8.00, 1.27, "moyenne haute"), (data.Dictee_MotsParMinute, data.Dictee_DS, data.Dictee_Interpretation));
        Assert.Equal((12.00, 1.26, "moyenne haute"), (data.Repetition_MotsParMinute, data.Repetition_DS, data.Repetition_Interpretation));
        Assert.True(data.ClassAdjustmentApplied);
        Assert.Equal(bilan.Vm.PatientId, data.PatientId);
        Assert.Contains("=== TEST LESPARGOT ===", saved.GeneratedAnalysis);
        Assert.NotNull(saved.CompletedAt);
    }
}
