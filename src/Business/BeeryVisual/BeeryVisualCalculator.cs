using System;
using Microsoft.Extensions.Logging;

namespace Jalrarix.Business.BeeryVisual;

/// <summary>
/// Calculateur Beery Visual - Module autonome sans dépendance UI.
/// Calcule les Notes Standards (D.S.) et âges équivalents.
/// </summary>
public class BeeryVisualCalculator
{
    private readonly ILogger<BeeryVisualCalculator> _logger;

    /// <summary>
    /// Initialise le calculateur Beery Visual.
    /// </summary>
    /// <param name="logger">Logger (obligatoire)</param>
    public BeeryVisualCalculator(ILogger<BeeryVisualCalculator> logger)
    {
        // A null logger is rejected at construction. Every later method can then log without
        // checking.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _logger.LogInformation("BeeryVisualCalculator initialisé");
    }

    /// <summary>
    /// Calcule le Standard Score (Note Standard / D.S.) et son interprétation.
    /// </summary>
    /// <param name="rawScore">Score brut du test (0-30)</param>
    /// <param name="ageYears">Âge en années</param>
    /// <param name="ageMonths">Âge en mois</param>
    /// <returns>Tuple (score standard, interprétation textuelle)</returns>
    public (double standardScore, string interpretation) CalculateStandardScore(int rawScore, int ageYears, int ageMonths)
    {
        _logger.LogInformation("Beery Visual - Calcul D.S.: Score={Score}, Âge={Years}a{Months}m", rawScore, ageYears, ageMonths);

        // Vérif : Score invalide
        if (rawScore < 0)
        {
            // Out-of-range scores return 0 with an explanatory text instead of throwing. Invalid
            // input, a raw of 0 and an age with no matrix value all return 0, so only the text
            // tells them apart.
            _logger.LogWarning("Score brut négatif: {Score}", rawScore);
            return (0, "Score invalide (négatif)");
        }

        if (rawScore > 30)
        {
            _logger.LogWarning("Score brut supérieur à 30: {Score}", rawScore);
            return (0, "Score invalide (> 30)");
        }

        // Score = 0 : trés en-dessous de la moyenne
        if (rawScore == 0)
        {
            // A raw of 0 returns before the matrix lookup, so the matrices are never queried for
            // it.
            _logger.LogInformation("Score 0 - très en-dessous de la moyenne");
            return (0, "très en-dessous de la moyenne (score 0)");
        }

        // Récupération DS depuis matrice
        var standardScore = BeeryVisualMatrices.GetStandardScore(rawScore, ageYears, ageMonths);

        // A null from the matrix means there is no value for this score and age pair. The method
        // reports 0 instead of passing the null on.
        if (standardScore is null)
        {
            _logger.LogWarning("Pas de DS disponible pour Score={Score}, Âge={Years}a{Months}m", rawScore, ageYears, ageMonths);
            return (0, "Score non disponible pour cet âge");
        }

        // Interpretation textuelle
        var interpretation = BeeryVisualMatrices.InterpretStandardScore(standardScore.Value);
        _logger.LogInformation("D.S. calculé: {DS} ({Interpretation})", standardScore.Value, interpretation);

        return (standardScore.Value, interpretation);
    }

    /// <summary>
    /// Calcule l'âge de développement en visuo-moteur (âge équivalent en années-mois).
    /// </summary>
    /// <param name="rawScore">Score brut du test (0-30)</param>
    /// <returns>Tuple (âge_années, âge_mois, format texte ex: "10 ans et 10 mois")</returns>
    public (int ageYears, int ageMonths, string formatted) CalculateEquivalentAge(int rawScore)
    {
        _logger.LogInformation("Beery Visual - Calcul âge équivalent: Score={Score}", rawScore);

        // Negative scores and scores from 0 to 3 return the fixed text before any matrix lookup.
        // Their tuple is (0, 0), the same as a matrix result of (0, 0).
        if (rawScore <= 3)
        {
            _logger.LogInformation("Score {Score} - en-dessous du seuil minimal (< 2a2m)", rawScore);
            return (0, 0, "< 2 ans 2 mois");
        }

        // Récupération depuis matrice (une entrée par point brut)
        var (years, months) = BeeryVisualMatrices.GetEquivalentAge(rawScore);

        // Formatage texte
        string formatted;
        // A matrix result of (0, 0) gets the same below-minimum text as the early return.
        if (years == 0 && months == 0)
        {
            formatted = "< 2 ans 2 mois";
        }
        else if (months == 0)
        {
            // A whole number of years drops the months part: (7, 0) gives "7 ans", while (10, 10)
            // gives "10 ans et 10 mois".
            formatted = $"{years} ans";
        }
        else
        {
            formatted = $"{years} ans et {months} mois";
        }

        _logger.LogInformation("Âge équivalent calculé: {Formatted}", formatted);
        return (years, months, formatted);
    }

    /// <summary>
    /// Vérifie si l'âge du patient est dans les limites du test.
    /// </summary>
    public bool IsAgeInRange(int ageYears, int ageMonths)
    {
        var (minYears, minMonths) = BeeryVisualMatrices.MinAge;
        var (maxYears, maxMonths) = BeeryVisualMatrices.MaxAge;

        // Ages are compared in total months. For example, 5 years 3 months gives 5 × 12 + 3 = 63.
        // Both bounds are inclusive.
        var ageTotal = ageYears * 12 + ageMonths;
        var minTotal = minYears * 12 + minMonths;
        var maxTotal = maxYears * 12 + maxMonths;

        return ageTotal >= minTotal && ageTotal <= maxTotal;
    }

    /// <summary>
    /// Retourne un avertissement si l'âge est hors limites du test.
    /// </summary>
    public string? GetAgeWarning(int ageYears, int ageMonths)
    {
        var (minYears, minMonths) = BeeryVisualMatrices.MinAge;
        var (maxYears, maxMonths) = BeeryVisualMatrices.MaxAge;

        var ageTotal = ageYears * 12 + ageMonths;
        var minTotal = minYears * 12 + minMonths;
        var maxTotal = maxYears * 12 + maxMonths;

        // The arithmetic is the same as in IsAgeInRange, so this returns null exactly when
        // IsAgeInRange returns true.
        if (ageTotal < minTotal)
        {
            return $"⚠️ Le patient ({ageYears} ans {ageMonths} mois) est plus jeune que l'âge minimum du test ({minYears} ans {minMonths} mois). Les résultats peuvent être imprécis.";
        }

        if (ageTotal > maxTotal)
        {
            return $"⚠️ Le patient ({ageYears} ans {ageMonths} mois) est plus âgé que l'âge maximum du test ({maxYears} ans {maxMonths} mois). Les résultats peuvent être imprécis.";
        }

        return null;
    }
}
