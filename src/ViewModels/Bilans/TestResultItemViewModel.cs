/*
 * Read-only row for one test result inside an assessment. Completion is derived from whether
 * CompletedAt has a value, and the creation time shows as day/month/year with 24-hour time. Only
 * the display name is supplied separately and fixed at construction.
 */
using Jalrarix.Core;
using Jalrarix.Models.Domain;

namespace Jalrarix.ViewModels.Bilans;

/// <summary>
/// ViewModel d'élément pour les résultats de tests dans un bilan
/// </summary>
public class TestResultItemViewModel : ViewModelBase
{
    private readonly TestResult _testResult;

    public Guid Id => _testResult.Id;
    public Guid AssessmentId => _testResult.AssessmentId;
    public string TestCode => _testResult.TestCode;
    public string TestName { get; }
    public bool IsCompleted => _testResult.CompletedAt.HasValue;
    public string StatusDisplay => IsCompleted ? "Complété" : "En cours";
    public string CreatedAtDisplay => _testResult.CreatedAt.ToString("dd/MM/yyyy HH:mm");

    public TestResultItemViewModel(TestResult testResult, string testName)
    {
        _testResult = testResult ?? throw new ArgumentNullException(nameof(testResult));
        TestName = testName ?? throw new ArgumentNullException(nameof(testName));
    }
}
