using System.Text;
using Avalonia.Headless.XUnit;
using Jalrarix.Services.Interfaces;
using Jalrarix.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Jalrarix.Tests;

public class SignInTests
{
    private static string NewEmail() => $"user{Guid.NewGuid():N}@example.org";

    private static string DatabasePath(string email)
        => Path.Combine(TestApp.DataFolder, "data", "Jalrarix", $"jalrarix_{LicensedServer.UserIdFor(email):N}.db");

    [AvaloniaFact]
    public async Task Licensed_sign_in_creates_the_users_encrypted_database()
    {
        LicensedServer.Reset();
        var email = NewEmail();
        var login = App.Services!.GetRequiredService<LoginViewModel>();
        var succeeded = false;
        login.LoginSucceeded += (_, _) => succeeded = true;
        login.Email = email;
        login.Password = "motdepasse";

        await login.LoginCommand.ExecuteAsync(null);

        Assert.True(succeeded, login.ErrorMessage);
        var auth = App.Services!.GetRequiredService<IAuthService>();
        Assert.Equal(email, auth.CurrentUser!.Email);
        Assert.NotNull(auth.CurrentLicense);
        var header = new byte[16];
        using (var file = File.OpenRead(DatabasePath(email))) file.ReadExactly(header);
        Assert.NotEqual("SQLite format 3\0", Encoding.ASCII.GetString(header));
        await auth.LogoutAsync();
    }
}
