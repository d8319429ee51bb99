/*
 * Builds the ESPARGOT norm table: for each of three test types, a mean and a standard deviation
 * for seven grades from CE1 to Seconde, 21 entries in all. Means are stored negative so that
 * EspargotCalculator can add them to a speed. The key strings must match EspargotFormulaKey
 * exactly.
 */
using System;
using System.Collections.Generic;
using Jalrarix.Core;

namespace Jalrarix.Business.Espargot
{
    // ⚠️  FICHIER PROTÉGÉ - NE PAS MODIFIER
    // Formules ESPARGOT™ — tests dictée/répétition/copie
    // Données publiques pour calcul cohérent du D.S.
    // Aucune donnée personnelle, seulement moyennes/écarts-types

    public static class EspargotFormulas
    {
        /// <summary>
        /// Shown in the calculator's startup log next to the formula count.
        /// </summary>
        public const string Version = "1.0";
        public static readonly DateTime LastUpdated = new(2025, 12, 28);

        /// <summary>
        /// Construit le dictionnaire des formules ESPARGOT
        /// Dictée, Répétition et Copie, de CE1 à la Seconde
        /// </summary>
        public static Dictionary<string, (double MotsParMinute, double EcartType)> BuildFormulas()
        {
            // The capacity of 25 only presizes the dictionary; 21 entries are added.
            var formulas = new Dictionary<string, (double MotsParMinute, double EcartType)>(25);

            AddDicteeFormulas(formulas);
            AddRepetitionFormulas(formulas);
            AddCopieFormulas(formulas);

            return formulas;
        }

        /// <summary>
        /// The unnamed tuple parameter type accepts the named dictionary from BuildFormulas,
        /// because tuple element names are not part of the type.
        /// </summary>
        private static void AddDicteeFormulas(Dictionary<string, (double, double)> formulas)
        {
            // Dictée (CE1→Seconde)
            AddFormula(formulas, "Dictée", "CE1", -6.24, 1.39);
            AddFormula(formulas, "Dictée", "CE2", -10.27, 2.03);
            AddFormula(formulas, "Dictée", "CM1", -10.82, 1.96);
            AddFormula(formulas, "Dictée", "CM2", -14.50, 1.47);
            // From 6E on the standard deviations widen, so the same gap gives a smaller D.S. For
            // example, 4 above the mean gives 4 / 4.18 ≈ 0.96 in 6E but 4 / 1.47 ≈ 2.72 in CM2.
            AddFormula(formulas, "Dictée", "6E", -14.80, 4.18);
            AddFormula(formulas, "Dictée", "4E", -18.92, 4.98);
            AddFormula(formulas, "Dictée", "2ND", -21.43, 3.62);
        }

        private static void AddRepetitionFormulas(Dictionary<string, (double, double)> formulas)
        {
            // Répétition (CE1→Seconde)
            AddFormula(formulas, "Répétition", "CE1", -9.20, 2.22);
            AddFormula(formulas, "Répétition", "CE2", -11.53, 1.32);
            AddFormula(formulas, "Répétition", "CM1", -15.65, 2.70);
            AddFormula(formulas, "Répétition", "CM2", -16.43, 1.50);
            AddFormula(formulas, "Répétition", "6E", -17.77, 5.46);
            AddFormula(formulas, "Répétition", "4E", -21.28, 3.17);
            AddFormula(formulas, "Répétition", "2ND", -23.07, 2.73);
        }

        private static void AddCopieFormulas(Dictionary<string, (double, double)> formulas)
        {
            // Copie (CE1→Seconde)
            AddFormula(formulas, "Copie", "CE1", -7.6, 2.00);
            AddFormula(formulas, "Copie", "CE2", -9.98, 1.41);
            AddFormula(formulas, "Copie", "CM1", -12.25, 2.50);
            AddFormula(formulas, "Copie", "CM2", -14.13, 1.48);
            AddFormula(formulas, "Copie", "6E", -16.31, 4.78);
            AddFormula(formulas, "Copie", "4E", -20.29, 4.09);
            AddFormula(formulas, "Copie", "2ND", -22.69, 3.38);
        }

        /// <summary>
        /// Writes through the indexer, so a repeated test and grade pair overwrites the earlier
        /// value instead of throwing.
        /// </summary>
        private static void AddFormula(Dictionary<string, (double, double)> formulas,
            string testType, string schoolGrade, double moyenne, double ecartType)
        {
            // Uses the same "{TestType}_{Grade}" format as EspargotFormulaKey.ToKey. A mismatch
            // here makes the calculator report the formula as missing.
            var key = $"{testType}_{schoolGrade}";
            formulas[key] = (moyenne, ecartType);
        }
    }
}
