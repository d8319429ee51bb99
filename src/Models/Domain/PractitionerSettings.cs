/*
 * Holds one practitioner's contact, identification and invoice settings, linked to a profile by
 * UserProfileId. String fields default to empty rather than null, except the optional signature
 * image path.
 */
namespace Jalrarix.Models.Domain;

/// <summary>
/// Coordonnées du praticien et réglages des factures (une ligne par profil).
/// Les initialiseurs sont les valeurs d'une nouvelle ligne.
/// </summary>
public class PractitionerSettings
{
    public Guid Id { get; set; }
    public Guid UserProfileId { get; set; }
    public string PractitionerName { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string City { get; set; } = string.Empty;
    public string PostalCode { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string PractitionerEmail { get; set; } = string.Empty;
    public string AdeliNumber { get; set; } = string.Empty;
    public string Siret { get; set; } = string.Empty;
    /// <summary>
    /// Each new instance gets its own list holding the two default methods, so instances never
    /// share one list.
    /// </summary>
    public List<string> AcceptedPaymentMethods { get; set; } = new() { "Chèque", "Virement" };
    public string InvoicePrefix { get; set; } = "FACT";
    public int NextInvoiceNumber { get; set; } = 1;
    /// <summary>
    /// Hex colour text; it is not parsed or checked in this class.
    /// </summary>
    public string PdfPrimaryColor { get; set; } = "#1565C0";
    public string Iban { get; set; } = string.Empty;
    public string? SignatureImagePath { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
