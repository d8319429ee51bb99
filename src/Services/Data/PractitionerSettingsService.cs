/*
 * Loads or lazily creates the practitioner's identity, billing and invoice-layout settings for a
 * user profile. Reads go through the private PractitionerSettingsDb row type and MapFromDb, while
 * each write builds its own parameter object with Guids and timestamps as text. The list of
 * accepted payment methods is kept as a JSON string column; it is serialized on insert and update
 * and deserialized in MapFromDb, where an unreadable value falls back to a fixed two-item list.
 * The update path leaves the stored invoice counter alone, so changes to NextInvoiceNumber have to
 * go through some other write.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;

namespace Jalrarix.Services.Data
{
    public class PractitionerSettingsService : IPractitionerSettingsService
    {
        /// <summary>
        /// Each method asks this service for a connection per call; nothing here opens, closes or
        /// disposes it.
        /// </summary>
        private readonly IDatabaseService _databaseService;
        private readonly ILogger<PractitionerSettingsService> _logger;

        public PractitionerSettingsService(
            IDatabaseService databaseService,
            ILogger<PractitionerSettingsService> logger)
        {
            _databaseService = databaseService;
            _logger = logger;
        }

        /// <summary>
        /// Returns the existing settings for the profile, or inserts a new row and returns it, so
        /// the result is never null.
        /// </summary>
        public async Task<PractitionerSettings> GetOrCreateAsync(Guid userProfileId)
        {
            try
            {
                var connection = _databaseService.GetConnection();
                var query = "SELECT * FROM PractitionerSettings WHERE UserProfileId = @UserProfileId";
                // Dapper's QuerySingleOrDefault returns null for zero rows and throws for more
                // than one, which the catch logs and rethrows.
                var item = await connection.QuerySingleOrDefaultAsync<PractitionerSettingsDb>(
                    query, new { UserProfileId = userProfileId.ToString() });

                if (item != null)
                    return MapFromDb(item);

                _logger.LogInformation("Création des paramètres praticien par défaut pour {UserId}", userProfileId);
                // Only identity and timestamps are set; names, address, invoice prefix, counter,
                // colour and the payment list keep whatever initial values PractitionerSettings
                // gives them, and those are inserted as is.
                var settings = new PractitionerSettings
                {
                    Id = Guid.NewGuid(),
                    UserProfileId = userProfileId,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                var insertQuery = @"
                INSERT INTO PractitionerSettings (
                    Id, UserProfileId, PractitionerName, Address, City, PostalCode,
                    Phone, PractitionerEmail, AdeliNumber, Siret,
                    AcceptedPaymentMethods, InvoicePrefix, NextInvoiceNumber, PdfPrimaryColor,
                    Iban, SignatureImagePath, CreatedAt, UpdatedAt
                ) VALUES (
                    @Id, @UserProfileId, @PractitionerName, @Address, @City, @PostalCode,
                    @Phone, @PractitionerEmail, @AdeliNumber, @Siret,
                    @AcceptedPaymentMethods, @InvoicePrefix, @NextInvoiceNumber, @PdfPrimaryColor,
                    @Iban, @SignatureImagePath, @CreatedAt, @UpdatedAt
                )";

                // AcceptedPaymentMethods is written as JSON text, for example a list of "Chèque"
                // and "Virement" becomes ["Chèque","Virement"] with non-ASCII characters escaped
                // by the default serializer options.
                await connection.ExecuteAsync(insertQuery, new
                {
                    Id = settings.Id.ToString(),
                    UserProfileId = settings.UserProfileId.ToString(),
                    settings.PractitionerName,
                    settings.Address,
                    settings.City,
                    settings.PostalCode,
                    settings.Phone,
                    settings.PractitionerEmail,
                    settings.AdeliNumber,
                    settings.Siret,
                    AcceptedPaymentMethods = JsonSerializer.Serialize(settings.AcceptedPaymentMethods),
                    settings.InvoicePrefix,
                    settings.NextInvoiceNumber,
                    settings.PdfPrimaryColor,
                    settings.Iban,
                    settings.SignatureImagePath,
                    CreatedAt = settings.CreatedAt.ToString("o"),
                    UpdatedAt = settings.UpdatedAt.ToString("o")
                });
                // The in-memory object is returned without reading the inserted row back.
                return settings;
            }
            catch (Exception ex)
            {
                // Logged, then rethrown with a bare throw so the caller still sees the original
                // exception and stack.
                _logger.LogError(ex, "Erreur lors du chargement des paramètres praticien");
                throw;
            }
        }

        /// <summary>
        /// Overwrites the editable fields of the row matched by settings.Id; UserProfileId,
        /// CreatedAt and NextInvoiceNumber are not in the SET list and keep their stored values.
        /// </summary>
        public async Task<bool> UpdateAsync(PractitionerSettings settings)
        {
            try
            {
                // Set on the caller's object before the write, so it changes even when no row
                // matches or the write throws.
                settings.UpdatedAt = DateTime.UtcNow;
                var rows = await _databaseService.GetConnection().ExecuteAsync(@"
                UPDATE PractitionerSettings SET
                    PractitionerName       = @PractitionerName,
                    Address                = @Address,
                    City                   = @City,
                    PostalCode             = @PostalCode,
                    Phone                  = @Phone,
                    PractitionerEmail      = @PractitionerEmail,
                    AdeliNumber            = @AdeliNumber,
                    Siret                  = @Siret,
                    AcceptedPaymentMethods = @AcceptedPaymentMethods,
                    InvoicePrefix          = @InvoicePrefix,
                    PdfPrimaryColor        = @PdfPrimaryColor,
                    Iban                   = @Iban,
                    SignatureImagePath      = @SignatureImagePath,
                    UpdatedAt              = @UpdatedAt
                WHERE Id = @Id",
                    new
                    {
                        Id = settings.Id.ToString(),
                        settings.PractitionerName,
                        settings.Address,
                        settings.City,
                        settings.PostalCode,
                        settings.Phone,
                        settings.PractitionerEmail,
                        settings.AdeliNumber,
                        settings.Siret,
                        AcceptedPaymentMethods = JsonSerializer.Serialize(settings.AcceptedPaymentMethods),
                        settings.InvoicePrefix,
                        settings.PdfPrimaryColor,
                        settings.Iban,
                        settings.SignatureImagePath,
                        UpdatedAt = settings.UpdatedAt.ToString("o")
                    });

                _logger.LogInformation("Paramètres praticien mis à jour pour {UserId}", settings.UserProfileId);
                // False means no row had this Id.
                return rows > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la mise à jour des paramètres praticien");
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the domain object from a raw row, decoding the JSON payment list and converting
        /// Guid and timestamp text back to their types.
        /// </summary>
        private static PractitionerSettings MapFromDb(PractitionerSettingsDb db)
        {
            List<string> methods;
            try
            {
                // A stored JSON null makes Deserialize return null, which is replaced by the
                // default list.
                methods = JsonSerializer.Deserialize<List<string>>(db.AcceptedPaymentMethods)
                          ?? new List<string> { "Chèque", "Virement" };
            }
            catch
            {
                // Any failure, such as an empty string or malformed JSON, also yields the default
                // list instead of failing the whole load; Guid.Parse and DateTime.Parse below are
                // not guarded this way.
                methods = new List<string> { "Chèque", "Virement" };
            }

            return new PractitionerSettings
            {
                Id                     = Guid.Parse(db.Id),
                UserProfileId          = Guid.Parse(db.UserProfileId),
                PractitionerName       = db.PractitionerName,
                Address                = db.Address,
                City                   = db.City,
                PostalCode             = db.PostalCode,
                Phone                  = db.Phone,
                PractitionerEmail      = db.PractitionerEmail,
                AdeliNumber            = db.AdeliNumber,
                Siret                  = db.Siret,
                AcceptedPaymentMethods = methods,
                InvoicePrefix          = db.InvoicePrefix,
                NextInvoiceNumber      = db.NextInvoiceNumber,
                PdfPrimaryColor        = db.PdfPrimaryColor,
                Iban                   = db.Iban,
                SignatureImagePath      = db.SignatureImagePath,
                CreatedAt              = DateTime.Parse(db.CreatedAt).ToUniversalTime(),
                UpdatedAt              = DateTime.Parse(db.UpdatedAt).ToUniversalTime()
            };
        }

        /// <summary>
        /// Shape of a raw PractitionerSettings row as Dapper fills it; property names must match
        /// the column names.
        /// </summary>
        private class PractitionerSettingsDb
        {
            public string Id { get; set; } = string.Empty;
            public string UserProfileId { get; set; } = string.Empty;
            public string PractitionerName { get; set; } = string.Empty;
            public string Address { get; set; } = string.Empty;
            public string City { get; set; } = string.Empty;
            public string PostalCode { get; set; } = string.Empty;
            public string Phone { get; set; } = string.Empty;
            public string PractitionerEmail { get; set; } = string.Empty;
            public string AdeliNumber { get; set; } = string.Empty;
            public string Siret { get; set; } = string.Empty;
            /// <summary>
            /// Raw JSON text of the payment list, decoded only in MapFromDb.
            /// </summary>
            public string AcceptedPaymentMethods { get; set; } = string.Empty;
            /// <summary>
            /// These initializers are only the starting values of the row object before Dapper
            /// assigns the queried columns.
            /// </summary>
            public string InvoicePrefix { get; set; } = "FACT";
            public int NextInvoiceNumber { get; set; } = 1;
            public string PdfPrimaryColor { get; set; } = "#1565C0";
            public string Iban { get; set; } = string.Empty;
            /// <summary>
            /// Nullable, unlike the other text columns, and copied to the domain object unchanged.
            /// </summary>
            public string? SignatureImagePath { get; set; }
            public string CreatedAt { get; set; } = string.Empty;
            public string UpdatedAt { get; set; } = string.Empty;
        }
    }
}
