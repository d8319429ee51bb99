/*
 * Renders an invoice into PDF bytes, using practitioner details and an optional patient.
 */
using System.Threading.Tasks;
using Jalrarix.Models.Domain;

namespace Jalrarix.Services.Interfaces
{
    public interface IPdfService
    {
        Task<byte[]> GenerateFacturePdfAsync(Facture facture, Patient? patient, PractitionerSettings practitioner);
    }
}
