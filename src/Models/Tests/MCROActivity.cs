namespace Jalrarix.Models.Tests;

/// <summary>
/// Activité cotée dans le test MCRO (notes 1 à 10)
/// </summary>
public class MCROActivity
{
    public string ActivityName { get; set; } = string.Empty;
    public int Importance { get; set; }
    public int Rendement { get; set; }
    public int Satisfaction { get; set; }
}
