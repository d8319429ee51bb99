using System;
using System.Threading.Tasks;

namespace Jalrarix.Services.Interfaces
{
    /// <summary>
    /// Envoi des e-mails de confirmation de rendez-vous (implémenté par EmailService)
    /// </summary>
    public interface IEmailService
    {
        Task<(bool Success, string? ErrorMessage)> SendAppointmentConfirmationAsync(
            string recipientEmail,
            string patientName,
            DateTime appointmentDate,
            int durationMinutes,
            string eventType);
    }
}
