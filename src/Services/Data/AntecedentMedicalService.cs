/*
 * Reads and writes a patient's medical-history entries with Dapper on the connection returned by
 * IDatabaseService. Guids and timestamps are stored as text, and the ongoing flag is stored as 1
 * or 0. CreateAsync assigns the Id and both timestamps before inserting, UpdateAsync only
 * refreshes UpdatedAt, and the lookups pass the same text form of the Guid that the writers store.
 * Each method logs a failure with its key and rethrows the original exception.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;

namespace Jalrarix.Services.Data;

public class AntecedentMedicalService : IRelationalService<AntecedentMedical>
{
    private readonly IDatabaseService _databaseService;
    private readonly ILogger<AntecedentMedicalService> _logger;

    public AntecedentMedicalService(
        IDatabaseService databaseService,
        ILogger<AntecedentMedicalService> logger)
    {
        _databaseService = databaseService;
        _logger = logger;
    }

    public async Task<List<AntecedentMedical>> GetByPatientIdAsync(Guid patientId)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            // Ongoing entries (IsOngoing 1) sort before closed ones (0), and within each group the
            // newest CreatedAt comes first. CreatedAt is UTC round-trip text of fixed width ending
            // in Z, so text order matches time order.
            var sql = @"SELECT * FROM AntecedentMedical WHERE PatientId = @PatientId ORDER BY IsOngoing DESC, CreatedAt DESC";
            // The Guid is sent as text to match the form CreateAsync writes into PatientId.
            var results = await connection.QueryAsync<AntecedentMedical>(sql, new { PatientId = patientId.ToString() });
            return results.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la récupération des antécédents médicaux du patient {PatientId}", patientId);
            throw;
        }
    }

    public async Task<AntecedentMedical?> GetByIdAsync(Guid id)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            var sql = @"SELECT * FROM AntecedentMedical WHERE Id = @Id";
            // Returns null when no row has this Id; Dapper's single-row call throws if several
            // rows match.
            return await connection.QuerySingleOrDefaultAsync<AntecedentMedical>(sql, new { Id = id.ToString() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la récupération de l'antécédent médical {Id}", id);
            throw;
        }
    }

    public async Task<AntecedentMedical> CreateAsync(AntecedentMedical entity)
    {
        try
        {
            // Any Id or timestamps set by the caller are overwritten. The two UtcNow reads are
            // separate, so CreatedAt and UpdatedAt may differ by a few ticks.
            entity.Id = Guid.NewGuid();
            entity.CreatedAt = DateTime.UtcNow;
            entity.UpdatedAt = DateTime.UtcNow;

            var connection = _databaseService.GetConnection();
            var sql = @"
                INSERT INTO AntecedentMedical (Id, PatientId, Description, IsOngoing, CreatedAt, UpdatedAt)
                VALUES (@Id, @PatientId, @Description, @IsOngoing, @CreatedAt, @UpdatedAt)";

            // The "o" format turns these UTC values into ISO 8601 text ending in Z. The caller's
            // own instance is returned with the new Id and timestamps filled in.
            await connection.ExecuteAsync(sql, new
            {
                Id = entity.Id.ToString(),
                PatientId = entity.PatientId.ToString(),
                entity.Description,
                IsOngoing = entity.IsOngoing ? 1 : 0,
                CreatedAt = entity.CreatedAt.ToString("o"),
                UpdatedAt = entity.UpdatedAt.ToString("o")
            });

            _logger.LogInformation("Antécédent médical créé : {Id} pour le patient {PatientId}", entity.Id, entity.PatientId);
            return entity;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la création de l'antécédent médical");
            throw;
        }
    }

    public async Task<bool> UpdateAsync(AntecedentMedical entity)
    {
        try
        {
            // The caller's entity gets the new UpdatedAt even when no row matches.
            entity.UpdatedAt = DateTime.UtcNow;

            var connection = _databaseService.GetConnection();
            // Only Description, IsOngoing and UpdatedAt change; PatientId and CreatedAt stay as
            // inserted.
            var sql = @"
                UPDATE AntecedentMedical
                SET Description = @Description, IsOngoing = @IsOngoing, UpdatedAt = @UpdatedAt
                WHERE Id = @Id";

            var rowsAffected = await connection.ExecuteAsync(sql, new
            {
                Id = entity.Id.ToString(),
                entity.Description,
                IsOngoing = entity.IsOngoing ? 1 : 0,
                UpdatedAt = entity.UpdatedAt.ToString("o")
            });

            _logger.LogInformation("Antécédent médical mis à jour : {Id}", entity.Id);
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la mise à jour de l'antécédent médical {Id}", entity.Id);
            throw;
        }
    }

    public async Task<bool> DeleteAsync(Guid id)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            // This is a hard delete: the row is removed, whereas appointments and assessments are
            // only flagged.
            var sql = @"DELETE FROM AntecedentMedical WHERE Id = @Id";
            var rowsAffected = await connection.ExecuteAsync(sql, new { Id = id.ToString() });

            _logger.LogInformation("Antécédent médical supprimé : {Id}", id);
            // False when no row had this Id.
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la suppression de l'antécédent médical {Id}", id);
            throw;
        }
    }
}
