/*
 * Reads and writes rows of the OutilScolaire table for one patient through Dapper, on the
 * connection the database service provides. Guid keys are sent as strings and timestamps as ISO
 * 8601 round-trip strings, so stored values match what the queries filter on. CreateAsync assigns
 * the id and both timestamps itself. UpdateAsync changes only the tool name and UpdatedAt. Every
 * method logs an error and rethrows, so callers see the original exception.
 */
using Microsoft.Extensions.Logging;
using Dapper;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;

namespace Jalrarix.Services.Data
{
    /// <summary>
    /// Service pour la gestion des outils scolaires
    /// </summary>
    public class OutilScolaireService : IRelationalService<OutilScolaire>
    {
        private readonly IDatabaseService _databaseService;
        private readonly ILogger<OutilScolaireService> _logger;

        public OutilScolaireService(
            IDatabaseService databaseService,
            ILogger<OutilScolaireService> logger)
        {
            _databaseService = databaseService;
            _logger = logger;
        }

        /// <summary>
        /// Récupère tous les outils scolaires d'un patient
        /// </summary>
        /// <param name="patientId">ID du patient</param>
        public async Task<List<OutilScolaire>> GetByPatientIdAsync(Guid patientId)
        {
            try
            {
                // The connection is obtained on each call from the database service and is used as
                // is.
                var connection = _databaseService.GetConnection();
                const string sql = "SELECT * FROM OutilScolaire WHERE PatientId = @PatientId ORDER BY ToolName";
                _logger.LogInformation("🔍 [OutilScolaire] GetByPatientIdAsync - SQL: {Sql}, PatientId: {PatientId}", sql, patientId);
                // PatientId is sent as a string because ids are stored as text (see CreateAsync).
                // Results come back sorted by ToolName.
                var items = (await connection.QueryAsync<OutilScolaire>(sql, new { PatientId = patientId.ToString() })).ToList();
                _logger.LogInformation("🔍 [OutilScolaire] GetByPatientIdAsync - Nombre d'items récupérés: {Count}", items.Count);
                foreach (var item in items)
                {
                    // Each row's ToolName is logged with its length. A length of -1 marks a null
                    // name, which tells null apart from an empty string.
                    _logger.LogInformation(
                        "  📦 DB READ: Id={Id}, ToolName='{ToolName}' (Length={Length}, IsNull={IsNull}, IsEmpty={IsEmpty})",
                        item.Id, item.ToolName, item.ToolName?.Length ?? -1, item.ToolName == null, string.IsNullOrEmpty(item.ToolName));
                }
                return items;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la récupération des outils scolaires du patient {PatientId}", patientId);
                throw;
            }
        }

        /// <summary>
        /// Récupère un outil scolaire par ID
        /// </summary>
        /// <param name="id">ID de l'outil scolaire</param>
        public async Task<OutilScolaire?> GetByIdAsync(Guid id)
        {
            try
            {
                var connection = _databaseService.GetConnection();
                const string sql = "SELECT * FROM OutilScolaire WHERE Id = @Id";
                // Returns null when no row has this id. More than one match makes
                // QuerySingleOrDefaultAsync throw, which is logged and rethrown.
                return await connection.QuerySingleOrDefaultAsync<OutilScolaire>(sql, new { Id = id.ToString() });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la récupération de l'outil scolaire {Id}", id);
                throw;
            }
        }

        /// <summary>
        /// Crée un nouvel outil scolaire
        /// </summary>
        /// <param name="entity">Outil scolaire à créer</param>
        public async Task<OutilScolaire> CreateAsync(OutilScolaire entity)
        {
            try
            {
                // Any Id or dates already set by the caller are overwritten. The same instance,
                // with these values, is what the method returns.
                entity.Id = Guid.NewGuid();
                entity.CreatedAt = DateTime.UtcNow;
                // Set from a second clock read, so it can differ from CreatedAt by a few ticks.
                entity.UpdatedAt = DateTime.UtcNow;

                _logger.LogInformation(
                    "💾 [OutilScolaire] CreateAsync AVANT SQL - Id={Id}, PatientId={PatientId}, ToolName='{ToolName}' (Length={Length}, IsNull={IsNull}, IsEmpty={IsEmpty})",
                    entity.Id, entity.PatientId, entity.ToolName, entity.ToolName?.Length ?? -1, entity.ToolName == null, string.IsNullOrEmpty(entity.ToolName));

                var connection = _databaseService.GetConnection();
                // Only these five columns are written, so any other column on the table takes its
                // default.
                const string sql = @"
                INSERT INTO OutilScolaire (Id, PatientId, ToolName, CreatedAt, UpdatedAt)
                VALUES (@Id, @PatientId, @ToolName, @CreatedAt, @UpdatedAt)";
                
                // Conversion explicite avec ToString() pour cohérence avec WritingTest
                var sqlParams = new
                {
                    Id = entity.Id.ToString(),
                    PatientId = entity.PatientId.ToString(),
                    ToolName = entity.ToolName,
                    CreatedAt = entity.CreatedAt.ToString("o"),
                    UpdatedAt = entity.UpdatedAt.ToString("o")
                };
                
                _logger.LogInformation(
                    "💾 [OutilScolaire] CreateAsync PARAMÈTRES SQL - Id={Id}, PatientId={PatientId}, ToolName='{ToolName}'",
                    sqlParams.Id, sqlParams.PatientId, sqlParams.ToolName);
                
                // The affected-row count is not checked. A failed insert surfaces only as an
                // exception.
                await connection.ExecuteAsync(sql, sqlParams);

                _logger.LogInformation(
                    "✅ [OutilScolaire] CreateAsync APRÈS SQL - Outil scolaire créé : {Id} pour le patient {PatientId}",
                    entity.Id, entity.PatientId);
                return entity;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ [OutilScolaire] CreateAsync ERREUR lors de la création de l'outil scolaire");
                throw;
            }
        }

        /// <summary>
        /// Met à jour un outil scolaire
        /// </summary>
        /// <param name="entity">Outil scolaire à mettre à jour</param>
        public async Task<bool> UpdateAsync(OutilScolaire entity)
        {
            try
            {
                // The caller's instance is updated in place even if no row matches the id.
                entity.UpdatedAt = DateTime.UtcNow;

                _logger.LogInformation(
                    "🔄 [OutilScolaire] UpdateAsync AVANT SQL - Id={Id}, ToolName='{ToolName}' (Length={Length}, IsNull={IsNull}, IsEmpty={IsEmpty})",
                    entity.Id, entity.ToolName, entity.ToolName?.Length ?? -1, entity.ToolName == null, string.IsNullOrEmpty(entity.ToolName));

                var connection = _databaseService.GetConnection();
                // PatientId and CreatedAt are left unchanged whatever the entity holds.
                const string sql = @"
                UPDATE OutilScolaire
                SET ToolName = @ToolName, UpdatedAt = @UpdatedAt
                WHERE Id = @Id";
                
                // Conversion explicite avec ToString() pour cohérence avec WritingTest
                var sqlParams = new
                {
                    Id = entity.Id.ToString(),
                    ToolName = entity.ToolName,
                    UpdatedAt = entity.UpdatedAt.ToString("o")
                };
                
                _logger.LogInformation(
                    "🔄 [OutilScolaire] UpdateAsync PARAMÈTRES SQL - Id={Id}, ToolName='{ToolName}'",
                    sqlParams.Id, sqlParams.ToolName);
                
                var result = await connection.ExecuteAsync(sql, sqlParams);
                
                _logger.LogInformation(
                    "✅ [OutilScolaire] UpdateAsync APRÈS SQL - Result={Result}, Outil scolaire mis à jour : {Id}",
                    result, entity.Id);
                // True when at least one row matched the id. An unknown id gives 0 and false,
                // without an exception.
                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ [OutilScolaire] UpdateAsync ERREUR lors de la mise à jour de l'outil scolaire {Id}", entity.Id);
                throw;
            }
        }

        /// <summary>
        /// Supprime un outil scolaire
        /// </summary>
        /// <param name="id">ID de l'outil scolaire</param>
        public async Task<bool> DeleteAsync(Guid id)
        {
            try
            {
                var connection = _databaseService.GetConnection();
                const string sql = "DELETE FROM OutilScolaire WHERE Id = @Id";
                // The id is passed as a string to match the stored text form.
                var result = await connection.ExecuteAsync(sql, new { Id = id.ToString() });
                _logger.LogInformation("Outil scolaire supprimé : {Id}", id);
                // False means no row had this id. The log line above is written in both cases.
                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la suppression de l'outil scolaire {Id}", id);
                throw;
            }
        }
    }
}
