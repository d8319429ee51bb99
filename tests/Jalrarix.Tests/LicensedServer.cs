/*
 * Serves login, token refresh, full sync and health requests over HTTP on the loopback address.
 * Start reserves a free port, starts the listener and loops on a background task, handing each
 * request to Answer, which routes by path. Tokens are JWT-shaped strings with a fixed last segment
 * and the email in their payload. EmailOf reads that email back to tell which account a refresh or
 * sync concerns. The public static fields decide what licence and tests the answers grant, and
 * Reset restores them.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Jalrarix.Tests;

/// <summary>
/// The tests' own answer of the API for a licensed account (login, refresh, sync, health), on 127.0.0.1.
/// What it grants is set by each test; it lives in tests/ only.
/// </summary>
public static class LicensedServer
{
    /// <summary>
    /// These fields are read on every request, so a test can change what the next login or sync
    /// returns.
    /// </summary>
    public static bool HasLicense = true;
    public static bool LicenseActive = true;
    public static DateTime LicenseEndDate = DateTime.UtcNow.AddYears(1);
    public static string[] Tests = [];
    private static readonly HttpListener Listener = new();

    /// <summary>Offline, the server stops listening: every call is refused, as on an unreachable network.</summary>
    public static bool Online
    {
        // Stopping the listener makes connections fail. The loop in Start keeps retrying every 10
        // ms until the listener starts again.
        get => Listener.IsListening;
        set { if (value) Listener.Start(); else Listener.Stop(); }
    }

    public static void Reset()
    {
        (HasLicense, LicenseActive, LicenseEndDate, Tests, Online) = (true, true, DateTime.UtcNow.AddYears(1), [], true);
    }

    /// <summary>
    /// The lowercased email is hashed to 16 bytes, exactly the size of a Guid, so the same address
    /// in any letter case always maps to the same user id.
    /// </summary>
    public static Guid UserIdFor(string email) => new(MD5.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant())));

    public static string Start()
    {
        // Port 0 makes the system pick a free port; the probe is stopped and that port is given to
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        Listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await Listener.GetContextAsync(); }
                catch { await Task.Delay(10); continue; } // hors ligne
                // A failure while answering becomes a 500; the response is closed in every case so
                // the client is not left waiting.
                try { Answer(context); } catch { context.Response.StatusCode = 500; }
                context.Response.Close();
            }
        });
        return $"http://127.0.0.1:{port}";
    }

    private static void Answer(HttpListenerContext context)
    {
        var request = context.Request;
        using var reader = new StreamReader(request.InputStream);
        var body = reader.ReadToEnd();
        // Refresh and sync identify the account from the token itself. Sync reads the token from
        // the Authorization header, after the "Bearer " prefix.
        object? answer = request.Url!.AbsolutePath switch
        {
            "/auth/login" => SignIn(JsonDocument.Parse(body).RootElement.GetProperty("email").GetString()!),
            "/auth/refresh" => SignIn(EmailOf(JsonDocument.Parse(body).RootElement.GetProperty("refreshToken").GetString()!)),
            "/sync/full" => Sync(EmailOf(request.Headers["Authorization"]!["Bearer ".Length..])),
            "/health" => new { status = "ok" },
            _ => null
        };
        // Unknown paths get a 404 with an empty body.
        if (answer == null) { context.Response.StatusCode = 404; return; }
        context.Response.ContentType = "application/json";
        // RFC 1123 date, the form the "R" format specifier produces.
        context.Response.Headers["Date"] = DateTime.UtcNow.ToString("R");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(answer);
        context.Response.OutputStream.Write(bytes);
    }

    private static string Token(string email)
    {
        // Base64url without padding, the encoding JWT segments use: '+' and '/' swapped for '-'
        // and '_', and '=' trimmed.
        static string B64(object o) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(o)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // Claims: user id derived from the email, expiry in 7 days, licence end date in round-trip
        // ISO 8601 form and the activated test codes joined by commas (empty when none).
        var payload = new Dictionary<string, object>
        {
            ["iss"] = "ErgoAPI", ["aud"] = "ErgoClient", ["sub"] = UserIdFor(email).ToString(), ["email"] = email,
            ["role"] = "User", ["exp"] = DateTimeOffset.UtcNow.AddDays(7).ToUnixTimeSeconds(),
            ["license_end_date"] = LicenseEndDate.ToString("o"), ["tests"] = string.Join(',', Tests)
        };
        // The third segment is a fixed string rather than a computed signature.
        return $"{B64(new { alg = "HS256", typ = "JWT" })}.{B64(payload)}.c2ln";
    }

    private static string EmailOf(string token)
    {
        // Takes the payload segment and restores the standard base64 alphabet.
        var part = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
        // Adds back the padding. For example, a 22-character segment gets (4 − 22 % 4) % 4 = 2 '='
        // signs, and a multiple of 4 gets none.
        var json = Convert.FromBase64String(part.PadRight(part.Length + (4 - part.Length % 4) % 4, '='));
        return JsonDocument.Parse(json).RootElement.GetProperty("email").GetString()!;
    }

    private static object SignIn(string email)
    {
        var token = Token(email);
        // The same token serves as both access and refresh token.
        return new { isSuccess = true, accessToken = token, refreshToken = token, expiresAt = DateTime.UtcNow.AddDays(7), role = "User", userEmail = email };
    }

    private static object Sync(string email)
    {
        var userId = UserIdFor(email);
        var now = DateTime.UtcNow;
        return new
        {
            user = new { id = userId, email, fullName = "Test " + email.Split('@')[0], role = "User", emailConfirmed = true, status = "Active", createdAt = now, updatedAt = now },
            license = HasLicense
                ? new { id = userId, userId, type = 1, startDate = now.AddYears(-1), endDate = LicenseEndDate, isActive = LicenseActive, stripeSubscriptionId = (string?)null, cancelAtPeriodEnd = false, createdAt = now, updatedAt = now }
                : null,
            tests = Tests.Select(code => new { testCode = code, testName = code, isActive = true, purchaseDate = now }).ToArray()
        };
    }
}
