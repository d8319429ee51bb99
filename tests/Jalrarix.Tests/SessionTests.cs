/*
 * Checks sign-in persistence, logout and the update check against the program's own services. The
 * remember-me test signs in with the preference set, then runs a second start with the license
 * server offline so the saved token alone has to sign the user back in. The logout test puts a
 * desktop lifetime into the test application so logout can find MainWindow, and removes it again
 * in finally. The update check runs UpdateService against a local server that reports a given
 * latest version.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Jalrarix.Services.Interfaces;
using Jalrarix.Services.Update;
using Jalrarix.ViewModels;
using Jalrarix.Views;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Jalrarix.Tests;

public class SessionTests
{
    /// <summary>Waits for what a view model loads in the background (at most 10 s).</summary>
    private static async Task Until(Func<bool> condition)
    {
        // Polls every 20 ms and stops after 10,000 ms; the final assert turns a timeout into a
        // test failure.
        for (var waited = 0; !condition() && waited < 10_000; waited += 20) await Task.Delay(20);
        Assert.True(condition());
    }

    [AvaloniaFact]
    public async Task Remember_me_signs_in_again_at_the_next_start()
    {
        // Clears the shared license server state so earlier tests do not affect this sign-in.
        LicensedServer.Reset();
        var rememberMe = TestSession.Get<IRememberMeService>();
        // The preference is stored before LoginViewModel is created, which loads it in the
        // background, so the wait on RememberMe follows.
        await rememberMe.SavePreferenceAsync(true); // case cochée lors d'une session précédente
        var login = TestSession.Get<LoginViewModel>();
        await Until(() => login.RememberMe);
        // A fresh address on each run keeps the account apart from other tests' users.
        var email = $"user{Guid.NewGuid():N}@example.org";
        login.Email = email;
        login.Password = TestSession.Password;
        await login.LoginCommand.ExecuteAsync(null);
        var auth = TestSession.Get<IAuthService>();
        // On failure, the login error message is shown with the assert.
        Assert.True(auth.IsAuthenticated, login.ErrorMessage);
        await auth.LogoutAsync(); // fin du programme

        // Démarrage suivant, comme App.OnFrameworkInitializationCompleted (serveur injoignable : le jeton suffit)
        LicensedServer.Online = false;
        await auth.InitializeAsync();
        // The token saved at sign-in must have outlived the logout.
        var token = await rememberMe.LoadTokenAsync();
        Assert.Equal(email, token?.Email);
        Assert.True(await auth.TryAutoLoginAsync(token!.Email));
        Assert.Equal(email, auth.CurrentUser!.Email);
        Assert.NotNull(auth.CurrentLicense);
        await auth.LogoutAsync();
        await rememberMe.ClearAsync();
        // Signing out, clearing the token and resetting the server leave no state for the next
        // tests.
        LicensedServer.Reset();

        // L'écran de connexion suivant reprend l'e-mail mémorisé
        var next = TestSession.Get<LoginViewModel>();
        await Until(() => next.Email == email);
    }

    [AvaloniaFact]
    public async Task Logout_goes_back_to_the_login_window_and_forgets_the_remembered_sign_in()
    {
        var email = await TestSession.SignInAsync();
        var rememberMe = TestSession.Get<IRememberMeService>();
        await rememberMe.SaveAsync(email);
        // OnExplicitShutdown keeps the lifetime from shutting down when the main window closes
        // during logout.
        using var lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // L'hôte de test n'a pas de durée de vie « bureau » : la déconnexion en cherche une pour trouver MainWindow
        var lifetimeField = typeof(Application).GetField("_applicationLifetime", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!;
        lifetimeField.SetValue(Application.Current, lifetime);
        var opened = new List<Window>();
        // Records every window opened during the test, so the login window can be found and all of
        // them closed.
        using var watch = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => opened.Add(window));
        try
        {
            var main = new MainWindow { DataContext = TestSession.Get<MainWindowViewModel>() };
            lifetime.MainWindow = main;
            main.Show();

            await ((MainWindowViewModel)main.DataContext).LogoutCommand.ExecuteAsync(null);

            Assert.False(TestSession.Get<IAuthService>().IsAuthenticated);
            Assert.Null(await rememberMe.LoadTokenAsync());
            // Logout hides the main window and opens exactly one LoginWindow, bound to a
            // LoginViewModel.
            Assert.False(main.IsVisible);
            var loginWindow = Assert.Single(opened.OfType<LoginWindow>());
            Assert.True(loginWindow.IsVisible);
            Assert.IsType<LoginViewModel>(loginWindow.DataContext);
        }
        finally
        {
            lifetimeField.SetValue(Application.Current, null); // fermer la fenêtre de connexion n'arrête alors pas l'hôte de test
            // Closes every recorded window after the lifetime has been removed.
            opened.ForEach(window => window.Close());
        }
    }

    /// <summary>
    /// A plain xUnit theory: the update check needs no Avalonia dispatcher.
    /// </summary>
    [Theory]
    [InlineData("99.0.0", true)]
    [InlineData("0.9.0", false)]
    [InlineData("", false)]
    public async Task Update_check_reads_the_latest_version_of_the_server(string latestVersion, bool expected)
    {
        // The local server reports the given latest version; an empty version yields no update and
        // no error.
        using var server = await StandIn.StartAsync(latestVersion);
        using var http = new HttpClient { BaseAddress = new Uri(server.Url), Timeout = TimeSpan.FromSeconds(5) };
        var updates = new UpdateService(http, NullLogger<UpdateService>.Instance);

        var result = await updates.CheckForUpdateAsync();

        Assert.Null(result.ErrorMessage);
        Assert.Equal(expected, result.IsUpdateAvailable);
        // LatestVersion is null when no update is offered, so only the "99.0.0" row expects a
        // version.
        Assert.Equal(expected ? latestVersion : null, result.LatestVersion?.Version);
    }
}
