using System.Collections.Generic;

namespace Jalrarix.Business.Evic
{
    /// <summary>
    /// Formules EVIC™ — moyennes/écarts-types pour le calcul du D.S.
    /// ⚠️ Ne pas modifier : utilisé pour calcul cohérent du D.S.
    /// </summary>
    public static class EvicFormulas
    {
        /// <summary>
        /// Keys must match EvicFormulaKey.ToKey exactly, including case and accents ("Dictée").
        /// Means are stored positive here, unlike the negated ESPARGOT table.
        /// </summary>
        private static readonly Dictionary<string, (double Moyenne, double EcartType)> _formulas = new()
        {
            // Dictée (CE1→Seconde)
            ["Dictée_CE1"] = (6.24, 1.39),
            ["Dictée_CE2"] = (10.27, 2.03),
            ["Dictée_CM1"] = (10.82, 1.96),
            ["Dictée_CM2"] = (14.5, 1.47),
            ["Dictée_6E"] = (14.8, 4.18),
            ["Dictée_4E"] = (18.92, 4.98),
            ["Dictée_2ND"] = (21.43, 3.62),

            // Répétition (CE1→Seconde)
            ["Répétition_CE1"] = (9.2, 2.22),
            ["Répétition_CE2"] = (11.53, 1.32),
            ["Répétition_CM1"] = (15.65, 2.7),
            ["Répétition_CM2"] = (16.43, 1.5),
            ["Répétition_6E"] = (17.77, 5.46),
            ["Répétition_4E"] = (21.28, 3.17),
            ["Répétition_2ND"] = (23.07, 2.73),

            // BHK/Copie CP–CM2 (genre différencié)
            ["BHK/Copie_CP_Male"] = (47.6, 20.7),
            ["BHK/Copie_CE1_Male"] = (114.6, 37.5),
            ["BHK/Copie_CE2_Male"] = (169.7, 42.2),
            ["BHK/Copie_CM1_Male"] = (213.2, 67.9),
            ["BHK/Copie_CM2_Male"] = (224.5, 71.7),
            ["BHK/Copie_CP_Female"] = (50.2, 27.7),
            ["BHK/Copie_CE1_Female"] = (121.4, 37.7),
            ["BHK/Copie_CE2_Female"] = (171.2, 46.3),
            ["BHK/Copie_CM1_Female"] = (232.6, 46.5),
            ["BHK/Copie_CM2_Female"] = (234.5, 69.8),

            // BHK/Copie Secondaire
            ["BHK/Copie_6E"] = (330, 58),     // Groupe 6ème
            ["BHK/Copie_5E"] = (371, 67),     // Groupe 5ème
            ["BHK/Copie_4E"] = (407, 82),     // Groupe 4ème
            ["BHK/Copie_3E"] = (430, 74),     // Groupe 3ème
            ["BHK/Copie_2ND"] = (22.69, 3.38) // Groupe 2nde
        };

        /// <summary>
        /// Récupère la formule (moyenne, écart-type) pour une clé donnée.
        /// </summary>
        public static (double Moyenne, double EcartType) GetFormula(EvicFormulaKey key)
        {
            // Validation runs before the lookup, so a key with the wrong gender presence throws
            // InvalidOperationException rather than KeyNotFoundException.
            key.EnsureValid();

            string lookup = key.ToKey();
            if (!_formulas.TryGetValue(lookup, out var result))
                throw new KeyNotFoundException($"Formule EVIC introuvable: {lookup}");

            return result;
        }

        /// <summary>
        /// Calcule le D.S. = (performance - moyenne) / écart-type
        /// </summary>
        public static double CalculateDS(double performance, double moyenne, double ecartType)
        {
            // Only an exact zero is rejected. Example: performance 8, mean 6.24, deviation 1.39
            // gives (8 − 6.24) / 1.39 ≈ 1.266. The result is not rounded here.
            if (ecartType == 0)
                throw new System.ArgumentException("L'écart-type ne peut pas être 0", nameof(ecartType));

            return (performance - moyenne) / ecartType;
        }

        /// <summary>
        /// Interprétation du D.S. : plus bas = plus lent/faible.
        /// </summary>
        public static string InterpretDS(double ds)
        {
            // Boundaries at ±0.7 count as "dans la moyenne", and boundaries at ±1.3 count as basse
            // or haute. NaN matches no relational pattern and falls to "indéterminé". The ESPARGOT
            // and BHK calculators use ±0.5 for the inner band.
            return ds switch
            {
                < -1.3 => "en-dessous de la moyenne",
                >= -1.3 and < -0.7 => "moyenne basse",
                >= -0.7 and <= 0.7 => "dans la moyenne",
                > 0.7 and <= 1.3 => "moyenne haute",
                > 1.3 => "au-dessus de la moyenne",
                _ => "indéterminé"
            };
        }

        /// <summary>
        /// Indique si une clé est couverte.
        /// </summary>
        public static bool HasFormula(EvicFormulaKey key)
        {
            // An invalid key returns false instead of throwing, unlike GetFormula.
            if (!key.IsValid()) return false;
            return _formulas.ContainsKey(key.ToKey());
        }

        /// <summary>
        /// Retourne toutes les clés disponibles (pour debug/validation).
        /// </summary>
        public static IReadOnlyCollection<string> GetAllFormulaKeys()
        {
            // Returns the dictionary's Keys view, not a copy.
            return _formulas.Keys;
        }
    }
}
