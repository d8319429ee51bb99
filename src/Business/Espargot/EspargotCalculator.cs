/*
 * Turns a raw test count into a speed, then into a D.S. score against norms keyed by test type and
 * school grade, and labels that score in bands. The formula table is built once in the constructor
 * and only read afterwards. Before lookup, the grade is remapped by the current month, and callers
 * can see the same remapping through CheckClassAdjustment. Both calculations log their failures
 * and rethrow them unchanged.
 */
using System;
using System.Collections.Generic;
using Jalrarix.Core;
using Microsoft.Extensions.Logging;

namespace Jalrarix.Business.Espargot
{
    /// <summary>
    /// Service de calcul ESPARGOT™ — vitesse (mots/minute) et D.S.
    /// </summary>
    public class EspargotCalculator
    {
        private readonly ILogger<EspargotCalculator> _logger;
        /// <summary>
        /// Keyed as "{TestType}_{Grade}", for example "Dictée_CM1"; CalculateDS relies on each mean
        /// being stored as a negative number.
        /// </summary>
        private readonly Dictionary<string, (double MotsParMinute, double EcartType)> _formulas;

        public EspargotCalculator(ILogger<EspargotCalculator> logger)
        {
            _logger = logger;
            _formulas = EspargotFormulas.BuildFormulas();

            _logger.LogInformation("✅ EspargotCalculator initialisé avec {Count} formules ESPARGOT v{Version}",
                _formulas.Count, EspargotFormulas.Version);
        }

        /// <summary>
        /// Calcule la vitesse en mots/minute
        /// </summary>
        public double CalculateMotsParMinute(string testType, int nombreInput, int dureeSec)
        {
            try
            {
                // Dictée and Copie divide by the duration in double arithmetic, so a dureeSec of 0
                // gives infinity (NaN if nombreInput is also 0) rather than an exception.
                // Répétition ignores the duration. Example: 30 items over 60 s gives 300 / 60 =
                // 5.00, and Répétition with 40 gives 8.00.
                double motsParMinute = testType switch
                {
                    "Dictée" => (double)nombreInput * 10 / dureeSec,     // NbInput × 10 ÷ Durée (en sec)
                    "Répétition" => (double)nombreInput / 5.0,           // NbInput ÷ 5
                    "Copie" => (double)nombreInput * 10 / dureeSec,      // NbInput × 10 ÷ Durée (en sec)
                    _ => throw new ArgumentException($"Type de test inconnu : {testType}")
                };

                double resultat = Math.Round(motsParMinute, 2);

                _logger.LogDebug("📊 Calcul vitesse {TestType} : NbInput={NbInput}, Durée={Duration}s → {Speed:F2} mots/min",
                    testType, nombreInput, dureeSec, resultat);

                return resultat;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Erreur calcul mots/minute : type={TestType}, nb={NbInput}, durée={Duration}",
                    testType, nombreInput, dureeSec);
                // A bare throw keeps the original exception and stack trace, so callers still get
                // the ArgumentException for an unknown test type.
                throw;
            }
        }

        /// <summary>
        /// Calcule le D.S. avec les formules ESPARGOT
        /// </summary>
        public double CalculateDS(string testType, double motsParMinute, SchoolGrade schoolGrade)
        {
            try
            {
                // Ajustement automatique des classes selon période
                var adjustedGrade = AdjustSchoolGradeIfNeeded(schoolGrade);

                // Clé pour lookup formule
                var key = EspargotFormulaKey.Create(testType, adjustedGrade).ToKey();

                // The throw is inside the try, so a missing key is logged twice: here as a warning
                // and again as an error by the catch below.
                if (!_formulas.ContainsKey(key))
                {
                    _logger.LogWarning("⚠️ Formule ESPARGOT introuvable pour clé : {Key}", key);
                    throw new ArgumentException($"Formule ESPARGOT introuvable : {key}");
                }

                // Dictée CE2 at 12.3 words per minute gives (12.3 + (-10.27)) / 2.03 = 1.00, which
                // InterpretDS labels moyenne haute.
                var (moyenne, ecartType) = _formulas[key];

                // Formule D.S. : (performance + moyenne) / écart-type, les moyennes étant stockées en négatif
                double ds = Math.Round((motsParMinute + moyenne) / ecartType, 2);

                _logger.LogDebug("📈 Calcul D.S {TestType} : MotsMin={Performance:F2}, Classe={Grade}, Moyenne={Mean}, EcartType={StdDev} → DS={DS:F2}",
                    testType, motsParMinute, adjustedGrade, moyenne, ecartType, ds);

                return ds;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Erreur calcul D.S ESPARGOT : type={TestType}, motsMin={Performance:F2}, classe={SchoolGrade}",
                    testType, motsParMinute, schoolGrade);
                throw;
            }
        }

        /// <summary>
        /// Interprétation D.S. pour affichage
        /// </summary>
        public string InterpretDS(double ds)
        {
            // Bands are checked from low to high. -1.3 and -0.5 fall into the band above them, and
            // 0.5 and 1.3 into the band below. Only NaN, for which every comparison is false,
            // reaches indéterminé.
            if (ds < -1.3) return "en-dessous de la moyenne";
            if (ds >= -1.3 && ds < -0.5) return "moyenne basse";
            if (ds >= -0.5 && ds <= 0.5) return "dans la moyenne";
            if (ds > 0.5 && ds <= 1.3) return "moyenne haute";
            if (ds > 1.3) return "au-dessus de la moyenne";
            return "indéterminé";
        }

        /// <summary>
        /// Ajustement automatique des classes selon période
        /// </summary>
        private SchoolGrade AdjustSchoolGradeIfNeeded(SchoolGrade grade)
        {
            // Uses the local clock: months 1 to 8 take the first arm of each conditional pair, and
            // months 9 to 12 take the second. An unlisted grade such as Premiere passes through
            // unchanged, and EspargotFormulaKey then rejects it.
            var currentMonth = DateTime.Now.Month;

            return grade switch
            {
                SchoolGrade.CP => SchoolGrade.CE1, // CP → CE1 toujours
                SchoolGrade.Cinquieme when currentMonth <= 8 => SchoolGrade.Quatrieme, // 5E → 4E (jan-août)
                SchoolGrade.Cinquieme => SchoolGrade.Sixieme, // 5E → 6E (sept-déc)
                SchoolGrade.Troisieme when currentMonth <= 8 => SchoolGrade.Seconde, // 3E → 2ND (jan-août)
                SchoolGrade.Troisieme => SchoolGrade.Quatrieme, // 3E → 4E (sept-déc)
                _ => grade // Retour inchangé pour les autres classes
            };
        }

        /// <summary>
        /// Vérification si un ajustement de classe est nécessaire (pour UI feedback)
        /// </summary>
        public (bool IsAdjusted, SchoolGrade AdjustedGrade, string AdjustmentReason) CheckClassAdjustment(SchoolGrade grade)
        {
            // Uses the same mapping as CalculateDS, so the reported grade is the one that method
            // looks up in the same month. An unchanged grade returns an empty reason and logs
            // nothing.
            var adjusted = AdjustSchoolGradeIfNeeded(grade);
            var isAdjusted = (adjusted != grade);

            if (!isAdjusted)
                return (false, grade, string.Empty);

            var currentMonth = DateTime.Now.Month;
            var period = currentMonth <= 8 ? "janvier-août" : "septembre-décembre";
            var reason = $"Ajustement automatique pour {GetGradeFrenchName(grade)} (période {period}) → {GetGradeFrenchName(adjusted)}";

            _logger.LogInformation("ℹ️ {Reason}", reason);
            return (true, adjusted, reason);
        }

        /// <summary>
        /// Display labels only. They differ from the key strings (6ème versus 6E), so they cannot
        /// be used for lookups. Unlisted values fall back to the enum name.
        /// </summary>
        private string GetGradeFrenchName(SchoolGrade grade)
        {
            return grade switch
            {
                SchoolGrade.CP => "CP",
                SchoolGrade.CE1 => "CE1",
                SchoolGrade.CE2 => "CE2",
                SchoolGrade.CM1 => "CM1",
                SchoolGrade.CM2 => "CM2",
                SchoolGrade.Sixieme => "6ème",
                SchoolGrade.Cinquieme => "5ème",
                SchoolGrade.Quatrieme => "4ème",
                SchoolGrade.Troisieme => "3ème",
                SchoolGrade.Seconde => "2nde",
                SchoolGrade.Premiere => "1ère",
                SchoolGrade.Terminale => "Term.",
                _ => grade.ToString()
            };
        }
    }
}
