namespace Jalrarix.Core;

/// <summary>
/// Case d'une grille 3x3 (noms = Tag des cases de GridSelector3x3)
/// </summary>
public enum Position3x3
{
    None = 0,
    Unknown = None,
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    Center,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight
}
