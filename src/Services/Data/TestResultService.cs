/*
 * Reads and writes TestResult rows through a connection obtained from the injected database
 * service, with one Dapper call per method. Guids are bound as hyphenated strings and timestamps
 * as round-trip ISO 8601 text, so key and date columns are compared and sorted as text.
 * CreateAsync assigns the Id and both timestamps on the caller's object before inserting it, and
 * UpdateAsync refreshes UpdatedAt before writing. Every method logs a failure with the relevant id
 * and then rethrows the original exception.
 */
using Dapper;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;
using System.Linq;

namespace Jalrarix.Services.Data;

/// <summary>
/// Service de gestion des résultats de tests
/// </summary>
public class TestResultService : ITestResultService
{
    private readonly IDatabaseService _databaseService;
    private readonly ILogger<TestResultService> _logger;

    public TestResultService(
        IDatabaseService databaseService,
        ILogger<TestResultService> logger)
    {
        _databaseService = databaseService;
        _logger = logger;
    }

    public async Task<List<TestResult>> GetByAssessmentIdAsync(Guid assessmentId)
    {
        try
        {
            // With DatabaseService behind the interface, this throws InvalidOperationException
            // until InitializeAsync has succeeded, and it returns the same shared connection on
            // each call, so this method must not dispose it.
            var connection = _databaseService.GetConnection();
            // CreatedAt is stored as "o" text from UtcNow, a fixed-width format, so sorting the
            // text in ascending order also sorts by creation time.
            const string sql = @"
                SELECT * FROM TestResult
                WHERE AssessmentId = @AssessmentId
                ORDER BY CreatedAt ASC";

            // The Guid is bound with ToString(), the hyphenated "D" form that
            // SqliteGuidTypeHandler also writes, so the text comparison matches stored keys; an
            // assessment with no results yields an empty list, not null.
            var results = await connection.QueryAsync<TestResult>(
                sql,
                new { AssessmentId = assessmentId.ToString() });

            return results.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la récupération des résultats de tests du bilan {AssessmentId}", assessmentId);
            // A bare throw keeps the original stack trace after logging.
            throw;
        }
    }

    public async Task<TestResult?> GetByIdAsync(Guid id)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            const string sql = "SELECT * FROM TestResult WHERE Id = @Id";

            // Gives null when no row has this Id; Dapper's single-or-default call throws if more
            // than one row comes back.
            return await connection.QuerySingleOrDefaultAsync<TestResult>(
                sql,
                new { Id = id.ToString() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la récupération du résultat de test {TestResultId}", id);
            throw;
        }
    }

    public async Task<TestResult> CreateAsync(TestResult testResult)
    {
        try
        {
            // Any Id or timestamps the caller set are overwritten, and the same instance is
            // returned, so the caller's object ends up carrying the stored values.
            testResult.Id = Guid.NewGuid();
            testResult.CreatedAt = DateTime.UtcNow;
            testResult.UpdatedAt = DateTime.UtcNow;

            var connection = _databaseService.GetConnection();
            const string sql = @"
                INSERT INTO TestResult (
                    Id, AssessmentId, TestCode, TestData, CalculatedScores,
                    GeneratedAnalysis, CompletedAt, CreatedAt, UpdatedAt
                ) VALUES (
                    @Id, @AssessmentId, @TestCode, @TestData, @CalculatedScores,
                    @GeneratedAnalysis, @CompletedAt, @CreatedAt, @UpdatedAt
                )";

            // CompletedAt stays null when unset, which Dapper sends as NULL; the other dates come
            // from UtcNow, so their "o" text ends in Z.
            await connection.ExecuteAsync(sql, new
            {
                Id = testResult.Id.ToString(),
                AssessmentId = testResult.AssessmentId.ToString(),
                testResult.TestCode,
                testResult.TestData,
                testResult.CalculatedScores,
                testResult.GeneratedAnalysis,
                CompletedAt = testResult.CompletedAt?.ToString("o"),
                CreatedAt = testResult.CreatedAt.ToString("o"),
                UpdatedAt = testResult.UpdatedAt.ToString("o")
            });

            _logger.LogInformation("Résultat de test créé : {TestResultId} pour le bilan {AssessmentId}", testResult.Id, testResult.AssessmentId);

            return testResult;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la création du résultat de test");
            throw;
        }
    }

    public async Task<bool> UpdateAsync(TestResult testResult)
    {
        try
        {
            // UpdatedAt changes on the passed object even if no row ends up matching.
            testResult.UpdatedAt = DateTime.UtcNow;

            var connection = _databaseService.GetConnection();
            // AssessmentId, TestCode and CreatedAt are left out of SET, so an update never moves a
            // result to another assessment or changes its test code.
            const string sql = @"
                UPDATE TestResult SET
                    TestData = @TestData,
                    CalculatedScores = @CalculatedScores,
                    GeneratedAnalysis = @GeneratedAnalysis,
                    CompletedAt = @CompletedAt,
                    UpdatedAt = @UpdatedAt
                WHERE Id = @Id";

            var rowsAffected = await connection.ExecuteAsync(sql, new
            {
                Id = testResult.Id.ToString(),
                testResult.TestData,
                testResult.CalculatedScores,
                testResult.GeneratedAnalysis,
                CompletedAt = testResult.CompletedAt?.ToString("o"),
                UpdatedAt = testResult.UpdatedAt.ToString("o")
            });

            _logger.LogInformation("Résultat de test mis à jour : {TestResultId}", testResult.Id);

            // False means no row had this Id; nothing is thrown in that case.
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la mise à jour du résultat de test {TestResultId}", testResult.Id);
            throw;
        }
    }

    public async Task<bool> DeleteAsync(Guid id)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            const string sql = "DELETE FROM TestResult WHERE Id = @Id";

            var rowsAffected = await connection.ExecuteAsync(sql, new { Id = id.ToString() });

            _logger.LogInformation("Résultat de test supprimé : {TestResultId}", id);

            // Deleting an Id that does not exist returns false rather than throwing.
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la suppression du résultat de test {TestResultId}", id);
            throw;
        }
    }
}
