/*
 * Stores and reads invoice records in the Facture table through Dapper, using the connection from
 * IDatabaseService. Reads load rows into the private FactureDb class, which holds ids and dates as
 * text. MapFromDb then turns each row into a Facture, and the write methods convert the other way.
 * Invoices are soft-deleted through an IsDeleted flag, and every read and update filters those
 * rows out. Invoice numbers come from a per-practitioner counter in PractitionerSettings, which is
 * advanced in the same statement that reads it. Errors are logged and rethrown, except in number
 * generation, which falls back to a timestamp-based number.
 */
using System.Data;
using Dapper;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace Jalrarix.Services.Data;

public class FactureService : IFactureService
{
    /// <summary>
    /// GetConnection is called once per operation, and no method here opens a transaction.
    /// </summary>
    private readonly IDatabaseService _databaseService;
    private readonly ILogger<FactureService> _logger;

    public FactureService(IDatabaseService databaseService, ILogger<FactureService> logger)
    {
        _databaseService = databaseService;
        _logger = logger;
    }

    public async Task<List<Facture>> GetAllAsync()
    {
        try
        {
            var results = await _databaseService.GetConnection().QueryAsync<FactureDb>(
                "SELECT * FROM Facture WHERE IsDeleted = 0 ORDER BY GeneratedAt DESC");
            // MapFromDb throws if a stored id or date cannot be parsed, and that error is logged
            // and rethrown like a query failure.
            return results.Select(MapFromDb).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors du chargement des factures");
            throw;
        }
    }

    public async Task<List<Facture>> GetByPeriodAsync(DateTime start, DateTime end)
    {
        try
        {
            _logger.LogInformation("Chargement des factures du {Start} au {End}", start, end);
            // Bounds are bound as UTC round-trip strings, so the range test compares text. This
            // follows chronological order because CreateAsync stores AppointmentDate in the same
            // fixed-width UTC "o" format. The end bound is exclusive: a start on the first of a
            // month and an end on the first of the next month cover exactly that month.
            var results = await _databaseService.GetConnection().QueryAsync<FactureDb>(@"
                SELECT * FROM Facture
                WHERE AppointmentDate >= @Start AND AppointmentDate < @End AND IsDeleted = 0
                ORDER BY AppointmentDate DESC",
                new { Start = start.ToUniversalTime().ToString("o"), End = end.ToUniversalTime().ToString("o") });
            return results.Select(MapFromDb).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors du chargement des factures de la période");
            throw;
        }
    }

    public async Task<List<Facture>> GetPendingAsync()
    {
        try
        {
            // Status 0 is the stored integer of the FactureStatus value read here as pending,
            // since CreateAsync and UpdateAsync write the enum as its int.
            var results = await _databaseService.GetConnection().QueryAsync<FactureDb>(
                "SELECT * FROM Facture WHERE Status = 0 AND IsDeleted = 0 ORDER BY GeneratedAt DESC");
            return results.Select(MapFromDb).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors du chargement des factures en attente");
            throw;
        }
    }

    public async Task<Facture?> GetByAppointmentIdAsync(Guid appointmentId)
    {
        try
        {
            // Yields null when no live invoice exists for the appointment. It throws when more
            // than one does, and that error is logged and rethrown.
            var result = await _databaseService.GetConnection().QuerySingleOrDefaultAsync<FactureDb>(
                "SELECT * FROM Facture WHERE AppointmentId = @AppointmentId AND IsDeleted = 0",
                new { AppointmentId = appointmentId.ToString() });
            return result == null ? null : MapFromDb(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors du chargement de la facture du RDV {Id}", appointmentId);
            throw;
        }
    }

    public async Task<Facture?> GetByIdAsync(Guid id)
    {
        try
        {
            // A soft-deleted invoice reads as null here, the same as an unknown id.
            var result = await _databaseService.GetConnection().QuerySingleOrDefaultAsync<FactureDb>(
                "SELECT * FROM Facture WHERE Id = @Id AND IsDeleted = 0",
                new { Id = id.ToString() });
            return result == null ? null : MapFromDb(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors du chargement de la facture {Id}", id);
            throw;
        }
    }

    public async Task<Facture> CreateAsync(Facture facture)
    {
        try
        {
            // The Id, both timestamps and IsDeleted are overwritten on the caller's object, and
            // that same instance is returned. InvoiceNumber is not filled here;
            // GenerateInvoiceNumberAsync produces one separately.
            facture.Id = Guid.NewGuid();
            facture.CreatedAt = DateTime.UtcNow;
            facture.UpdatedAt = DateTime.UtcNow;
            facture.IsDeleted = false;

            // PaymentMethod and PaymentReference are not inserted, so UpdateAsync is the only
            // method here that writes them.
            var query = @"
                INSERT INTO Facture (
                    Id, AppointmentId, PatientId, InvoiceNumber, GeneratedAt,
                    Amount, AppointmentType, AppointmentDate,
                    Status, PaidAt, Notes, CreatedAt, UpdatedAt, IsDeleted
                ) VALUES (
                    @Id, @AppointmentId, @PatientId, @InvoiceNumber, @GeneratedAt,
                    @Amount, @AppointmentType, @AppointmentDate,
                    @Status, @PaidAt, @Notes, @CreatedAt, @UpdatedAt, 0
                )";

            // Guids are stored as text, and Amount is cast from decimal to double, so amounts read
            // back through MapFromDb pass through double precision. The other dates are converted
            // to UTC before formatting, while CreatedAt and UpdatedAt were set from UtcNow just
            // above.
            await _databaseService.GetConnection().ExecuteAsync(query, new
            {
                Id = facture.Id.ToString(),
                AppointmentId = facture.AppointmentId.ToString(),
                PatientId = facture.PatientId?.ToString(),
                facture.InvoiceNumber,
                GeneratedAt = facture.GeneratedAt.ToUniversalTime().ToString("o"),
                Amount = (double)facture.Amount,
                facture.AppointmentType,
                AppointmentDate = facture.AppointmentDate.ToUniversalTime().ToString("o"),
                Status = (int)facture.Status,
                PaidAt = facture.PaidAt?.ToUniversalTime().ToString("o"),
                facture.Notes,
                CreatedAt = facture.CreatedAt.ToString("o"),
                UpdatedAt = facture.UpdatedAt.ToString("o")
            });

            _logger.LogInformation("Facture créée : {InvoiceNumber} pour RDV {AppointmentId}", facture.InvoiceNumber, facture.AppointmentId);
            return facture;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la création de la facture");
            throw;
        }
    }

    /// <summary>
    /// Only status, payment fields, notes and UpdatedAt are rewritten; amount, dates, number and
    /// links keep their inserted values. Returns false when the id is unknown or already
    /// soft-deleted.
    /// </summary>
    public async Task<bool> UpdateAsync(Facture facture)
    {
        try
        {
            facture.UpdatedAt = DateTime.UtcNow;

            var query = @"
                UPDATE Facture SET
                    Status           = @Status,
                    PaidAt           = @PaidAt,
                    PaymentMethod    = @PaymentMethod,
                    PaymentReference = @PaymentReference,
                    Notes            = @Notes,
                    UpdatedAt        = @UpdatedAt
                WHERE Id = @Id AND IsDeleted = 0";

            // PaidAt is formatted as given, without a ToUniversalTime step, and MapFromDb converts
            // the parsed value to UTC on read.
            var rowsAffected = await _databaseService.GetConnection().ExecuteAsync(query, new
            {
                Id = facture.Id.ToString(),
                Status = (int)facture.Status,
                PaidAt = facture.PaidAt?.ToString("o"),
                facture.PaymentMethod,
                facture.PaymentReference,
                facture.Notes,
                UpdatedAt = facture.UpdatedAt.ToString("o")
            });

            _logger.LogInformation("Facture mise à jour : {Id} → Status={Status}", facture.Id, facture.Status);
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la mise à jour de la facture {Id}", facture.Id);
            throw;
        }
    }

    public async Task<bool> DeleteAsync(Guid id)
    {
        try
        {
            // The row is kept and only flagged, so every read in this class stops returning it.
            // The WHERE clause has no IsDeleted test, so deleting an already deleted invoice still
            // returns true and refreshes UpdatedAt.
            var rowsAffected = await _databaseService.GetConnection().ExecuteAsync(
                "UPDATE Facture SET IsDeleted = 1, UpdatedAt = @UpdatedAt WHERE Id = @Id",
                new { Id = id.ToString(), UpdatedAt = DateTime.UtcNow.ToString("o") });

            _logger.LogInformation("Facture supprimée (soft delete) : {Id}", id);
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la suppression de la facture {Id}", id);
            throw;
        }
    }

    // ========== GENERATION NUMERO FACTURE ==========

    public async Task<string> GenerateInvoiceNumberAsync(Guid userProfileId)
    {
        // Failures here are not rethrown: the catch logs them and returns a timestamp-based number
        // instead.
        try
        {
            // RETURNING sees the counter after the update, hence the minus one. A stored 7 becomes
            // 8 and 7 is returned, while a stored 0 or a negative value becomes 2 and 1 is
            // returned.
            var connection = _databaseService.GetConnection();

            // Récupérer les paramètres praticien et incrémenter le compteur en une seule instruction
            var settings = await connection.QuerySingleOrDefaultAsync<(string InvoicePrefix, int NextInvoiceNumber)>(
                "UPDATE PractitionerSettings SET NextInvoiceNumber = CASE WHEN NextInvoiceNumber > 0 THEN NextInvoiceNumber + 1 ELSE 2 END, UpdatedAt = @UpdatedAt WHERE UserProfileId = @Id RETURNING InvoicePrefix, NextInvoiceNumber - 1",
                new { Id = userProfileId.ToString(), UpdatedAt = DateTime.UtcNow.ToString("o") });

            // When no settings row matches UserProfileId, the default tuple arrives, giving prefix
            // FACT and number 1, and no counter is advanced. A null InvoicePrefix column also
            // falls back to FACT.
            var prefix = settings.InvoicePrefix ?? "FACT";
            var nextNumber = settings.NextInvoiceNumber > 0 ? settings.NextInvoiceNumber : 1;
            // The year comes from the local clock and is independent of the counter, which keeps
            // counting across years. For example, prefix CAB with number 42 gives CAB-YYYY-042,
            // and D3 only pads, so 1234 prints in full.
            var year = DateTime.Now.Year;

            // Format : PREFIX-ANNEE-COMPTEUR  ex: FACT-2025-001
            var invoiceNumber = $"{prefix}-{year}-{nextNumber:D3}";

            _logger.LogInformation("Numéro de facture généré : {Number}", invoiceNumber);
            return invoiceNumber;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la génération du numéro de facture");
            // The fallback ignores the practitioner prefix and counter and uses local date and
            // time to the second.
            return $"FACT-{DateTime.Now:yyyyMMdd-HHmmss}"; // Fallback
        }
    }

    /// <summary>
    /// DateTime.Parse on an "o" string ending in Z yields a local-kind value, so each date goes
    /// through ToUniversalTime to come back as UTC. Guid.Parse throws on empty or malformed text.
    /// PatientId and PaidAt map a null column to null, and IsDeleted is true only for a stored 1.
    /// </summary>
    private static Facture MapFromDb(FactureDb db) => new()
    {
        Id = Guid.Parse(db.Id),
        AppointmentId = Guid.Parse(db.AppointmentId),
        PatientId = db.PatientId != null ? Guid.Parse(db.PatientId) : null,
        InvoiceNumber = db.InvoiceNumber,
        GeneratedAt = DateTime.Parse(db.GeneratedAt).ToUniversalTime(),
        Amount = (decimal)db.Amount,
        AppointmentType = db.AppointmentType,
        AppointmentDate = DateTime.Parse(db.AppointmentDate).ToUniversalTime(),
        Status = (FactureStatus)db.Status,
        PaidAt = db.PaidAt != null ? DateTime.Parse(db.PaidAt).ToUniversalTime() : null,
        PaymentMethod = db.PaymentMethod,
        PaymentReference = db.PaymentReference,
        Notes = db.Notes,
        CreatedAt = DateTime.Parse(db.CreatedAt).ToUniversalTime(),
        UpdatedAt = DateTime.Parse(db.UpdatedAt).ToUniversalTime(),
        IsDeleted = db.IsDeleted == 1
    };

    /// <summary>
    /// Dapper fills this by column name: ids and dates are text, Amount is a double, and status,
    /// type and flag are integers, matching how the write methods bind them.
    /// </summary>
    private class FactureDb
    {
        public string Id { get; set; } = string.Empty;
        public string? PatientId { get; set; }
        public string AppointmentId { get; set; } = string.Empty;
        public string InvoiceNumber { get; set; } = string.Empty;
        public string GeneratedAt { get; set; } = string.Empty;
        public double Amount { get; set; }
        public int AppointmentType { get; set; }
        public string AppointmentDate { get; set; } = string.Empty;
        public int Status { get; set; }
        public string? PaidAt { get; set; }
        public string? PaymentMethod { get; set; }
        public string? PaymentReference { get; set; }
        public string? Notes { get; set; }
        public string CreatedAt { get; set; } = string.Empty;
        public string UpdatedAt { get; set; } = string.Empty;
        public int IsDeleted { get; set; }
    }
}
