namespace Jalrarix.Models.Domain;

/// <summary>
/// Résultat d'un test passé dans un bilan (table TestResult ; TestData en JSON)
/// </summary>
public class TestResult
{
    public Guid Id { get; set; }
    public Guid AssessmentId { get; set; }
    public string TestCode { get; set; } = string.Empty;
    public string TestData { get; set; } = "{}";
    public string? CalculatedScores { get; set; }
    public string? GeneratedAnalysis { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
