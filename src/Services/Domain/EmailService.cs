/*
 * Sends an appointment confirmation by posting a JSON payload to a backend endpoint through the
 * injected HttpClient. The outcome becomes a success flag plus a French message for the user.
 * Non-success status codes, timeouts and network errors are logged and returned as (false,
 * message) instead of being thrown. Other exception types propagate to the caller.
 */
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace Jalrarix.Services.Domain;

public class EmailService : IEmailService
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<EmailService> _logger;

    public EmailService(
        HttpClient httpClient,
        ILogger<EmailService> logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public async Task<(bool Success, string? ErrorMessage)> SendAppointmentConfirmationAsync(
        string toEmail,
        string patientName,
        DateTime startTime,
        int durationMinutes,
        string appointmentTypeName)
    {
        try
        {
            _logger.LogInformation("Envoi email de confirmation RDV à {Email}", toEmail);

            // Timeout de 10 secondes pour ne pas bloquer l'UI
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));

            // The path is relative, so the HttpClient needs a BaseAddress. The "o" round-trip
            // format sends the start time with a Z suffix, an offset or neither, depending on the
            // DateTime's Kind.
            var response = await _httpClient.PostAsJsonAsync(
                "/appointments/send-confirmation",
                new
                {
                    toEmail = toEmail,
                    patientName = patientName,
                    startTime = startTime.ToString("o"),
                    durationMinutes = durationMinutes,
                    appointmentTypeName = appointmentTypeName
                },
                cts.Token);

            if (response.IsSuccessStatusCode)
            {
                _logger.LogInformation("Email de confirmation envoyé avec succès à {Email}", toEmail);
                return (true, null);
            }

            // The response body goes only to the log; the user message carries just the numeric
            // status, for example "Erreur serveur (500)".
            var body = await response.Content.ReadAsStringAsync();
            _logger.LogWarning("L'API a retourné {Code} pour l'envoi d'email : {Body}", response.StatusCode, body);
            return (false, $"Erreur serveur ({(int)response.StatusCode})");
        }
        catch (TaskCanceledException)
        {
            // Both the 10-second token and HttpClient's own Timeout raise this exception, so
            // either one is reported to the user as a delay.
            _logger.LogWarning("Timeout lors de l'envoi de l'email à {Email}", toEmail);
            return (false, "Délai dépassé — vérifiez votre connexion Internet");
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogWarning(httpEx, "Erreur réseau lors de l'envoi de l'email à {Email}", toEmail);
            return (false, "Erreur réseau — vous êtes peut-être hors ligne");
        }
    }
}
