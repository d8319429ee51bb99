namespace Jalrarix.Core;

/// <summary>
/// Résultat d'un exercice MAN.OS (ordre du ComboBox)
/// </summary>
public enum ManosResultat
{
    NonEvalue = 0,
    Reussite = 1,
    ReussitePartielle = 2,
    Echec = 3
}
