using System;
using Jalrarix.Core;

namespace Jalrarix.Business.Bhk;

/// <summary>
/// Clé composite pour indexer les formules BHK dans le dictionnaire.
/// Remplace le système BhkKey() qui utilisait un NumericUpDown comme clé.
/// </summary>
/// <param name="Version">Version de la formule (ex: "3.0")</param>
/// <param name="CritereCode">Code du critère ("1" à "15")</param>
/// <param name="SchoolGrade">Classe scolaire sous forme string ("CP", "6E", etc.)</param>
/// <param name="Gender">Genre sous forme string ("Male" ou "Female"), null pour Ados</param>
public record BhkFormulaKey(
    string Version,
    string CritereCode,
    string SchoolGrade,
    string? Gender = null
)
{
    /// <summary>
    /// Convertit la clé composite en string pour le dictionnaire.
    /// Format: "Version_Critère_Classe_Genre" (ex: "3.0_3_CE2_Female")
    /// </summary>
    public string ToKey()
    {
        // Without a gender the key has three segments, otherwise four. A lookup matches only if it
        // uses the same gender form as the stored entry. For example, ("Ados", "A", "6E", null)
        // gives "Ados_A_6E".
        return Gender is not null
            ? $"{Version}_{CritereCode}_{SchoolGrade}_{Gender}"
            : $"{Version}_{CritereCode}_{SchoolGrade}";
    }

    /// <summary>
    /// Crée une BhkFormulaKey à partir des paramètres utilisateur.
    /// Convertit les enums en strings pour la clé.
    /// </summary>
    public static BhkFormulaKey Create(
        string version,
        string critereCode,
        SchoolGrade schoolGrade,
        Gender? gender)
    {
        var gradeStr = ConvertSchoolGradeToString(schoolGrade);
        // A null gender stays null, so the key gets no gender segment.
        var genderStr = gender.HasValue ? ConvertGenderToString(gender.Value) : null;

        return new BhkFormulaKey(version, critereCode, gradeStr, genderStr);
    }

    private static string ConvertSchoolGradeToString(SchoolGrade gradeParam)
    {
        // Only these nine grades produce a segment. Any other value throws ArgumentException, so
        // no key can be built for it.
        return gradeParam switch
        {
            Jalrarix.Core.SchoolGrade.CP => "CP",
            Jalrarix.Core.SchoolGrade.CE1 => "CE1",
            Jalrarix.Core.SchoolGrade.CE2 => "CE2",
            Jalrarix.Core.SchoolGrade.CM1 => "CM1",
            Jalrarix.Core.SchoolGrade.CM2 => "CM2",
            Jalrarix.Core.SchoolGrade.Sixieme => "6E",
            Jalrarix.Core.SchoolGrade.Cinquieme => "5E",
            Jalrarix.Core.SchoolGrade.Quatrieme => "4E",
            Jalrarix.Core.SchoolGrade.Troisieme => "3E",
            _ => throw new ArgumentException($"Classe non supportée pour le test BHK : {gradeParam}")
        };
    }

    private static string ConvertGenderToString(Gender genderParam)
    {
        // Any value other than Male or Female throws ArgumentException instead of producing a
        // segment.
        return genderParam switch
        {
            Jalrarix.Core.Gender.Male => "Male",
            Jalrarix.Core.Gender.Female => "Female",
            _ => throw new ArgumentException($"Genre invalide : {genderParam}")
        };
    }
}
