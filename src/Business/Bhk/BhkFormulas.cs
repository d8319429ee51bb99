/*
 * Builds an in-memory table that maps composite text keys to pairs of (Moyenne, EcartType) values
 * for the BHK criteria. BuildFormulas allocates a fresh dictionary on every call, fills the
 * adolescent rows and then the child rows, and returns it; nothing is cached or shared between
 * calls. Every row passes through AddFormula, which formats its key with BhkFormulaKey.ToKey, so
 * the key layout here and the one produced by BhkFormulaKey.Create must stay in step for lookups
 * to find a row. Adolescent keys have three segments because their gender is null, while child
 * keys carry a fourth "Male" or "Female" segment.
 */
using System;
using System.Collections.Generic;

namespace Jalrarix.Business.Bhk;

/// <summary>
/// Bibliothèque des formules BHK (Motricité) - Version 3.0.
/// Retourne Dictionary<string, (double Moyenne, double EcartType)> avec clés composites "Version_Critère_Classe_Genre".
/// Remplace les méthodes q1_ados() - q15_ados() et q1_enfants() - q15_enfants() de V2.
/// </summary>
public static class BhkFormulas
{
    /// <summary>
    /// Version de la bibliothèque des formules BHK.
    /// Version 3.0 : Migration VB6 → C# avec 194 formules hardcodées.
    /// </summary>
    public const string Version = "3.0";

    /// <summary>
    /// Date de dernière mise à jour de la bibliothèque.
    /// </summary>
    public static readonly DateTime LastUpdated = new DateTime(2025, 1, 1);

    /// <summary>
    /// Construit le dictionnaire complet des formules BHK V3.0.
    /// Total : 11 critères × 4 classes (ados) + 15 critères × 5 classes × 2 genres (enfants) = 194 formules
    /// </summary>
    /// <returns>Dictionary avec clé "Version_Critère_Classe_Genre" et valeur (Moyenne, EcartType)</returns>
    public static Dictionary<string, (double Moyenne, double EcartType)> BuildFormulas()
    {
        // The initial capacity of 200 is above the 194 rows added below (11 × 4 = 44 adolescent,
        // 15 × 5 × 2 = 150 child), so the dictionary fills without growing its internal storage;
        // adding rows past 200 still works but triggers a resize.
        var formulas = new Dictionary<string, (double Moyenne, double EcartType)>(capacity: 200);

        // Critères 1-11 : Adolescents (6E, 5E, 4E, 3E)
        AddAdosFormulas(formulas);

        // Critères 1-15 : Enfants (CP à CM2, genres Male/Female)
        AddEnfantsFormulas(formulas);

        // Each caller receives its own new instance, so changing or removing entries in it affects
        // no other call's result.
        return formulas;
    }

    /// <summary>
    /// Ajoute les formules Adolescents (Critères 1-11, 6E/5E/4E/3E).
    /// </summary>
    private static void AddAdosFormulas(Dictionary<string, (double, double)> formulas)
    {
        // Critère A ("1")
        AddFormula(formulas, "Ados", "A", "6E", null, 1.7, 1.66);
        // Each adolescent row passes "Ados" as the first key segment and a null gender, giving a
        // key such as "Ados_A_5E"; a lookup must use that exact prefix, code and grade text,
        // because the default string comparer of Dictionary is ordinal and case-sensitive.
        AddFormula(formulas, "Ados", "A", "5E", null, 1.09, 1.24);
        AddFormula(formulas, "Ados", "A", "4E", null, 1.42, 1.58);
        AddFormula(formulas, "Ados", "A", "3E", null, 1.08, 1.6);

        // Critère B ("2")
        AddFormula(formulas, "Ados", "B", "6E", null, 0.85, 1.23);
        // The grade strings "6E", "5E", "4E" and "3E" are the ones
        // BhkFormulaKey.ConvertSchoolGradeToString returns for Sixieme to Troisieme, which is what
        // lets a key built from the enum land on these rows.
        AddFormula(formulas, "Ados", "B", "5E", null, 0.91, 1.3);
        AddFormula(formulas, "Ados", "B", "4E", null, 0.92, 1.21);
        AddFormula(formulas, "Ados", "B", "3E", null, 0.83, 1.29);

        // Critère C ("3")
        AddFormula(formulas, "Ados", "C", "6E", null, 1.48, 1.46);
        // Adolescent criteria use letter codes "A" to "K", whereas child rows use "1" to "15", so
        // a key built with "3" and an adolescent grade finds no entry in this table.
        AddFormula(formulas, "Ados", "C", "5E", null, 2.06, 1.82);
        AddFormula(formulas, "Ados", "C", "4E", null, 2.07, 1.76);
        AddFormula(formulas, "Ados", "C", "3E", null, 2.03, 1.7);

        // Critère D ("4")
        AddFormula(formulas, "Ados", "D", "6E", null, 1.57, 1.43);
        AddFormula(formulas, "Ados", "D", "5E", null, 1.67, 1.47);
        AddFormula(formulas, "Ados", "D", "4E", null, 2.21, 1.61);
        AddFormula(formulas, "Ados", "D", "3E", null, 1.93, 1.54);

        // Critère E ("5")
        AddFormula(formulas, "Ados", "E", "6E", null, 0.79, 1.3);
        AddFormula(formulas, "Ados", "E", "5E", null, 1.37, 1.81);
        AddFormula(formulas, "Ados", "E", "4E", null, 1.39, 1.87);
        AddFormula(formulas, "Ados", "E", "3E", null, 1.73, 2.01);

        // Critère F ("6")
        AddFormula(formulas, "Ados", "F", "6E", null, 2.92, 1.25);
        AddFormula(formulas, "Ados", "F", "5E", null, 2.49, 1.27);
        AddFormula(formulas, "Ados", "F", "4E", null, 2.46, 1.36);
        AddFormula(formulas, "Ados", "F", "3E", null, 2.26, 1.26);

        // Critère G ("7")
        AddFormula(formulas, "Ados", "G", "6E", null, 1.92, 1.36);
        // Each criterion block adds exactly four rows, one per grade, so every pair of an
        // adolescent letter from "A" to "K" and a grade from 6E to 3E has an entry.
        AddFormula(formulas, "Ados", "G", "5E", null, 1.71, 1.1);
        AddFormula(formulas, "Ados", "G", "4E", null, 1.58, 1.19);
        AddFormula(formulas, "Ados", "G", "3E", null, 1.88, 1.22);

        // Critère H ("8")
        AddFormula(formulas, "Ados", "H", "6E", null, 0.74, 0.94);
        AddFormula(formulas, "Ados", "H", "5E", null, 0.69, 0.87);
        AddFormula(formulas, "Ados", "H", "4E", null, 0.69, 0.96);
        AddFormula(formulas, "Ados", "H", "3E", null, 0.83, 1.05);

        // Critère I ("9")
        AddFormula(formulas, "Ados", "I", "6E", null, 1.37, 1.3);
        AddFormula(formulas, "Ados", "I", "5E", null, 1.35, 1.2);
        AddFormula(formulas, "Ados", "I", "4E", null, 1.29, 1.2);
        AddFormula(formulas, "Ados", "I", "3E", null, 1.29, 1.27);

        // Critère J ("10")
        AddFormula(formulas, "Ados", "J", "6E", null, 13.34, 5.11);
        // Criterion J is on a larger scale than the other adolescent criteria (means from 13.34 to
        // 14.03, second components from 5.11 to 6.04); the table stores these raw values with no
        // rescaling.
        AddFormula(formulas, "Ados", "J", "5E", null, 13.34, 5.41);
        AddFormula(formulas, "Ados", "J", "4E", null, 14.03, 5.46);
        AddFormula(formulas, "Ados", "J", "3E", null, 13.86, 6.04);

        // Critère K ("11")
        AddFormula(formulas, "Ados", "K", "6E", null, 330, -58);
        // Criterion K stores a negative second component for every grade, kept exactly as written;
        // any division of a deviation by it reverses the sign, e.g. for 6E a value of 388 gives
        // (388 − 330) / −58 = −1.
        AddFormula(formulas, "Ados", "K", "5E", null, 371, -67);
        AddFormula(formulas, "Ados", "K", "4E", null, 407, -82);
        AddFormula(formulas, "Ados", "K", "3E", null, 430, -74);
    }

    /// <summary>
    /// Ajoute les formules Enfants (Critères 1-15, CP/CE1/CE2/CM1/CM2, Male/Female).
    /// </summary>
    private static void AddEnfantsFormulas(Dictionary<string, (double, double)> formulas)
    {
        // === CRITÈRE 1 : Habiletés motrices (Course agile) ENFANTS ===
        AddFormula(formulas, "Enfants", "1", "CP", "Male", 0.7, 0.1);
        // Each child criterion has five Male rows, then five Female rows; the gender segment comes
        // from the literal here, e.g. "Enfants_1_CE1_Male", and must match the "Male" or "Female"
        // text that BhkFormulaKey.ConvertGenderToString produces.
        AddFormula(formulas, "Enfants", "1", "CE1", "Male", 0.18, 0.51);
        AddFormula(formulas, "Enfants", "1", "CE2", "Male", 0.01, 0.42);
        AddFormula(formulas, "Enfants", "1", "CM1", "Male", 0.02, 0.14);
        AddFormula(formulas, "Enfants", "1", "CM2", "Male", 0.07, 0.31);


        // These Female rows reuse the criterion and grades of the Male block above, so the gender
        // segment is the only part that keeps their keys distinct from the Male keys.
        AddFormula(formulas, "Enfants", "1", "CP", "Female", 0.51, 0.89);
        AddFormula(formulas, "Enfants", "1", "CE1", "Female", 0.07, 0.4);
        // This row stores 0.01 for both components; the second is small but not zero, so for a
        // value of 0.02 a division gives (0.02 − 0.01) / 0.01 = 1.
        AddFormula(formulas, "Enfants", "1", "CE2", "Female", 0.01, 0.01);
        AddFormula(formulas, "Enfants", "1", "CM1", "Female", 0.04, 0.2);
        AddFormula(formulas, "Enfants", "1", "CM2", "Female", 0.05, 0.28);

        // === CRITÈRE 2 : Habiletés motrices (Trottinette) ENFANTS ===
        AddFormula(formulas, "Enfants", "2", "CP", "Male", 0.85, 1.58);
        AddFormula(formulas, "Enfants", "2", "CE1", "Male", 0.2, 0.73);
        AddFormula(formulas, "Enfants", "2", "CE2", "Male", 0.15, 0.46);
        AddFormula(formulas, "Enfants", "2", "CM1", "Male", 0.34, 0.96);
        AddFormula(formulas, "Enfants", "2", "CM2", "Male", 0.04, 0.27);

        AddFormula(formulas, "Enfants", "2", "CP", "Female", 0.59, 1.19);
        AddFormula(formulas, "Enfants", "2", "CE1", "Female", 0.04, 0.26);
        AddFormula(formulas, "Enfants", "2", "CE2", "Female", 0.09, 0.38);
        AddFormula(formulas, "Enfants", "2", "CM1", "Female", 0.01, 0.12);
        AddFormula(formulas, "Enfants", "2", "CM2", "Female", 0.05, 0.21);


        // === CRITÈRE 3 : Coordination fine ENFANTS ===
        AddFormula(formulas, "Enfants", "3", "CP", "Male", 3.34, 1.28);
        AddFormula(formulas, "Enfants", "3", "CE1", "Male", 3.03, 1.33);
        AddFormula(formulas, "Enfants", "3", "CE2", "Male", 2.48, 1.29);
        AddFormula(formulas, "Enfants", "3", "CM1", "Male", 2.08, 1.24);
        AddFormula(formulas, "Enfants", "3", "CM2", "Male", 2.13, 1.16);

        AddFormula(formulas, "Enfants", "3", "CP", "Female", 3.27, 1.34);
        AddFormula(formulas, "Enfants", "3", "CE1", "Female", 2.61, 1.36);
        AddFormula(formulas, "Enfants", "3", "CE2", "Female", 2.31, 1.35);
        AddFormula(formulas, "Enfants", "3", "CM1", "Female", 1.97, 1.32);
        AddFormula(formulas, "Enfants", "3", "CM2", "Female", 1.32, 1.06);


        // === CRITÈRE 4 : Equilibre dynamique ENFANTS ===
        AddFormula(formulas, "Enfants", "4", "CP", "Male", 2.29, 1.92);
        AddFormula(formulas, "Enfants", "4", "CE1", "Male", 2.71, 1.74);
        AddFormula(formulas, "Enfants", "4", "CE2", "Male", 2.41, 1.75);
        AddFormula(formulas, "Enfants", "4", "CM1", "Male", 2.74, 1.74);
        AddFormula(formulas, "Enfants", "4", "CM2", "Male", 2.15, 1.6);

        AddFormula(formulas, "Enfants", "4", "CP", "Female", 2.23, 1.95);
        AddFormula(formulas, "Enfants", "4", "CE1", "Female", 2.28, 1.63);
        AddFormula(formulas, "Enfants", "4", "CE2", "Female", 2.16, 1.66);
        AddFormula(formulas, "Enfants", "4", "CM1", "Female", 2.99, 1.68);
        AddFormula(formulas, "Enfants", "4", "CM2", "Female", 1.78, 1.61);


        // === CRITÈRE 5 : Equilibre statique ENFANTS ===
        AddFormula(formulas, "Enfants", "5", "CP", "Male", 0.46, 0.86);
        AddFormula(formulas, "Enfants", "5", "CE1", "Male", 0.36, 0.81);
        AddFormula(formulas, "Enfants", "5", "CE2", "Male", 0.24, 0.61);
        AddFormula(formulas, "Enfants", "5", "CM1", "Male", 0.22, 0.71);
        AddFormula(formulas, "Enfants", "5", "CM2", "Male", 0.18, 0.54);

        AddFormula(formulas, "Enfants", "5", "CP", "Female", 0.29, 0.67);
        AddFormula(formulas, "Enfants", "5", "CE1", "Female", 0.08, 0.43);
        AddFormula(formulas, "Enfants", "5", "CE2", "Female", 0.22, 0.71);
        AddFormula(formulas, "Enfants", "5", "CM1", "Female", 0.14, 0.67);
        AddFormula(formulas, "Enfants", "5", "CM2", "Female", 0.02, 0.13);


        // === CRITÈRE 6 : Course sur place ENFANTS ===
        AddFormula(formulas, "Enfants", "6", "CP", "Male", 4.21, 1.15);
        AddFormula(formulas, "Enfants", "6", "CE1", "Male", 3.38, 1.16);
        AddFormula(formulas, "Enfants", "6", "CE2", "Male", 2.67, 1.6);
        AddFormula(formulas, "Enfants", "6", "CM1", "Male", 2.6, 1.59);
        AddFormula(formulas, "Enfants", "6", "CM2", "Male", 2.85, 1.62);

        AddFormula(formulas, "Enfants", "6", "CP", "Female", 4.09, 1.15);
        AddFormula(formulas, "Enfants", "6", "CE1", "Female", 3.07, 1.37);
        AddFormula(formulas, "Enfants", "6", "CE2", "Female", 2.85, 1.43);
        AddFormula(formulas, "Enfants", "6", "CM1", "Female", 3.23, 1.53);
        AddFormula(formulas, "Enfants", "6", "CM2", "Female", 3.13, 1.81);


        // === CRITÈRE 7 : Souplesse ENFANTS ===
        AddFormula(formulas, "Enfants", "7", "CP", "Male", 0.37, 0.82);
        AddFormula(formulas, "Enfants", "7", "CE1", "Male", 0.26, 0.69);
        AddFormula(formulas, "Enfants", "7", "CE2", "Male", 0.48, 1.03);
        AddFormula(formulas, "Enfants", "7", "CM1", "Male", 0.34, 0.72);
        AddFormula(formulas, "Enfants", "7", "CM2", "Male", 0.31, 0.72);

        AddFormula(formulas, "Enfants", "7", "CP", "Female", 0.37, 0.82);
        AddFormula(formulas, "Enfants", "7", "CE1", "Female", 0.26, 0.69);
        AddFormula(formulas, "Enfants", "7", "CE2", "Female", 0.48, 1.03);
        AddFormula(formulas, "Enfants", "7", "CM1", "Female", 0.34, 0.72);
        AddFormula(formulas, "Enfants", "7", "CM2", "Female", 0.4, 0.79);


        // === CRITÈRE 8 : Sauter à pieds joints ENFANTS ===
        AddFormula(formulas, "Enfants", "8", "CP", "Male", 3.81, 1.13);
        AddFormula(formulas, "Enfants", "8", "CE1", "Male", 2.75, 1.55);
        AddFormula(formulas, "Enfants", "8", "CE2", "Male", 2.64, 1.65);
        AddFormula(formulas, "Enfants", "8", "CM1", "Male", 2.84, 1.42);
        AddFormula(formulas, "Enfants", "8", "CM2", "Male", 3.1, 1.53);

        AddFormula(formulas, "Enfants", "8", "CP", "Female", 3.64, 1.42);
        AddFormula(formulas, "Enfants", "8", "CE1", "Female", 2.51, 1.55);
        AddFormula(formulas, "Enfants", "8", "CE2", "Female", 2.46, 1.7);
        AddFormula(formulas, "Enfants", "8", "CM1", "Female", 2.9, 1.38);
        AddFormula(formulas, "Enfants", "8", "CM2", "Female", 2.92, 1.5);


        // === CRITÈRE 9 : Mémorisation d'une série de gestes ENFANTS ===
        AddFormula(formulas, "Enfants", "9", "CP", "Male", 1.23, 1.61);
        AddFormula(formulas, "Enfants", "9", "CE1", "Male", 0.33, 0.88);
        AddFormula(formulas, "Enfants", "9", "CE2", "Male", 0.22, 0.65);
        AddFormula(formulas, "Enfants", "9", "CM1", "Male", 0.06, 0.31);
        // This row has a mean of 0 and a second component of 0.00001 rather than 0; a division by
        // it stays finite but very large, e.g. a value of 1 gives (1 − 0) / 0.00001 = 100000.
        AddFormula(formulas, "Enfants", "9", "CM2", "Male", 0, 0.00001);


        AddFormula(formulas, "Enfants", "9", "CP", "Female", 0.94, 1.59);
        AddFormula(formulas, "Enfants", "9", "CE1", "Female", 0.22, 0.65);
        AddFormula(formulas, "Enfants", "9", "CE2", "Female", 0.1, 0.3);
        AddFormula(formulas, "Enfants", "9", "CM1", "Female", 0.29, 0.17);
        AddFormula(formulas, "Enfants", "9", "CM2", "Female", 0.16, 0.13);


        // === CRITÈRE 10 : Latéralité ENFANTS ===
        AddFormula(formulas, "Enfants", "10", "CP", "Male", 0.44, 0.94);
        AddFormula(formulas, "Enfants", "10", "CE1", "Male", 0.25, 0.57);
        AddFormula(formulas, "Enfants", "10", "CE2", "Male", 0.23, 0.59);
        AddFormula(formulas, "Enfants", "10", "CM1", "Male", 0.18, 0.75);
        AddFormula(formulas, "Enfants", "10", "CM2", "Male", 0.06, 0.23);

        AddFormula(formulas, "Enfants", "10", "CP", "Female", 0.45, 0.98);
        AddFormula(formulas, "Enfants", "10", "CE1", "Female", 0.14, 0.38);
        AddFormula(formulas, "Enfants", "10", "CE2", "Female", 0.11, 0.44);
        AddFormula(formulas, "Enfants", "10", "CM1", "Female", 0.1, 0.35);
        AddFormula(formulas, "Enfants", "10", "CM2", "Female", 0.03, 0.18);


        // === CRITÈRE 11 : Planification mentale ENFANTS ===
        AddFormula(formulas, "Enfants", "11", "CP", "Male", 1.27, 1.36);
        AddFormula(formulas, "Enfants", "11", "CE1", "Male", 0.63, 1.11);
        AddFormula(formulas, "Enfants", "11", "CE2", "Male", 0.54, 1.01);
        AddFormula(formulas, "Enfants", "11", "CM1", "Male", 0.42, 0.7);
        AddFormula(formulas, "Enfants", "11", "CM2", "Male", 0.41, 0.76);

        AddFormula(formulas, "Enfants", "11", "CP", "Female", 1.14, 1.22);
        AddFormula(formulas, "Enfants", "11", "CE1", "Female", 0.38, 0.78);
        AddFormula(formulas, "Enfants", "11", "CE2", "Female", 0.38, 0.8);
        AddFormula(formulas, "Enfants", "11", "CM1", "Female", 0.36, 0.78);
        AddFormula(formulas, "Enfants", "11", "CM2", "Female", 0.25, 0.67);


        // === CRITÈRE 12 : Mouvements rapides ENFANTS ===
        AddFormula(formulas, "Enfants", "12", "CP", "Male", 1.38, 1.24);
        AddFormula(formulas, "Enfants", "12", "CE1", "Male", 1.03, 1.07);
        AddFormula(formulas, "Enfants", "12", "CE2", "Male", 0.92, 1.04);
        AddFormula(formulas, "Enfants", "12", "CM1", "Male", 0.56, 0.95);
        AddFormula(formulas, "Enfants", "12", "CM2", "Male", 0.5, 0.74);

        AddFormula(formulas, "Enfants", "12", "CP", "Female", 1.3, 1.38);
        AddFormula(formulas, "Enfants", "12", "CE1", "Female", 0.81, 0.91);
        AddFormula(formulas, "Enfants", "12", "CE2", "Female", 0.68, 0.92);
        AddFormula(formulas, "Enfants", "12", "CM1", "Female", 0.3, 0.62);
        AddFormula(formulas, "Enfants", "12", "CM2", "Female", 0.27, 0.68);


        // === CRITÈRE 13 : Tension émotionnelle ENFANTS ===
        AddFormula(formulas, "Enfants", "13", "CP", "Male", 0.27, 0.89);
        AddFormula(formulas, "Enfants", "13", "CE1", "Male", 0.12, 0.44);
        AddFormula(formulas, "Enfants", "13", "CE2", "Male", 0.03, 0.23);
        AddFormula(formulas, "Enfants", "13", "CM1", "Male", 0.12, 0.72);
        AddFormula(formulas, "Enfants", "13", "CM2", "Male", 0.03, 0.17);

        AddFormula(formulas, "Enfants", "13", "CP", "Female", 0.11, 0.54);
        AddFormula(formulas, "Enfants", "13", "CE1", "Female", 0.05, 0.34);
        AddFormula(formulas, "Enfants", "13", "CE2", "Female", 0.01, 0.1);
        AddFormula(formulas, "Enfants", "13", "CM1", "Female", 0.03, 0.24);
        AddFormula(formulas, "Enfants", "13", "CM2", "Female", 0.06, 0.5);


        // === CRITÈRE 14 : Temps de réaction simple - oculaire ENFANTS ===
        AddFormula(formulas, "Enfants", "14", "CP", "Male", 20.6, 6.7);
        // Criterion 14 is on a larger scale than criteria 1 to 13, with means from 10.3 to 20.6
        // across both genders; like every other row, the values are stored raw.
        AddFormula(formulas, "Enfants", "14", "CE1", "Male", 15.2, 6.6);
        AddFormula(formulas, "Enfants", "14", "CE2", "Male", 13.1, 4.5);
        AddFormula(formulas, "Enfants", "14", "CM1", "Male", 12.5, 3.2);
        AddFormula(formulas, "Enfants", "14", "CM2", "Male", 11.8, 3.6);

        AddFormula(formulas, "Enfants", "14", "CP", "Female", 18.9, 6.7);
        AddFormula(formulas, "Enfants", "14", "CE1", "Female", 12.5, 4.5);
        AddFormula(formulas, "Enfants", "14", "CE2", "Female", 11.6, 4.3);
        AddFormula(formulas, "Enfants", "14", "CM1", "Female", 12.5, 3.8);
        AddFormula(formulas, "Enfants", "14", "CM2", "Female", 10.3, 3.3);


        // === CRITÈRE 15 : Tapping (tape main) ENFANTS ===
        AddFormula(formulas, "Enfants", "15", "CP", "Male", 47.6, -20.7);
        // As with adolescent criterion K, all ten criterion 15 rows store a negative second
        // component; for Male CP, a value of 68.3 gives (68.3 − 47.6) / −20.7 = −1.
        AddFormula(formulas, "Enfants", "15", "CE1", "Male", 114.6, -37.5);
        AddFormula(formulas, "Enfants", "15", "CE2", "Male", 169.7, -42.2);
        AddFormula(formulas, "Enfants", "15", "CM1", "Male", 213.2, -67.9);
        AddFormula(formulas, "Enfants", "15", "CM2", "Male", 224.5, -71.7);

        AddFormula(formulas, "Enfants", "15", "CP", "Female", 50.2, -27.7);
        AddFormula(formulas, "Enfants", "15", "CE1", "Female", 121.4, -37.7);
        AddFormula(formulas, "Enfants", "15", "CE2", "Female", 171.2, -46.3);
        AddFormula(formulas, "Enfants", "15", "CM1", "Female", 232.6, -46.5);
        AddFormula(formulas, "Enfants", "15", "CM2", "Female", 234.5, -69.8);
    }

    /// <summary>
    /// Ajoute une formule au dictionnaire.
    /// Génère la clé composite via BhkFormulaKey.ToKey().
    /// </summary>
    private static void AddFormula(
        Dictionary<string, (double, double)> formulas,
        string version,
        string critereCode,
        string schoolGrade,
        string? gender,
        double moyenne,
        double ecartType)
    {
        // The record is built only to reuse its ToKey format: a null gender yields "Ados_A_6E", a
        // non-null gender "Enfants_3_CE2_Female".
        var key = new BhkFormulaKey(version, critereCode, schoolGrade, gender);
        // Indexer assignment overwrites silently when two calls produce the same key, so a
        // repeated row replaces the earlier one instead of throwing as Dictionary.Add would, and
        // the final count would then fall below 194.
        formulas[key.ToKey()] = (moyenne, ecartType);
    }
}
