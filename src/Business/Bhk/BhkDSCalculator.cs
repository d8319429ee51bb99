using System;
using Jalrarix.Core;
using Microsoft.Extensions.Logging;

namespace Jalrarix.Business.Bhk
{
    /// <summary>
    /// Service de calcul D.S. BHK selon formules EVIC
    /// </summary>
    public class BhkDSCalculator
    {
        private readonly ILogger<BhkDSCalculator> _logger;
        private readonly System.Collections.Generic.Dictionary<string, (double Mean, double StdDev)> _formulas;

        public BhkDSCalculator(ILogger<BhkDSCalculator> logger)
        {
            _logger = logger;
            _formulas = BhkFormulas.BuildFormulas();

            _logger.LogInformation("✅ BhkDSCalculator initialisé avec {Count} formules BHK v{Version}",
                _formulas.Count, BhkFormulas.Version);
        }

        /// <summary>
        /// Calcule le D.S. pour un score BHK avec les formules EVIC
        /// </summary>
        public double CalculateDS(string version, string critereCode, int nb, SchoolGrade schoolGrade, Gender? gender)
        {
            try
            {
                // Construction de la clé : {Version}_{CritereCode}_{Classe}[_{Genre}]
                var key = BuildKey(version, critereCode, schoolGrade, gender);

                // A missing key is logged as a warning, then logged again as an error by the catch
                // when it is rethrown.
                if (!_formulas.ContainsKey(key))
                {
                    _logger.LogWarning("⚠️ Formule introuvable pour clé : {Key}", key);
                    throw new ArgumentException($"Formule BHK introuvable pour : {key}");
                }

                // The sign is inverted compared with EvicFormulas.CalculateDS, so a higher NB
                // gives a lower D.S. Example: mean 50, deviation 20, NB 30 gives (50 − 30) / 20 =
                // 1.0.
                var (mean, stdDev) = _formulas[key];

                // Formule EVIC : D.S. = (Moyenne - NB) / Écart-type
                double ds = Math.Round((mean - nb) / stdDev, 2);

                _logger.LogDebug("Calcul D.S : {Key} → NB={NB}, Moyenne={Mean}, EcartType={StdDev} → DS={DS}",
                    key, nb, mean, stdDev, ds);

                return ds;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Erreur calcul D.S : version={Version}, critere={Critere}, nb={NB}, classe={Grade}, genre={Gender}",
                    version, critereCode, nb, schoolGrade, gender);
                throw;
            }
        }

        /// <summary>
        /// Interprétation D.S. pour affichage
        /// </summary>
        public string InterpretDS(double ds)
        {
            // Same ±0.5 and ±1.3 bands as the ESPARGOT calculator. NaN returns "indéterminé".
            if (ds < -1.3) return "en-dessous de la moyenne";
            if (ds >= -1.3 && ds < -0.5) return "moyenne basse";
            if (ds >= -0.5 && ds <= 0.5) return "dans la moyenne";
            if (ds > 0.5 && ds <= 1.3) return "moyenne haute";
            if (ds > 1.3) return "au-dessus de la moyenne";
            return "indéterminé";
        }

        /// <summary>
        /// Construction de la clé de recherche des formules BHK
        /// </summary>
        private string BuildKey(string version, string critereCode, SchoolGrade grade, Gender? gender)
        {
            // Conversion SchoolGrade vers format CSV
            var classeStr = ConvertSchoolGradeToCSVFormat(grade);

            // Gestion version Ados vs autres
            if (version == "Ados")
            {
                // Format : {Version}_{CritereCode}_{Classe} (pas de genre)
                return $"{version}_{critereCode}_{classeStr}";
            }
            else
            {
                // Gender is required unless the version is exactly "Ados"; a null gender throws
                // here.
                var genreStr = ConvertGenderToCSVFormat(gender);

                // Format : {Version}_{CritereCode}_{Classe}_{Genre}
                return $"{version}_{critereCode}_{classeStr}_{genreStr}";
            }
        }

        /// <summary>
        /// Conversion SchoolGrade vers format CSV exact
        /// </summary>
        private string ConvertSchoolGradeToCSVFormat(SchoolGrade grade)
        {
            // Grade conversion runs before the Ados check, so Seconde and later throw for every
            // version. No seasonal adjustment is applied, unlike ESPARGOT.
            return grade switch
            {
                SchoolGrade.CP => "CP",
                SchoolGrade.CE1 => "CE1",
                SchoolGrade.CE2 => "CE2",
                SchoolGrade.CM1 => "CM1",
                SchoolGrade.CM2 => "CM2",
                SchoolGrade.Sixieme => "6E",
                SchoolGrade.Cinquieme => "5E",
                SchoolGrade.Quatrieme => "4E",
                SchoolGrade.Troisieme => "3E",

                // Classes non applicables au BHK
                _ => throw new ArgumentException($"Classe non supportée pour le test BHK : {grade}")
            };
        }

        /// <summary>
        /// Conversion Gender vers format CSV exact
        /// </summary>
        private string ConvertGenderToCSVFormat(Gender? gender)
        {
            // Both null and any value other than Male or Female throw.
            return gender switch
            {
                Gender.Male => "Male",
                Gender.Female => "Female",
                _ => throw new ArgumentException($"Genre non spécifié ou invalide : {gender}")
            };
        }
    }
}
