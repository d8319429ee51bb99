/*
 * Holds a patient's detail form as bindable state: identification fields, school support,
 * validation messages, save status and the anamnesis questionnaire answers. Each field marked
 * ObservableProperty yields a generated public property with change notification, named from the
 * field without the underscore and with a capital first letter, so _bornAtWeeks becomes
 * BornAtWeeks. MapAnamnesisToViewModel copies a PatientAnamnesis entity into those properties, or
 * resets them to defaults when it is null. GetAnamnesisFromViewModel goes the other way, building
 * a new entity from the current values and taking Id and CreatedAt from the Anamnesis property, so
 * that property should hold the loaded entity before the entity is rebuilt.
 */
using System;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DocumentFormat.OpenXml.Packaging;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Data;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace Jalrarix.ViewModels;

public partial class PatientDetailViewModel : ViewModelBase
{
    // ===== PROPRIÉTÉS ANAMNÈSE - TAB 1: BIRTH HISTORY =====
    [ObservableProperty]
    private byte? _bornAtWeeks;

    /// <summary>
    /// Birth weight is a nullable decimal, so an unanswered field stays null instead of reading 0;
    /// both mapping methods pass null through unchanged.
    /// </summary>
    [ObservableProperty]
    private decimal? _birthWeight;

    /// <summary>
    /// Ages in this form are byte?, which bounds any stored value to 0–255 and lets null stand for
    /// no answer.
    /// </summary>
    [ObservableProperty]
    private byte? _ageStartedWalking;

    // Dysentérisme - Daytime
    [ObservableProperty]
    private byte? _ageDaytimeDryness;

    /// <summary>
    /// Bool answers start false, so every checkbox is unticked on a fresh instance, and a false
    /// answer cannot be told apart from one never given.
    /// </summary>
    [ObservableProperty]
    private bool _hasDaytimeAccidents;

    [ObservableProperty]
    private bool _daytimeDrynessBeforePreschool;

    // Dysentérisme - Nighttime
    [ObservableProperty]
    private byte? _ageNighttimeDryness;

    /// <summary>
    /// The night-time trio mirrors the daytime trio field for field, and both mapping methods copy
    /// them in the same paired order.
    /// </summary>
    [ObservableProperty]
    private bool _hasNighttimeAccidents;

    [ObservableProperty]
    private bool _nighttimeDrynessBeforePreschool;

    // Vision - Glasses
    [ObservableProperty]
    private bool _hasGlasses;

    // Vision - Types
    [ObservableProperty]
    private bool _isMyope;

    /// <summary>
    /// The vision type flags are independent bools, so several can be set together, for example
    /// myopia and astigmatism at once.
    /// </summary>
    [ObservableProperty]
    private bool _isHypermetrope;

    [ObservableProperty]
    private bool _isAstigmate;

    [ObservableProperty]
    private bool _isPresbyte;

    [ObservableProperty]
    private bool _hasStrabisme;

    [ObservableProperty]
    private bool _hasGlassesDeRepos;

    // ===== TAB 2: MOTOR SKILLS =====
    [ObservableProperty]
    private bool _clumsyDropsObjects;

    [ObservableProperty]
    private bool _clumsyBumpsInto;

    [ObservableProperty]
    private bool _clumsyFalls;

    [ObservableProperty]
    private bool _slowMovements;

    [ObservableProperty]
    private bool _difficultTimeManagement;

    [ObservableProperty]
    private bool _isFatigable;

    [ObservableProperty]
    private bool _mealCutleryDifficulty;

    [ObservableProperty]
    private bool _mealCuttingDifficulty;

    [ObservableProperty]
    private bool _mealSpills;

    [ObservableProperty]
    private bool _mealFoodAround;

    [ObservableProperty]
    private bool _mealBringToMouth;

    [ObservableProperty]
    private bool _dressingFrontBack;

    [ObservableProperty]
    private bool _dressingButtons;

    [ObservableProperty]
    private bool _dressingZipper;

    [ObservableProperty]
    private bool _dressingSocks;

    [ObservableProperty]
    private bool _dressingShoes;

    [ObservableProperty]
    private bool _dressingLaces;

    [ObservableProperty]
    private bool _hygieneTeeth;

    [ObservableProperty]
    private bool _hygieneHair;

    [ObservableProperty]
    private bool _hygieneWash;

    [ObservableProperty]
    private bool _hygieneNose;

    /// <summary>
    /// AgeBiking and AgeSwimming are nullable like the other ages, while the swimming coordination
    /// answer below is a plain bool with no unanswered state.
    /// </summary>
    [ObservableProperty]
    private byte? _ageBiking;

    [ObservableProperty]
    private byte? _ageSwimming;

    [ObservableProperty]
    private bool _swimmingCoordDifficulty;

    // ===== TAB 3: LEISURE & SOCIALIZATION =====
    [ObservableProperty]
    private byte? _screenTimeWeekday;

    /// <summary>
    /// Weekend screen time is held apart from weekday screen time, each a byte? that may be left
    /// null on its own.
    /// </summary>
    [ObservableProperty]
    private byte? _screenTimeWeekend;

    /// <summary>
    /// The generated property is HasPAP, built from the field name exactly as written after the
    /// underscore.
    /// </summary>
    [ObservableProperty]
    private bool _hasPAP;

    [ObservableProperty]
    private bool _relationDifficultyChildren;

    [ObservableProperty]
    private bool _relationDifficultyYounger;

    [ObservableProperty]
    private bool _relationDifficultySameAge;

    [ObservableProperty]
    private bool _relationDifficultyOlder;

    [ObservableProperty]
    private bool _relationDifficultyTeachers;

    // ===== TAB 4: SCHOOL ACTIVITIES =====
    [ObservableProperty]
    private bool _homeworkDifficulty;

    /// <summary>
    /// Homework time is a whole-number byte?, so fractional hours cannot be held here.
    /// </summary>
    [ObservableProperty]
    private byte? _homeworkTimeHours;

    [ObservableProperty]
    private bool _lackOfCareGeneral;

    [ObservableProperty]
    private bool _lackOfCareNotebooks;

    [ObservableProperty]
    private bool _lackOfCareFolders;

    [ObservableProperty]
    private bool _lackOfCareRulers;

    [ObservableProperty]
    private bool _disorganizedBackpack;

    [ObservableProperty]
    private bool _disorganizedLocker;

    [ObservableProperty]
    private bool _disorganizedRoom;

    [ObservableProperty]
    private bool _forgetsThings;

    [ObservableProperty]
    private bool _forgetsHomework;

    // Écriture
    [ObservableProperty]
    private bool _writingDifficultySinceKindergarten;

    [ObservableProperty]
    private bool _slowWriting;

    [ObservableProperty]
    private bool _painfulWriting;

    [ObservableProperty]
    private bool _needsExtraTime;

    [ObservableProperty]
    private bool _difficultyUnderstandingMaps;

    [ObservableProperty]
    private bool _difficultyUnderstandingGraphs;

    // Drawing
    [ObservableProperty]
    private bool _fineMotorCrafts;

    [ObservableProperty]
    private bool _fineMotorSmallItems;

    [ObservableProperty]
    private bool _fineMotorColoring;

    [ObservableProperty]
    private bool _fineMotorGraphs;

    [ObservableProperty]
    private bool _dislikesDrawing;

    [ObservableProperty]
    private bool _drawingsNotResembling;

    [ObservableProperty]
    private bool _drawingsPoor;

    // ===== DONNÉES ANAMNÈSE =====
    [ObservableProperty]
    private PatientAnamnesis? _anamnesis;

    // ===== ÉTAT UI =====
    [ObservableProperty]
    private bool _isDirty;

    /// <summary>
    /// Plain field rather than an observable property, so assigning it raises no PropertyChanged
    /// and no binding sees the change.
    /// </summary>
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string? _lastSaveStatus;

    /// <summary>
    /// Observable, so a view bound to IsSaving is notified each time it flips between true and
    /// false.
    /// </summary>
    [ObservableProperty]
    private bool _isSaving;

    // ===== VALIDATION PROPERTIES =====
    
    [ObservableProperty]
    private string? _emailError;

    [ObservableProperty]
    private string? _phoneError;

    // ===== IDENTIFICATION PROPERTIES =====
    
    private readonly IPatientService _patientService;
    /// <summary>
    /// The services and logger are readonly, set once at construction and never swapped for the
    /// life of the instance.
    /// </summary>
    private readonly IAuthService _authService;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<PatientDetailViewModel> _logger;

    /// <summary>
    /// NotifyPropertyChangedFor makes every change of PatientId also raise PropertyChanged for
    /// IsEditMode, IsCreateMode and WindowTitle, so bindings on those derived values refresh
    /// without setters of their own. The same value becomes PatientId on each entity built by
    /// GetAnamnesisFromViewModel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditMode), nameof(IsCreateMode), nameof(WindowTitle))]
    private Guid? _patientId;

    /// <summary>
    /// Plain field with no change notification, so assigning a patient here does not by itself
    /// refresh any binding.
    /// </summary>
    private Patient? _patient;

    [ObservableProperty]
    private DateTimeOffset? _dateOfBirth;

    /// <summary>
    /// Gender is a non-nullable enum, so it always holds a value, beginning at default(Gender)
    /// until something assigns it.
    /// </summary>
    [ObservableProperty]
    private Gender _gender;

    // ===== VALIDATION ERROR PROPERTIES =====
    
    [ObservableProperty]
    private string? _firstNameError;

    [ObservableProperty]
    private string? _lastNameError;

    [ObservableProperty]
    private string? _dateOfBirthError;

    [ObservableProperty]
    private string? _genderError;

    // ===== SCHOOL GRADE ENUM =====
    
    [ObservableProperty]
    private SchoolGrade _schoolGrade;

    /// <summary>
    /// The grade error text is separate from SchoolGrade itself, which like Gender is a
    /// non-nullable enum that always holds some value.
    /// </summary>
    [ObservableProperty]
    private string? _schoolGradeError;

    // ===== AESH & RASED PROPERTIES =====
    
    [ObservableProperty]
    private bool _hasAesh;

    /// <summary>
    /// AESH hours are a byte?, so at most 255 and null when no figure is entered; this value is
    /// stored independently of the HasAesh flag above.
    /// </summary>
    [ObservableProperty]
    private byte? _aeshHoursPerWeek;

    /// <summary>
    /// Like HasAesh, a plain bool with no unanswered state.
    /// </summary>
    [ObservableProperty]
    private bool _hasRased;

    /// <summary>
    /// Copies each entity field into its generated property through the setter, so every assignment
    /// whose value differs raises PropertyChanged and the bound controls update. It never assigns
    /// the Anamnesis property, which GetAnamnesisFromViewModel later reads for Id and CreatedAt.
    /// </summary>
    private void MapAnamnesisToViewModel(PatientAnamnesis? anamnesis)
    {
        // On null the properties are reset by InitializeAnamnesisDefaults and the method returns
        // before any entity member is read, so nothing below can dereference null.
        if (anamnesis == null)
        {
            // Fallback: reset all 70 properties to default if no anamnesis
            InitializeAnamnesisDefaults();
            _logger.LogDebug("📝 Anamnèse initialisée avec valeurs par défaut (null)");
            return;
        }

        // Tab 1: Birth History - Simple properties
        BornAtWeeks = anamnesis.BornAtWeeks;
        BirthWeight = anamnesis.BirthWeight;
        AgeStartedWalking = anamnesis.AgeStartedWalking;
        // Nullable text fields are coalesced to string.Empty, while value-type fields, nullable
        // ages included, are copied as they are. Example: CrawlingMode null loads as "" and
        // GetAnamnesisFromViewModel writes "" back, not null, whereas BornAtWeeks null stays null
        // both ways.
        CrawlingMode = anamnesis.CrawlingMode ?? string.Empty;

        // Tab 1: Dysentérisme Day
        AgeDaytimeDryness = anamnesis.AgeDaytimeDryness;
        HasDaytimeAccidents = anamnesis.HasDaytimeAccidents;
        DaytimeDrynessBeforePreschool = anamnesis.DaytimeDrynessBeforePreschool;

        // Tab 1: Dysentérisme Night
        AgeNighttimeDryness = anamnesis.AgeNighttimeDryness;
        HasNighttimeAccidents = anamnesis.HasNighttimeAccidents;
        NighttimeDrynessBeforePreschool = anamnesis.NighttimeDrynessBeforePreschool;

        // Tab 1: Language
        OralLanguageIssues = anamnesis.OralLanguageIssues ?? string.Empty;
        // Both language texts follow the same coalescing rule, so a stored null and a stored empty
        // string look identical in the form.
        WrittenLanguageIssues = anamnesis.WrittenLanguageIssues ?? string.Empty;

        // Tab 1: Vision - Glasses
        HasGlasses = anamnesis.HasGlasses;
        // GlassesType is coalesced to empty even when HasGlasses is false; this method does not
        // tie the two together.
        GlassesType = anamnesis.GlassesType ?? string.Empty;

        // Tab 1: Vision - Types
        IsMyope = anamnesis.IsMyope;
        IsHypermetrope = anamnesis.IsHypermetrope;
        IsAstigmate = anamnesis.IsAstigmate;
        IsPresbyte = anamnesis.IsPresbyte;
        HasStrabisme = anamnesis.HasStrabisme;
        HasGlassesDeRepos = anamnesis.HasGlassesDeRepos;

        // Tab 2: Motor Skills
        ClumsyDropsObjects = anamnesis.ClumsyDropsObjects;
        // Motor skill answers are all bools copied one for one, with no answer derived from
        // another.
        ClumsyBumpsInto = anamnesis.ClumsyBumpsInto;
        ClumsyFalls = anamnesis.ClumsyFalls;
        SlowMovements = anamnesis.SlowMovements;
        DifficultTimeManagement = anamnesis.DifficultTimeManagement;
        IsFatigable = anamnesis.IsFatigable;
        MealCutleryDifficulty = anamnesis.MealCutleryDifficulty;
        MealCuttingDifficulty = anamnesis.MealCuttingDifficulty;
        MealSpills = anamnesis.MealSpills;
        MealFoodAround = anamnesis.MealFoodAround;
        MealBringToMouth = anamnesis.MealBringToMouth;
        DressingFrontBack = anamnesis.DressingFrontBack;
        DressingButtons = anamnesis.DressingButtons;
        DressingZipper = anamnesis.DressingZipper;
        DressingSocks = anamnesis.DressingSocks;
        DressingShoes = anamnesis.DressingShoes;
        DressingLaces = anamnesis.DressingLaces;
        HygieneTeeth = anamnesis.HygieneTeeth;
        HygieneHair = anamnesis.HygieneHair;
        HygieneWash = anamnesis.HygieneWash;
        HygieneNose = anamnesis.HygieneNose;
        AgeBiking = anamnesis.AgeBiking;
        AgeSwimming = anamnesis.AgeSwimming;
        SwimmingCoordDifficulty = anamnesis.SwimmingCoordDifficulty;

        // Tab 3: Leisure
        RegularSport = anamnesis.RegularSport ?? string.Empty;
        // Screen times keep null as null here, unlike RegularSport and OtherHobbies just around
        // them, which become empty strings.
        ScreenTimeWeekday = anamnesis.ScreenTimeWeekday;
        ScreenTimeWeekend = anamnesis.ScreenTimeWeekend;
        OtherHobbies = anamnesis.OtherHobbies ?? string.Empty;

        // Tab 3: Socialization
        HasPAP = anamnesis.HasPAP;
        // The relation flags are copied independently, so in this mapping setting
        // RelationDifficultyChildren does not set the age-specific ones.
        RelationDifficultyChildren = anamnesis.RelationDifficultyChildren;
        RelationDifficultyYounger = anamnesis.RelationDifficultyYounger;
        RelationDifficultySameAge = anamnesis.RelationDifficultySameAge;
        RelationDifficultyOlder = anamnesis.RelationDifficultyOlder;
        RelationDifficultyTeachers = anamnesis.RelationDifficultyTeachers;

        // Tab 4: School
        EasySubjects = anamnesis.EasySubjects ?? string.Empty;
        // Homework time is copied as a nullable byte and can stay null even when
        // HomeworkDifficulty is true.
        HomeworkDifficulty = anamnesis.HomeworkDifficulty;
        HomeworkTimeHours = anamnesis.HomeworkTimeHours;
        LackOfCareGeneral = anamnesis.LackOfCareGeneral;
        LackOfCareNotebooks = anamnesis.LackOfCareNotebooks;
        LackOfCareFolders = anamnesis.LackOfCareFolders;
        LackOfCareRulers = anamnesis.LackOfCareRulers;
        DisorganizedBackpack = anamnesis.DisorganizedBackpack;
        DisorganizedLocker = anamnesis.DisorganizedLocker;
        DisorganizedRoom = anamnesis.DisorganizedRoom;
        ForgetsThings = anamnesis.ForgetsThings;
        ForgetsHomework = anamnesis.ForgetsHomework;

        // Tab 4: Écriture
        WritingDifficultySinceKindergarten = anamnesis.WritingDifficultySinceKindergarten;
        // Writing flags are copied in the same order the property declarations list them.
        SlowWriting = anamnesis.SlowWriting;
        PainfulWriting = anamnesis.PainfulWriting;
        NeedsExtraTime = anamnesis.NeedsExtraTime;
        DifficultyUnderstandingMaps = anamnesis.DifficultyUnderstandingMaps;
        DifficultyUnderstandingGraphs = anamnesis.DifficultyUnderstandingGraphs;

        // Tab 4: Drawing
        FineMotorCrafts = anamnesis.FineMotorCrafts;
        // Drawing flags are the last group copied, after which the debug message below is logged.
        FineMotorSmallItems = anamnesis.FineMotorSmallItems;
        FineMotorColoring = anamnesis.FineMotorColoring;
        FineMotorGraphs = anamnesis.FineMotorGraphs;
        DislikesDrawing = anamnesis.DislikesDrawing;
        DrawingsNotResembling = anamnesis.DrawingsNotResembling;
        DrawingsPoor = anamnesis.DrawingsPoor;

        // Reached only when the entity was not null and every assignment ran; the null path logs
        // its own message and returns earlier.
        _logger.LogDebug("✅ 70 propriétés d'anamnèse mappées depuis PatientAnamnesis entity");
    }

    /// <summary>
    /// Builds a new entity on each call instead of editing Anamnesis in place, so the entity held
    /// in Anamnesis keeps its old values until the caller replaces it.
    /// </summary>
    private PatientAnamnesis GetAnamnesisFromViewModel()
    {
        // Id and CreatedAt come from Anamnesis when it is set, so the rebuilt entity keeps the
        // loaded identity and creation time. When it is null, each call gets a fresh Guid and the
        // current UTC time, so two calls produce two different Ids. UpdatedAt is the current UTC
        // time on every call.
        return new PatientAnamnesis
        {
            Id = Anamnesis?.Id ?? Guid.NewGuid(),
            PatientId = PatientId ?? Guid.Empty,
            
            // Tab 1: Birth History
            BornAtWeeks = BornAtWeeks,
            BirthWeight = BirthWeight,
            AgeStartedWalking = AgeStartedWalking,
            CrawlingMode = CrawlingMode,
            
            // Tab 1: Dysentérisme
            AgeDaytimeDryness = AgeDaytimeDryness,
            HasDaytimeAccidents = HasDaytimeAccidents,
            DaytimeDrynessBeforePreschool = DaytimeDrynessBeforePreschool,
            
            AgeNighttimeDryness = AgeNighttimeDryness,
            HasNighttimeAccidents = HasNighttimeAccidents,
            NighttimeDrynessBeforePreschool = NighttimeDrynessBeforePreschool,
            
            // Tab 1: Language
            OralLanguageIssues = OralLanguageIssues,
            WrittenLanguageIssues = WrittenLanguageIssues,
            
            // Tab 1: Vision - Glasses
            HasGlasses = HasGlasses,
            GlassesType = GlassesType,
            
            // Tab 1: Vision - Types
            IsMyope = IsMyope,
            IsHypermetrope = IsHypermetrope,
            IsAstigmate = IsAstigmate,
            IsPresbyte = IsPresbyte,
            HasStrabisme = HasStrabisme,
            HasGlassesDeRepos = HasGlassesDeRepos,

            // Tab 2: Motor Skills
            ClumsyDropsObjects = ClumsyDropsObjects,
            ClumsyBumpsInto = ClumsyBumpsInto,
            ClumsyFalls = ClumsyFalls,
            SlowMovements = SlowMovements,
            DifficultTimeManagement = DifficultTimeManagement,
            IsFatigable = IsFatigable,
            MealCutleryDifficulty = MealCutleryDifficulty,
            MealCuttingDifficulty = MealCuttingDifficulty,
            MealSpills = MealSpills,
            MealFoodAround = MealFoodAround,
            MealBringToMouth = MealBringToMouth,
            DressingFrontBack = DressingFrontBack,
            DressingButtons = DressingButtons,
            DressingZipper = DressingZipper,
            DressingSocks = DressingSocks,
            DressingShoes = DressingShoes,
            DressingLaces = DressingLaces,
            HygieneTeeth = HygieneTeeth,
            HygieneHair = HygieneHair,
            HygieneWash = HygieneWash,
            HygieneNose = HygieneNose,
            AgeBiking = AgeBiking,
            AgeSwimming = AgeSwimming,
            SwimmingCoordDifficulty = SwimmingCoordDifficulty,

            // Tab 3: Leisure
            RegularSport = RegularSport,
            ScreenTimeWeekday = ScreenTimeWeekday,
            ScreenTimeWeekend = ScreenTimeWeekend,
            OtherHobbies = OtherHobbies,
            HasPAP = HasPAP,
            RelationDifficultyChildren = RelationDifficultyChildren,
            RelationDifficultyYounger = RelationDifficultyYounger,
            RelationDifficultySameAge = RelationDifficultySameAge,
            RelationDifficultyOlder = RelationDifficultyOlder,
            RelationDifficultyTeachers = RelationDifficultyTeachers,

            // Tab 4: School
            EasySubjects = EasySubjects,
            HomeworkDifficulty = HomeworkDifficulty,
            HomeworkTimeHours = HomeworkTimeHours,
            LackOfCareGeneral = LackOfCareGeneral,
            LackOfCareNotebooks = LackOfCareNotebooks,
            LackOfCareFolders = LackOfCareFolders,
            LackOfCareRulers = LackOfCareRulers,
            DisorganizedBackpack = DisorganizedBackpack,
            DisorganizedLocker = DisorganizedLocker,
            DisorganizedRoom = DisorganizedRoom,
            ForgetsThings = ForgetsThings,
            ForgetsHomework = ForgetsHomework,

            // Tab 4: Écriture
            WritingDifficultySinceKindergarten = WritingDifficultySinceKindergarten,
            SlowWriting = SlowWriting,
            PainfulWriting = PainfulWriting,
            NeedsExtraTime = NeedsExtraTime,
            DifficultyUnderstandingMaps = DifficultyUnderstandingMaps,
            DifficultyUnderstandingGraphs = DifficultyUnderstandingGraphs,

            // Tab 4: Drawing
            FineMotorCrafts = FineMotorCrafts,
            FineMotorSmallItems = FineMotorSmallItems,
            FineMotorColoring = FineMotorColoring,
            FineMotorGraphs = FineMotorGraphs,
            DislikesDrawing = DislikesDrawing,
            DrawingsNotResembling = DrawingsNotResembling,
            DrawingsPoor = DrawingsPoor,

            // Timestamps
            CreatedAt = Anamnesis?.CreatedAt ?? DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }
}
