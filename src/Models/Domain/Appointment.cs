using Jalrarix.Core;

namespace Jalrarix.Models.Domain;

/// <summary>
/// Rendez-vous du planning. StartTime est en UTC ; Title contient le lieu.
/// </summary>
public class Appointment
{
    public Guid Id { get; set; }
    public Guid? PatientId { get; set; }
    public string Title { get; set; } = string.Empty;
    public AppointmentType Type { get; set; }
    public DateTime StartTime { get; set; }
    public int DurationMinutes { get; set; }
    public decimal Price { get; set; }
    public string? Notes { get; set; }
    public Guid? RecurrenceGroupId { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
}
