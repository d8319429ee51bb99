/*
 * Resolves services from App's container and signs a new user in before a test. LogCapture
 * replaces Avalonia's log sink with a list while alive and restores the previous sink on Dispose.
 */
using Avalonia.Logging;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Jalrarix.Tests;

/// <summary>Signs a new user in through the program's AuthService, answered by the tests' licensed server.</summary>
public static class TestSession
{
    public const string Password = "motdepasse";

    public static T Get<T>() where T : notnull => App.Services!.GetRequiredService<T>();

    /// <summary>
    /// Logs out any current session, then resets LicensedServer and hands it activatedTests before
    /// logging in with a new random address and the shared password.
    /// </summary>
    public static async Task<string> SignInAsync(params string[] activatedTests)
    {
        var auth = Get<IAuthService>();
        if (auth.IsAuthenticated) await auth.LogoutAsync();
        LicensedServer.Reset();
        LicensedServer.Tests = activatedTests;
        var email = $"user{Guid.NewGuid():N}@example.org";
        var response = await auth.LoginAsync(email, Password);
        Assert.True(response.IsSuccess, response.FailureReason);
        return email;
    }
}

/// <summary>Collects what Avalonia logs at warning level or above (missing resources, binding errors) while alive.</summary>
public sealed class LogCapture : ILogSink, IDisposable
{
    /// <summary>
    /// Read during construction, before the constructor replaces Logger.Sink.
    /// </summary>
    private readonly ILogSink? _previous = Logger.Sink;
    public List<string> Messages { get; } = [];

    public LogCapture() => Logger.Sink = this;

    public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning;

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate)
        => Messages.Add($"{area}: {messageTemplate}");

    /// <summary>
    /// Property values are appended joined by " | ".
    /// </summary>
    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        => Messages.Add($"{area}: {messageTemplate} {string.Join(" | ", propertyValues)}");

    public void Dispose() => Logger.Sink = _previous;
}
