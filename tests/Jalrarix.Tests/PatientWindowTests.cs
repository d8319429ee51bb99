/*
 * Opens the patient detail window and the patient list headless, with real views bound to the
 * patient view models, and acts on them through the visual tree: expanders, an editable combo box,
 * data grids and buttons. LogCapture collects messages while a view is built and used, and an
 * empty log is part of what passes. Deleting through the window confirms its dialog from a class
 * handler on WindowOpenedEvent. Waits reuse PatientTests' helpers through the static import.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Jalrarix.ViewModels;
using Jalrarix.Views.Patients;
using Jalrarix.Views.Patients.Windows;
using Xunit;
using static Jalrarix.Tests.PatientTests;

namespace Jalrarix.Tests;

/// <summary>The patient window, its sections and the patient list, opened headless.</summary>
public class PatientWindowTests
{
    /// <summary>
    /// Takes the first button whose Content is exactly that string; First throws when there is
    /// none.
    /// </summary>
    private static Button ButtonOf(Avalonia.Visual root, string content)
        => root.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content);

    [AvaloniaFact]
    public async Task Window_and_every_section_open_and_edit_their_rows_without_missing_resource_or_binding_error()
    {
        await TestSession.SignInAsync();
        var userId = TestSession.Get<IAuthService>().CurrentUser!.Id;
        // One definition per type; the count of six CustomFieldItemViewModel hosts asserted below
        // depends on these.
        foreach (var type in Enum.GetValues<CustomFieldType>())
            await TestSession.Get<ICustomFieldService>().CreateDefinitionAsync(new CustomFieldDefinition
                { UserId = userId, FieldName = type.ToString(), FieldType = type, SelectOptions = "Un;Deux" });
        using var log = new LogCapture();
        var vm = await OpenAsync(await NewPatientAsync());
        var window = new PatientDetailWindow { DataContext = vm };
        window.Show();
        // Each list gets one row, so every grid has a row 0 to select and edit.
        foreach (var add in new[] { vm.AddFratrieCommand, vm.AddBilanAnterieurCommand, vm.AddSuiviAnterieurCommand,
                     vm.AddAntecedentMedicalCommand, vm.AddOutilScolaireCommand })
            await add.ExecuteAsync(null);
        // Adding a medical history entry refreshes its preview, which starts an auto-save: let it end.
        await UntilAsync(() => vm.LastSaveStatus?.StartsWith("✅") == true);
        (vm.AntecedentsMedicaux[0].Description, vm.AntecedentsMedicaux[0].IsOngoing) = ("Asthme", true);
        (vm.OralLanguageIssues, vm.WrittenLanguageIssues, vm.AgeStartedWalking) = ("un bégaiement", "une dyslexie", 14);
        (vm.RegularSport, vm.OtherHobbies) = ("le judo", "le dessin");
        // Expanders are all opened so their content is built, and RunJobs lets the dispatcher
        // finish that work before the tree is searched again.
        foreach (var expander in window.GetVisualDescendants().OfType<Expander>().ToList())
            expander.IsExpanded = true;
        Dispatcher.UIThread.RunJobs();
        // A crawling mode typed into its editable list, not one of the four offered, is kept.
        window.GetVisualDescendants().OfType<ComboBox>().Single(c => c.IsEditable).GetVisualDescendants().OfType<TextBox>().First().Focus();
        window.KeyTextInput("Sur les fesses");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("Sur les fesses", vm.CrawlingMode);

        // Every cell of every list goes through its editor (the general anamnesis ones are built in code).
        var grids = window.GetVisualDescendants().OfType<DataGrid>().ToList();
        // One grid per list: five lists, five grids.
        Assert.Equal(5, grids.Count);
        foreach (var grid in grids)
        {
            grid.SelectedIndex = 0;
            foreach (var column in grid.Columns.ToList())
            {
                // Each column in turn is made current and is opened then committed, with RunJobs
                // after each step so every cell editor is built and bound, and any binding error
                // would reach the log.
                grid.CurrentColumn = column;
                grid.BeginEdit();
                Dispatcher.UIThread.RunJobs();
                grid.CommitEdit();
                Dispatcher.UIThread.RunJobs();
            }
        }
        Assert.Equal(6, window.GetVisualDescendants().OfType<ContentControl>().Count(c => c.Content is CustomFieldItemViewModel));
        // Only visible TextBlocks count, so a preview hidden inside a collapsed part would fail
        // the subset check.
        var shown = window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();
        Assert.Subset(shown.ToHashSet(), new HashSet<string?> { vm.OralLanguagePreview, vm.WrittenLanguagePreview,
            vm.CrawlingModePreview, vm.RegularSportPreview, vm.OtherHobbiesPreview, vm.AntecedentsMedicauxPreview });
        Assert.Empty(log.Messages);
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_new_patient_once_saved_can_be_deleted_from_the_window()
    {
        await TestSession.SignInAsync();
        var vm = await NewFormAsync();
        var window = new PatientDetailWindow { DataContext = vm };
        window.Show();
        // Runs the pending layout and binding work so that IsVisible and Title reflect the unsaved
        // form.
        Dispatcher.UIThread.RunJobs();
        var delete = ButtonOf(window, "🗑️ Supprimer");
        Assert.Equal((false, "Nouveau patient"), (delete.IsVisible, window.Title));

        (vm.FirstName, vm.LastName, vm.Gender, vm.SchoolGrade) = ("Léa", "Martin", Gender.Female, SchoolGrade.CE1);
        await vm.SaveCommand.ExecuteAsync(null); // what a section's LostFocus auto-save runs
        Dispatcher.UIThread.RunJobs();
        Assert.Equal((true, "Éditer Léa Martin"), (delete.IsVisible, window.Title));

        // The confirmation dialog opens as its own window: confirm it.
        var closed = false;
        window.Closed += (_, _) => closed = true;
        using var confirm = Window.WindowOpenedEvent.AddClassHandler<Window>((dialog, _) => Dispatcher.UIThread.Post(() =>
            ButtonOf(dialog, "🗑️ Oui, supprimer").RaiseEvent(new RoutedEventArgs(Button.ClickEvent))));
        // Runs the button's command directly and waits until the patient window reports Closed.
        await ((IAsyncRelayCommand)delete.Command!).ExecuteAsync(null);
        await UntilAsync(() => closed);

        Assert.Null(await TestSession.Get<IPatientService>().GetByIdAsync(vm.PatientId!.Value));
    }

    [AvaloniaFact]
    public async Task Delete_from_the_list_removes_the_patient()
    {
        await TestSession.SignInAsync();
        var kept = await NewPatientAsync("Paul", "Martin");
        var deleted = await NewPatientAsync("Léa", "Zorglub");
        // Capture starts after the patients exist, so only messages from building and using the
        // list view count.
        using var log = new LogCapture();
        var list = TestSession.Get<PatientsViewModel>();
        var window = new Window { Content = new PatientsView { DataContext = list } };
        window.Show();
        await UntilAsync(() => list.Patients.Count == 2);
        Dispatcher.UIThread.RunJobs();

        // The trash button is told apart by its CommandParameter, the row of the patient to
        // delete.
        var button = window.GetVisualDescendants().OfType<Button>()
            .Single(b => b.Content as string == "🗑️" && (b.CommandParameter as PatientItemViewModel)?.Id == deleted);
        // Passes the row as parameter, as a click on the button would.
        await ((IAsyncRelayCommand)button.Command!).ExecuteAsync(button.CommandParameter);

        Assert.Equal(kept, Assert.Single(list.Patients).Id);
        // The removal shows both in the list and in the store.
        Assert.Equal(kept, Assert.Single(await TestSession.Get<IPatientService>().GetAllAsync()).Id);
        Assert.Empty(log.Messages);
        window.Close();
    }
}
