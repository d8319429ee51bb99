/*
 * Stores calendar appointments through Dapper. Domain Appointments become parameters with text
 * Guids and times, and rows are read into the private AppointmentDb shape before MapFromDb turns
 * them back into Appointment objects. Times are written as UTC round-trip text ending in Z, which
 * lets the range queries compare them as strings in time order. Deletion is soft: rows get
 * IsDeleted = 1, and every read and UpdateAsync skip such rows. Failures are logged and rethrown.
 */
using Dapper;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace Jalrarix.Services.Data;

/// <summary>
/// Service d'accès aux rendez-vous en base de données.
/// Format des dates : ISO 8601 en UTC pour garantir la cohérence entre timezones.
/// </summary>
public class AppointmentService : IAppointmentService
{
    private readonly IDatabaseService _databaseService;
    private readonly ILogger<AppointmentService> _logger;

    public AppointmentService(
        IDatabaseService databaseService,
        ILogger<AppointmentService> logger)
    {
        _databaseService = databaseService;
        _logger = logger;
    }

    /// <summary>
    /// Same query as GetByPeriodAsync over a half-open range: an appointment starting exactly at
    /// weekStart is included, and one starting exactly at weekEnd belongs to the next week.
    /// </summary>
    public async Task<List<Appointment>> GetByWeekAsync(DateTime weekStart, DateTime weekEnd)
    {
        try
        {
            _logger.LogInformation("Chargement des RDV du {Start} au {End}", weekStart, weekEnd);

            var connection = _databaseService.GetConnection();
            const string sql = @"
                SELECT * FROM Appointment
                WHERE StartTime >= @WeekStart AND StartTime < @WeekEnd AND IsDeleted = 0
                ORDER BY StartTime";

            // ToUniversalTime treats a Local or Unspecified bound as local time and leaves a Utc
            // bound unchanged. Both bounds then take the same Z text form as the stored StartTime,
            // so >= and < on text follow time order.
            var rows = await connection.QueryAsync<AppointmentDb>(sql, new
            {
                WeekStart = weekStart.ToUniversalTime().ToString("o"),
                WeekEnd = weekEnd.ToUniversalTime().ToString("o")
            });

            return rows.Select(MapFromDb).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors du chargement des RDV de la semaine");
            throw;
        }
    }

    public async Task<List<Appointment>> GetByPeriodAsync(DateTime start, DateTime end)
    {
        try
        {
            _logger.LogInformation("Chargement des RDV du {Start} au {End}", start, end);

            var connection = _databaseService.GetConnection();
            const string sql = @"
                SELECT * FROM Appointment
                WHERE StartTime >= @Start AND StartTime < @End AND IsDeleted = 0
                ORDER BY StartTime";

            // The bounds are converted exactly as in GetByWeekAsync, so both methods return the
            // same rows for the same range.
            var rows = await connection.QueryAsync<AppointmentDb>(sql, new
            {
                Start = start.ToUniversalTime().ToString("o"),
                End = end.ToUniversalTime().ToString("o")
            });

            return rows.Select(MapFromDb).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors du chargement des RDV de la période");
            throw;
        }
    }

    public async Task<Appointment?> GetByIdAsync(Guid id)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            var row = await connection.QuerySingleOrDefaultAsync<AppointmentDb>(
                "SELECT * FROM Appointment WHERE Id = @Id AND IsDeleted = 0",
                new { Id = id.ToString() });
            // A missing or soft-deleted Id gives null.
            return row == null ? null : MapFromDb(row);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors du chargement du RDV {Id}", id);
            throw;
        }
    }

    public async Task<Appointment> CreateAsync(Appointment appointment)
    {
        try
        {
            // Caller-supplied Id, timestamps and deleted flag are replaced before the insert.
            appointment.Id = Guid.NewGuid();
            appointment.CreatedAt = DateTime.UtcNow;
            appointment.UpdatedAt = DateTime.UtcNow;
            appointment.IsDeleted = false;

            var connection = _databaseService.GetConnection();
            // Status is written as the literal 0 rather than taken from the appointment;
            // UpdateAsync never changes it and MapFromDb does not read it back.
            const string sql = @"
                INSERT INTO Appointment (
                    Id, PatientId, Title, Type, StartTime, DurationMinutes, Price,
                    Notes, Status, RecurrenceGroupId, CreatedAt, UpdatedAt, IsDeleted
                ) VALUES (
                    @Id, @PatientId, @Title, @Type, @StartTime, @DurationMinutes, @Price,
                    @Notes, 0, @RecurrenceGroupId, @CreatedAt, @UpdatedAt, @IsDeleted
                )";

            // Type is stored as its enum integer and Price is converted from decimal to double. A
            // null PatientId or RecurrenceGroupId becomes a NULL column, and StartTime is
            // converted to UTC so it matches the range queries.
            await connection.ExecuteAsync(sql, new
            {
                Id = appointment.Id.ToString(),
                PatientId = appointment.PatientId?.ToString(),
                appointment.Title,
                Type = (int)appointment.Type,
                StartTime = appointment.StartTime.ToUniversalTime().ToString("o"),
                appointment.DurationMinutes,
                Price = (double)appointment.Price,
                appointment.Notes,
                RecurrenceGroupId = appointment.RecurrenceGroupId?.ToString(),
                CreatedAt = appointment.CreatedAt.ToString("o"),
                UpdatedAt = appointment.UpdatedAt.ToString("o"),
                IsDeleted = 0
            });

            _logger.LogInformation("RDV créé : {Id} ({Type}) le {Date}",
                appointment.Id, appointment.Type, appointment.StartTime);

            return appointment;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la création du RDV");
            throw;
        }
    }

    public async Task<bool> UpdateAsync(Appointment appointment)
    {
        try
        {
            appointment.UpdatedAt = DateTime.UtcNow;

            var connection = _databaseService.GetConnection();
            // CreatedAt, Status and IsDeleted are left as they are. Because of the IsDeleted = 0
            // filter, updating a soft-deleted appointment affects no rows and returns false.
            const string sql = @"
                UPDATE Appointment SET
                    PatientId         = @PatientId,
                    Title             = @Title,
                    Type              = @Type,
                    StartTime         = @StartTime,
                    DurationMinutes   = @DurationMinutes,
                    Price             = @Price,
                    Notes             = @Notes,
                    RecurrenceGroupId = @RecurrenceGroupId,
                    UpdatedAt         = @UpdatedAt
                WHERE Id = @Id AND IsDeleted = 0";

            var rowsAffected = await connection.ExecuteAsync(sql, new
            {
                Id = appointment.Id.ToString(),
                PatientId = appointment.PatientId?.ToString(),
                appointment.Title,
                Type = (int)appointment.Type,
                StartTime = appointment.StartTime.ToUniversalTime().ToString("o"),
                appointment.DurationMinutes,
                Price = (double)appointment.Price,
                appointment.Notes,
                RecurrenceGroupId = appointment.RecurrenceGroupId?.ToString(),
                UpdatedAt = appointment.UpdatedAt.ToString("o")
            });

            _logger.LogInformation("RDV mis à jour : {Id}", appointment.Id);
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la mise à jour du RDV {Id}", appointment.Id);
            throw;
        }
    }

    public async Task<bool> DeleteAsync(Guid id)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            // There is no IsDeleted filter here, so deleting an already deleted appointment still
            // matches, refreshes UpdatedAt and returns true; only an unknown Id returns false.
            var rowsAffected = await connection.ExecuteAsync(
                "UPDATE Appointment SET IsDeleted = 1, UpdatedAt = @UpdatedAt WHERE Id = @Id",
                new { Id = id.ToString(), UpdatedAt = DateTime.UtcNow.ToString("o") });

            _logger.LogInformation("RDV supprimé (soft delete) : {Id}", id);
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la suppression du RDV {Id}", id);
            throw;
        }
    }

    /// <summary>
    /// Soft-delete tous les RDV d'une série à partir d'une date UTC donnée (incluse).
    /// Retourne la liste des RDV supprimés pour que le ViewModel puisse les retirer du calendrier.
    /// </summary>
    public async Task<List<Appointment>> DeleteRecurrenceGroupFromAsync(Guid recurrenceGroupId, DateTime fromDateUtc)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            var groupId = recurrenceGroupId.ToString();
            // fromDateUtc is formatted as given, without ToUniversalTime, so it must already be of
            // Kind Utc. A Local value would produce an offset such as +01:00 instead of Z, and the
            // text comparison with stored StartTime would no longer follow time order.
            var from = fromDateUtc.ToString("o");

            // Récupérer les RDV avant de les supprimer (pour les retirer du calendrier)
            const string selectSql = "SELECT * FROM Appointment WHERE RecurrenceGroupId = @GroupId AND StartTime >= @From AND IsDeleted = 0";

            var toDelete = await connection.QueryAsync<AppointmentDb>(selectSql, new { GroupId = groupId, From = from });
            var deletedList = toDelete.ToList();

            // Uses exactly the select's filter so the same rows are flagged; the affected-row
            // count is not checked against the list.
            const string updateSql = "UPDATE Appointment SET IsDeleted = 1, UpdatedAt = @Now WHERE RecurrenceGroupId = @GroupId AND StartTime >= @From AND IsDeleted = 0";

            await connection.ExecuteAsync(updateSql, new { GroupId = groupId, From = from, Now = DateTime.UtcNow.ToString("o") });

            _logger.LogInformation("Série {GroupId} : {Count} RDV futurs soft-deletés", recurrenceGroupId, deletedList.Count);
            // These appointments were read before the update, so their IsDeleted is still false.
            // An empty list means no live appointment of the series starts at or after
            // fromDateUtc.
            return deletedList.Select(MapFromDb).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la suppression de la série {GroupId}", recurrenceGroupId);
            throw;
        }
    }

    // ──────────────────────────────────────────────
    // Mapping
    // ──────────────────────────────────────────────

    private class AppointmentDb
    {
        /// <summary>
        /// Mirrors the stored row: Guids and times are text, Price is a double and IsDeleted is an
        /// integer flag. Property names match the columns so SELECT * maps onto them.
        /// </summary>
        public string Id { get; set; } = string.Empty;
        public string? PatientId { get; set; }
        public string Title { get; set; } = string.Empty;
        public int Type { get; set; }
        public string StartTime { get; set; } = string.Empty;
        public int DurationMinutes { get; set; }
        public double Price { get; set; }
        public string? Notes { get; set; }
        public string? RecurrenceGroupId { get; set; }
        public string CreatedAt { get; set; } = string.Empty;
        public string UpdatedAt { get; set; } = string.Empty;
        public int IsDeleted { get; set; }
    }

    /// <summary>
    /// Guid.Parse throws FormatException on malformed id text. DateTime.Parse turns text ending in
    /// Z into local time, and ToUniversalTime brings it back, so a stored value returns as its
    /// original UTC instant with Kind Utc. The double-to-decimal cast throws OverflowException for
    /// values outside the decimal range. Any IsDeleted other than 1 maps to false.
    /// </summary>
    private static Appointment MapFromDb(AppointmentDb db) => new()
    {
        Id = Guid.Parse(db.Id),
        PatientId = db.PatientId == null ? null : Guid.Parse(db.PatientId),
        Title = db.Title,
        Type = (AppointmentType)db.Type,
        StartTime = DateTime.Parse(db.StartTime).ToUniversalTime(),
        DurationMinutes = db.DurationMinutes,
        Price = (decimal)db.Price,
        Notes = db.Notes,
        RecurrenceGroupId = db.RecurrenceGroupId == null ? null : Guid.Parse(db.RecurrenceGroupId),
        CreatedAt = DateTime.Parse(db.CreatedAt).ToUniversalTime(),
        UpdatedAt = DateTime.Parse(db.UpdatedAt).ToUniversalTime(),
        IsDeleted = db.IsDeleted == 1
    };
}
