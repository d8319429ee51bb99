/*
 * Holds one assessment linked to a patient by PatientId, with a status and a date. Notes and the
 * three Diagnostic text fields are nullable, so null stands for nothing entered. IsDeleted keeps
 * the row while marking it removed.
 */
using Jalrarix.Core;

namespace Jalrarix.Models.Domain;

/// <summary>
/// Bilan d'ergothérapie (table Assessment, soft delete)
/// </summary>
public class Assessment
{
    public Guid Id { get; set; }
    public Guid PatientId { get; set; }
    public string Title { get; set; } = string.Empty;
    public DateTime AssessmentDate { get; set; }
    public AssessmentStatus Status { get; set; }
    public string? Notes { get; set; }
    public string? DiagnosticDifficulties { get; set; }
    public string? DiagnosticResources { get; set; }
    public string? DiagnosticObjectives { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }
}
