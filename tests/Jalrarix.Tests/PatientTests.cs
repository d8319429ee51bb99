/*
 * Drives patient creation, validation, search, editing, list rows and text previews through the
 * patient view models, then reads the results back through IPatientService and by reopening the
 * form. NewPatientAsync writes a patient straight through the service, and OpenAsync reopens it in
 * a fresh PatientDetailViewModel, so a reload shows only what was stored. NewFormAsync hands tests
 * a create form whose first refused auto-save is already over, so each later SaveAsync call is the
 * only save in play. Tests that let auto-save run wait on LastSaveStatus or IsDirty before reading
 * the store.
 */
using System.Collections.ObjectModel;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Input;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Jalrarix.ViewModels;
using Xunit;

namespace Jalrarix.Tests;

/// <summary>Patient jobs through PatientsViewModel / PatientDetailViewModel and the program's own services.</summary>
public class PatientTests
{
    /// <summary>
    /// Bypasses the form and its validation, and returns only the new Id; the defaults give a girl
    /// named Léa Martin in CE1, which the preview sentences below rely on.
    /// </summary>
    internal static async Task<Guid> NewPatientAsync(string firstName = "Léa", string lastName = "Martin")
        => (await TestSession.Get<IPatientService>().CreateAsync(new Patient
        {
            FirstName = firstName, LastName = lastName, DateOfBirth = new DateTime(2017, 3, 4),
            Gender = Gender.Female, SchoolGrade = SchoolGrade.CE1
        })).Id;

    /// <summary>
    /// A null id opens the create form, and an id loads that patient; each call resolves its own
    /// view model from TestSession.
    /// </summary>
    internal static async Task<PatientDetailViewModel> OpenAsync(Guid? id)
    {
        var vm = TestSession.Get<PatientDetailViewModel>();
        await vm.InitializeAsync(id);
        return vm;
    }

    /// <summary>A create form whose first change has been made: its auto-save starts at once, is refused
    /// (required fields empty), and the next changes wait the 10 s throttle.</summary>
    internal static async Task<PatientDetailViewModel> NewFormAsync()
    {
        var vm = await OpenAsync(null);
        vm.Notes = "Première saisie";
        // A status starting with "❌" marks the refused save; waiting for it keeps that save from
        // running alongside the test's own SaveAsync.
        await UntilAsync(() => vm.LastSaveStatus?.StartsWith("❌") == true);
        return vm;
    }

    /// <summary>
    /// Polls through Bilan.Until, the same wait the scoring tests use.
    /// </summary>
    internal static Task UntilAsync(Func<bool> done) => Bilan.Until(done);

    private static async Task<PatientsViewModel> ListAsync()
    {
        var list = TestSession.Get<PatientsViewModel>();
        // The list loads in the background, so Patients is read only once IsLoading has dropped.
        await UntilAsync(() => !list.IsLoading);
        return list;
    }

    [AvaloniaFact]
    public async Task Create_saves_the_required_fields_and_the_form_turns_to_edit_mode()
    {
        await TestSession.SignInAsync();
        var vm = await NewFormAsync();
        // Names are recorded only from here on, so the asserts below prove that the save itself
        // raised IsEditMode and WindowTitle.
        var raised = new List<string?>();
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        vm.FirstName = "Léa";
        vm.LastName = "Martin";
        vm.Gender = Gender.Female;
        vm.SchoolGrade = SchoolGrade.CE1;

        Assert.True(await vm.SaveAsync());

        Assert.Contains(nameof(vm.IsEditMode), raised);
        Assert.Contains(nameof(vm.WindowTitle), raised);
        Assert.Equal("Éditer Léa Martin", vm.WindowTitle);
        var item = Assert.Single((await ListAsync()).Patients);
        // One tuple checks the new id, the full name shown in the list and the Notes typed before
        // the required fields, read back through the service.
        Assert.Equal((vm.PatientId!.Value, "Léa Martin", "Première saisie"),
            (item.Id, item.FullName, (await TestSession.Get<IPatientService>().GetByIdAsync(item.Id))!.Notes));
    }

    [AvaloniaTheory]
    [InlineData("FirstName", "❌ Le champ Prénom n'est pas renseigné")]
    [InlineData("Gender", "❌ Le champ Genre n'est pas renseigné")]
    [InlineData("LastName SchoolGrade", "❌ Les champs Nom et Classe scolaire ne sont pas renseignés")]
    [InlineData("FirstName DateOfBirth Gender", "❌ Les champs Prénom, Date de naissance et Genre ne sont pas renseignés")]
    public async Task Create_refuses_an_empty_required_field_with_its_message(string empty, string message)
    {
        await TestSession.SignInAsync();
        var vm = await NewFormAsync();
        // A blank of one space and an empty string both count as missing, so each spelling of
        // empty is covered.
        vm.FirstName = empty.Contains("FirstName") ? " " : "Léa";
        vm.LastName = empty.Contains("LastName") ? "" : "Martin";
        // DateOfBirth is cleared only in the row that names it; every other row leaves it as the
        // form set it.
        if (empty.Contains("DateOfBirth")) vm.DateOfBirth = null;
        vm.Gender = empty.Contains("Gender") ? Gender.NotSpecified : Gender.Female;
        vm.SchoolGrade = empty.Contains("SchoolGrade") ? SchoolGrade.NotSpecified : SchoolGrade.CE1;

        Assert.False(await vm.SaveAsync());

        // The message lists the fields in form order: one field takes the singular, two are joined
        // by "et", and three put a comma before the last "et".
        Assert.Equal(message, vm.LastSaveStatus);
        Assert.Null(vm.PatientId);
        // A refused save leaves no id on the form and no patient in the store.
        Assert.Empty(await TestSession.Get<IPatientService>().GetAllAsync());
    }

    [AvaloniaFact]
    public async Task Search_finds_by_last_name_and_a_blank_search_lists_all()
    {
        await TestSession.SignInAsync();
        await NewPatientAsync("Léa", "Zorglub");
        await NewPatientAsync("Paul", "Martin");
        var list = await ListAsync();

        // The lower-case fragment "zorg" must find "Zorglub", which makes the search
        // case-insensitive and lets it match part of a name.
        list.SearchText = "zorg";
        // The filter is applied asynchronously, so the test waits for the count instead of reading
        // it at once.
        await UntilAsync(() => list.Patients.Count == 1);
        Assert.Equal("Léa Zorglub", list.Patients[0].FullName);

        // A search of only whitespace counts as blank and brings back both patients.
        list.SearchText = " ";
        await UntilAsync(() => list.Patients.Count == 2);
    }

    /// <summary>
    /// View-model property names read by reflection before and after the reload; any name missing
    /// from the view model makes Read throw.
    /// </summary>
    private static readonly string[] PatientFields =
    [
        "FirstName", "LastName", "DateOfBirth", "Gender", "SchoolGrade", "Email", "Phone", "Address", "Notes",
        "SchoolName", "SchoolCity", "RedoubledGrades", "HasAesh", "AeshHoursPerWeek", "HasRased",
        "ParentalSituation", "CustodyMode"
    ];

    /// <summary>
    /// The null-forgiving lookup turns a misspelt property name into an exception instead of a
    /// silent null.
    /// </summary>
    private static object? Read(object vm, string name) => vm.GetType().GetProperty(name)!.GetValue(vm);

    [AvaloniaFact]
    public async Task Edit_and_reload_keep_every_section_anamnesis_and_custom_fields()
    {
        await TestSession.SignInAsync();
        var userId = TestSession.Get<IAuthService>().CurrentUser!.Id;
        var customFields = TestSession.Get<ICustomFieldService>();
        // One definition per CustomFieldType, so the dictionary built later has one field for each
        // type; "Un;Deux" gives the Select field the option that is picked later, and SortOrder
        // follows the enum value.
        foreach (var type in Enum.GetValues<CustomFieldType>())
            await customFields.CreateDefinitionAsync(new CustomFieldDefinition
                { UserId = userId, FieldName = type.ToString(), FieldType = type, SelectOptions = "Un;Deux", SortOrder = (int)type });
        var id = await NewPatientAsync();
        var vm = await OpenAsync(id);

        // Auto-save: the first change is written in the background.
        vm.Notes = "Écrit par la sauvegarde automatique";
        // The first change is saved in the background, and a status starting with "✅" signals that
        // it reached the store.
        await UntilAsync(() => vm.LastSaveStatus?.StartsWith("✅") == true);
        Assert.Equal(vm.Notes, (await TestSession.Get<IPatientService>().GetByIdAsync(id))!.Notes);

        (vm.FirstName, vm.LastName, vm.DateOfBirth, vm.Gender, vm.SchoolGrade) =
            ("Jules", "Durand", new DateTimeOffset(new DateTime(2016, 5, 6)), Gender.Male, SchoolGrade.CM1);
        (vm.Email, vm.Phone, vm.Address, vm.Notes) = ("parent@example.org", "01 23 45 67 89", "1 rue Haute", "Note");
        (vm.SchoolName, vm.SchoolCity, vm.RedoubledGrades) = ("École Jean Moulin", "Lyon", "CP");
        (vm.HasAesh, vm.AeshHoursPerWeek, vm.HasRased) = (true, 6, true);
        (vm.ParentalSituation, vm.CustodyMode) = ("Séparés", "Alternée");
        // Every anamnesis member, set on the view-model property of the same name (flags last: the
        // continence ages set their flag).
        var anamnesis = typeof(PatientAnamnesis).GetProperties()
            .Select(p => p.Name).Except(["Id", "PatientId", "CreatedAt", "UpdatedAt"])
            .Select(n => vm.GetType().GetProperty(n)!).OrderBy(p => p.PropertyType == typeof(bool)).ToList();
        // Each byte? property takes the next age, 1, 2, 3 and so on, so two anamnesis columns
        // swapped in storage would no longer compare equal.
        byte age = 1;
        foreach (var property in anamnesis)
            property.SetValue(vm, property.PropertyType == typeof(bool) ? true
                : property.PropertyType == typeof(decimal?) ? 3.25m
                : property.PropertyType == typeof(byte?) ? age++ : $"{property.Name} renseigné");
        // Keyed by FieldType; this relies on one definition per type, since a duplicate key would
        // make ToDictionary throw.
        var fields = vm.CustomFields.ToDictionary(f => f.FieldType);
        fields[CustomFieldType.Text].Value = "Texte";
        fields[CustomFieldType.Select].Value = "Deux";
        fields[CustomFieldType.MultilineText].Value = "Ligne 1\nLigne 2";
        fields[CustomFieldType.Number].NumericValue = 12.5m;
        fields[CustomFieldType.Bool].BoolValue = true;
        fields[CustomFieldType.Date].DateValue = new DateTimeOffset(new DateTime(2024, 1, 15));
        var names = PatientFields.Concat(anamnesis.Select(p => p.Name)).ToList();
        // Expected values are read back from the view model before the save, so any setter that
        // reshapes a value is compared on its own output.
        var expected = names.Select(n => Read(vm, n)).ToList();

        Assert.True(await vm.SaveAsync());

        var reloaded = await OpenAsync(id);
        // Zipping names with values makes a failed assertion show which property differs, not just
        // a position.
        Assert.Equal(names.Zip(expected), names.Zip(names.Select(n => Read(reloaded, n))));
        // Custom fields are compared in order, across all four value slots.
        Assert.Equal(
            vm.CustomFields.Select(f => (f.Value, f.NumericValue, f.BoolValue, f.DateValue)),
            reloaded.CustomFields.Select(f => (f.Value, f.NumericValue, f.BoolValue, f.DateValue)));
    }

    [AvaloniaFact]
    public async Task A_save_starts_no_second_save_behind_it()
    {
        // The save's own assignments (Anamnesis, PatientId) must not mark the form changed: a second
        // save in the background raced the first one on the custom field values.
        await TestSession.SignInAsync();
        await TestSession.Get<ICustomFieldService>().CreateDefinitionAsync(new CustomFieldDefinition
            { UserId = TestSession.Get<IAuthService>().CurrentUser!.Id, FieldName = "Champ", FieldType = CustomFieldType.Text });
        var vm = await OpenAsync(await NewPatientAsync());
        var saves = 0;
        // Counts only the moments IsSaving turns true, so each save counts once, whoever started
        // it.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.IsSaving) && vm.IsSaving) saves++; };

        Assert.True(await vm.SaveAsync());
        // Leaves 300 ms for a second save to start in the background, if the first one marked the
        // form as changed.
        await Task.Delay(300);

        // Exactly one save, a form no longer dirty and no error message.
        Assert.Equal((1, false, null), (saves, vm.IsDirty, vm.ErrorMessage));
    }

    /// <summary>
    /// Shared flow for each editable list: add a row, edit it, run the update command, wait for the
    /// auto-save, reopen and compare through read, then delete and reopen once more to see the list
    /// empty.
    /// </summary>
    private static async Task AddEditDeleteAsync<T>(
        Func<PatientDetailViewModel, IAsyncRelayCommand> add,
        Func<PatientDetailViewModel, ObservableCollection<T>> items,
        Action<T> edit,
        Func<T, string> read,
        Func<PatientDetailViewModel, IAsyncRelayCommand<T>> update,
        Func<PatientDetailViewModel, IAsyncRelayCommand<T>> delete)
    {
        await TestSession.SignInAsync();
        var id = await NewPatientAsync();
        var vm = await OpenAsync(id);

        await add(vm).ExecuteAsync(null);
        var item = Assert.Single(items(vm));
        edit(item);
        await update(vm).ExecuteAsync(item);
        // The medical history preview refresh starts an auto-save: let it end.
        await UntilAsync(() => !vm.IsDirty);

        vm = await OpenAsync(id);
        // Rows are compared through the read string, so only the edited members are checked.
        Assert.Equal(read(item), read(Assert.Single(items(vm))));
        // The delete runs on the freshly reopened form, on the row that came back from the store,
        // not on the edited instance.
        await delete(vm).ExecuteAsync(items(vm)[0]);
        Assert.Empty(items(vm));
        await UntilAsync(() => !vm.IsDirty);
        // A third form proves that the delete reached the store and did not just change the
        // collection in memory.
        Assert.Empty(items(await OpenAsync(id)));
    }

    [AvaloniaTheory]
    [InlineData("Fratrie")]
    [InlineData("BilanAnterieur")]
    [InlineData("SuiviAnterieur")]
    [InlineData("AntecedentMedical")]
    [InlineData("OutilScolaire")]
    public Task Each_list_adds_edits_and_deletes(string list) => list switch
    {
        "Fratrie" => AddEditDeleteAsync(v => v.AddFratrieCommand, v => v.Fratries,
            f => (f.Age, f.Gender) = (7, "Fille"), f => $"{f.Age} {f.Gender}",
            v => v.UpdateFratrieCommand, v => v.DeleteFratrieCommand),
        "BilanAnterieur" => AddEditDeleteAsync(v => v.AddBilanAnterieurCommand, v => v.BilansAnterieurs,
            b => (b.AssessmentDate, b.Specialty, b.PractitionerName) = (new DateTime(2023, 5, 1), "Orthophonie", "Dr Roy"),
            b => $"{b.AssessmentDate:d} {b.Specialty} {b.PractitionerName}",
            v => v.UpdateBilanAnterieurCommand, v => v.DeleteBilanAnterieurCommand),
        "SuiviAnterieur" => AddEditDeleteAsync(v => v.AddSuiviAnterieurCommand, v => v.SuivisAnterieurs,
            s => (s.StartDate, s.EndDate, s.Specialty, s.PractitionerName) = (new DateTime(2022, 1, 1), new DateTime(2023, 1, 1), "Psychomotricité", "M. Blanc"),
            s => $"{s.StartDate:d} {s.EndDate:d} {s.IsOngoing} {s.Specialty} {s.PractitionerName}",
            v => v.UpdateSuiviAnterieurCommand, v => v.DeleteSuiviAnterieurCommand),
        "AntecedentMedical" => AddEditDeleteAsync(v => v.AddAntecedentMedicalCommand, v => v.AntecedentsMedicaux,
            a => (a.Description, a.IsOngoing) = ("Asthme", true), a => $"{a.Description} {a.IsOngoing}",
            v => v.UpdateAntecedentMedicalCommand, v => v.DeleteAntecedentMedicalCommand),
        _ => AddEditDeleteAsync(v => v.AddOutilScolaireCommand, v => v.OutilsScolaires,
            o => o.ToolName = "Règle", o => $"{o.ToolName}",
            v => v.UpdateOutilScolaireCommand, v => v.DeleteOutilScolaireCommand),
    };

    [AvaloniaFact]
    public async Task Previews_read_as_the_code_builds_them_and_follow_their_fields()
    {
        await TestSession.SignInAsync();
        var vm = await OpenAsync(await NewPatientAsync());
        vm.OralLanguageIssues = "un bégaiement";
        // OralLanguageIssues is set and saved before the handler is attached, which is why its
        // preview is missing from the first set of raised names.
        await UntilAsync(() => vm.LastSaveStatus?.StartsWith("✅") == true);
        var raised = new HashSet<string?>();
        vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        vm.WrittenLanguageIssues = "une dysorthographie";
        (vm.AgeStartedWalking, vm.CrawlingMode) = (14, "En rampant");
        (vm.RegularSport, vm.OtherHobbies) = ("le judo", "le dessin");
        await vm.AddAntecedentMedicalCommand.ExecuteAsync(null);
        // Two entries are added; the second, "Eczéma", keeps whatever IsOngoing it starts with and
        // does not appear in the expected preview.
        await vm.AddAntecedentMedicalCommand.ExecuteAsync(null);
        (vm.AntecedentsMedicaux[0].Description, vm.AntecedentsMedicaux[0].IsOngoing) = ("Asthme", true);
        vm.AntecedentsMedicaux[1].Description = "Eczéma";
        // The entries were edited directly on their objects, so the medical history preview is
        // refreshed by hand.
        vm.RefreshAntecedentsMedicauxPreview();

        // The sentences use the patient's first name from NewPatientAsync and the feminine forms
        // "Elle" and "atteinte", and the entry text is lower-cased, as in "de asthme".
        Assert.Equal(
            ["Sur le plan du langage oral, Léa présente un bégaiement.",
             "Sur le plan du langage écrit, Léa présente une dysorthographie.",
             "Elle a commencé à marcher vers 14 mois (en rampant).",
             "Léa pratique régulièrement le judo.",
             "Léa apprécie également le dessin.",
             "Léa est atteinte de asthme."],
            [vm.OralLanguagePreview, vm.WrittenLanguagePreview, vm.CrawlingModePreview,
             vm.RegularSportPreview, vm.OtherHobbiesPreview, vm.AntecedentsMedicauxPreview]);
        var previews = new[] { "WrittenLanguagePreview", "CrawlingModePreview", "RegularSportPreview", "OtherHobbiesPreview", "AntecedentsMedicauxPreview" };
        // Subset only requires these names among those raised; other properties may fire too.
        Assert.Subset(raised, previews.ToHashSet<string?>());

        raised.Clear();
        (vm.FirstName, vm.Gender) = ("Paul", Gender.Male);
        // Changing the first name and gender must refresh all six previews, the oral one included.
        Assert.Subset(raised, previews.Append("OralLanguagePreview").ToHashSet<string?>());
        // The pronoun and the agreement follow Gender.Male: "Il" and "atteint".
        Assert.Equal(("Il a commencé à marcher vers 14 mois (en rampant).", "Paul est atteint de asthme."),
            (vm.CrawlingModePreview, vm.AntecedentsMedicauxPreview));
    }
}
