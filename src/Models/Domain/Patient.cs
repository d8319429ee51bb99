/*
 * Holds one patient's record and derives a display name and an age in whole years from it, both
 * computed on each call.
 */
using Jalrarix.Core;

namespace Jalrarix.Models.Domain;

/// <summary>
/// Patient (enfant suivi). Gender et SchoolGrade sont stockés en int ; suppression logique via IsDeleted.
/// </summary>
public class Patient
{
    public Guid Id { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    public DateTime DateOfBirth { get; set; }
    public Gender Gender { get; set; }
    public SchoolGrade SchoolGrade { get; set; }
    public string? SchoolName { get; set; }
    public string? SchoolCity { get; set; }
    public string? RedoubledGrades { get; set; }
    public bool HasAesh { get; set; }
    public byte? AeshHoursPerWeek { get; set; }
    public bool HasRased { get; set; }
    public string? ParentalSituation { get; set; }
    public string? CustodyMode { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Address { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool IsDeleted { get; set; }

    /// <summary>
    /// Trim drops the edge space when one part is empty, so a first name alone gives just that name
    /// and two empty parts give an empty string.
    /// </summary>
    public string GetFullName() => $"{FirstName} {LastName}".Trim();

    /// <summary>
    /// Âge en années révolues à la date du jour.
    /// </summary>
    public int GetAge()
    {
        var today = DateTime.Today;
        var age = today.Year - DateOfBirth.Year;
        // The year difference alone overcounts before this year's birthday: born in June and
        // checked in March nine calendar years later gives 9, but the birth date falls after today
        // minus 9 years, so the result is 8.
        if (DateOfBirth.Date > today.AddYears(-age)) age--;
        return age;
    }
}
