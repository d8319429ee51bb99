/*
 * Turns one invoice record and a separately supplied patient name and email into fixed values for
 * one row of an invoice list. All values are set in the constructor. The status text and colour
 * are worked out from Status each time they are read, and any status other than Paid shows as
 * pending.
 */
using System;
using Jalrarix.Core;
using Jalrarix.Models.Domain;

namespace Jalrarix.ViewModels.Facturation;

public class FactureRowViewModel
{
    public Guid Id { get; }
    public Guid AppointmentId { get; }
    public string InvoiceNumber { get; }
    public DateTime GeneratedAt { get; }
    public string PatientFullName { get; }
    public string PatientEmail { get; }
    public Guid? PatientId { get; }
    public string TypeLabel { get; }
    public DateTime AppointmentDate { get; }
    public decimal Amount { get; }
    public FactureStatus Status { get; }
    public DateTime? PaidAt { get; }

    public string StatusLabel => Status == FactureStatus.Paid ? "Acquittée" : "En attente";

    public string StatusBrush => Status == FactureStatus.Paid ? "#27AE60" : "#F39C12";

    public FactureRowViewModel(Facture facture, string patientFullName, string patientEmail)
    {
        Id = facture.Id;
        AppointmentId = facture.AppointmentId;
        InvoiceNumber = facture.InvoiceNumber;
        // Stored timestamps are converted with ToLocalTime so the row shows local times; PaidAt
        // stays null when it has no value.
        GeneratedAt = facture.GeneratedAt.ToLocalTime();
        PatientFullName = patientFullName;
        PatientEmail = patientEmail;
        PatientId = facture.PatientId;
        AppointmentDate = facture.AppointmentDate.ToLocalTime();
        Amount = facture.Amount;
        Status = facture.Status;
        PaidAt = facture.PaidAt?.ToLocalTime();
        // The stored type is cast to the enum, and a number matching none of the four named types
        // falls back to the generic label.
        TypeLabel = ((AppointmentType)facture.AppointmentType) switch
        {
            AppointmentType.Bilan => "Bilan",
            AppointmentType.Suivi => "Suivi",
            AppointmentType.Consultation => "Consultation",
            AppointmentType.Autre => "Autre",
            _ => "Prestation"
        };
    }
}
