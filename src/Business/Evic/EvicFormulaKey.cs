/*
 * Builds and checks EVIC lookup keys. The gender suffix is added only when a gender is set, and a
 * key is valid only if its test and grade call for exactly that.
 */
using System;

namespace Jalrarix.Business.Evic
{
    /// <summary>
    /// Clé d'accès aux formules EVIC (TestType_SchoolGrade_Gender?).
    /// </summary>
    public record EvicFormulaKey(string TestType, string SchoolGrade, string? Gender = null)
    {
        public string ToKey()
        {
            return Gender == null
                ? $"{TestType}_{SchoolGrade}"
                : $"{TestType}_{SchoolGrade}_{Gender}";
        }

        public bool IsValid()
        {
            // Only BHK/Copie from CP to CM2 needs a gender. Every other pair must have none, so
            // BHK/Copie 6E with Male is invalid.
            if (TestType == "BHK/Copie" && (SchoolGrade == "CP" || SchoolGrade == "CE1" || SchoolGrade == "CE2" || SchoolGrade == "CM1" || SchoolGrade == "CM2"))
                return Gender != null;
            return Gender == null;
        }

        public void EnsureValid()
        {
            if (!IsValid())
            {
                string reason = TestType == "BHK/Copie" && (SchoolGrade == "CP" || SchoolGrade == "CE1" || SchoolGrade == "CE2" || SchoolGrade == "CM1" || SchoolGrade == "CM2")
                    ? "Genre requis (Male/Female) pour BHK/Copie CP-CM2"
                    : "Genre doit être null";
                // Gender ?? "null" keeps the message readable when no gender was given.
                throw new InvalidOperationException($"Clé EVIC invalide: {TestType} {SchoolGrade} avec Gender={Gender ?? "null"}. {reason}");
            }
        }
    }
}
