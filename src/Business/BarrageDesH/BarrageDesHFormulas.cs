namespace Jalrarix.Business.BarrageDesH;

/// <summary>
/// Formules de calcul D.S. pour l'épreuve Barrage des H
/// </summary>
public static class BarrageDesHFormulas
{
    /// <summary>
    /// Dictionnaire des moyennes et écarts-types par type de métrique et classe
    /// </summary>
    private static readonly Dictionary<string, (double moyenne, double ecartType)> _formulas = new()
    {
        // Barrage des H - Score (nombre de H barrés sur 34)
        { "Score_GS", (24.0, 6.0) },    // Grande Section
        { "Score_CP", (24.5, 6.0) },
        { "Score_CE1", (27.5, 6.5) },
        { "Score_CE2", (29.0, 4.5) },
        { "Score_CM1", (28.7, 3.7) },
        { "Score_CM2", (30.2, 3.0) },

        // Barrage des H - Temps (en secondes)
        { "Temps_GS", (171.0, 14.4) },  // 2min51s - Grande Section
        { "Temps_CP", (170.0, 26.0) },  // 2min50s - CP
        { "Temps_CE1", (134.0, 31.0) }, // 2min14s - CE1
        { "Temps_CE2", (105.0, 29.0) }, // 1min45s
        { "Temps_CM1", (114.0, 34.0) }, // 1min54s
        { "Temps_CM2", (90.0, 27.0) }   // 1min30s
    };

    /// <summary>
    /// Récupère la formule (moyenne, écart-type) selon la clé fournie
    /// </summary>
    /// <param name="key">Clé d'identification de la formule</param>
    /// <returns>Tuple (moyenne, écart-type)</returns>
    /// <exception cref="ArgumentException">Si la clé n'existe pas dans le dictionnaire</exception>
    public static (double moyenne, double ecartType) GetFormula(BarrageDesHFormulaKey key)
    {
        // Validating first means a bad metric type raises its own message instead of the generic
        // "no formula found".
        key.EnsureValid();
        var keyString = key.ToKey();

        if (_formulas.TryGetValue(keyString, out var formula))
        {
            return formula;
        }

        // This is reached only when the table lacks a valid metric/grade pair.
        throw new ArgumentException(
            $"Aucune formule trouvée pour la clé '{keyString}'. " +
            $"Type: {key.MetricType}, Classe: {key.SchoolGrade}");
    }

    /// <summary>
    /// Vérifie si une formule existe pour la clé donnée
    /// </summary>
    public static bool HasFormula(BarrageDesHFormulaKey key)
    {
        if (!key.IsValid())
            return false;

        var keyString = key.ToKey();
        // Returns false instead of throwing, whether the metric type is invalid or the key is
        // missing.
        return _formulas.ContainsKey(keyString);
    }

    /// <summary>
    /// Calcule le D.S. (écart à la moyenne exprimé en écarts-types)
    /// Formule : (performance - moyenne) / écart-type
    /// </summary>
    /// <param name="performance">Performance brute de l'élève</param>
    /// <param name="moyenne">Moyenne pour la classe</param>
    /// <param name="ecartType">Écart-type pour la classe</param>
    /// <returns>D.S. calculé</returns>
    public static double CalculateDS(double performance, double moyenne, double ecartType)
    {
        // Only an exact zero is rejected. Negative or tiny deviations pass and would flip or
        // inflate the result.
        if (ecartType == 0)
        {
            throw new ArgumentException(
                "L'écart-type ne peut pas être zéro",
                nameof(ecartType));
        }

        // Example: a CM2 score of 27 gives (27 − 30.2) / 3.0 ≈ −1.07, which is "moyenne basse".
        return (performance - moyenne) / ecartType;
    }

    /// <summary>
    /// Interprète le D.S. pour obtenir une appréciation qualitative
    /// </summary>
    /// <param name="ds">D.S. calculé</param>
    /// <returns>Interprétation textuelle</returns>
    public static string InterpretDS(double ds)
    {
        // At the boundaries, −1.3 is "moyenne basse", ±0.7 are "dans la moyenne", and 1.3 is
        // "moyenne haute". Infinities fall into the outer bands. NaN matches no arm, so the switch
        // throws.
        return ds switch
        {
            < -1.3 => "en-dessous de la moyenne",
            >= -1.3 and < -0.7 => "moyenne basse",
            >= -0.7 and <= 0.7 => "dans la moyenne",
            > 0.7 and <= 1.3 => "moyenne haute",
            > 1.3 => "au-dessus de la moyenne"
        };
    }
}
