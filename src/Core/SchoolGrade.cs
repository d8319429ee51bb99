namespace Jalrarix.Core;

/// <summary>
/// Classe du patient (stockée en int ; ordre du ComboBox : Pas d'information, CP … Terminale).
/// GrandeSection n'a pas d'entrée dans le ComboBox : sa valeur suit Terminale pour ne décaler aucun index.
/// </summary>
public enum SchoolGrade
{
    NotSpecified = 0,
    Unknown = 0,
    None = 0,
    CP = 1,
    CE1 = 2,
    CE2 = 3,
    CM1 = 4,
    CM2 = 5,
    Sixieme = 6,
    Cinquieme = 7,
    Quatrieme = 8,
    Troisieme = 9,
    Seconde = 10,
    Premiere = 11,
    Terminale = 12,
    GrandeSection = 13
}
