/*
 * Stores a patient's developmental and daily-life history as one flat record. It uses nullable
 * byte ages and counts, a nullable decimal weight and optional free-text answers. Plain booleans
 * hold the checkboxes, grouped by prefix such as Meal, Dressing, Hygiene or LackOfCare.
 */
namespace Jalrarix.Models.Domain;

/// <summary>
/// Anamnèse d'un patient (une ligne par patient). Les âges en byte? et les textes en string? :
/// null signifie « non renseigné » ; les cases à cocher sont des bool.
/// </summary>
public class PatientAnamnesis
{
    public Guid Id { get; set; }
    public Guid PatientId { get; set; }
    /// <summary>
    /// A byte holds whole values from 0 to 255, so fractional weeks or ages cannot be stored here
    /// or in the other byte? fields.
    /// </summary>
    public byte? BornAtWeeks { get; set; }
    /// <summary>
    /// Decimal keeps the entered fractional value exact, unlike a double.
    /// </summary>
    public decimal? BirthWeight { get; set; }
    public byte? AgeStartedWalking { get; set; }
    public string? CrawlingMode { get; set; }
    public byte? AgeDaytimeDryness { get; set; }
    /// <summary>
    /// Booleans have no unanswered state: false stands both for an unchecked box and for a question
    /// never filled in.
    /// </summary>
    public bool HasDaytimeAccidents { get; set; }
    public bool DaytimeDrynessBeforePreschool { get; set; }
    public byte? AgeNighttimeDryness { get; set; }
    public bool HasNighttimeAccidents { get; set; }
    public bool NighttimeDrynessBeforePreschool { get; set; }
    public string? OralLanguageIssues { get; set; }
    public string? WrittenLanguageIssues { get; set; }
    /// <summary>
    /// GlassesType and the refraction flags that follow are stored independently of HasGlasses;
    /// nothing in this class keeps them consistent.
    /// </summary>
    public bool HasGlasses { get; set; }
    public string? GlassesType { get; set; }
    public bool IsMyope { get; set; }
    public bool IsHypermetrope { get; set; }
    public bool IsAstigmate { get; set; }
    public bool IsPresbyte { get; set; }
    public bool HasStrabisme { get; set; }
    public bool HasGlassesDeRepos { get; set; }
    /// <summary>
    /// Each flag in the Clumsy, Meal, Dressing and Hygiene groups is its own column, so any
    /// combination may be true at once.
    /// </summary>
    public bool ClumsyDropsObjects { get; set; }
    public bool ClumsyBumpsInto { get; set; }
    public bool ClumsyFalls { get; set; }
    public bool SlowMovements { get; set; }
    public bool DifficultTimeManagement { get; set; }
    public bool IsFatigable { get; set; }
    public bool MealCutleryDifficulty { get; set; }
    public bool MealCuttingDifficulty { get; set; }
    public bool MealSpills { get; set; }
    public bool MealFoodAround { get; set; }
    public bool MealBringToMouth { get; set; }
    public bool DressingFrontBack { get; set; }
    public bool DressingButtons { get; set; }
    public bool DressingZipper { get; set; }
    public bool DressingSocks { get; set; }
    public bool DressingShoes { get; set; }
    public bool DressingLaces { get; set; }
    public bool HygieneTeeth { get; set; }
    public bool HygieneHair { get; set; }
    public bool HygieneWash { get; set; }
    public bool HygieneNose { get; set; }
    public byte? AgeBiking { get; set; }
    public byte? AgeSwimming { get; set; }
    public bool SwimmingCoordDifficulty { get; set; }
    public string? RegularSport { get; set; }
    /// <summary>
    /// Weekday and weekend screen time are separate whole-number bytes; no total is stored, so any
    /// sum must be computed by the reader.
    /// </summary>
    public byte? ScreenTimeWeekday { get; set; }
    public byte? ScreenTimeWeekend { get; set; }
    public string? OtherHobbies { get; set; }
    public bool HasPAP { get; set; }
    /// <summary>
    /// RelationDifficulty flags are independent, so difficulties with several age groups and with
    /// teachers can all be recorded together.
    /// </summary>
    public bool RelationDifficultyChildren { get; set; }
    public bool RelationDifficultyYounger { get; set; }
    public bool RelationDifficultySameAge { get; set; }
    public bool RelationDifficultyOlder { get; set; }
    public bool RelationDifficultyTeachers { get; set; }
    public string? EasySubjects { get; set; }
    public bool HomeworkDifficulty { get; set; }
    /// <summary>
    /// Whole numbers only, as a byte; a value such as half an hour cannot be stored.
    /// </summary>
    public byte? HomeworkTimeHours { get; set; }
    public bool LackOfCareGeneral { get; set; }
    public bool LackOfCareNotebooks { get; set; }
    public bool LackOfCareFolders { get; set; }
    public bool LackOfCareRulers { get; set; }
    public bool DisorganizedBackpack { get; set; }
    public bool DisorganizedLocker { get; set; }
    public bool DisorganizedRoom { get; set; }
    public bool ForgetsThings { get; set; }
    public bool ForgetsHomework { get; set; }
    public bool WritingDifficultySinceKindergarten { get; set; }
    public bool SlowWriting { get; set; }
    public bool PainfulWriting { get; set; }
    public bool NeedsExtraTime { get; set; }
    public bool DifficultyUnderstandingMaps { get; set; }
    public bool DifficultyUnderstandingGraphs { get; set; }
    public bool FineMotorCrafts { get; set; }
    public bool FineMotorSmallItems { get; set; }
    public bool FineMotorColoring { get; set; }
    public bool FineMotorGraphs { get; set; }
    public bool DislikesDrawing { get; set; }
    public bool DrawingsNotResembling { get; set; }
    public bool DrawingsPoor { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
