using System;
using Avalonia;

namespace Jalrarix;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        UseEncryptedSqlite();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    /// <summary>
    /// Points Microsoft.Data.Sqlite at SQLite3 Multiple Ciphers, so that PRAGMA key encrypts the
    /// database. Must run before any connection opens.
    /// </summary>
    public static void UseEncryptedSqlite() => SQLitePCL.Batteries_V2.Init();
}
