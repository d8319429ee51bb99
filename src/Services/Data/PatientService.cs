/*
 * Reads and writes patient rows and each patient's single anamnesis row through Dapper, on the
 * connection that IDatabaseService hands out. Each public method fetches that connection for its
 * own call and runs one SQL statement, or two for the anamnesis upsert. On any exception it logs
 * the error and rethrows it unchanged, so callers still see the original error. Patient writes go
 * through ToParameters, which stores Guid and DateTime as text, so the WHERE clauses compare
 * against id.ToString(). Patient queries skip rows with IsDeleted = 1, while the anamnesis row of
 * a soft-deleted patient stays until DeleteAnamnesisAsync removes it.
 */
using Dapper;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace Jalrarix.Services.Data;

/// <summary>
/// Service d'accès aux données des patients et de leur anamnèse (une ligne par patient).
/// Les patients sont supprimés logiquement (IsDeleted) ; l'anamnèse est supprimée réellement.
/// Guid et dates sont écrits en texte, Gender et SchoolGrade en int.
/// </summary>
public class PatientService : IPatientService
{
    /// <summary>
    /// Supplies the IDbConnection each method runs its Dapper call on; the service keeps no
    /// connection of its own between calls.
    /// </summary>
    private readonly IDatabaseService _databaseService;
    private readonly ILogger<PatientService> _logger;

    public PatientService(
        IDatabaseService databaseService,
        ILogger<PatientService> logger)
    {
        _databaseService = databaseService;
        _logger = logger;
    }

    /// <summary>
    /// Returns every patient that is not soft-deleted, sorted by last name and then first name; an
    /// empty table gives an empty list, not null.
    /// </summary>
    public async Task<List<Patient>> GetAllAsync()
    {
        try
        {
            var connection = _databaseService.GetConnection();
            var sql = @"
                SELECT * FROM Patient
                WHERE IsDeleted = 0
                ORDER BY LastName, FirstName";

            var results = await connection.QueryAsync<Patient>(sql);
            return results.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la récupération des patients");
            throw;
        }
    }

    /// <summary>
    /// Returns null both when no row has this Id and when the row is soft-deleted, so a caller
    /// cannot tell the two cases apart.
    /// </summary>
    public async Task<Patient?> GetByIdAsync(Guid id)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            var sql = @"SELECT * FROM Patient WHERE Id = @Id AND IsDeleted = 0";

            // The Guid is passed in its string form to match the text that ToParameters writes
            // into the Id column; QuerySingleOrDefault throws if more than one row matches.
            return await connection.QuerySingleOrDefaultAsync<Patient>(sql, new { Id = id.ToString() });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la récupération du patient {PatientId}", id);
            throw;
        }
    }

    /// <summary>
    /// Overwrites the caller's Id, both timestamps and IsDeleted on the passed object, inserts it
    /// and returns that same instance, so the caller reads the new Id from its own object.
    /// </summary>
    public async Task<Patient> CreateAsync(Patient patient)
    {
        try
        {
            patient.Id = Guid.NewGuid();
            // CreatedAt and UpdatedAt come from two separate clock reads, so they can differ by a
            // few ticks.
            patient.CreatedAt = DateTime.UtcNow;
            patient.UpdatedAt = DateTime.UtcNow;
            patient.IsDeleted = false;

            var connection = _databaseService.GetConnection();
            var sql = @"
                INSERT INTO Patient (
                    Id, FirstName, LastName, DateOfBirth, Gender, SchoolGrade, SchoolName, SchoolCity, RedoubledGrades,
                    HasAesh, AeshHoursPerWeek, HasRased, ParentalSituation, CustodyMode, Email, Phone, Address, Notes,
                    CreatedAt, UpdatedAt, IsDeleted
                ) VALUES (
                    @Id, @FirstName, @LastName, @DateOfBirth, @Gender, @SchoolGrade, @SchoolName, @SchoolCity,
                    @RedoubledGrades, @HasAesh, @AeshHoursPerWeek, @HasRased, @ParentalSituation, @CustodyMode, @Email,
                    @Phone, @Address, @Notes, @CreatedAt, @UpdatedAt, @IsDeleted
                )";

            // If the insert fails, the object already carries the new Id and timestamps when the
            // exception is rethrown.
            await connection.ExecuteAsync(sql, ToParameters(patient));

            _logger.LogInformation("Patient créé : {PatientId}", patient.Id);
            return patient;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la création du patient");
            throw;
        }
    }

    /// <summary>
    /// Writes every column except Id, CreatedAt and IsDeleted, so those stored values never change
    /// here. Returns false when the Id is unknown or the patient is soft-deleted, because of the
    /// IsDeleted = 0 filter.
    /// </summary>
    public async Task<bool> UpdateAsync(Patient patient)
    {
        try
        {
            // Set on the caller's object before the query runs, so it changes even when no row
            // ends up updated.
            patient.UpdatedAt = DateTime.UtcNow;

            var connection = _databaseService.GetConnection();
            var sql = @"
                UPDATE Patient SET
                    FirstName = @FirstName,
                    LastName = @LastName,
                    DateOfBirth = @DateOfBirth,
                    Gender = @Gender,
                    SchoolGrade = @SchoolGrade,
                    SchoolName = @SchoolName,
                    SchoolCity = @SchoolCity,
                    RedoubledGrades = @RedoubledGrades,
                    HasAesh = @HasAesh,
                    AeshHoursPerWeek = @AeshHoursPerWeek,
                    HasRased = @HasRased,
                    ParentalSituation = @ParentalSituation,
                    CustodyMode = @CustodyMode,
                    Email = @Email,
                    Phone = @Phone,
                    Address = @Address,
                    Notes = @Notes,
                    UpdatedAt = @UpdatedAt
                WHERE Id = @Id AND IsDeleted = 0";

            var rowsAffected = await connection.ExecuteAsync(sql, ToParameters(patient));

            _logger.LogInformation("Patient mis à jour : {PatientId}", patient.Id);
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la mise à jour du patient {PatientId}", patient.Id);
            throw;
        }
    }

    /// <summary>
    /// Soft delete: marks the row and stamps UpdatedAt but keeps all data. The WHERE clause has no
    /// IsDeleted filter, so deleting an already deleted patient still matches its row and returns
    /// true; only an unknown Id returns false.
    /// </summary>
    public async Task<bool> DeleteAsync(Guid id)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            var sql = @"
                UPDATE Patient SET
                    IsDeleted = 1,
                    UpdatedAt = @UpdatedAt
                WHERE Id = @Id";

            // UpdatedAt uses the same round-trip "o" text format as ToParameters, so every stored
            // timestamp has one shape.
            var rowsAffected = await connection.ExecuteAsync(sql, new
            {
                Id = id.ToString(),
                UpdatedAt = DateTime.UtcNow.ToString("o")
            });

            _logger.LogInformation("Patient supprimé (soft delete) : {PatientId}", id);
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la suppression du patient {PatientId}", id);
            throw;
        }
    }

    /// <summary>
    /// Recherche des patients par prénom ou nom
    /// </summary>
    public async Task<List<Patient>> SearchAsync(string searchTerm)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            var sql = @"
                SELECT * FROM Patient
                WHERE IsDeleted = 0
                    AND (FirstName LIKE @SearchPattern OR LastName LIKE @SearchPattern)
                ORDER BY LastName, FirstName";

            // The term is wrapped as %term%, so it matches anywhere in either name. An empty term
            // matches every active patient, and any % or _ in the term acts as a LIKE wildcard
            // rather than a literal character. SQLite's LIKE ignores case only for ASCII letters,
            // so accented letters must match their case exactly.
            var results = await connection.QueryAsync<Patient>(
                sql,
                new { SearchPattern = $"%{searchTerm}%" }
            );

            return results.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la recherche de patients : {SearchTerm}", searchTerm);
            throw;
        }
    }

    /// <summary>
    /// Looks the row up by PatientId and returns null if none was ever saved; it does not check
    /// whether the patient itself is soft-deleted.
    /// </summary>
    public async Task<PatientAnamnesis?> GetAnamnesisAsync(Guid patientId)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            var sql = @"SELECT * FROM PatientAnamnesis WHERE PatientId = @PatientId";

            return await connection.QuerySingleOrDefaultAsync<PatientAnamnesis>(
                sql,
                new { PatientId = patientId.ToString() }
            );
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la récupération de l'anamnèse du patient {PatientId}", patientId);
            throw;
        }
    }

    /// <summary>
    /// Met à jour la ligne du patient si elle existe, sinon l'insère.
    /// </summary>
    public async Task<PatientAnamnesis> SaveAnamnesisAsync(PatientAnamnesis anamnesis)
    {
        try
        {
            // Stamped on the caller's object before the parameters are built, so the same time is
            // both written and visible to the caller afterwards.
            anamnesis.UpdatedAt = DateTime.UtcNow;

            // Les propriétés sont passées telles quelles (bool en 0/1, byte? en entier) ; Guid, dates
            // et poids sont convertis comme dans les autres services.
            var parameters = new DynamicParameters(anamnesis);
            // Id and CreatedAt are read only by the INSERT below, so after the first save the
            // stored Id and CreatedAt stay as first written, whatever the object holds later. The
            // method never assigns either value, so the caller must set them before the first
            // save.
            parameters.Add("Id", anamnesis.Id.ToString());
            parameters.Add("PatientId", anamnesis.PatientId.ToString());
            parameters.Add("BirthWeight", (double?)anamnesis.BirthWeight);
            parameters.Add("CreatedAt", anamnesis.CreatedAt.ToString("o"));
            parameters.Add("UpdatedAt", anamnesis.UpdatedAt.ToString("o"));

            var connection = _databaseService.GetConnection();
            var updateSql = @"
                UPDATE PatientAnamnesis SET
                    BornAtWeeks = @BornAtWeeks, BirthWeight = @BirthWeight, AgeStartedWalking = @AgeStartedWalking,
                    CrawlingMode = @CrawlingMode, AgeDaytimeDryness = @AgeDaytimeDryness,
                    HasDaytimeAccidents = @HasDaytimeAccidents,
                    DaytimeDrynessBeforePreschool = @DaytimeDrynessBeforePreschool,
                    AgeNighttimeDryness = @AgeNighttimeDryness, HasNighttimeAccidents = @HasNighttimeAccidents,
                    NighttimeDrynessBeforePreschool = @NighttimeDrynessBeforePreschool,
                    OralLanguageIssues = @OralLanguageIssues, WrittenLanguageIssues = @WrittenLanguageIssues,
                    HasGlasses = @HasGlasses, GlassesType = @GlassesType, IsMyope = @IsMyope,
                    IsHypermetrope = @IsHypermetrope, IsAstigmate = @IsAstigmate, IsPresbyte = @IsPresbyte,
                    HasStrabisme = @HasStrabisme, HasGlassesDeRepos = @HasGlassesDeRepos,
                    ClumsyDropsObjects = @ClumsyDropsObjects, ClumsyBumpsInto = @ClumsyBumpsInto,
                    ClumsyFalls = @ClumsyFalls, SlowMovements = @SlowMovements,
                    DifficultTimeManagement = @DifficultTimeManagement, IsFatigable = @IsFatigable,
                    MealCutleryDifficulty = @MealCutleryDifficulty, MealCuttingDifficulty = @MealCuttingDifficulty,
                    MealSpills = @MealSpills, MealFoodAround = @MealFoodAround, MealBringToMouth = @MealBringToMouth,
                    DressingFrontBack = @DressingFrontBack, DressingButtons = @DressingButtons,
                    DressingZipper = @DressingZipper, DressingSocks = @DressingSocks, DressingShoes = @DressingShoes,
                    DressingLaces = @DressingLaces, HygieneTeeth = @HygieneTeeth, HygieneHair = @HygieneHair,
                    HygieneWash = @HygieneWash, HygieneNose = @HygieneNose, AgeBiking = @AgeBiking,
                    AgeSwimming = @AgeSwimming, SwimmingCoordDifficulty = @SwimmingCoordDifficulty,
                    RegularSport = @RegularSport, ScreenTimeWeekday = @ScreenTimeWeekday,
                    ScreenTimeWeekend = @ScreenTimeWeekend, OtherHobbies = @OtherHobbies, HasPAP = @HasPAP,
                    RelationDifficultyChildren = @RelationDifficultyChildren,
                    RelationDifficultyYounger = @RelationDifficultyYounger,
                    RelationDifficultySameAge = @RelationDifficultySameAge,
                    RelationDifficultyOlder = @RelationDifficultyOlder,
                    RelationDifficultyTeachers = @RelationDifficultyTeachers, EasySubjects = @EasySubjects,
                    HomeworkDifficulty = @HomeworkDifficulty, HomeworkTimeHours = @HomeworkTimeHours,
                    LackOfCareGeneral = @LackOfCareGeneral, LackOfCareNotebooks = @LackOfCareNotebooks,
                    LackOfCareFolders = @LackOfCareFolders, LackOfCareRulers = @LackOfCareRulers,
                    DisorganizedBackpack = @DisorganizedBackpack, DisorganizedLocker = @DisorganizedLocker,
                    DisorganizedRoom = @DisorganizedRoom, ForgetsThings = @ForgetsThings,
                    ForgetsHomework = @ForgetsHomework,
                    WritingDifficultySinceKindergarten = @WritingDifficultySinceKindergarten, SlowWriting = @SlowWriting,
                    PainfulWriting = @PainfulWriting, NeedsExtraTime = @NeedsExtraTime,
                    DifficultyUnderstandingMaps = @DifficultyUnderstandingMaps,
                    DifficultyUnderstandingGraphs = @DifficultyUnderstandingGraphs, FineMotorCrafts = @FineMotorCrafts,
                    FineMotorSmallItems = @FineMotorSmallItems, FineMotorColoring = @FineMotorColoring,
                    FineMotorGraphs = @FineMotorGraphs, DislikesDrawing = @DislikesDrawing,
                    DrawingsNotResembling = @DrawingsNotResembling, DrawingsPoor = @DrawingsPoor, UpdatedAt = @UpdatedAt
                WHERE PatientId = @PatientId";

            // Upsert in two steps keyed on PatientId. Example: on the first save for a patient the
            // UPDATE matches nothing, so rowsAffected is 0 and the INSERT runs; on a later save
            // rowsAffected is 1 and the insert is skipped.
            var rowsAffected = await connection.ExecuteAsync(updateSql, parameters);
            if (rowsAffected == 0)
            {
                var insertSql = @"
                INSERT INTO PatientAnamnesis (
                    Id, PatientId, BornAtWeeks, BirthWeight, AgeStartedWalking, CrawlingMode, AgeDaytimeDryness,
                    HasDaytimeAccidents, DaytimeDrynessBeforePreschool, AgeNighttimeDryness, HasNighttimeAccidents,
                    NighttimeDrynessBeforePreschool, OralLanguageIssues, WrittenLanguageIssues, HasGlasses, GlassesType,
                    IsMyope, IsHypermetrope, IsAstigmate, IsPresbyte, HasStrabisme, HasGlassesDeRepos, ClumsyDropsObjects,
                    ClumsyBumpsInto, ClumsyFalls, SlowMovements, DifficultTimeManagement, IsFatigable,
                    MealCutleryDifficulty, MealCuttingDifficulty, MealSpills, MealFoodAround, MealBringToMouth,
                    DressingFrontBack, DressingButtons, DressingZipper, DressingSocks, DressingShoes, DressingLaces,
                    HygieneTeeth, HygieneHair, HygieneWash, HygieneNose, AgeBiking, AgeSwimming, SwimmingCoordDifficulty,
                    RegularSport, ScreenTimeWeekday, ScreenTimeWeekend, OtherHobbies, HasPAP, RelationDifficultyChildren,
                    RelationDifficultyYounger, RelationDifficultySameAge, RelationDifficultyOlder,
                    RelationDifficultyTeachers, EasySubjects, HomeworkDifficulty, HomeworkTimeHours, LackOfCareGeneral,
                    LackOfCareNotebooks, LackOfCareFolders, LackOfCareRulers, DisorganizedBackpack, DisorganizedLocker,
                    DisorganizedRoom, ForgetsThings, ForgetsHomework, WritingDifficultySinceKindergarten, SlowWriting,
                    PainfulWriting, NeedsExtraTime, DifficultyUnderstandingMaps, DifficultyUnderstandingGraphs,
                    FineMotorCrafts, FineMotorSmallItems, FineMotorColoring, FineMotorGraphs, DislikesDrawing,
                    DrawingsNotResembling, DrawingsPoor, CreatedAt, UpdatedAt
                ) VALUES (
                    @Id, @PatientId, @BornAtWeeks, @BirthWeight, @AgeStartedWalking, @CrawlingMode, @AgeDaytimeDryness,
                    @HasDaytimeAccidents, @DaytimeDrynessBeforePreschool, @AgeNighttimeDryness, @HasNighttimeAccidents,
                    @NighttimeDrynessBeforePreschool, @OralLanguageIssues, @WrittenLanguageIssues, @HasGlasses,
                    @GlassesType, @IsMyope, @IsHypermetrope, @IsAstigmate, @IsPresbyte, @HasStrabisme, @HasGlassesDeRepos,
                    @ClumsyDropsObjects, @ClumsyBumpsInto, @ClumsyFalls, @SlowMovements, @DifficultTimeManagement,
                    @IsFatigable, @MealCutleryDifficulty, @MealCuttingDifficulty, @MealSpills, @MealFoodAround,
                    @MealBringToMouth, @DressingFrontBack, @DressingButtons, @DressingZipper, @DressingSocks,
                    @DressingShoes, @DressingLaces, @HygieneTeeth, @HygieneHair, @HygieneWash, @HygieneNose, @AgeBiking,
                    @AgeSwimming, @SwimmingCoordDifficulty, @RegularSport, @ScreenTimeWeekday, @ScreenTimeWeekend,
                    @OtherHobbies, @HasPAP, @RelationDifficultyChildren, @RelationDifficultyYounger,
                    @RelationDifficultySameAge, @RelationDifficultyOlder, @RelationDifficultyTeachers, @EasySubjects,
                    @HomeworkDifficulty, @HomeworkTimeHours, @LackOfCareGeneral, @LackOfCareNotebooks, @LackOfCareFolders,
                    @LackOfCareRulers, @DisorganizedBackpack, @DisorganizedLocker, @DisorganizedRoom, @ForgetsThings,
                    @ForgetsHomework, @WritingDifficultySinceKindergarten, @SlowWriting, @PainfulWriting, @NeedsExtraTime,
                    @DifficultyUnderstandingMaps, @DifficultyUnderstandingGraphs, @FineMotorCrafts, @FineMotorSmallItems,
                    @FineMotorColoring, @FineMotorGraphs, @DislikesDrawing, @DrawingsNotResembling, @DrawingsPoor,
                    @CreatedAt, @UpdatedAt
                )";

                // The INSERT reuses the same DynamicParameters object, so it receives exactly the
                // values the UPDATE used, plus Id and CreatedAt.
                await connection.ExecuteAsync(insertSql, parameters);
            }

            _logger.LogInformation("Anamnèse enregistrée pour le patient {PatientId}", anamnesis.PatientId);
            // Returns the caller's own instance, which now carries the new UpdatedAt.
            return anamnesis;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de l'enregistrement de l'anamnèse du patient {PatientId}", anamnesis.PatientId);
            throw;
        }
    }

    /// <summary>
    /// Physically removes the row, unlike the patient's soft delete; returns false when the patient
    /// had no anamnesis.
    /// </summary>
    public async Task<bool> DeleteAnamnesisAsync(Guid patientId)
    {
        try
        {
            var connection = _databaseService.GetConnection();
            var sql = @"DELETE FROM PatientAnamnesis WHERE PatientId = @PatientId";

            var rowsAffected = await connection.ExecuteAsync(sql, new { PatientId = patientId.ToString() });
            return rowsAffected > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de la suppression de l'anamnèse du patient {PatientId}", patientId);
            throw;
        }
    }

    /// <summary>
    /// Builds the anonymous parameter object that CreateAsync and UpdateAsync share: Id as a
    /// string, dates as round-trip "o" ISO 8601 text, Gender and SchoolGrade as their enum
    /// integers, and the three booleans as 0 or 1. The UPDATE statement does not reference
    /// CreatedAt or IsDeleted, so only the INSERT reads those two.
    /// </summary>
    private static object ToParameters(Patient patient) => new
    {
        Id = patient.Id.ToString(),
        patient.FirstName,
        patient.LastName,
        DateOfBirth = patient.DateOfBirth.ToString("o"),
        Gender = (int)patient.Gender,
        SchoolGrade = (int)patient.SchoolGrade,
        patient.SchoolName,
        patient.SchoolCity,
        patient.RedoubledGrades,
        HasAesh = patient.HasAesh ? 1 : 0,
        patient.AeshHoursPerWeek,
        HasRased = patient.HasRased ? 1 : 0,
        patient.ParentalSituation,
        patient.CustodyMode,
        patient.Email,
        patient.Phone,
        patient.Address,
        patient.Notes,
        CreatedAt = patient.CreatedAt.ToString("o"),
        UpdatedAt = patient.UpdatedAt.ToString("o"),
        IsDeleted = patient.IsDeleted ? 1 : 0
    };
}
