namespace Jalrarix.Core;

/// <summary>
/// Code des exercices MAN.OS (noms = préfixes des clés de ManosNarrativeTemplates)
/// </summary>
public enum ManosExerciceCode
{
    TailleCrayon,
    Gomme,
    RegleSouligner,
    RegleCarre,
    Ciseaux,
    Colle,
    EquerreCE2,
    CompasCE2,
    EquerreCM1,
    CompasEgalites,
    CompasTriangle
}
