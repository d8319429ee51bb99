/*
 * Contract for invoices: lookups by Id, by appointment or by period, then create, update and
 * delete, plus GenerateInvoiceNumberAsync, which returns the number as text for a given user
 * profile.
 */
using Jalrarix.Models.Domain;

namespace Jalrarix.Services.Interfaces;

/// <summary>
/// Factures (une facture vivante par rendez-vous, suppression logique).
/// </summary>
public interface IFactureService
{
    Task<List<Facture>> GetAllAsync();
    Task<List<Facture>> GetByPeriodAsync(DateTime start, DateTime end);
    Task<Facture?> GetByAppointmentIdAsync(Guid appointmentId);
    Task<Facture?> GetByIdAsync(Guid id);
    Task<Facture> CreateAsync(Facture facture);
    Task<bool> UpdateAsync(Facture facture);
    Task<bool> DeleteAsync(Guid id);
    Task<string> GenerateInvoiceNumberAsync(Guid userProfileId);
}
