/*
 * Event data describing a saved appointment: the appointment, its patient if there is one, and
 * flags telling whether an invoice was created and whether the appointment is new.
 */
using System;
using Jalrarix.Models.Domain;

namespace Jalrarix.ViewModels.Planning;

public sealed class AppointmentSavedEventArgs : EventArgs
{
    public Appointment Appointment { get; }
    public Patient? Patient { get; }
    public bool FactureCreated { get; }
    public bool IsNewAppointment { get; }

    public AppointmentSavedEventArgs(
        Appointment appointment,
        Patient? patient,
        bool factureCreated,
        bool isNewAppointment)
    {
        Appointment = appointment;
        Patient = patient;
        FactureCreated = factureCreated;
        IsNewAppointment = isNewAppointment;
    }
}
