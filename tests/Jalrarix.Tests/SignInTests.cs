/*
 * Drives the program's LoginViewModel against LicensedServer, whose static switches (Online,
 * HasLicense, LicenseActive, LicenseEndDate) each test sets and then resets. It checks what a
 * sign-in leaves behind. A licensed online sign-in must create an encrypted per-user database
 * holding the migrations, the profile and one active licence. Offline sign-in must accept only the
 * last online password. Licence and input refusals must keep the user signed out and return their
 * exact message.
 */
using System.Text;
using Avalonia.Headless.XUnit;
using Jalrarix.Services.Auth;
using Jalrarix.Services.Interfaces;
using Jalrarix.ViewModels;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Jalrarix.Tests;

public class SignInTests
{
    /// <summary>
    /// The "N" format writes the GUID as 32 hex digits without hyphens, so each call gives a new
    /// user and database file.
    /// </summary>
    private static string NewEmail() => $"user{Guid.NewGuid():N}@example.org";

    /// <summary>
    /// The path lies under the data folder that TestApp points XDG_DATA_HOME at, then Jalrarix,
    /// then a file named from LicensedServer.UserIdFor(email).
    /// </summary>
    private static string DatabasePath(string email)
        => Path.Combine(TestApp.DataFolder, "data", "Jalrarix", $"jalrarix_{LicensedServer.UserIdFor(email):N}.db");

    /// <summary>Signs in through the program's login screen; its message when refused.</summary>
    private static async Task<(bool Succeeded, string? Message)> SignInThroughLoginAsync(string email, string password)
    {
        var login = App.Services!.GetRequiredService<LoginViewModel>();
        var succeeded = false;
        // Success is known only from the LoginSucceeded event, which sets the flag.
        login.LoginSucceeded += (_, _) => succeeded = true;
        login.Email = email;
        login.Password = password;
        await login.LoginCommand.ExecuteAsync(null);
        // ErrorMessage is read after the command finishes, so a refusal's text comes back together
        // with the success flag.
        return (succeeded, login.ErrorMessage);
    }

    [AvaloniaFact]
    public async Task Licensed_sign_in_creates_the_users_encrypted_database()
    {
        LicensedServer.Reset();
        var email = NewEmail();

        var (succeeded, message) = await SignInThroughLoginAsync(email, "motdepasse");

        Assert.True(succeeded, message);
        var auth = App.Services!.GetRequiredService<IAuthService>();
        Assert.Equal(email, auth.CurrentUser!.Email);
        Assert.NotNull(auth.CurrentLicense);
        // Le schéma est appliqué, le profil et la licence sont enregistrés dans la base de l'utilisateur
        var db = App.Services!.GetRequiredService<IDatabaseService>();
        // A non-empty __Migrations table shows that the schema was applied.
        Assert.NotEqual(0L, await db.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM __Migrations"));
        Assert.Equal(email, await db.ExecuteScalarAsync<string>("SELECT Email FROM UserProfile"));
        // Exactly one active licence row must exist.
        Assert.Equal(1L, await db.ExecuteScalarAsync<long>("SELECT COUNT(*) FROM License WHERE IsActive = 1"));
        // Signing out closes the database before its file is read below.
        await auth.LogoutAsync();

        // A plain SQLite file starts with the 16-byte header "SQLite format 3\0". An encrypted
        // file must not.
        var header = new byte[16];
        using (var file = File.OpenRead(DatabasePath(email))) file.ReadExactly(header);
        Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(header));
        // Read-only and unpooled, with a wrong password, so opening writes nothing and no
        // connection is kept once the test ends.
        using var otherKey = new SqliteConnection($"Data Source={DatabasePath(email)};Mode=ReadOnly;Pooling=False;Password=une-autre-cle");
        // The error may come at Open or at the first query, so both steps sit inside the lambda.
        var refused = Assert.Throws<SqliteException>(() =>
        {
            otherKey.Open();
            using var command = otherKey.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM sqlite_master;";
            command.ExecuteScalar();
        });
        Assert.Equal(26, refused.SqliteErrorCode);
    }

    [AvaloniaFact]
    public async Task Offline_sign_in_needs_the_password_of_the_last_online_sign_in()
    {
        LicensedServer.Reset();
        var email = NewEmail();
        Assert.True((await SignInThroughLoginAsync(email, "motdepasse")).Succeeded);
        var auth = App.Services!.GetRequiredService<IAuthService>();
        await auth.LogoutAsync();
        // The server is turned off only after the online sign-in and logout, so the next attempts
        // take the offline path.
        LicensedServer.Online = false;

        // A wrong password is refused offline and leaves nobody signed in.
        var wrong = await SignInThroughLoginAsync(email, "un-autre-mot");
        Assert.False(wrong.Succeeded, wrong.Message);
        Assert.False(auth.IsAuthenticated);
        Assert.True((await SignInThroughLoginAsync(email, "motdepasse")).Succeeded);
        Assert.Equal(email, auth.CurrentUser!.Email);
        await auth.LogoutAsync();
        // Online is static, so the server is reset for the tests that follow.
        LicensedServer.Reset();
    }

    [AvaloniaTheory]
    [InlineData(false, true, 365, "Aucune licence n'est associée à ce compte.")]
    [InlineData(true, false, 365, "La licence de ce compte est inactive.")]
    [InlineData(true, true, -8, "La licence de ce compte a expiré.")]
    public async Task Licence_refusals_keep_the_user_signed_out(bool hasLicense, bool active, int daysLeft, string expected)
    {
        // After Reset, the next line sets the three licence switches together. A negative daysLeft
        // puts the end date in the past: -8 gives eight days ago.
        LicensedServer.Reset();
        (LicensedServer.HasLicense, LicensedServer.LicenseActive, LicensedServer.LicenseEndDate) = (hasLicense, active, DateTime.UtcNow.AddDays(daysLeft));

        var (succeeded, message) = await SignInThroughLoginAsync(NewEmail(), "motdepasse");

        Assert.False(succeeded);
        Assert.Equal(expected, message);
        // A refusal must leave the auth service unauthenticated.
        Assert.False(App.Services!.GetRequiredService<IAuthService>().IsAuthenticated);
    }

    [AvaloniaTheory]
    [InlineData("", "motdepasse", "Adresse e-mail invalide.")]
    [InlineData("pas-une-adresse", "motdepasse", "Adresse e-mail invalide.")]
    [InlineData("user@example.org", "court", "Le mot de passe doit contenir au moins 8 caractères.")]
    public async Task Local_input_checks_refuse_before_any_call(string email, string password, string expected)
    {
        LicensedServer.Online = false; // un appel au serveur donnerait un autre message

        var (succeeded, message) = await SignInThroughLoginAsync(email, password);
        // Ces refus comptent dans le délai anti-force brute (statique) : remis à zéro pour les tests suivants
        typeof(AuthService).GetField("_consecutiveFailures", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, 0);
        // Online goes back on for later tests. This happens before the assertions, so a failing
        // assertion still leaves the state restored.
        LicensedServer.Reset();

        Assert.False(succeeded);
        Assert.Equal(expected, message);
    }
}
