/*
 * Exercises the settings export and import of a signed-in account's data as a zip archive. The
 * first test exports, deletes a patient, imports the archive and checks that the patient is back,
 * both at once and after logging out and in. It also checks the exported data.db reads as plain
 * SQLite while the account's file on disk does not begin with that header. The second test feeds a
 * non-zip file and a zip with a damaged data.db, and checks that the import fails and the existing
 * patient stays.
 */
using System.IO.Compression;
using System.Text;
using Avalonia.Headless.XUnit;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Jalrarix.ViewModels.Settings;
using Xunit;

namespace Jalrarix.Tests;

public class DataTransferTests
{
    private static async Task<Patient> AddPatient() => await TestSession.Get<IPatientService>().CreateAsync(
        new Patient { FirstName = "Lina", LastName = $"Export{Guid.NewGuid():N}", DateOfBirth = new DateTime(2016, 3, 1) });

    private static async Task<bool> Listed(Patient patient)
        => (await TestSession.Get<IPatientService>().GetAllAsync()).Any(p => p.Id == patient.Id);

    [AvaloniaFact]
    public async Task Export_then_import_brings_back_a_patient_deleted_in_between()
    {
        var email = await TestSession.SignInAsync();
        var patient = await AddPatient();
        var zip = Path.Combine(TestApp.DataFolder, $"export_{Guid.NewGuid():N}.zip");
        var settings = TestSession.Get<SettingsViewModel>();

        await settings.ExportDataCommand.ExecuteAsync(zip);
        Assert.StartsWith("✅", settings.DataTransferStatus);
        using (var archive = ZipFile.OpenRead(zip))
        using (var plain = new StreamReader(archive.GetEntry("data.db")!.Open()))
            Assert.StartsWith("SQLite format 3", plain.ReadLine());
        await TestSession.Get<IPatientService>().DeleteAsync(patient.Id);
        Assert.False(await Listed(patient));
        await settings.ImportDataCommand.ExecuteAsync(zip);
        Assert.StartsWith("✅", settings.DataTransferStatus);

        Assert.True(await Listed(patient));
        var auth = TestSession.Get<IAuthService>();
        await auth.LogoutAsync();
        Assert.True((await auth.LoginAsync(email, TestSession.Password)).IsSuccess);
        Assert.True(await Listed(patient));
        var header = new byte[16];
        // The account's database file is named after the same Guid the server derives from the
        // email as the user id.
        var database = Path.Combine(TestApp.DataFolder, "data", "Jalrarix", $"jalrarix_{LicensedServer.UserIdFor(email):N}.db");
        using (var file = File.OpenRead(database)) file.ReadExactly(header);
        // A plain SQLite file starts with these 16 bytes, ending in a NUL, so a different header
        // shows the on-disk file is not stored as plain SQLite.
        Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(header));
    }

    [AvaloniaTheory]
    [InlineData("not a zip")]
    [InlineData("damaged data.db")]
    public async Task A_failed_import_leaves_the_data_as_it_was(string archive)
    {
        await TestSession.SignInAsync();
        var patient = await AddPatient();
        var zip = Path.Combine(TestApp.DataFolder, $"import_{Guid.NewGuid():N}.zip");
        if (archive == "not a zip") File.WriteAllText(zip, archive);
        else
        {
            using var file = ZipFile.Open(zip, ZipArchiveMode.Create);
            // A schema-version manifest next to a data.db made of 4096 'x' characters, which is
            // not a database.
            using (var manifest = new StreamWriter(file.CreateEntry("manifest.json").Open())) manifest.Write("{\"SchemaVersion\":1}");
            using (var data = new StreamWriter(file.CreateEntry("data.db").Open())) data.Write(new string('x', 4096));
        }

        // ImportAsync reports the failure by returning false rather than throwing.
        Assert.False(await TestSession.Get<IImportExportService>().ImportAsync(zip));

        Assert.True(await Listed(patient));
    }
}
