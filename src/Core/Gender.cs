namespace Jalrarix.Core;

/// <summary>
/// Sexe du patient (stocké en int ; ordre du ComboBox : Pas d'information, Garçon, Fille).
/// La valeur « sans réponse » est écrite de trois façons dans le code : mêmes valeurs.
/// </summary>
public enum Gender
{
    NotSpecified = 0,
    Unknown = 0,
    Child = 0,
    Male = 1,
    Female = 2
}
