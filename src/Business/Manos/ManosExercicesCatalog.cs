/*
 * Holds a fixed table of the MAN.OS exercises, each with its tool, instruction and observation
 * categories, and picks which ones apply to a school grade. The table is built once in a static
 * dictionary. GetExercicesForGrade only assembles a list of codes and looks each one up in that
 * table, so every code the method can add needs an entry. Item text is matched as an exact string,
 * both against the narrative templates and between an item and its conflict partner, so a wording
 * change has to be made everywhere the same text appears. Nothing in the class writes to the table
 * after it is built.
 */
using Jalrarix.Core;

namespace Jalrarix.Business.Manos;

/// <summary>
/// Catalogue des exercices MAN.OS : outil, consigne, catégories et items d'observation.
/// Les noms de catégories et d'items sont ceux des clés de ManosNarrativeTemplates.
/// </summary>
public static class ManosExercicesCatalog
{
    /// <summary>
    /// Static, so it is built once on first use of the class and shared by every caller. There is
    /// one entry for each of the 11 values of ManosExerciceCode. Each key must equal the Code
    /// property of its definition, so keep the two equal when adding an entry. Conflits appears
    /// only on three Geste categories (ruler underlining, scissors, glue) and pairs items that
    /// contradict each other, such as too much and too little glue. Each pair is written in both
    /// directions, so looking up either item finds the other, and both texts must match an entry of
    /// ItemsPossibles character for character.
    /// </summary>
    private static readonly Dictionary<ManosExerciceCode, ManosExerciceDefinition> _exercices = new()
    {
        [ManosExerciceCode.TailleCrayon] = new ManosExerciceDefinition
        {
            Code = ManosExerciceCode.TailleCrayon,
            Outil = "Taille-crayon",
            Description = "Tailler un crayon",
            Categories =
            [
                new() { Nom = "Prise", ItemsPossibles = ["Crayon tenu par la main non dominante", "Poing fermé", "Taille-crayon coincé avec la table"] },
                new() { Nom = "Geste", ItemsPossibles = ["Pas de rotation du crayon à l'intérieur de la main", "Pas de rotation du taille-crayon", "Désynchronisation des 2 mains", "Mouvements amples des coudes", "Taille sans fin", "Syncinésies, l'activité demande de l'attention", "Lenteur", "Taille-crayon tombé à terre", "Couvercle s'ouvre plusieurs fois"] },
                new() { Nom = "Résultat", ItemsPossibles = ["Mine cassée", "Mine peu taillée", "Mine taillée d'un seul côté", "Douleurs"] },
            ]
        },
        [ManosExerciceCode.Gomme] = new ManosExerciceDefinition
        {
            Code = ManosExerciceCode.Gomme,
            Outil = "Gomme",
            Description = "Effacer un trait",
            Categories =
            [
                new() { Nom = "Prise", ItemsPossibles = ["Main non dominante", "Pouce, index et majeur non dissociés", "Poing fermé"] },
                new() { Nom = "Geste", ItemsPossibles = ["Main d'appui loin de la gomme"] },
                new() { Nom = "Résultat", ItemsPossibles = ["Trait encore visible", "Feuille froissée"] },
            ]
        },
        [ManosExerciceCode.RegleSouligner] = new ManosExerciceDefinition
        {
            Code = ManosExerciceCode.RegleSouligner,
            Outil = "Règle",
            Description = "Souligner une phrase",
            Categories =
            [
                new() { Nom = "Prise", ItemsPossibles = ["Tenue de la règle à un doigt", "Tenue à l'extrémité de la règle", "Règle à l'envers", "Doigt dépasse du bord de la règle"] },
                new() { Nom = "Geste", ItemsPossibles = ["Règle penchée", "Création d'un double trait en repassant", "Position de la règle loin de la phrase", "Position de la règle sur la phrase", "Difficulté à placer la règle", "Hyperpression, tracé en relief", "Hypopression", "Désynchronisation des mains (croisement)", "Syncinésies, l'activité demande de l'attention"], Conflits = new() { ["Position de la règle loin de la phrase"] = "Position de la règle sur la phrase", ["Position de la règle sur la phrase"] = "Position de la règle loin de la phrase", ["Hyperpression, tracé en relief"] = "Hypopression", ["Hypopression"] = "Hyperpression, tracé en relief" } },
                new() { Nom = "Résultat", ItemsPossibles = ["Déviation de la trajectoire initiale", "Trait bosselé, discontinu, penché", "Phrase rayée", "Création d'un double trait par deux passages"] },
            ]
        },
        [ManosExerciceCode.RegleCarre] = new ManosExerciceDefinition
        {
            Code = ManosExerciceCode.RegleCarre,
            Outil = "Règle",
            Description = "Tracer un carré de 5 cm",
            Categories =
            [
                new() { Nom = "Prise", ItemsPossibles = ["Tenue de la règle à un doigt", "Tenue à l'extrémité de la règle", "Règle à l'envers", "Doigt dépasse du bord de la règle"] },
                new() { Nom = "Geste", ItemsPossibles = ["Ne sait pas utiliser les graduations", "Non-respect du 0 cm et du 5 cm", "Rotation hésitante", "Désynchronisation des mains avec croisement", "Hypopression", "Lenteur"] },
                new() { Nom = "Résultat", ItemsPossibles = ["Coins en croix, non reliés", "Déviation de la mesure > 1 mm", "Retouches, manque de soin", "Double trait"] },
            ]
        },
        [ManosExerciceCode.Ciseaux] = new ManosExerciceDefinition
        {
            Code = ManosExerciceCode.Ciseaux,
            Outil = "Ciseaux",
            Description = "Découper une forme",
            Categories =
            [
                new() { Nom = "Prise des ciseaux", ItemsPossibles = ["Prise spontanée par la main non dominante", "Prise radiale, pouce en dessous de la feuille", "Ciseaux penchés, inclinaison du poignet"] },
                new() { Nom = "Prise de la feuille", ItemsPossibles = ["Prise radiale", "Coince la feuille entre la main et la table"] },
                new() { Nom = "Planification", ItemsPossibles = ["Commence très loin de la forme", "Rotation inverse"] },
                new() { Nom = "Geste", ItemsPossibles = ["Lenteur d'exécution", "Trop rapide", "Rotation inverse du sens de découpage", "Amplitude importante des coudes", "Compense avec le corps", "Désynchronisation des deux mains", "Déchire le papier", "Découpage par à-coups", "Syncinésies, l'activité demande de l'attention", "Le regard n'est pas posé à l'endroit sur les lames", "Nombreuses chutes de papier"], Conflits = new() { ["Lenteur d'exécution"] = "Trop rapide", ["Trop rapide"] = "Lenteur d'exécution" } },
                new() { Nom = "Résultat", ItemsPossibles = ["Découpage en dents-de-scie", "Découpage en vague", "Découpage à côté de la ligne", "Déviation > 1 mm", "Les retouches aggravent le résultat"] },
                new() { Nom = "Autres", ItemsPossibles = ["Chutes de papier tombées à terre", "Douleurs"] },
            ]
        },
        [ManosExerciceCode.Colle] = new ManosExerciceDefinition
        {
            Code = ManosExerciceCode.Colle,
            Outil = "Colle",
            Description = "Coller la forme découpée",
            Categories =
            [
                new() { Nom = "Prise de la forme", ItemsPossibles = ["Tenue de la forme à plusieurs doigts", "Tenue au milieu"] },
                new() { Nom = "Prise du tube", ItemsPossibles = ["Palmaire"] },
                new() { Nom = "Perception visuelle", ItemsPossibles = ["Difficultés de topologie", "Ne sait pas où coller sur la feuille"] },
                new() { Nom = "Geste", ItemsPossibles = ["Colle trop sortie", "Colle pas assez sortie", "Tube mal refermé", "Vissage et dévissage sans fin", "Tapote la colle", "Colle tombée à terre", "Colle mal rebouchée"], Conflits = new() { ["Colle trop sortie"] = "Colle pas assez sortie", ["Colle pas assez sortie"] = "Colle trop sortie" } },
                new() { Nom = "Résultat", ItemsPossibles = ["Colle seulement au milieu, coins non collés", "Figure qui dépasse de la feuille", "Abondance de colle", "Surplus de colle sur la table, la feuille et les doigts", "Ne rebouche pas la colle", "Forme froissée"] },
            ]
        },
        [ManosExerciceCode.EquerreCE2] = new ManosExerciceDefinition
        {
            Code = ManosExerciceCode.EquerreCE2,
            Outil = "Équerre",
            Description = "Trouver et marquer les angles droits",
            Categories =
            [
                new() { Nom = "Prise", ItemsPossibles = ["Équerre à l'envers"] },
                new() { Nom = "Geste", ItemsPossibles = ["Positionnement non précis", "Rotation non intuitive", "Vérifie plusieurs fois", "Non-connaissance du tracé de la marque d'angle droit"] },
                new() { Nom = "Résultat", ItemsPossibles = ["Angles droits non trouvés", "Marques d'angles droits mal orientées"] },
            ]
        },
        [ManosExerciceCode.CompasCE2] = new ManosExerciceDefinition
        {
            Code = ManosExerciceCode.CompasCE2,
            Outil = "Compas",
            Description = "Tracer un cercle de 6 cm de rayon",
            Categories =
            [
                new() { Nom = "Prise", ItemsPossibles = ["Poing fermé", "Pluridigitale, sur les branches"] },
                new() { Nom = "Geste", ItemsPossibles = ["Difficulté d'écartement", "Aiguille déviée du 0 cm", "Mine déviée du 6 cm", "Compas très penché", "Abduction du membre supérieur", "Mouvement non fluide, par à-coups", "Hyperpression", "Recommence une 2ème fois, ne repique pas au même endroit", "Lenteur", "Règle tombée à terre"] },
                new() { Nom = "Résultat", ItemsPossibles = ["Cercle semi-ouvert", "Plusieurs piqûres, centre déchiré", "Mesures non respectées", "Cercle qui dépasse de la feuille", "Variation de pression du tracé"] },
            ]
        },
        [ManosExerciceCode.EquerreCM1] = new ManosExerciceDefinition
        {
            Code = ManosExerciceCode.EquerreCM1,
            Outil = "Équerre",
            Description = "Tracer un carré de 3 cm",
            Categories =
            [
                new() { Nom = "Choix des instruments", ItemsPossibles = ["Règle et équerre"] },
                new() { Nom = "Prise", ItemsPossibles = ["Tenue au bout des doigts", "Équerre à l'envers"] },
                new() { Nom = "Geste", ItemsPossibles = ["Non-utilisation de l'angle droit de l'équerre", "Utilisation des graduations comme repère", "Départ à côté du 0 cm", "Fin qui dépasse du 3 cm", "Fait le tour de l'équerre, angles arrondis", "Dérape à la fin de l'équerre", "Orientation non intuitive", "Hypopression"] },
                new() { Nom = "Résultat", ItemsPossibles = ["Déviation de la trajectoire initiale", "Mesure non respectée, écart de plus de 1 mm", "Angles non droits, écart de plus de 3 degrés", "Coins non reliés, en croix", "Double trait", "Manque de soin"] },
            ]
        },
        [ManosExerciceCode.CompasEgalites] = new ManosExerciceDefinition
        {
            Code = ManosExerciceCode.CompasEgalites,
            Outil = "Compas",
            Description = "Reporter des longueurs égales",
            Categories =
            [
                new() { Nom = "Prise", ItemsPossibles = ["Pluridigitale, sur les branches"] },
                new() { Nom = "Planification", ItemsPossibles = ["Difficultés de planification, ne sait pas comment faire", "Réussi par les étapes séquencées par l'adulte"] },
                new() { Nom = "Geste", ItemsPossibles = ["Aiguille déviée du début du segment", "Mine déviée de la fin du segment", "Écartement non fluide"] },
                new() { Nom = "Résultat", ItemsPossibles = ["Égalités non trouvées", "Non-connaissance du tracé des marques de segments"] },
            ]
        },
        [ManosExerciceCode.CompasTriangle] = new ManosExerciceDefinition
        {
            Code = ManosExerciceCode.CompasTriangle,
            Outil = "Compas",
            Description = "Construire un triangle de côtés 4 cm et 6 cm",
            Categories =
            [
                new() { Nom = "Prise compas", ItemsPossibles = ["Pluridigitale"] },
                new() { Nom = "Prise règle", ItemsPossibles = ["À l'envers"] },
                new() { Nom = "Planification", ItemsPossibles = ["Difficultés de planification, ne sait pas comment faire", "Réussi par les étapes très séquencées par l'adulte", "Mauvais point de départ de l'arc de cercle"] },
                new() { Nom = "Geste", ItemsPossibles = ["Aiguille déviée du 0 cm sur la règle", "Mine déviée du 4 et du 6 cm", "Rotation par à-coups", "Règle tombée à terre", "Déviation de la règle pour relier les points"] },
                new() { Nom = "Résultat", ItemsPossibles = ["Mesures non respectées de plus de 1 mm", "Traits non joints", "Double trait", "Manque de soin"] },
            ]
        },
    };

    /// <summary>
    /// Exercices proposés pour une classe : les outils de base pour tous (classe non renseignée comprise),
    /// la règle graduée dès le CE1, équerre et compas CE2 en CE2, équerre et compas CM1 à partir du CM1.
    /// </summary>
    public static IEnumerable<ManosExerciceDefinition> GetExercicesForGrade(SchoolGrade grade)
    {
        // The five base exercises are included whatever the grade, so the result is never empty.
        // Additions are appended after them, so these five always come first. Example: CE2 gives
        // these five, then RegleCarre, EquerreCE2 and CompasCE2, eight in all.
        var codes = new List<ManosExerciceCode>
        {
            ManosExerciceCode.TailleCrayon, ManosExerciceCode.Gomme, ManosExerciceCode.RegleSouligner,
            ManosExerciceCode.Ciseaux, ManosExerciceCode.Colle
        };

        // Grades are matched by name, not by numeric range. GrandeSection has value 13, above
        // Terminale, yet it appears in no branch, so it gets only the base five. CP does too, and
        // so does the value 0 that NotSpecified, Unknown and None share. CE1 adds one exercise
        // (six in all), CE2 three (eight), and CM1 through Terminale four (nine). RegleCarre is
        // added in every branch. A new SchoolGrade value gets only the base five unless it is
        // listed here.
        if (grade is SchoolGrade.CE1)
            codes.Add(ManosExerciceCode.RegleCarre);
        else if (grade is SchoolGrade.CE2)
            codes.AddRange([ManosExerciceCode.RegleCarre, ManosExerciceCode.EquerreCE2, ManosExerciceCode.CompasCE2]);
        else if (grade is SchoolGrade.CM1 or SchoolGrade.CM2 or SchoolGrade.Sixieme or SchoolGrade.Cinquieme
                 or SchoolGrade.Quatrieme or SchoolGrade.Troisieme or SchoolGrade.Seconde or SchoolGrade.Premiere or SchoolGrade.Terminale)
            codes.AddRange([ManosExerciceCode.RegleCarre, ManosExerciceCode.EquerreCM1, ManosExerciceCode.CompasEgalites, ManosExerciceCode.CompasTriangle]);

        // Each code is looked up with the indexer, which throws KeyNotFoundException when a code
        // has no entry, so any code added to the list must exist in _exercices. Select is
        // deferred: the lookups run when the caller enumerates and run again on each enumeration.
        // Because the code list is local and the table never changes, every enumeration yields the
        // same sequence.
        return codes.Select(c => _exercices[c]);
    }
}
