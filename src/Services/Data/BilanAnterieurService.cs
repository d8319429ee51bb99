/*
 * Reads and writes the rows of the BilanAnterieur table through Dapper, on a connection that each
 * method takes from the database service when it starts. Guids go to the database as text and
 * dates as round-trip "o" strings. Stored values are therefore compared and sorted as text.
 * CreateAsync assigns the Id and both timestamps itself. UpdateAsync and DeleteAsync match on Id
 * and report whether a row changed. Every method logs a failure with its key and then rethrows the
 * original exception.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;

namespace Jalrarix.Services.Data
{
    /// <summary>
    /// Implements the generic relational contract for BilanAnterieur and keeps no state beyond its
    /// two injected services, so each call stands on its own.
    /// </summary>
    public class BilanAnterieurService : IRelationalService<BilanAnterieur>
    {
        /// <summary>
        /// Supplies the connection that each method asks for again at its start; no connection is
        /// held in a field.
        /// </summary>
        private readonly IDatabaseService _databaseService;
        private readonly ILogger<BilanAnterieurService> _logger;

        public BilanAnterieurService(IDatabaseService databaseService, ILogger<BilanAnterieurService> logger)
        {
            _databaseService = databaseService;
            _logger = logger;
        }

        public async Task<List<BilanAnterieur>> GetByPatientIdAsync(Guid patientId)
        {
            try
            {
                var connection = _databaseService.GetConnection();
                // Puts the newest assessments first by sorting the stored text of AssessmentDate;
                // round-trip strings written in the same form sort in date order.
                var query = "SELECT * FROM BilanAnterieur WHERE PatientId = @PatientId ORDER BY AssessmentDate DESC";

                // The Guid is sent as text to match how CreateAsync writes PatientId; a patient
                // with no assessments gives an empty list, not null.
                var results = await connection.QueryAsync<BilanAnterieur>(query, new { PatientId = patientId.ToString() });
                return results.ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la récupération des bilans antérieurs du patient {PatientId}", patientId);
                // A bare throw keeps the original exception and its stack trace after logging.
                throw;
            }
        }

        public async Task<BilanAnterieur?> GetByIdAsync(Guid id)
        {
            try
            {
                var connection = _databaseService.GetConnection();
                var query = "SELECT * FROM BilanAnterieur WHERE Id = @Id";

                // Returns null when no row has this Id; Dapper throws if more than one row
                // matches.
                return await connection.QuerySingleOrDefaultAsync<BilanAnterieur>(query, new { Id = id.ToString() });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la récupération du bilan antérieur {Id}", id);
                throw;
            }
        }

        public async Task<BilanAnterieur> CreateAsync(BilanAnterieur entity)
        {
            try
            {
                // Any Id or timestamps set by the caller are overwritten, and the same instance is
                // returned so the caller sees the new Id.
                entity.Id = Guid.NewGuid();
                entity.CreatedAt = DateTime.UtcNow;
                entity.UpdatedAt = DateTime.UtcNow;

                var connection = _databaseService.GetConnection();
                var query = @"
                INSERT INTO BilanAnterieur (Id, PatientId, AssessmentDate, Specialty, PractitionerName, CreatedAt, UpdatedAt)
                VALUES (@Id, @PatientId, @AssessmentDate, @Specialty, @PractitionerName, @CreatedAt, @UpdatedAt)";

                // Each anonymous property binds to the @ parameter of the same name; Specialty and
                // PractitionerName pass through as they are, so a null becomes a database NULL.
                await connection.ExecuteAsync(query, new
                {
                    Id = entity.Id.ToString(),
                    PatientId = entity.PatientId.ToString(),
                    AssessmentDate = entity.AssessmentDate.ToString("o"),
                    entity.Specialty,
                    entity.PractitionerName,
                    CreatedAt = entity.CreatedAt.ToString("o"),
                    UpdatedAt = entity.UpdatedAt.ToString("o")
                });

                _logger.LogInformation("Bilan antérieur créé : {Id} pour le patient {PatientId}", entity.Id, entity.PatientId);
                return entity;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la création du bilan antérieur");
                throw;
            }
        }

        public async Task<bool> UpdateAsync(BilanAnterieur entity)
        {
            try
            {
                // UpdatedAt is refreshed on the passed object even when no row ends up matching.
                entity.UpdatedAt = DateTime.UtcNow;

                var connection = _databaseService.GetConnection();
                // PatientId and CreatedAt are not in the SET, so an update never moves an
                // assessment to another patient or changes its creation time.
                var query = @"
                UPDATE BilanAnterieur
                SET AssessmentDate = @AssessmentDate, Specialty = @Specialty, PractitionerName = @PractitionerName, UpdatedAt = @UpdatedAt
                WHERE Id = @Id";

                var result = await connection.ExecuteAsync(query, new
                {
                    Id = entity.Id.ToString(),
                    AssessmentDate = entity.AssessmentDate.ToString("o"),
                    entity.Specialty,
                    entity.PractitionerName,
                    UpdatedAt = entity.UpdatedAt.ToString("o")
                });

                _logger.LogInformation("Bilan antérieur mis à jour : {Id}", entity.Id);
                // ExecuteAsync returns the affected row count: an unknown Id gives 0 and so false,
                // while the log line above is written either way.
                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la mise à jour du bilan antérieur {Id}", entity.Id);
                throw;
            }
        }

        public async Task<bool> DeleteAsync(Guid id)
        {
            try
            {
                var connection = _databaseService.GetConnection();
                // Hard delete: the row is removed, unlike the soft delete used for custom field
                // definitions.
                var query = "DELETE FROM BilanAnterieur WHERE Id = @Id";

                var result = await connection.ExecuteAsync(query, new { Id = id.ToString() });
                _logger.LogInformation("Bilan antérieur supprimé : {Id}", id);
                // Returns false when no row had this Id, so deleting the same Id twice returns
                // true and then false.
                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la suppression du bilan antérieur {Id}", id);
                throw;
            }
        }
    }
}
