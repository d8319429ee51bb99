using Avalonia;
using Avalonia.Headless;
using Jalrarix.Tests;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jalrarix.Tests;

/// <summary>
/// Starts the program's own App headless, with its data folders in a temporary folder and its API at the
/// test's licensed server, so that App's container is built as the program builds it.
/// </summary>
public static class TestApp
{
    public static readonly string DataFolder = Directory.CreateTempSubdirectory("jalrarix-tests-").FullName;

    public static AppBuilder BuildAvaloniaApp()
    {
        // GetFolderPath answers "" for a folder that does not exist, so both are made first.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(DataFolder, "data")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(DataFolder, "config")).FullName);
        Environment.SetEnvironmentVariable("Api__Environment", "Local");
        Environment.SetEnvironmentVariable("Api__LocalUrl", LicensedServer.Start());
        Program.UseEncryptedSqlite();
        return AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
