/*
 * Builds the display values for one appointment block in a planning view: local start time, type
 * label and colour, and fallbacks for the patient name. TopOffset and HeightPixels are the only
 * settable members. The constructor leaves them at zero for the caller to set for layout.
 */
using System;
using System.Collections.Generic;
using Jalrarix.Core;
using Jalrarix.Models.Domain;

namespace Jalrarix.ViewModels.Planning;

public class AppointmentSlotViewModel
{
    /// <summary>
    /// A type missing from this table gets the grey fallback colour in the constructor.
    /// </summary>
    private static readonly Dictionary<AppointmentType, string> TypeColors = new()
    {
        [AppointmentType.Bilan] = "#1565C0",
        [AppointmentType.Suivi] = "#2E7D32",
        [AppointmentType.Consultation] = "#F39C12",
        [AppointmentType.Autre] = "#546E7A"
    };

    public Guid Id { get; }
    public string PatientName { get; }
    public string PatientFirstName { get; }
    public string TypeLabel { get; }
    public string TypeColor { get; }
    public string Location { get; }
    public DateTime StartTime { get; }
    public int DurationMinutes { get; }
    public decimal Price { get; }
    public Guid? RecurrenceGroupId { get; }
    public double TopOffset { get; set; }
    public double HeightPixels { get; set; }

    public AppointmentSlotViewModel(Appointment appointment, string? patientFullName = null, string? patientFirstName = null)
    {
        Id = appointment.Id;
        StartTime = appointment.StartTime.ToLocalTime();
        DurationMinutes = appointment.DurationMinutes;
        Price = appointment.Price;
        RecurrenceGroupId = appointment.RecurrenceGroupId;

        TypeLabel = appointment.Type switch
        {
            AppointmentType.Bilan => "Bilan",
            AppointmentType.Suivi => "Suivi",
            AppointmentType.Consultation => "Consultation",
            AppointmentType.Autre => "Autre",
            _ => "RDV"
        };

        TypeColor = TypeColors.TryGetValue(appointment.Type, out var color)
            ? color
            : "#95A5A6";

        // A blank or missing full name falls back to the type label, and a blank first name then
        // falls back to PatientName. So a slot with no patient shows, for example, "Suivi" in
        // both.
        PatientName = string.IsNullOrWhiteSpace(patientFullName)
            ? TypeLabel
            : patientFullName;

        PatientFirstName = string.IsNullOrWhiteSpace(patientFirstName)
            ? PatientName
            : patientFirstName;

        Location = appointment.Title ?? string.Empty;
    }
}
