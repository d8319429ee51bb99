/*
 * Read-only list row for an assessment. Most values are read from the wrapped Assessment on each
 * access, while the patient name and test count are fixed when the row is built. An unknown status
 * shows "Inconnu", and the test count reads "Aucun test", "1 test" or, for example, "4 tests".
 */
using Jalrarix.Core;
using Jalrarix.Models.Domain;

namespace Jalrarix.ViewModels.Bilans;

/// <summary>
/// ViewModel d'élément de liste pour un bilan
/// </summary>
public class AssessmentListItemViewModel : ViewModelBase
{
    private readonly Assessment _assessment;

    public Guid Id => _assessment.Id;
    public Guid PatientId => _assessment.PatientId;
    public string Title => _assessment.Title;
    public string AssessmentDateDisplay => _assessment.AssessmentDate.ToString("dd/MM/yyyy");
    public string StatusDisplay => _assessment.Status switch
    {
        AssessmentStatus.Draft => "Brouillon",
        AssessmentStatus.Completed => "Complété",
        _ => "Inconnu"
    };

    public string PatientName { get; }
    public int TestCount { get; }
    public string TestCountDisplay => TestCount switch
    {
        0 => "Aucun test",
        1 => "1 test",
        _ => $"{TestCount} tests"
    };

    public string? Notes => _assessment.Notes;

    public AssessmentListItemViewModel(Assessment assessment, string patientName, int testCount)
    {
        // A null assessment or patient name is refused at construction, so the getters never meet
        // a null source.
        _assessment = assessment ?? throw new ArgumentNullException(nameof(assessment));
        PatientName = patientName ?? throw new ArgumentNullException(nameof(patientName));
        TestCount = testCount;
    }
}
