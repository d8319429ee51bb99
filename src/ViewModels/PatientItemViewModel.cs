/*
 * Wraps a non-null Patient as a read-only list row. Each display property is recomputed from the
 * wrapped patient every time it is read, with fallbacks for a missing school name, email or phone.
 */
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using System;
using System.Linq;

namespace Jalrarix.ViewModels;

public class PatientItemViewModel : ViewModelBase
{
    private readonly Patient _patient;

    public Guid Id => _patient.Id;
    public string FullName => _patient.GetFullName();
    public string Age => $"{_patient.GetAge()} ans";
    public string SchoolInfo => $"{_patient.SchoolGrade} - {_patient.SchoolName ?? "Non renseignée"}";
    public string Phone => FormatPhoneNumber(_patient.Phone);
    public string Email => _patient.Email ?? string.Empty;

    private string FormatPhoneNumber(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
            return string.Empty;

        // Keeps only the digits and inserts a dot before every even position. "0612345678" becomes
        // "06.12.34.56.78" and "123" becomes "12.3". Input with fewer than two digits is returned
        // unchanged.
        var digits = new string(phone.Where(char.IsDigit).ToArray());

        if (digits.Length < 2)
            return phone;

        var formatted = "";
        for (int i = 0; i < digits.Length; i++)
        {
            if (i > 0 && i % 2 == 0)
                formatted += ".";
            formatted += digits[i];
        }

        return formatted;
    }

    /// <summary>
    /// Any gender other than Male, including Unknown, gets the second icon.
    /// </summary>
    public string DisplayIcon => _patient.Gender == Gender.Male ? "👦" : "👧";

    public PatientItemViewModel(Patient patient)
    {
        _patient = patient ?? throw new ArgumentNullException(nameof(patient));
    }
}
