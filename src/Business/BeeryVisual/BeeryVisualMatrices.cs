using System.Collections.Generic;

namespace Jalrarix.Business.BeeryVisual;

/// <summary>
/// Tables de correspondance Beery VMI 6 — Forme Longue (14 items) :
///
///   TABLE 1 (records bruts → note standard)
///     Lignes : score brut 2 à 30
///     Colonnes : 45 groupes d'âge, de 4 ans 3 mois à 18 ans 11 mois
///
///   TABLE 2 (records bruts → âge équivalent)
///     Lignes : score brut 0 à 30
///     Colonne unique : âge (années, mois) équivalent
///
/// Sources : Beery VMI 6, Forme Longue, PsyTEST, 2024.
/// </summary>
public static class BeeryVisualMatrices
{
    // ─────────────────────────────────────────────────────────────────────────
    // Groupes d'âge (index 0 = 4a3m, index 44 = 18a11m)
    // On identifie chaque colonne du tableau en mois depuis 04:03 jusqu'à 18:11.

    // Tous les groupes d'âge disponibles pour BVMI VF
    private static readonly (int years, int months)[] _ageColumns =
    {
        (4,3), (4,7),  (4,11),
        (5,3), (5,7),  (5,11),
        (6,3), (6,7),  (6,11),
        (7,3), (7,7),  (7,11),
        (8,3), (8,7),  (8,11),
        (9,3), (9,7),  (9,11),
        (10,3),(10,7), (10,11),
        (11,3),(11,7), (11,11),
        (12,3),(12,7), (12,11),
        (13,3),(13,7), (13,11),
        (14,3),(14,7), (14,11),
        (15,3),(15,7), (15,11),
        (16,3),(16,7), (16,11),
        (17,3),(17,7), (17,11),
        (18,3),(18,7), (18,11),
    };

    // ─────────────────────────────────────────────────────────────────────────
    // TABLE 1 — Matrice brute → note standard
    // Clé : score brut (0–30). Valeur : tableau indexé par colonne (45 cellules).
    // null = "np" (non passé, distribution censurée)
    // Les cellules au-delà du score admissible pour un âge donné sont également null.

    private static readonly Dictionary<int, int?[]> _dsMatrix = new()
    {
        // Brut 0 et 1 = non passé (tous les âges)
        [0] = new int?[45],
        [1] = new int?[45],
        [2] = new int?[]
        {
          45,null,null,null,null,null,null,null,null,null,null,null,null,null,null,   // 4-8 ans
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null, // 9-13 ans
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null  // 14-18 ans
        },
        [3] = new int?[]
        {
          49,45,null,null,null,null,null,null,null,null,null,null,null,null,null,
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null
        },
        [4] = new int?[]
        {
          54,48,45,null,null,null,null,null,null,null,null,null,null,null,null,
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null
        },
        [5] = new int?[]
        {
          60,55,50,45,null,null,null,null,null,null,null,null,null,null,null,
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null
        },
        [6] = new int?[]
        {
          64,58,54,49,45,45,null,null,null,null,null,null,null,null,null,
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null
        },
        [7] = new int?[]
        {
          68,62,58,53,49,47,45,null,null,null,null,null,null,null,null,
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null
        },
        [8] = new int?[]
        {
          74,68,64,60,56,52,49,45,45,45,null,null,null,null,null,
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null
        },
        [9] = new int?[]
        {
          79,73,68,63,58,55,51,48,47,46,45,45,45,null,null,
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null,
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null
        },
        [10]= new int?[]
        {
          82,77,73,68,64,61,59,56,54,51,49,48,46,45,45,
          45,null,null,null,null,null,null,null,null,null,null,null,null,null,null,
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null
        },
        [11]= new int?[]
        {
          88,82,78,74,70,66,62,58,57,56,55,52,50,47,46,
          46,45,45,45,45,45,45,45,45,null,null,null,null,null,null,
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null
        },
        [12]= new int?[]
        {
          93,87,83,78,74,71,68,65,63,60,58,56,55,53,51,
          50,48,47,47,46,46,46,46,46,45,45,45,45,45,45,
          null,null,null,null,null,null,null,null,null,null,null,null,null,null,null
        },
        [13]= new int?[]
        {
          98,92,88,83,79,76,73,70,67,65,62,60,59,57,56,
          55,54,53,51,50,49,49,48,48,47,47,47,46,46,46,
          45,45,45,null,null,null,null,null,null,null,null,null,null,null,null
        },
        [14]= new int?[]
        {
          102,97,93,89,85,82,78,75,73,70,68,65,63,60,59,
          58,57,57,56,56,55,55,54,53,52,51,50,50,49,48,
          48,47,46,45,45,45,45,null,null,null,null,null,null,null,null
        },
        [15]= new int?[]
        {
          109,104,99,95,90,86,83,79,77,75,73,70,68,65,63,
          62,60,59,59,58,58,57,57,57,56,56,55,55,54,52,
          51,50,49,48,47,46,46,45,45,45,null,null,null,null,null
        },
        [16]= new int?[]
        {
          116,108,104,99,95,92,88,85,82,80,77,75,72,70,68,
          67,65,64,63,62,61,60,59,59,58,58,58,57,57,56,
          56,55,53,51,49,48,48,47,46,46,45,45,45,45,45
        },
        [17]= new int?[]
        {
          124,114,109,105,100,97,93,90,87,84,81,78,76,73,72,
          71,70,69,68,67,66,65,64,63,62,61,60,60,59,58,
          58,57,56,56,55,53,52,50,49,49,48,48,47,47,46
        },
        [18]= new int?[]
        {
          133,122,117,113,108,104,100,96,93,89,86,83,80,77,76,
          75,74,73,72,71,70,70,69,68,67,66,65,65,64,62,
          61,59,58,58,57,57,56,56,55,54,53,52,51,50,49
        },
        [19]= new int?[]
        {
          137,132,121,117,112,108,104,100,97,94,91,88,85,82,80,
          79,77,76,75,74,74,73,73,72,72,71,70,69,68,67,
          65,64,63,61,60,59,59,58,58,57,57,56,54,53,52
        },
        [20]= new int?[]
        {
          143,138,128,123,119,115,111,107,103,99,95,92,89,86,85,
          84,83,81,80,78,77,77,76,75,75,74,73,73,72,71,
          70,69,68,66,65,64,62,61,60,60,59,58,57,56,55
        },
        [21]= new int?[]
        {
          150,145,135,130,125,120,116,111,107,104,100,97,93,90,89,
          88,87,86,84,83,82,81,80,79,78,77,76,76,75,74,
          74,73,72,71,70,69,67,66,65,65,64,63,62,61,61
        },
        [22]= new int?[]
        {
          154,148,139,134,132,126,121,117,113,109,105,102,98,95,94,
          92,91,90,89,88,87,86,85,84,82,81,80,80,79,78,
          77,76,75,75,74,73,72,71,70,70,69,68,67,66,65
        },
        [23]= new int?[]
        {
          155,155,148,143,141,134,128,123,119,114,110,107,103,100,98,
          97,95,94,93,92,91,90,89,88,87,86,85,84,83,82,
          81,80,79,78,77,76,75,74,73,73,72,71,70,69,68
        },
        [24]= new int?[]
        {
          null,null,155,147,145,138,133,128,123,119,114,111,108,105,103,
          102,100,98,97,95,94,94,93,92,91,90,89,89,88,87,
          86,85,84,82,81,80,78,77,76,76,75,74,73,72,71
        },
        [25]= new int?[]
        {
          null,null,null,153,152,145,139,137,129,125,120,117,113,110,109,
          107,106,104,101,99,98,98,97,96,94,93,93,92,92,91,
          89,88,87,87,86,85,83,82,81,80,79,78,77,76,75
        },
        [26]= new int?[]
        {
          null,null,null,155,155,149,144,142,135,131,126,124,121,119,116,
          112,109,108,106,105,103,102,100,99,98,97,97,96,96,95,
          93,92,91,91,90,89,89,88,87,85,84,83,81,80,79
        },
        [27]= new int?[]
        {
          null,null,null,null,null,151,148,146,141,138,134,131,128,126,123,
          119,116,114,112,110,109,107,106,104,103,101,100,100,99,98,
          98,97,96,95,94,93,92,91,90,88,87,86,84,83,82
        },
        [28]= new int?[]
        {
          null,null,null,null,null,155,153,152,148,145,143,140,137,134,130,
          127,124,123,121,120,117,113,110,109,109,108,107,106,105,103,
          101,99,98,98,97,96,96,95,94,94,93,92,91,90,89
        },
        [29]= new int?[]
        {
          null,null,null,null,null,null,155,155,153,151,149,147,145,143,139,
          135,131,130,128,127,124,121,118,116,114,112,111,109,108,107,
          106,105,104,103,102,101,99,98,98,97,97,96,96,95,94
        },
        [30]= new int?[]
        {
          null,null,null,null,null,null,null,null,null,155,155,154,152,150,148,
          144,141,139,137,135,132,128,125,123,122,120,118,117,115,113,
          112,110,109,108,107,105,104,102,101,101,100,99,99,98,97
        },
    };

    // ─────────────────────────────────────────────────────────────────────────
    // TABLE 2 — BVMI6 Forme Longue : score brut → âge équivalent

    private static readonly Dictionary<int, (int Years, int Months)> _equivalentAges = new()
    {
        [0]  = (0, 0),   // en-dessous du plancher
        [1]  = (0, 0),
        [2]  = (0, 0),
        [3]  = (0, 0),
        [4]  = (2, 2),
        [5]  = (2, 5),
        [6]  = (2, 7),
        [7]  = (2, 8),
        [8]  = (2,10),
        [9]  = (2,11),
        [10] = (3, 0),
        [11] = (3, 6),
        [12] = (3, 8),
        [13] = (4, 0),
        [14] = (4, 4),
        [15] = (4, 8),
        [16] = (5, 0),
        [17] = (5, 6),
        [18] = (6, 2),
        [19] = (6, 6),
        [20] = (7, 0),
        [21] = (7, 6),
        [22] = (8, 0),
        [23] = (8, 6),
        [24] = (9, 6),
        [25] = (10, 3),
        [26] = (11, 5),
        [27] = (12,10),
        [28] = (14, 3),
        [29] = (16, 0),
        [30] = (17, 6),
    };

    // ─────────────────────────────────────────────────────────────────────────
    // API publique

    /// <summary>
    /// Retourne la note standard à partir du score brut et de l'âge du patient.
    /// Retourne null si np (non passé / score indisponible pour cet âge).
    /// </summary>
    public static int? GetStandardScore(int rawScore, int ageYears, int ageMonths)
    {
        // The table only has rows for raw scores 0 to 30, so anything outside that range has no
        // norm.
        if (rawScore < 0 || rawScore > 30) return null;
        // Rows 0 and 1 are all null, and no younger column exists to fall back on, so returning
        // here gives the same result as the lookup would.
        if (rawScore <= 1) return null;  // np par définition dans la table

        // Combines years and months into one month count for comparison with the column labels.
        // For example, 7 years 5 months gives 89.
        int patientTotalMonths = ageYears * 12 + ageMonths;
        int colIdx = FindAgeColumnIndex(patientTotalMonths);
        if (colIdx < 0) return null;

        if (!_dsMatrix.TryGetValue(rawScore, out var row)) return null;
        // Every row holds 45 cells, one per age column, so this only matters if a row is
        // shortened.
        if (row.Length <= colIdx) return null;

        // Si la cellule est null pour cet âge → le score est indisponible pour ce groupe d'âge
        // On retourne la valeur de la colonne la plus proche plus jeune si null
        var val = row[colIdx];
        // A null cell means the raw score falls outside that age group's published range. The
        // fallback below walks only toward index 0, so it fills the nulls at the older end of a
        // row (scores too low for that age) with the nearest younger group's value. For example,
        // raw 2 for a 10-year-old returns 45, taken from index 0.
        if (val.HasValue) return val.Value;

        // Chercher la colonne plus jeune disponible (vers index 0)
        for (int i = colIdx - 1; i >= 0; i--)
            if (row[i].HasValue) return row[i].Value;

        // Reached when no column at or below colIdx holds a value, such as the leading nulls of
        // rows 24 to 30 for the youngest groups. For example, raw 24 at 4y3m or 4y7m returns null
        // rather than a score.
        return null;
    }

    /// <summary>
    /// Retourne l'index de colonne le plus jeune dont l'âge >= patient.
    /// Si le patient dépasse le max, retourne la dernière colonne.
    /// </summary>
    private static int FindAgeColumnIndex(int patientTotalMonths)
    {
        // These two bounds repeat the first and last entries of _ageColumns and the MinAge/MaxAge
        // values, so all of them must change together.
        int firstMonths = 4 * 12 + 3;   // 51 mois
        int maxMonths   = 18 * 12 + 11; // 227 mois

        // Children younger than 4y3m are scored against the youngest column instead of being
        // rejected.
        if (patientTotalMonths < firstMonths) return 0;
        // Children older than 18y11m are scored against the oldest column instead of being
        // rejected.
        if (patientTotalMonths > maxMonths)   return _ageColumns.Length - 1;

        // The scan depends on _ageColumns staying in ascending order. Inserting or reordering a
        // group would silently shift which norms a child is scored against.
        for (int i = 0; i < _ageColumns.Length; i++)
        {
            // Converts a column label to months the same way. For example, (10,7) gives 127.
            int colMonths = _ageColumns[i].years * 12 + _ageColumns[i].months;
            // Picks the first column whose label is at or above the patient's age, so each column
            // covers the four months leading up to its label. For example, 89 months (7y5m) falls
            // between (7,3)=87 and (7,7)=91 and maps to index 10, the 7y7m group.
            if (colMonths >= patientTotalMonths) return i;
        }
        return _ageColumns.Length - 1;
    }

    /// <summary>Retourne l'âge équivalent pour un score brut donné (TABLE 2).</summary>
    public static (int Years, int Months) GetEquivalentAge(int rawScore)
    {
        // Table 2 lists every raw score from 0 to 30, so only out-of-range scores continue past
        // this line.
        if (_equivalentAges.TryGetValue(rawScore, out var age)) return age;
        // Au-dessus de 30 : âge équivalent maximal de la table
        if (rawScore < 0)  return (0, 0);
        // Scores above 30 take the age of the top row, which is raw 30 → 17y6m.
        if (rawScore > 30) return (17, 6);
        return (0, 0);
    }

    /// <summary>Interprétation clinique de la note standard (moy=100, ET=15).</summary>
    public static string InterpretStandardScore(double standardScore) => standardScore switch
    {
        < 70  => "très en-dessous de la moyenne",
        < 80  => "en-dessous de la moyenne",
        < 90  => "dans la moyenne basse",
        <= 109 => "dans la moyenne",
        <= 119 => "dans la moyenne haute",
        <= 129 => "au-dessus de la moyenne",
        > 129 => "très au-dessus de la moyenne"
    };

    /// <summary>Âge minimum couvert par les tables (4a3m).</summary>
    public static (int years, int months) MinAge => (4, 3);

    /// <summary>Âge maximum couvert par les tables (18a11m).</summary>
    public static (int years, int months) MaxAge => (18, 11);
}
