/*
 * Builds a patient with anamnesis and an assessment holding completed MCRO and BHK results through
 * the program's services. It checks the Word file written by IWordExportService and the files
 * written when the bilans list and assessment window export buttons are pressed. SavePicker
 * answers the save dialog: it is a DispatchProxy placed in the window's private storage provider
 * field, records the suggested file name and hands back a file at a chosen path. Each written
 * .docx is read back with the Open XML SDK.
 */
using System.Reflection;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Models.Tests;
using Jalrarix.Services.Interfaces;
using Jalrarix.ViewModels;
using Jalrarix.ViewModels.Bilans;
using Jalrarix.Views;
using Jalrarix.Views.Bilans.Windows;
using Xunit;

namespace Jalrarix.Tests;

public class WordExportTests
{
    /// <summary>A patient with anamnesis and a bilan holding a completed MCRO and BHK, saved as their view models save them.</summary>
    private static async Task<Guid> CreateAssessmentAsync()
    {
        var patients = TestSession.Get<IPatientService>();
        // Born seven years and four months before today, which the export states as "7 ans et 4
        // mois".
        var patient = await patients.CreateAsync(new Patient
        {
            FirstName = "Léo", LastName = "Martin", Gender = Gender.Male, SchoolGrade = SchoolGrade.CE1,
            DateOfBirth = DateTime.Today.AddYears(-7).AddMonths(-4)
        });
        await patients.SaveAnamnesisAsync(new PatientAnamnesis { PatientId = patient.Id, ForgetsThings = true });
        var assessment = await TestSession.Get<IAssessmentService>().CreateAsync(new Assessment
        {
            PatientId = patient.Id, Title = "Martin Léo - Bilan d'ergothérapie", AssessmentDate = DateTime.Today,
            DiagnosticDifficulties = "Lenteur d'écriture."
        });

        // Rendement 3 and 6 average to 4.5, and Satisfaction 2 and 5 average to 3.5, the values
        // asserted in the export.
        var mcro = new MCROTestData { Activities = [new() { ActivityName = "Faire ses lacets", Importance = 9, Rendement = 3, Satisfaction = 2 },
                                                    new() { ActivityName = "Écrire", Importance = 8, Rendement = 6, Satisfaction = 5 }] };
        mcro.CalculateAverages();
        await CompleteAsync(assessment.Id, "MCRO", mcro, new { mcro.AverageRendement, mcro.AverageSatisfaction });
        var bhk = new BhkTestData
        {
            Gender = Gender.Male, SchoolGrade = SchoolGrade.CE1, Version = "Enfants",
            Critere1_NB = 2, Critere1_DS = -1.25, Total_NB = 9, Total_DS = 0.42, QualiteInterpretation = "dans la moyenne",
            NombreCaracteres = 300, MotsParMinute = 12, Vitesse_DS = -1.6, VitesseInterpretation = "en-dessous de la moyenne"
        };
        await CompleteAsync(assessment.Id, "BHK", bhk, new { TotalDS = bhk.Total_DS, VitesseDS = bhk.Vitesse_DS, bhk.QualiteInterpretation, bhk.VitesseInterpretation });
        return assessment.Id;
    }

    // Comme AssessmentDetailViewModel (TestData "{}") puis la sauvegarde du test
    private static async Task CompleteAsync(Guid assessmentId, string code, object data, object scores)
    {
        var results = TestSession.Get<ITestResultService>();
        var result = await results.CreateAsync(new TestResult { AssessmentId = assessmentId, TestCode = code, TestData = "{}" });
        // Serialising with the runtime type writes the concrete test class's properties rather
        // than those of object.
        result.TestData = JsonSerializer.Serialize(data, data.GetType());
        result.CalculatedScores = JsonSerializer.Serialize(scores);
        result.CompletedAt = DateTime.UtcNow;
        // UpdateAsync must report success, or the test stops here.
        Assert.True(await results.UpdateAsync(result));
    }

    [AvaloniaFact]
    public async Task Export_writes_header_patient_each_completed_test_and_diagnostic()
    {
        // BHK is passed as an activated test for this user.
        await TestSession.SignInAsync("BHK");
        var path = Path.Combine(TestApp.DataFolder, $"bilan-{Guid.NewGuid():N}.docx");

        Assert.True(await TestSession.Get<IWordExportService>().ExportAssessmentAsync(await CreateAssessmentAsync(), path));

        using var document = WordprocessingDocument.Open(path, false);
        // The written package must have no validation errors.
        Assert.Empty(new OpenXmlValidator().Validate(document));
        var body = document.MainDocumentPart!.Document!.Body!;
        // Each paragraph's concatenated run text, so assertions match whole lines.
        var lines = body.Descendants<Paragraph>().Select(p => p.InnerText).ToList();
        Assert.Contains("Martin Léo - Bilan d'ergothérapie", lines);
        Assert.Contains(lines, l => l.StartsWith("Léo est un garçon de 7 ans et 4 mois."));
        Assert.Contains(lines, l => l.Contains("oublie régulièrement ses affaires"));
        Assert.Contains("MCRO (Mesure Canadienne du Rendement Occupationnel)", lines);
        Assert.Contains("Faire ses lacets", lines);
        // F2 gives two decimals, 4.50, with the current culture's decimal separator.
        Assert.Contains($"Moyenne Rendement : {4.5:F2}/10", lines);
        Assert.Contains($"Moyenne Satisfaction : {3.5:F2}/10", lines);
        Assert.Contains("BHK Enfants - Garçon CE1", lines);
        Assert.Contains("-1.25", lines);
        Assert.Contains("TOTAL QUALITÉ (dans la moyenne)", lines);
        Assert.Contains("VITESSE (en-dessous de la moyenne) - 12.00 mots/min", lines);
        Assert.Contains("Diagnostic ergothérapique", lines);
        Assert.Contains("Lenteur d'écriture.", lines);

        // En-tête praticien : tableau sans bordures (le champ _table lu par réflexion)
        var header = body.Elements<Table>().First();
        Assert.StartsWith("Test user", header.InnerText);
        // Every border element of the first table must be set to None.
        Assert.All(header.GetFirstChild<TableProperties>()!.TableBorders!.Elements<BorderType>(), b => Assert.Equal(BorderValues.None, b.Val!.Value));
    }

    [AvaloniaFact]
    public async Task List_and_assessment_window_buttons_export_to_the_chosen_file()
    {
        await TestSession.SignInAsync();
        var id = await CreateAssessmentAsync();

        var list = TestSession.Get<BilansViewModel>();
        await list.LoadAssessmentsCommand.ExecuteAsync(null);
        // The list view is hosted in a bare window, and its export button shows only the icon.
        var fromList = await ExportThroughDialogAsync(new Window { Content = new BilansView { DataContext = list } }, "📄");

        var detail = TestSession.Get<AssessmentDetailViewModel>();
        await detail.InitializeAsync(id);
        var window = TestSession.Get<AssessmentDetailWindow>();
        window.DataContext = detail;
        var fromWindow = await ExportThroughDialogAsync(window, "📄 Export Word");

        Assert.StartsWith("BilanErgo_Léo_Martin_", fromList);
        Assert.StartsWith("BilanErgo_Léo_Martin_", fromWindow);
    }

    /// <summary>Presses the export button, answers the save dialog with a new path and reads the file written there.</summary>
    private static async Task<string> ExportThroughDialogAsync(Window window, string button)
    {
        // Every call on the proxy goes to SavePicker.Invoke, and the cast reaches its fields.
        var picker = DispatchProxy.Create<IStorageProvider, SavePicker>();
        var saved = (SavePicker)(object)picker;
        saved.Path = Path.Combine(TestApp.DataFolder, $"choisi-{Guid.NewGuid():N}.docx");
        // Storing the proxy in TopLevel's private field makes the window's storage provider return
        // it.
        typeof(TopLevel).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, picker);
        window.Show();
        // Runs pending UI jobs so the button exists in the visual tree before it is searched for.
        Dispatcher.UIThread.RunJobs();
        var export = window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, button));
        // The command is run directly rather than through a click event.
        export.Command!.Execute(export.CommandParameter);
        // Polls up to 200 × 50 ms, 10 s in all, until the file exists and is not empty.
        for (var i = 0; i < 200 && !(File.Exists(saved.Path) && new FileInfo(saved.Path).Length > 0); i++)
            await Task.Delay(50);
        using (var document = WordprocessingDocument.Open(saved.Path, false))
            Assert.Contains("Martin Léo - Bilan d'ergothérapie", document.MainDocumentPart!.Document!.Body!.InnerText);
        window.Close();
        // Returns the file name the view suggested to the dialog, not the chosen path.
        return saved.Suggested!;
    }

    /// <summary>
    /// Serves both as the IStorageProvider and as the IStorageFile it hands back, answering calls
    /// by method name.
    /// </summary>
    public class SavePicker : DispatchProxy
    {
        /// <summary>
        /// Location of the returned file, which must be absolute for the Uri built in get_Path.
        /// </summary>
        public string Path = "";
        public string? Suggested;

        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            switch (method!.Name)
            {
                case nameof(IStorageProvider.SaveFilePickerAsync):
                    // Records the name the view offers, then returns a file proxy carrying the
                    // same path.
                    Suggested = ((FilePickerSaveOptions)args![0]!).SuggestedFileName;
                    var file = DispatchProxy.Create<IStorageFile, SavePicker>();
                    ((SavePicker)(object)file).Path = Path;
                    return Task.FromResult<IStorageFile?>(file);
                case "get_Path":
                    return new Uri(Path);
                default:
                    // Any other bool member answers true, and every other member answers null.
                    return method.ReturnType == typeof(bool) ? true : null;
            }
        }
    }
}
