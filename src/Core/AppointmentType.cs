namespace Jalrarix.Core;

/// <summary>
/// Type de rendez-vous, stocké en int (Appointment.Type, Facture.AppointmentType) : l'ordre ne doit pas changer.
/// </summary>
public enum AppointmentType
{
    Bilan = 0,
    Suivi = 1,
    Consultation = 2,
    Autre = 3
}
