namespace Jalrarix.Core;

/// <summary>
/// Statut d'un bilan (stocké en int ; ordre du ComboBox : Brouillon, Complété)
/// </summary>
public enum AssessmentStatus
{
    Draft = 0,
    Completed = 1
}
