/*
 * Holds the anamnesis answers as observable fields on the patient detail view model: continence
 * ages and accidents, language issues, vision, relationship difficulties, homework and
 * organisation. The CommunityToolkit source generator turns each [ObservableProperty] field into a
 * public property that raises change notifications, so bound views update when a value is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Jalrarix.Models;

namespace Jalrarix.ViewModels;

public partial class PatientDetailViewModel : ViewModelBase
{
    /// <summary>
    /// The nullable byte holds an age from 0 to 255, or null for no value; the generated property
    /// is AgeDaytimeDryness.
    /// </summary>
    [ObservableProperty]
    private byte? _ageDaytimeDryness;

    [ObservableProperty]
    private bool _hasDaytimeAccidents;

    [ObservableProperty]
    private bool _daytimeDrynessBeforePreschool;

    [ObservableProperty]
    private byte? _ageNighttimeDryness;

    [ObservableProperty]
    private bool _hasNighttimeAccidents;

    [ObservableProperty]
    private bool _nighttimeDrynessBeforePreschool;

    /// <summary>
    /// null! only silences the nullable warning, so the field stays null until assigned, and the
    /// generated OralLanguageIssues property returns that null.
    /// </summary>
    [ObservableProperty]
    private string _oralLanguageIssues = null!;

    [ObservableProperty]
    private string _writtenLanguageIssues = null!;

    [ObservableProperty]
    private bool _hasGlasses;

    [ObservableProperty]
    private string _glassesType = null!;

    [ObservableProperty]
    private bool _isMyope;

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

    [ObservableProperty]
    private string _easySubjects = null!;

    [ObservableProperty]
    private bool _homeworkDifficulty;

    /// <summary>
    /// Only whole hours from 0 to 255 fit; null leaves the time unset.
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

    [ObservableProperty]
    private bool _writingDifficultySinceKindergarten;

    /// <summary>
    /// As with the other fields, setting SlowWriting raises PropertyChanging and PropertyChanged
    /// only when the new value differs from the stored one.
    /// </summary>
    [ObservableProperty]
    private bool _slowWriting;
}
