/*
 * Loads or lazily creates the single row of calendar and default-price settings for a user
 * profile. Values are kept in storage-friendly forms: Guids as strings, timestamps as round-trip
 * ("o") text, the weekend flag as 1/0 and prices as double. The private PlanningSettingsDb row
 * type receives raw query results, and MapFromDb turns them back into the domain PlanningSettings.
 * Write paths do the opposite conversion inline in each anonymous parameter object, so a column
 * added to one direction must be added to the other as well.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;

namespace Jalrarix.Services.Data
{
    public class PlanningSettingsService : IPlanningSettingsService
    {
        /// <summary>
        /// Each method asks this service for a connection per call; nothing here opens, closes or
        /// disposes it.
        /// </summary>
        private readonly IDatabaseService _databaseService;
        private readonly ILogger<PlanningSettingsService> _logger;

        public PlanningSettingsService(
            IDatabaseService databaseService,
            ILogger<PlanningSettingsService> logger)
        {
            _databaseService = databaseService;
            _logger = logger;
        }

        /// <summary>
        /// Returns the stored settings for the profile, or inserts and returns a new row when none
        /// exists, so callers never get null.
        /// </summary>
        public async Task<PlanningSettings> GetOrCreateAsync(Guid userProfileId)
        {
            try
            {
                var connection = _databaseService.GetConnection();
                var query = "SELECT * FROM PlanningSettings WHERE UserProfileId = @UserProfileId";
                // With Dapper's QuerySingleOrDefault, no matching row yields null and more than
                // one matching row throws, which the catch below logs and rethrows.
                var item = await connection.QuerySingleOrDefaultAsync<PlanningSettingsDb>(
                    query, new { UserProfileId = userProfileId.ToString() });

                if (item != null)
                    return MapFromDb(item);

                _logger.LogInformation("Création des paramètres planning par défaut pour l'utilisateur {UserId}", userProfileId);
                // Only identity and timestamps are set here; the calendar and price fields keep
                // whatever initial values PlanningSettings gives them, and those values are what
                // the insert stores.
                var settings = new PlanningSettings
                {
                    Id = Guid.NewGuid(),
                    UserProfileId = userProfileId,
                    CreatedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                var insertQuery = @"
                INSERT INTO PlanningSettings (
                    Id, UserProfileId, FirstDayOfWeek, DayStartHour, DayEndHour,
                    DefaultDurationMinutes, ShowWeekends,
                    DefaultPriceBilan, DefaultPriceSuivi, DefaultPriceConsultation, DefaultPriceAutre,
                    CreatedAt, UpdatedAt
                ) VALUES (
                    @Id, @UserProfileId, @FirstDayOfWeek, @DayStartHour, @DayEndHour,
                    @DefaultDurationMinutes, @ShowWeekends,
                    @DefaultPriceBilan, @DefaultPriceSuivi, @DefaultPriceConsultation, @DefaultPriceAutre,
                    @CreatedAt, @UpdatedAt
                )";

                // Conversions must match what MapFromDb reads back: Guid to string, bool to 1 or
                // 0, decimal to double, DateTime to ISO 8601 round-trip text.
                await connection.ExecuteAsync(insertQuery, new
                {
                    Id = settings.Id.ToString(),
                    UserProfileId = settings.UserProfileId.ToString(),
                    settings.FirstDayOfWeek,
                    settings.DayStartHour,
                    settings.DayEndHour,
                    settings.DefaultDurationMinutes,
                    ShowWeekends = settings.ShowWeekends ? 1 : 0,
                    DefaultPriceBilan = (double)settings.DefaultPriceBilan,
                    DefaultPriceSuivi = (double)settings.DefaultPriceSuivi,
                    DefaultPriceConsultation = (double)settings.DefaultPriceConsultation,
                    DefaultPriceAutre = (double)settings.DefaultPriceAutre,
                    CreatedAt = settings.CreatedAt.ToString("o"),
                    UpdatedAt = settings.UpdatedAt.ToString("o")
                });
                // The object built in memory is returned as is, without reading the inserted row
                // back.
                return settings;
            }
            catch (Exception ex)
            {
                // Logged, then rethrown with a bare throw so the original stack trace reaches the
                // caller.
                _logger.LogError(ex, "Erreur lors du chargement des paramètres planning");
                throw;
            }
        }

        /// <summary>
        /// Writes every editable field back to the row matched by settings.Id; UserProfileId and
        /// CreatedAt are not in the SET list and stay unchanged.
        /// </summary>
        public async Task<bool> UpdateAsync(PlanningSettings settings)
        {
            try
            {
                // The timestamp is set on the caller's object before the write, so it changes even
                // when no row matches or the write throws.
                settings.UpdatedAt = DateTime.UtcNow;
                var rows = await _databaseService.GetConnection().ExecuteAsync(@"
                UPDATE PlanningSettings SET
                    FirstDayOfWeek           = @FirstDayOfWeek,
                    DayStartHour             = @DayStartHour,
                    DayEndHour               = @DayEndHour,
                    DefaultDurationMinutes   = @DefaultDurationMinutes,
                    ShowWeekends             = @ShowWeekends,
                    DefaultPriceBilan        = @DefaultPriceBilan,
                    DefaultPriceSuivi        = @DefaultPriceSuivi,
                    DefaultPriceConsultation = @DefaultPriceConsultation,
                    DefaultPriceAutre        = @DefaultPriceAutre,
                    UpdatedAt                = @UpdatedAt
                WHERE Id = @Id",
                    new
                    {
                        Id = settings.Id.ToString(),
                        settings.FirstDayOfWeek,
                        settings.DayStartHour,
                        settings.DayEndHour,
                        settings.DefaultDurationMinutes,
                        ShowWeekends             = settings.ShowWeekends ? 1 : 0,
                        DefaultPriceBilan        = (double)settings.DefaultPriceBilan,
                        DefaultPriceSuivi        = (double)settings.DefaultPriceSuivi,
                        DefaultPriceConsultation = (double)settings.DefaultPriceConsultation,
                        DefaultPriceAutre        = (double)settings.DefaultPriceAutre,
                        UpdatedAt                = settings.UpdatedAt.ToString("o")
                    });

                _logger.LogInformation("Paramètres planning mis à jour pour {UserId}", settings.UserProfileId);
                // False means no row had this Id.
                return rows > 0;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur lors de la mise à jour des paramètres planning");
                throw;
            }
        }

        /// <summary>
        /// Reverses the write conversions; for example a stored ShowWeekends of 1 becomes true, any
        /// other value false, and a stored price of 45.5 becomes 45.5m.
        /// </summary>
        private static PlanningSettings MapFromDb(PlanningSettingsDb db)
        {
            return new PlanningSettings
            {
                Id                       = Guid.Parse(db.Id),
                UserProfileId            = Guid.Parse(db.UserProfileId),
                FirstDayOfWeek           = db.FirstDayOfWeek,
                DayStartHour             = db.DayStartHour,
                DayEndHour               = db.DayEndHour,
                DefaultDurationMinutes   = db.DefaultDurationMinutes,
                ShowWeekends             = db.ShowWeekends == 1,
                DefaultPriceBilan        = (decimal)db.DefaultPriceBilan,
                DefaultPriceSuivi        = (decimal)db.DefaultPriceSuivi,
                DefaultPriceConsultation = (decimal)db.DefaultPriceConsultation,
                DefaultPriceAutre        = (decimal)db.DefaultPriceAutre,
                CreatedAt                = DateTime.Parse(db.CreatedAt).ToUniversalTime(),
                UpdatedAt                = DateTime.Parse(db.UpdatedAt).ToUniversalTime()
            };
        }

        /// <summary>
        /// Shape of a raw PlanningSettings row as Dapper fills it; column names must match these
        /// property names.
        /// </summary>
        private class PlanningSettingsDb
        {
            public string Id { get; set; } = string.Empty;
            public string UserProfileId { get; set; } = string.Empty;
            public int FirstDayOfWeek { get; set; }
            public int DayStartHour { get; set; }
            public int DayEndHour { get; set; }
            public int DefaultDurationMinutes { get; set; }
            public int ShowWeekends { get; set; }
            public double DefaultPriceBilan { get; set; }
            public double DefaultPriceSuivi { get; set; }
            public double DefaultPriceConsultation { get; set; }
            public double DefaultPriceAutre { get; set; }
            /// <summary>
            /// Read through DateTime.Parse and ToUniversalTime in MapFromDb, so a "o" string ending
            /// in Z comes back as UTC after being parsed into local time.
            /// </summary>
            public string CreatedAt { get; set; } = string.Empty;
            public string UpdatedAt { get; set; } = string.Empty;
        }
    }
}
