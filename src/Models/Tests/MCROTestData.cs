namespace Jalrarix.Models.Tests;

/// <summary>
/// Données du test MCRO (TestResult.TestData, JSON)
/// </summary>
public class MCROTestData
{
    public List<MCROActivity> Activities { get; set; } = new();
    public string? Notes { get; set; }
    public double AverageRendement { get; set; }
    public double AverageSatisfaction { get; set; }

    /// <summary>
    /// Moyennes rendement/satisfaction arrondies à 2 décimales (0 si aucune activité)
    /// </summary>
    public void CalculateAverages()
    {
        if (Activities == null || Activities.Count == 0)
        {
            AverageRendement = 0;
            AverageSatisfaction = 0;
            return;
        }

        AverageRendement = Math.Round(Activities.Average(a => a.Rendement), 2);
        AverageSatisfaction = Math.Round(Activities.Average(a => a.Satisfaction), 2);
    }
}
