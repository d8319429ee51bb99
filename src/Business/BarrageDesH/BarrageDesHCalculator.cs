using Microsoft.Extensions.Logging;
using Jalrarix.Core;

namespace Jalrarix.Business.BarrageDesH;

/// <summary>
/// Calculateur D.S. pour l'épreuve Barrage des H
/// Implémente le calcul des scores et temps selon les standardisations officielles
/// </summary>
public class BarrageDesHCalculator
{
    private readonly ILogger<BarrageDesHCalculator> _logger;

    public BarrageDesHCalculator(ILogger<BarrageDesHCalculator> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Calcule le D.S. pour le score (nombre de H barrés)
    /// </summary>
    /// <param name="nombreHBarres">Nombre de H correctement barrés (0-34)</param>
    /// <param name="schoolGrade">Classe de l'élève</param>
    /// <returns>Tuple contenant (score brut, D.S. score, interprétation)</returns>
    public (double score, double ds, string interpretation) CalculateScore(
        int nombreHBarres,
        SchoolGrade schoolGrade)
    {
        try
        {
            _logger.LogInformation(
                "📊 Barrage des H - Calcul D.S. Score : Classe={Classe}, NombreH={NombreH}/34",
                schoolGrade,
                nombreHBarres);

            // Validation des paramètres
            if (nombreHBarres < 0 || nombreHBarres > 34)
            {
                throw new ArgumentException(
                    $"Le nombre de H barrés doit être entre 0 et 34. Valeur reçue : {nombreHBarres}",
                    nameof(nombreHBarres));
            }

            // Récupérer la formule pour ce type de métrique et cette classe
            var key = new BarrageDesHFormulaKey("Score", schoolGrade);
            // A grade outside GS–CM2 does not throw here, because the key maps it to the CM2
            // norms.
            var (moyenne, ecartType) = BarrageDesHFormulas.GetFormula(key);

            // Calculer le D.S. : (performance - moyenne) / écart-type
            var ds = BarrageDesHFormulas.CalculateDS(nombreHBarres, moyenne, ecartType);

            // Interpréter le résultat
            var interpretation = BarrageDesHFormulas.InterpretDS(ds);

            _logger.LogInformation(
                "✅ D.S. Score calculé : {DSScore:F2} ({Interpretation})",
                ds,
                interpretation);

            // The raw count comes back unchanged, widened to double to fit the tuple.
            return (nombreHBarres, ds, interpretation);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "❌ Erreur calcul D.S. Score - Classe={Classe}, NombreH={NombreH}",
                schoolGrade,
                nombreHBarres);
            // The exception is logged, then rethrown unchanged. This covers the range
            // ArgumentException too, so callers still see the original exception and stack.
            throw;
        }
    }

    /// <summary>
    /// Calcule le D.S. pour le temps (durée en secondes)
    /// IMPORTANT : Pour le temps, un TEMPS PLUS COURT est MIEUX
    /// </summary>
    /// <param name="dureeSecondes">Durée en secondes (0-180)</param>
    /// <param name="schoolGrade">Classe de l'élève</param>
    /// <returns>Tuple contenant (temps brut, D.S. temps, interprétation)</returns>
    public (double temps, double ds, string interpretation) CalculateTime(
        int dureeSecondes,
        SchoolGrade schoolGrade)
    {
        try
        {
            _logger.LogInformation(
                "📊 Barrage des H - Calcul D.S. Temps : Classe={Classe}, Durée={Duree}s",
                schoolGrade,
                dureeSecondes);

            // Validation des paramètres
            if (dureeSecondes < 0 || dureeSecondes > 180)
            {
                throw new ArgumentException(
                    $"La durée doit être entre 0 et 180 secondes. Valeur reçue : {dureeSecondes}",
                    nameof(dureeSecondes));
            }

            // Récupérer la formule pour ce type de métrique et cette classe
            var key = new BarrageDesHFormulaKey("Temps", schoolGrade);
            var (moyenneTemps, ecartTypeTemps) = BarrageDesHFormulas.GetFormula(key);

            // Pour le temps, un TEMPS PLUS COURT donne un D.S. POSITIF
            // Donc on inverse : (moyenne - performance) au lieu de (performance - moyenne)
            var performance = moyenneTemps - dureeSecondes;
            // Divides directly instead of through CalculateDS, so its zero check does not run
            // here. Every Temps entry in the table has a nonzero deviation. Example: CP, 150 s
            // gives (170 − 150) / 26 ≈ 0.77, which is "moyenne haute".
            var ds = performance / ecartTypeTemps;

            // Interpréter le résultat
            var interpretation = BarrageDesHFormulas.InterpretDS(ds);

            _logger.LogInformation(
                "✅ D.S. Temps calculé : {DSTemps:F2} ({Interpretation}) - Performance={Performance:F2}",
                ds,
                interpretation,
                performance);

            // The raw duration is returned, not the inverted performance value used in the log.
            return (dureeSecondes, ds, interpretation);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "❌ Erreur calcul D.S. Temps - Classe={Classe}, Durée={Duree}s",
                schoolGrade,
                dureeSecondes);
            throw;
        }
    }
}
