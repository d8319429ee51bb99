/*
 * Records one invoice for an appointment, with the amount, status, optional payment details and a
 * deletion flag that keeps the row.
 */
using Jalrarix.Core;

namespace Jalrarix.Models.Domain;

/// <summary>
/// Facture liée à un rendez-vous. AppointmentType est l'entier de Core.AppointmentType.
/// </summary>
public class Facture
{
    public Guid Id { get; set; }
    public Guid AppointmentId { get; set; }
    /// <summary>
    /// Nullable like Appointment.PatientId, since an appointment need not have a patient.
    /// </summary>
    public Guid? PatientId { get; set; }
    public string InvoiceNumber { get; set; } = string.Empty;
    public DateTime GeneratedAt { get; set; }
    public decimal Amount { get; set; }
    public int AppointmentType { get; set; }
    public DateTime AppointmentDate { get; set; }
    public FactureStatus Status { get; set; }
    public DateTime? PaidAt { get; set; }
    public string? PaymentMethod { get; set; }
    public string? PaymentReference { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
}
