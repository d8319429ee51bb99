/*
 * Holds one medical history entry tied to a patient by PatientId, with an ongoing flag and
 * creation and update timestamps.
 */
namespace Jalrarix.Models.Domain;

/// <summary>
/// Antécédent médical d'un patient.
/// </summary>
public class AntecedentMedical
{
    public Guid Id { get; set; }
    public Guid PatientId { get; set; }
    public string Description { get; set; } = string.Empty;
    public bool IsOngoing { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
