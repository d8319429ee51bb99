/*
 * Stores rows of the Fratrie table, each holding an age and a gender tied to a patient id, through
 * Dapper over the connection from IDatabaseService. Results map straight onto Fratrie with no
 * intermediate row class. Ids are bound as text and timestamps as round-trip strings, and rows are
 * deleted outright. Each method logs a failure and rethrows it.
 */
using Dapper;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace Jalrarix.Services.Data;

/// <summary>
/// There is no soft-delete flag, so reads return every stored row.
/// </summary>
public class FratrieService : IRelationalService<Fratrie>
{
    private readonly IDatabaseService _databaseService;
    private readonly ILogger<FratrieService> _logger;

    public FratrieService(IDatabaseService databaseService, ILogger<FratrieService> logger)
    {
        _databaseService = databaseService;
        _logger = logger;
    }

    public async Task<List<Fratrie>> GetByPatientIdAsync(Guid patientId)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            // Rows come back ordered by Age ascending, and an unknown patient yields an empty list
            // rather than null.
            const string query = "SELECT * FROM Fratrie WHERE PatientId = @PatientId ORDER BY Age";
            
            var results = await connection.QueryAsync<Fratrie>(query, new { PatientId = patientId.ToString() });
            return results.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la récupération de la fratrie du patient {PatientId}", patientId);
            throw;
        }
    }

    public async Task<Fratrie?> GetByIdAsync(Guid id)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            const string query = "SELECT * FROM Fratrie WHERE Id = @Id";
            
            // Returns null when no row matches, and throws if more than one does; that error is
            // logged and rethrown.
            return await connection.QuerySingleOrDefaultAsync<Fratrie>(query, new { Id = id.ToString() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la récupération de la fratrie {Id}", id);
            throw;
        }
    }

    public async Task<Fratrie> CreateAsync(Fratrie entity)
    {
        try
        {
            // The Id and both timestamps are overwritten on the passed entity, which is returned.
            // PatientId is inserted as the caller set it.
            entity.Id = Guid.NewGuid();
            entity.CreatedAt = DateTime.UtcNow;
            entity.UpdatedAt = DateTime.UtcNow;
            var connection = _databaseService.GetConnection();
            const string query = @"
                INSERT INTO Fratrie (Id, PatientId, Age, Gender, CreatedAt, UpdatedAt)
                VALUES (@Id, @PatientId, @Age, @Gender, @CreatedAt, @UpdatedAt)";
            
            await connection.ExecuteAsync(query, new
            {
                Id = entity.Id.ToString(),
                PatientId = entity.PatientId.ToString(),
                entity.Age,
                entity.Gender,
                CreatedAt = entity.CreatedAt.ToString("o"),
                UpdatedAt = entity.UpdatedAt.ToString("o")
            });

            _logger.LogInformation("Fratrie créée : {Id} pour le patient {PatientId}", entity.Id, entity.PatientId);
            return entity;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la création de la fratrie");
            throw;
        }
    }

    public async Task<bool> UpdateAsync(Fratrie entity)
    {
        try
        {
            // Only Age, Gender and UpdatedAt change, while PatientId and CreatedAt keep their
            // stored values. UpdatedAt is set on the entity even when no row matches, in which
            // case false is returned.
            entity.UpdatedAt = DateTime.UtcNow;
            var connection = _databaseService.GetConnection();
            const string query = @"
                UPDATE Fratrie
                SET Age = @Age, Gender = @Gender, UpdatedAt = @UpdatedAt
                WHERE Id = @Id";
            
            var rowsAffected = await connection.ExecuteAsync(query, new
            {
                Id = entity.Id.ToString(),
                entity.Age,
                entity.Gender,
                UpdatedAt = entity.UpdatedAt.ToString("o")
            });

            _logger.LogInformation("Fratrie mise à jour : {Id}", entity.Id);
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la mise à jour de la fratrie {Id}", entity.Id);
            throw;
        }
    }

    public async Task<bool> DeleteAsync(Guid id)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            // The row is removed permanently. False is returned when the id is absent, though the
            // information log is still written.
            const string query = "DELETE FROM Fratrie WHERE Id = @Id";
            
            var rowsAffected = await connection.ExecuteAsync(query, new { Id = id.ToString() });

            _logger.LogInformation("Fratrie supprimée : {Id}", id);
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la suppression de la fratrie {Id}", id);
            throw;
        }
    }
}
