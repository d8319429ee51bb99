/*
 * Stores per-user custom field definitions and per-patient values for them in two tables, through
 * Dapper on a connection taken from the database service in each call. Definitions are
 * soft-deleted by setting IsDeleted to 1; every definition read and update skips such rows, while
 * values are removed outright. SaveValueAsync acts as an upsert keyed by the definition and
 * patient pair: it calls GetValueAsync first and then inserts or updates. Guids are written as
 * text, dates as round-trip "o" strings, booleans as 1 or 0 and the field type as its enum number.
 * Each method logs failures and rethrows.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;

namespace Jalrarix.Services.Data
{
    /// <summary>
    /// Holds no state beyond the injected services; the definition and value regions share only the
    /// connection source.
    /// </summary>
    public class CustomFieldService : ICustomFieldService
    {
        /// <summary>
        /// Supplies the connection that each method fetches at its start.
        /// </summary>
        private readonly IDatabaseService _databaseService;
        private readonly ILogger<CustomFieldService> _logger;

        public CustomFieldService(IDatabaseService databaseService, ILogger<CustomFieldService> logger)
        {
            _databaseService = databaseService;
            _logger = logger;
        }

        #region CustomFieldDefinition Methods

        public async Task<List<CustomFieldDefinition>> GetDefinitionsByUserIdAsync(Guid userId)
        {
            try
            {
                var connection = _databaseService.GetConnection();
                // Soft-deleted rows are hidden. Rows are ordered by Section and then SortOrder, so
                // fields with SortOrder 2 and 1 in one section come back as 1 then 2.
                var query = @"
                SELECT * FROM CustomFieldDefinition
                WHERE UserId = @UserId AND IsDeleted = 0
                ORDER BY Section, SortOrder";

                var results = await connection.QueryAsync<CustomFieldDefinition>(query, new { UserId = userId.ToString() });
                
                return results.ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la récupération des définitions de champs personnalisés pour l'utilisateur {UserId}", userId);
                throw;
            }
        }

        public async Task<CustomFieldDefinition?> GetDefinitionByIdAsync(Guid id)
        {
            try
            {
                var connection = _databaseService.GetConnection();
                // A soft-deleted definition gives null here, the same as an unknown Id.
                var query = "SELECT * FROM CustomFieldDefinition WHERE Id = @Id AND IsDeleted = 0";

                return await connection.QuerySingleOrDefaultAsync<CustomFieldDefinition>(query, new { Id = id.ToString() });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la récupération de la définition de champ personnalisé {Id}", id);
                throw;
            }
        }

        public async Task<CustomFieldDefinition> CreateDefinitionAsync(CustomFieldDefinition definition)
        {
            try
            {
                // The Id and timestamps are always set here, and IsDeleted is forced to false so a
                // new definition is never created hidden.
                definition.Id = Guid.NewGuid();
                definition.CreatedAt = DateTime.UtcNow;
                definition.UpdatedAt = DateTime.UtcNow;
                definition.IsDeleted = false;

                var connection = _databaseService.GetConnection();
                var query = @"
                INSERT INTO CustomFieldDefinition (
                    Id, UserId, FieldName, FieldType, Section, SelectOptions, IsRequired, SortOrder, CreatedAt, UpdatedAt, IsDeleted
                ) VALUES (
                    @Id, @UserId, @FieldName, @FieldType, @Section, @SelectOptions, @IsRequired, @SortOrder, @CreatedAt, @UpdatedAt, @IsDeleted
                )";

                // FieldType is stored as the enum's integer and IsRequired as 1 or 0, so true
                // becomes 1. SelectOptions and Section pass through unchanged.
                await connection.ExecuteAsync(query, new
                {
                    Id = definition.Id.ToString(),
                    UserId = definition.UserId.ToString(),
                    definition.FieldName,
                    FieldType = (int)definition.FieldType,
                    definition.Section,
                    definition.SelectOptions,
                    IsRequired = definition.IsRequired ? 1 : 0,
                    definition.SortOrder,
                    CreatedAt = definition.CreatedAt.ToString("o"),
                    UpdatedAt = definition.UpdatedAt.ToString("o"),
                    IsDeleted = definition.IsDeleted ? 1 : 0
                });

                _logger.LogInformation("Définition de champ personnalisé créée : {Id} - {FieldName}", definition.Id, definition.FieldName);
                return definition;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la création de la définition de champ personnalisé");
                throw;
            }
        }

        public async Task<bool> UpdateDefinitionAsync(CustomFieldDefinition definition)
        {
            try
            {
                // Set on the passed object before the write, even if the update then matches no
                // row.
                definition.UpdatedAt = DateTime.UtcNow;

                var connection = _databaseService.GetConnection();
                // UserId, CreatedAt and IsDeleted are not in the SET, so an update cannot move a
                // definition to another user or bring a deleted one back. The IsDeleted = 0 filter
                // makes an update of a soft-deleted definition affect 0 rows and return false.
                var query = @"
                UPDATE CustomFieldDefinition SET
                    FieldName = @FieldName,
                    FieldType = @FieldType,
                    Section = @Section,
                    SelectOptions = @SelectOptions,
                    IsRequired = @IsRequired,
                    SortOrder = @SortOrder,
                    UpdatedAt = @UpdatedAt
                WHERE Id = @Id AND IsDeleted = 0";

                var result = await connection.ExecuteAsync(query, new
                {
                    Id = definition.Id.ToString(),
                    definition.FieldName,
                    FieldType = (int)definition.FieldType,
                    definition.Section,
                    definition.SelectOptions,
                    IsRequired = definition.IsRequired ? 1 : 0,
                    definition.SortOrder,
                    UpdatedAt = definition.UpdatedAt.ToString("o")
                });

                _logger.LogInformation("Définition de champ personnalisé mise à jour : {Id}", definition.Id);
                // A row count of 0 means an unknown or soft-deleted Id; the log line above is
                // written either way.
                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la mise à jour de la définition de champ personnalisé {Id}", definition.Id);
                throw;
            }
        }

        public async Task<bool> DeleteDefinitionAsync(Guid id)
        {
            try
            {
                var connection = _databaseService.GetConnection();
                // Soft delete: the row stays, together with any CustomFieldValue rows that
                // reference it, and the definition reads above filter it out.
                var query = @"
                UPDATE CustomFieldDefinition
                SET IsDeleted = 1, UpdatedAt = @UpdatedAt
                WHERE Id = @Id";

                // There is no IsDeleted filter here, so an already deleted definition still
                // matches: the call returns true again and its UpdatedAt moves forward.
                var result = await connection.ExecuteAsync(query, new { Id = id.ToString(), UpdatedAt = DateTime.UtcNow.ToString("o") });
                _logger.LogInformation("Définition de champ personnalisé supprimée (soft delete) : {Id}", id);
                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la suppression de la définition de champ personnalisé {Id}", id);
                throw;
            }
        }

        #endregion

        #region CustomFieldValue Methods

        public async Task<List<CustomFieldValue>> GetValuesByPatientIdAsync(Guid patientId)
        {
            try
            {
                var connection = _databaseService.GetConnection();
                // Not joined to CustomFieldDefinition, so values whose definition was soft-deleted
                // are still returned; matching them against GetDefinitionsByUserIdAsync leaves
                // only live fields.
                var query = "SELECT * FROM CustomFieldValue WHERE PatientId = @PatientId";

                var results = await connection.QueryAsync<CustomFieldValue>(query, new { PatientId = patientId.ToString() });
                return results.ToList();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la récupération des valeurs de champs personnalisés pour le patient {PatientId}", patientId);
                throw;
            }
        }

        public async Task<CustomFieldValue?> GetValueAsync(Guid customFieldDefinitionId, Guid patientId)
        {
            try
            {
                var connection = _databaseService.GetConnection();
                var query = "SELECT * FROM CustomFieldValue WHERE CustomFieldDefinitionId = @DefinitionId AND PatientId = @PatientId";

                // Looks up the single value for this definition and patient pair; returns null
                // when there is none, and Dapper throws if the pair has more than one row.
                return await connection.QuerySingleOrDefaultAsync<CustomFieldValue>(query, new { DefinitionId = customFieldDefinitionId.ToString(), PatientId = patientId.ToString() });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la récupération de la valeur de champ personnalisé {DefinitionId} pour le patient {PatientId}", customFieldDefinitionId, patientId);
                throw;
            }
        }

        public async Task<CustomFieldValue> SaveValueAsync(CustomFieldValue value)
        {
            try
            {
                var connection = _databaseService.GetConnection();

                // Looks up the pair before writing, and this decides between the insert and update
                // branches below. Because it goes through GetValueAsync, an error there is logged
                // by that method and then again by this one.
                var existing = await GetValueAsync(value.CustomFieldDefinitionId, value.PatientId);

                if (existing == null)
                {
                    // A new pair gets a fresh Id and both timestamps set to now.
                    value.Id = Guid.NewGuid();
                    value.CreatedAt = DateTime.UtcNow;
                    value.UpdatedAt = DateTime.UtcNow;

                    var insertQuery = @"
                    INSERT INTO CustomFieldValue (Id, CustomFieldDefinitionId, PatientId, Value, CreatedAt, UpdatedAt)
                    VALUES (@Id, @CustomFieldDefinitionId, @PatientId, @Value, @CreatedAt, @UpdatedAt)";

                    await connection.ExecuteAsync(insertQuery, new
                    {
                        Id = value.Id.ToString(),
                        CustomFieldDefinitionId = value.CustomFieldDefinitionId.ToString(),
                        PatientId = value.PatientId.ToString(),
                        value.Value,
                        CreatedAt = value.CreatedAt.ToString("o"),
                        UpdatedAt = value.UpdatedAt.ToString("o")
                    });

                    _logger.LogInformation("Valeur de champ personnalisé créée : {Id}", value.Id);
                }
                else
                {
                    // For an existing pair, the caller's Id and CreatedAt are replaced by the
                    // stored ones so the returned object matches the row.
                    value.Id = existing.Id;
                    value.CreatedAt = existing.CreatedAt;
                    value.UpdatedAt = DateTime.UtcNow;

                    // The WHERE matches on the definition and patient pair rather than on Id, the
                    // same key the lookup used.
                    var updateQuery = @"
                    UPDATE CustomFieldValue
                    SET Value = @Value, UpdatedAt = @UpdatedAt
                    WHERE CustomFieldDefinitionId = @CustomFieldDefinitionId AND PatientId = @PatientId";

                    await connection.ExecuteAsync(updateQuery, new
                    {
                        CustomFieldDefinitionId = value.CustomFieldDefinitionId.ToString(),
                        PatientId = value.PatientId.ToString(),
                        value.Value,
                        UpdatedAt = value.UpdatedAt.ToString("o")
                    });

                    _logger.LogInformation("Valeur de champ personnalisé mise à jour : {Id}", value.Id);
                }

                // The passed instance comes back from both branches, now carrying the stored Id
                // and CreatedAt.
                return value;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la sauvegarde de la valeur de champ personnalisé");
                throw;
            }
        }

        public async Task<bool> DeleteValueAsync(Guid customFieldDefinitionId, Guid patientId)
        {
            try
            {
                var connection = _databaseService.GetConnection();
                // Hard delete of a single pair; the definition itself is untouched.
                var query = "DELETE FROM CustomFieldValue WHERE CustomFieldDefinitionId = @DefinitionId AND PatientId = @PatientId";

                var result = await connection.ExecuteAsync(query, new { DefinitionId = customFieldDefinitionId.ToString(), PatientId = patientId.ToString() });
                _logger.LogInformation("Valeur de champ personnalisé supprimée pour le patient {PatientId}", patientId);
                // Returns false when the patient had no value for this field.
                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la suppression de la valeur de champ personnalisé");
                throw;
            }
        }

        public async Task<bool> DeleteAllValuesForPatientAsync(Guid patientId)
        {
            try
            {
                var connection = _databaseService.GetConnection();
                // Removes the patient's values for every definition, including those whose
                // definition was soft-deleted.
                var query = "DELETE FROM CustomFieldValue WHERE PatientId = @PatientId";

                var result = await connection.ExecuteAsync(query, new { PatientId = patientId.ToString() });
                _logger.LogInformation("Toutes les valeurs de champs personnalisés supprimées pour le patient {PatientId}", patientId);
                // Returns false when the patient had no values at all, which the caller should not
                // treat as an error.
                return result > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la suppression de toutes les valeurs de champs personnalisés pour le patient {PatientId}", patientId);
                throw;
            }
        }

        #endregion
    }
}
