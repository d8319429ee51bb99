/*
 * Keeps patient assessment records with Dapper on the connection from IDatabaseService. Rows are
 * read straight into Assessment through SELECT *, while writes pass Guids and dates as text and
 * the status enum as an integer. Deleting only sets IsDeleted = 1, and every query and UpdateAsync
 * filter on IsDeleted = 0, so flagged rows drop out of lists, lookups and searches but stay in the
 * table. Lists come newest AssessmentDate first, and errors are logged with their key and
 * rethrown.
 */
using Dapper;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace Jalrarix.Services.Data;

/// <summary>
/// Service d'accès aux données pour les dossiers médicaux (bilans).
/// Gère les données des bilans thérapeutiques avec soft delete.
/// </summary>
public class AssessmentService : IAssessmentService
{
    private readonly IDatabaseService _databaseService;
    private readonly ILogger<AssessmentService> _logger;

    public AssessmentService(
        IDatabaseService databaseService,
        ILogger<AssessmentService> logger)
    {
        _databaseService = databaseService;
        _logger = logger;
    }

    public async Task<List<Assessment>> GetAllAsync()
    {
        try
        {
            var connection = _databaseService.GetConnection();
            // AssessmentDate is sorted as stored text. It is written with "o" but without UTC
            // conversion, so values of different DateTimeKind carry different suffixes (Z, an
            // offset, or none) and may not sort in strict time order.
            var sql = @"
                SELECT * FROM Assessment
                WHERE IsDeleted = 0
                ORDER BY AssessmentDate DESC";

            var results = await connection.QueryAsync<Assessment>(sql);
            return results.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la récupération des bilans");
            throw;
        }
    }

    public async Task<List<Assessment>> GetByPatientIdAsync(Guid patientId)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            var sql = @"
                SELECT * FROM Assessment
                WHERE PatientId = @PatientId AND IsDeleted = 0
                ORDER BY AssessmentDate DESC";

            // The Guid is passed as text to match the form CreateAsync writes into PatientId.
            var results = await connection.QueryAsync<Assessment>(
                sql,
                new { PatientId = patientId.ToString() }
            );

            return results.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la récupération des bilans du patient {PatientId}", patientId);
            throw;
        }
    }

    public async Task<Assessment?> GetByIdAsync(Guid id)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            var sql = @"SELECT * FROM Assessment WHERE Id = @Id AND IsDeleted = 0";

            // Returns null if the Id is missing or soft-deleted; throws if several rows share the
            // Id.
            return await connection.QuerySingleOrDefaultAsync<Assessment>(
                sql,
                new { Id = id.ToString() }
            );
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la récupération du bilan {AssessmentId}", id);
            throw;
        }
    }

    public async Task<Assessment> CreateAsync(Assessment assessment)
    {
        try
        {
            // Id, timestamps and IsDeleted are replaced, so the IsDeleted parameter below is
            // always 0.
            assessment.Id = Guid.NewGuid();
            assessment.CreatedAt = DateTime.UtcNow;
            assessment.UpdatedAt = DateTime.UtcNow;
            assessment.IsDeleted = false;

            var connection = _databaseService.GetConnection();
            var sql = @"
                INSERT INTO Assessment (
                    Id, PatientId, Title, AssessmentDate, Status, Notes,
                    DiagnosticDifficulties, DiagnosticResources, DiagnosticObjectives,
                    CreatedAt, UpdatedAt, IsDeleted
                ) VALUES (
                    @Id, @PatientId, @Title, @AssessmentDate, @Status, @Notes,
                    @DiagnosticDifficulties, @DiagnosticResources, @DiagnosticObjectives,
                    @CreatedAt, @UpdatedAt, @IsDeleted
                )";

            // AssessmentDate is formatted with "o" as given, not converted to UTC the way
            // CreatedAt and UpdatedAt already are, so its stored text keeps the caller's
            // DateTimeKind. Status goes in as its enum integer.
            await connection.ExecuteAsync(sql, new
            {
                Id = assessment.Id.ToString(),
                PatientId = assessment.PatientId.ToString(),
                assessment.Title,
                AssessmentDate = assessment.AssessmentDate.ToString("o"), // ISO 8601 format
                Status = (int)assessment.Status,
                assessment.Notes,
                assessment.DiagnosticDifficulties,
                assessment.DiagnosticResources,
                assessment.DiagnosticObjectives,
                CreatedAt = assessment.CreatedAt.ToString("o"),
                UpdatedAt = assessment.UpdatedAt.ToString("o"),
                IsDeleted = assessment.IsDeleted ? 1 : 0
            });

            _logger.LogInformation("Bilan créé : {AssessmentId}", assessment.Id);
            return assessment;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la création du bilan");
            throw;
        }
    }

    public async Task<bool> UpdateAsync(Assessment assessment)
    {
        try
        {
            assessment.UpdatedAt = DateTime.UtcNow;

            var connection = _databaseService.GetConnection();
            // PatientId, CreatedAt and IsDeleted are not changed. A soft-deleted or unknown Id
            // affects no rows and the method returns false, though the caller's UpdatedAt has
            // already been advanced.
            var sql = @"
                UPDATE Assessment SET
                    Title = @Title,
                    AssessmentDate = @AssessmentDate,
                    Status = @Status,
                    Notes = @Notes,
                    DiagnosticDifficulties = @DiagnosticDifficulties,
                    DiagnosticResources = @DiagnosticResources,
                    DiagnosticObjectives = @DiagnosticObjectives,
                    UpdatedAt = @UpdatedAt
                WHERE Id = @Id AND IsDeleted = 0";

            var rowsAffected = await connection.ExecuteAsync(sql, new
            {
                Id = assessment.Id.ToString(),
                assessment.Title,
                AssessmentDate = assessment.AssessmentDate.ToString("o"),
                Status = (int)assessment.Status,
                assessment.Notes,
                assessment.DiagnosticDifficulties,
                assessment.DiagnosticResources,
                assessment.DiagnosticObjectives,
                UpdatedAt = assessment.UpdatedAt.ToString("o")
            });

            _logger.LogInformation("Bilan mis à jour : {AssessmentId}", assessment.Id);
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la mise à jour du bilan {AssessmentId}", assessment.Id);
            throw;
        }
    }

    public async Task<bool> DeleteAsync(Guid id)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            // There is no IsDeleted filter, so repeating a delete on an already flagged assessment
            // still returns true and moves UpdatedAt forward.
            var sql = @"
                UPDATE Assessment SET
                    IsDeleted = 1,
                    UpdatedAt = @UpdatedAt
                WHERE Id = @Id";

            var rowsAffected = await connection.ExecuteAsync(sql, new
            {
                Id = id.ToString(),
                UpdatedAt = DateTime.UtcNow.ToString("o")
            });

            _logger.LogInformation("Bilan supprimé (soft delete) : {AssessmentId}", id);
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la suppression du bilan {AssessmentId}", id);
            throw;
        }
    }

    /// <summary>
    /// Recherche des bilans par terme (titre, notes)
    /// </summary>
    public async Task<List<Assessment>> SearchAsync(string searchTerm)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            var sql = @"
                SELECT * FROM Assessment
                WHERE IsDeleted = 0
                    AND (Title LIKE @SearchPattern OR Notes LIKE @SearchPattern)
                ORDER BY AssessmentDate DESC";

            // searchTerm is wrapped in % on both sides, so "dys" matches any Title or Notes
            // containing it. An empty or null term yields "%%", which matches every row whose
            // Title or Notes is not NULL. A % or _ inside the term acts as a LIKE wildcard, and a
            // NULL Notes never matches.
            var searchPattern = $"%{searchTerm}%";
            var results = await connection.QueryAsync<Assessment>(
                sql,
                new { SearchPattern = searchPattern }
            );

            return results.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la recherche de bilans avec le terme '{SearchTerm}'", searchTerm);
            throw;
        }
    }
}
