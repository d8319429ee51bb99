using System;
using Jalrarix.Core;

namespace Jalrarix.Business.Espargot
{
    /// <summary>
    /// Clé d'accès aux formules ESPARGOT
    /// </summary>
    public record EspargotFormulaKey(string TestType, string SchoolGrade)
    {
        /// <summary>
        /// Example: "Dictée_6E". The format must match the key built in
        /// EspargotFormulas.AddFormula.
        /// </summary>
        public string ToKey() => $"{TestType}_{SchoolGrade}";

        /// <summary>
        /// Crée la clé à partir des paramètres du test
        /// </summary>
        public static EspargotFormulaKey Create(string testType, SchoolGrade schoolGrade)
        {
            // Conversion classe → format CSV ESPARGOT
            var gradeStr = ConvertSchoolGradeToString(schoolGrade);
            // Throws for grades that have no formula row, so callers must adjust the grade first.
            return new EspargotFormulaKey(testType, gradeStr);
        }

        /// <summary>
        /// Convertit SchoolGrade vers format CSV ESPARGOT
        /// </summary>
        private static string ConvertSchoolGradeToString(Core.SchoolGrade grade)
        {
            // Only the seven grades that have rows in each ESPARGOT table are mapped. CP, 5E and
            // 3E throw with a hint about adjustment; any other grade throws a generic error.
            return grade switch
            {
                Core.SchoolGrade.CE1 => "CE1",
                Core.SchoolGrade.CE2 => "CE2",
                Core.SchoolGrade.CM1 => "CM1",
                Core.SchoolGrade.CM2 => "CM2",
                Core.SchoolGrade.Sixieme => "6E",      // ✅ 6E pas 6ème  
                Core.SchoolGrade.Quatrieme => "4E",    // ✅ 4E pas 4ème
                Core.SchoolGrade.Seconde => "2ND",     // ✅ 2ND pas 2nde
                Core.SchoolGrade.CP => throw new ArgumentException("CP n'a pas de formules ESPARGOT - ajustement automatique vers CE1 requis"),
                Core.SchoolGrade.Cinquieme => throw new ArgumentException("5E n'a pas de formules ESPARGOT - ajustement automatique requis"),
                Core.SchoolGrade.Troisieme => throw new ArgumentException("3E n'a pas de formules ESPARGOT - ajustement automatique requis"),
                _ => throw new ArgumentException($"Classe non supportée pour ESPARGOT : {grade}")
            };
        }
    }
}
