/*
 * Reads and writes a patient's earlier follow-up records, one row per record, through the database
 * connection service. Reads map rows straight onto the domain SuiviAnterieur type, while writes
 * convert Guids and dates to text and the ongoing flag to 1 or 0. The service assigns Id and both
 * timestamps itself on creation and refreshes UpdatedAt on every update, mutating the object the
 * caller passed in. Every method logs a failure and rethrows it unchanged.
 */
using Dapper;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace Jalrarix.Services.Data;

/// <summary>
/// Service pour gérer les suivis antérieurs d'un patient (CRUD)
/// </summary>
public class SuiviAnterieurService : IRelationalService<SuiviAnterieur>
{
    /// <summary>
    /// Each method asks this service for a connection per call; nothing here opens, closes or
    /// disposes it.
    /// </summary>
    private readonly IDatabaseService _databaseService;
    private readonly ILogger<SuiviAnterieurService> _logger;

    public SuiviAnterieurService(IDatabaseService databaseService, ILogger<SuiviAnterieurService> logger)
    {
        _databaseService = databaseService;
        _logger = logger;
    }

    /// <summary>
    /// Returns an empty list, not null, when the patient has no records.
    /// </summary>
    public async Task<List<SuiviAnterieur>> GetByPatientIdAsync(Guid patientId)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            // StartDate is stored as round-trip "o" text, so this text ordering follows time order
            // as long as every stored value uses the same format and offset, newest first.
            var query = "SELECT * FROM SuiviAnterieur WHERE PatientId = @PatientId ORDER BY StartDate DESC";
            var results = await connection.QueryAsync<SuiviAnterieur>(query, new { PatientId = patientId.ToString() });
            return results.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la récupération des suivis antérieurs du patient {PatientId}", patientId);
            throw;
        }
    }

    public async Task<SuiviAnterieur?> GetByIdAsync(Guid id)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            var query = "SELECT * FROM SuiviAnterieur WHERE Id = @Id";
            // Null when no row has this Id; more than one matching row makes Dapper throw.
            return await connection.QuerySingleOrDefaultAsync<SuiviAnterieur>(query, new { Id = id.ToString() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la récupération du suivi antérieur {Id}", id);
            throw;
        }
    }

    /// <summary>
    /// Any Id or timestamps already on the entity are replaced, and the same mutated instance is
    /// returned.
    /// </summary>
    public async Task<SuiviAnterieur> CreateAsync(SuiviAnterieur entity)
    {
        try
        {
            entity.Id = Guid.NewGuid();
            entity.CreatedAt = DateTime.UtcNow;
            entity.UpdatedAt = DateTime.UtcNow;

            var connection = _databaseService.GetConnection();
            var query = @"
                INSERT INTO SuiviAnterieur (Id, PatientId, StartDate, EndDate, IsOngoing, Specialty, PractitionerName, CreatedAt, UpdatedAt)
                VALUES (@Id, @PatientId, @StartDate, @EndDate, @IsOngoing, @Specialty, @PractitionerName, @CreatedAt, @UpdatedAt)";

            await connection.ExecuteAsync(query, new
            {
                Id = entity.Id.ToString(),
                PatientId = entity.PatientId.ToString(),
                StartDate = entity.StartDate.ToString("o"),
                EndDate = entity.EndDate?.ToString("o"),
                IsOngoing = entity.IsOngoing ? 1 : 0,
                Specialty = entity.Specialty,
                PractitionerName = entity.PractitionerName,
                CreatedAt = entity.CreatedAt.ToString("o"),
                UpdatedAt = entity.UpdatedAt.ToString("o")
            });

            _logger.LogInformation("Suivi antérieur créé : {Id} pour le patient {PatientId}", entity.Id, entity.PatientId);
            return entity;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la création du suivi antérieur");
            throw;
        }
    }

    /// <summary>
    /// PatientId and CreatedAt are not written, so a record cannot be moved to another patient
    /// through this method.
    /// </summary>
    public async Task<bool> UpdateAsync(SuiviAnterieur entity)
    {
        try
        {
            entity.UpdatedAt = DateTime.UtcNow;

            var connection = _databaseService.GetConnection();
            var query = @"
                UPDATE SuiviAnterieur
                SET StartDate = @StartDate, EndDate = @EndDate, IsOngoing = @IsOngoing, Specialty = @Specialty, PractitionerName = @PractitionerName, UpdatedAt = @UpdatedAt
                WHERE Id = @Id";

            var rows = await connection.ExecuteAsync(query, new
            {
                Id = entity.Id.ToString(),
                StartDate = entity.StartDate.ToString("o"),
                EndDate = entity.EndDate?.ToString("o"),
                IsOngoing = entity.IsOngoing ? 1 : 0,
                Specialty = entity.Specialty,
                PractitionerName = entity.PractitionerName,
                UpdatedAt = entity.UpdatedAt.ToString("o")
            });

            _logger.LogInformation("Suivi antérieur mis à jour : {Id}", entity.Id);
            // False means no row had this Id; the log line above is written either way.
            return rows > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la mise à jour du suivi antérieur {Id}", entity.Id);
            throw;
        }
    }

    public async Task<bool> DeleteAsync(Guid id)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            var query = "DELETE FROM SuiviAnterieur WHERE Id = @Id";
            var rows = await connection.ExecuteAsync(query, new { Id = id.ToString() });

            _logger.LogInformation("Suivi antérieur supprimé : {Id}", id);
            // False when nothing matched; the deletion is logged even in that case.
            return rows > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la suppression du suivi antérieur {Id}", id);
            throw;
        }
    }
}
