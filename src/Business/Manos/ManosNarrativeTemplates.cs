/*
 * Turns ticked Manos observations into pieces of French prose through two private static string
 * tables, which nothing in this class writes to after initialization. GetCategoryIntro looks up an
 * opening phrase by exercise code and category name, and GetItemFragment looks up a phrase by
 * code, category and item name. Both build a colon-separated key and return null when that key is
 * absent. Some intros and some fragments carry {P} or {p} placeholders, so the text must go
 * through ResolveGender before it is displayed. JoinFragments merges several fragments into one
 * French enumeration that ends in "et".
 */
using Jalrarix.Core;

namespace Jalrarix.Business.Manos;

/// <summary>
/// Templates NARRATIFS pour les bilans Manos.
/// 
/// Ces templates fournissent des phrases d'introduction et de liaison
/// pour transformer les fragments (ItemDescription) en prose narrative.
/// 
/// Structure d'un bilan narratif :
/// 1. En-tête : "[Prénom] tient le/la [outil]..."
/// 2. Catégories : Intro + fragments concaténés avec articulations
/// 3. Conclusion : Synthèse optionnelle
/// 
/// Les fragments sont OBLIGATOIRES pour chaque item observé,
/// mais les intros de catégories sont OPTIONNELLES (fallback générique).
/// </summary>
public static class ManosNarrativeTemplates
{
    /// <summary>
    /// Intros de début de catégorie (optionnel).
    /// Clé = "{Code}:{NomCategorie}"
    /// Utilise {P} pour "Il/Elle" et {p} pour "il/elle"
    /// </summary>
    private static readonly Dictionary<string, string> _categoryIntros = new()
    {
        // TailleCrayon
        ["TailleCrayon:Prise"] = "{P} tient le taille-crayon",
        ["TailleCrayon:Geste"] = "Au niveau du geste, on note",
        ["TailleCrayon:Résultat"] = "Le résultat montre",

        // Gomme
        ["Gomme:Prise"] = "{P} tient la gomme",
        ["Gomme:Geste"] = "Au niveau du geste, on note",
        ["Gomme:Résultat"] = "Le résultat montre",

        // RegleSouligner
        ["RegleSouligner:Prise"] = "{P} tient la règle",
        ["RegleSouligner:Geste"] = "Au niveau du geste, on note",
        ["RegleSouligner:Résultat"] = "Le résultat montre",

        // RegleCarre
        ["RegleCarre:Prise"] = "{P} tient la règle",
        ["RegleCarre:Geste"] = "Au niveau du geste, on note",
        ["RegleCarre:Résultat"] = "Le résultat montre",

        // Ciseaux
        ["Ciseaux:Prise des ciseaux"] = "{P} tient les ciseaux",
        ["Ciseaux:Prise de la feuille"] = "{P} tient la feuille",
        ["Ciseaux:Planification"] = "Concernant la planification, on note",
        ["Ciseaux:Geste"] = "Au niveau du geste, on note",
        ["Ciseaux:Résultat"] = "Le résultat montre",
        ["Ciseaux:Autres"] = "On observe également",

        // Colle
        ["Colle:Prise de la forme"] = "{P} tient la forme découpée",
        ["Colle:Prise du tube"] = "{P} tient le tube de colle",
        ["Colle:Perception visuelle"] = "Au niveau de la perception visuelle, on note",
        ["Colle:Geste"] = "Au niveau du geste, on note",
        ["Colle:Résultat"] = "Le résultat montre",

        // EquerreCE2
        ["EquerreCE2:Prise"] = "{P} tient l'équerre",
        ["EquerreCE2:Geste"] = "Au niveau du geste, on note",
        ["EquerreCE2:Résultat"] = "Le résultat montre",

        // CompasCE2
        ["CompasCE2:Prise"] = "{P} tient le compas",
        ["CompasCE2:Geste"] = "Au niveau du geste, on note",
        ["CompasCE2:Résultat"] = "Le résultat montre",

        // EquerreCM1
        ["EquerreCM1:Choix des instruments"] = "Pour le choix des instruments, {p} utilise",
        ["EquerreCM1:Prise"] = "{P} tient l'équerre",
        ["EquerreCM1:Geste"] = "Au niveau du geste, on note",
        ["EquerreCM1:Résultat"] = "Le résultat montre",

        // CompasEgalites
        ["CompasEgalites:Prise"] = "{P} tient le compas",
        ["CompasEgalites:Planification"] = "Concernant la planification, on note",
        ["CompasEgalites:Geste"] = "Au niveau du geste, on note",
        ["CompasEgalites:Résultat"] = "Le résultat montre",

        // CompasTriangle
        ["CompasTriangle:Prise compas"] = "{P} tient le compas",
        ["CompasTriangle:Prise règle"] = "{P} tient la règle",
        ["CompasTriangle:Planification"] = "Concernant la planification, on note",
        ["CompasTriangle:Geste"] = "Au niveau du geste, on note",
        ["CompasTriangle:Résultat"] = "Le résultat montre",
    };

    /// <summary>
    /// Fragments de bilan par item.
    /// Key: "{Code}:{NomCategorie}:{NomItem}" → Fragment de phrase
    /// Les fragments s'intègrent après l'intro de catégorie.
    /// </summary>
    private static readonly Dictionary<string, string> _itemFragments = new()
    {
        // ========================================
        // TailleCrayon - Prise
        // ========================================
        ["TailleCrayon:Prise:Crayon tenu par la main non dominante"] = "en utilisant la main non dominante pour le crayon",
        ["TailleCrayon:Prise:Poing fermé"] = "avec le poing fermé",
        ["TailleCrayon:Prise:Taille-crayon coincé avec la table"] = "en coinçant le taille-crayon contre la table",

        // TailleCrayon - Geste
        ["TailleCrayon:Geste:Pas de rotation du crayon à l'intérieur de la main"] = "une absence de rotation du crayon dans la main",
        ["TailleCrayon:Geste:Pas de rotation du taille-crayon"] = "une absence de rotation du taille-crayon",
        ["TailleCrayon:Geste:Désynchronisation des 2 mains"] = "une désynchronisation des deux mains",
        ["TailleCrayon:Geste:Mouvements amples des coudes"] = "des mouvements amples des coudes",
        ["TailleCrayon:Geste:Taille sans fin"] = "un taillage sans fin",
        ["TailleCrayon:Geste:Syncinésies, l'activité demande de l'attention"] = "des syncinésies, l'activité demandant beaucoup d'attention",
        ["TailleCrayon:Geste:Lenteur"] = "une lenteur d'exécution",
        ["TailleCrayon:Geste:Taille-crayon tombé à terre"] = "le taille-crayon tombant à terre",
        ["TailleCrayon:Geste:Couvercle s'ouvre plusieurs fois"] = "le couvercle s'ouvrant plusieurs fois",

        // TailleCrayon - Résultat
        ["TailleCrayon:Résultat:Mine cassée"] = "une mine cassée",
        ["TailleCrayon:Résultat:Mine peu taillée"] = "une mine peu taillée",
        ["TailleCrayon:Résultat:Mine taillée d'un seul côté"] = "une mine taillée d'un seul côté",
        ["TailleCrayon:Résultat:Douleurs"] = "des douleurs signalées par l'enfant",

        // ========================================
        // Gomme
        // ========================================
        ["Gomme:Prise:Main non dominante"] = "avec la main non dominante",
        ["Gomme:Prise:Pouce, index et majeur non dissociés"] = "sans dissocier le pouce, l'index et le majeur",
        ["Gomme:Prise:Poing fermé"] = "avec le poing fermé",

        ["Gomme:Geste:Main d'appui loin de la gomme"] = "une main d'appui éloignée de la gomme",

        ["Gomme:Résultat:Trait encore visible"] = "un trait encore visible",
        ["Gomme:Résultat:Feuille froissée"] = "une feuille froissée",

        // ========================================
        // RegleSouligner - Prise
        // ========================================
        ["RegleSouligner:Prise:Tenue de la règle à un doigt"] = "à un seul doigt",
        ["RegleSouligner:Prise:Tenue à l'extrémité de la règle"] = "à l'extrémité",
        ["RegleSouligner:Prise:Règle à l'envers"] = "à l'envers",
        ["RegleSouligner:Prise:Doigt dépasse du bord de la règle"] = "avec le doigt qui dépasse du bord",

        // RegleSouligner - Geste
        ["RegleSouligner:Geste:Règle penchée"] = "une règle penchée",
        ["RegleSouligner:Geste:Création d'un double trait en repassant"] = "la création d'un double trait en repassant",
        ["RegleSouligner:Geste:Position de la règle loin de la phrase"] = "un positionnement de la règle loin de la phrase",
        ["RegleSouligner:Geste:Position de la règle sur la phrase"] = "un positionnement de la règle sur la phrase",
        ["RegleSouligner:Geste:Difficulté à placer la règle"] = "des difficultés à placer la règle",
        ["RegleSouligner:Geste:Hyperpression, tracé en relief"] = "une hyperpression avec un tracé en relief",
        ["RegleSouligner:Geste:Hypopression"] = "une hypopression",
        ["RegleSouligner:Geste:Désynchronisation des mains (croisement)"] = "une désynchronisation des mains avec croisement",
        ["RegleSouligner:Geste:Syncinésies, l'activité demande de l'attention"] = "des syncinésies, l'activité demandant beaucoup d'attention",

        // RegleSouligner - Résultat
        ["RegleSouligner:Résultat:Déviation de la trajectoire initiale"] = "une déviation de la trajectoire initiale",
        ["RegleSouligner:Résultat:Trait bosselé, discontinu, penché"] = "un trait bosselé, discontinu et penché",
        ["RegleSouligner:Résultat:Phrase rayée"] = "une phrase rayée",
        ["RegleSouligner:Résultat:Création d'un double trait par deux passages"] = "un double trait causé par deux passages",

        // ========================================
        // RegleCarre
        // ========================================
        ["RegleCarre:Prise:Tenue de la règle à un doigt"] = "à un seul doigt",
        ["RegleCarre:Prise:Tenue à l'extrémité de la règle"] = "à l'extrémité",
        ["RegleCarre:Prise:Règle à l'envers"] = "à l'envers",
        ["RegleCarre:Prise:Doigt dépasse du bord de la règle"] = "avec le doigt qui dépasse du bord",

        ["RegleCarre:Geste:Ne sait pas utiliser les graduations"] = "une méconnaissance de l'utilisation des graduations",
        ["RegleCarre:Geste:Non-respect du 0 cm et du 5 cm"] = "un non-respect du 0 cm et du 5 cm",
        ["RegleCarre:Geste:Rotation hésitante"] = "une rotation hésitante",
        ["RegleCarre:Geste:Désynchronisation des mains avec croisement"] = "une désynchronisation des mains avec croisement",
        ["RegleCarre:Geste:Hypopression"] = "une hypopression",
        ["RegleCarre:Geste:Lenteur"] = "une lenteur d'exécution",

        ["RegleCarre:Résultat:Coins en croix, non reliés"] = "des coins en croix non reliés",
        ["RegleCarre:Résultat:Déviation de la mesure > 1 mm"] = "une déviation de la mesure de plus de 1 mm",
        ["RegleCarre:Résultat:Retouches, manque de soin"] = "des retouches et un manque de soin",
        ["RegleCarre:Résultat:Double trait"] = "un double trait",

        // ========================================
        // Ciseaux - Prise des ciseaux
        // ========================================
        ["Ciseaux:Prise des ciseaux:Prise spontanée par la main non dominante"] = "spontanément par la main non dominante",
        ["Ciseaux:Prise des ciseaux:Prise radiale, pouce en dessous de la feuille"] = "avec une prise radiale, le pouce en dessous",
        ["Ciseaux:Prise des ciseaux:Ciseaux penchés, inclinaison du poignet"] = "penchés avec une inclinaison du poignet",

        // Ciseaux - Prise de la feuille
        ["Ciseaux:Prise de la feuille:Prise radiale"] = "avec une prise radiale",
        ["Ciseaux:Prise de la feuille:Coince la feuille entre la main et la table"] = "en la coinçant entre la main et la table",

        // Ciseaux - Planification
        ["Ciseaux:Planification:Commence très loin de la forme"] = "un début de découpage très éloigné de la forme",
        ["Ciseaux:Planification:Rotation inverse"] = "une rotation inverse",

        // Ciseaux - Geste
        ["Ciseaux:Geste:Lenteur d'exécution"] = "une lenteur d'exécution",
        ["Ciseaux:Geste:Trop rapide"] = "une exécution trop rapide",
        ["Ciseaux:Geste:Rotation inverse du sens de découpage"] = "une rotation inverse du sens de découpage",
        ["Ciseaux:Geste:Amplitude importante des coudes"] = "une amplitude importante des coudes",
        ["Ciseaux:Geste:Compense avec le corps"] = "une compensation avec le corps",
        ["Ciseaux:Geste:Désynchronisation des deux mains"] = "une désynchronisation des deux mains",
        ["Ciseaux:Geste:Déchire le papier"] = "un déchirement du papier",
        ["Ciseaux:Geste:Découpage par à-coups"] = "un découpage par à-coups",
        ["Ciseaux:Geste:Syncinésies, l'activité demande de l'attention"] = "des syncinésies, l'activité demandant beaucoup d'attention",
        ["Ciseaux:Geste:Le regard n'est pas posé à l'endroit sur les lames"] = "un regard mal positionné par rapport aux lames",
        ["Ciseaux:Geste:Nombreuses chutes de papier"] = "de nombreuses chutes de papier",

        // Ciseaux - Résultat
        ["Ciseaux:Résultat:Découpage en dents-de-scie"] = "un découpage en dents-de-scie",
        ["Ciseaux:Résultat:Découpage en vague"] = "un découpage en vague",
        ["Ciseaux:Résultat:Découpage à côté de la ligne"] = "un découpage à côté de la ligne",
        ["Ciseaux:Résultat:Déviation > 1 mm"] = "une déviation de plus de 1 mm",
        ["Ciseaux:Résultat:Les retouches aggravent le résultat"] = "des retouches qui aggravent le résultat",

        // Ciseaux - Autres
        ["Ciseaux:Autres:Chutes de papier tombées à terre"] = "des chutes de papier tombées à terre",
        ["Ciseaux:Autres:Douleurs"] = "des douleurs signalées par l'enfant",

        // ========================================
        // Colle - Prise de la forme
        // ========================================
        ["Colle:Prise de la forme:Tenue de la forme à plusieurs doigts"] = "à plusieurs doigts",
        ["Colle:Prise de la forme:Tenue au milieu"] = "par le milieu",

        // Colle - Prise du tube
        ["Colle:Prise du tube:Palmaire"] = "avec une prise palmaire",

        // Colle - Perception visuelle
        ["Colle:Perception visuelle:Difficultés de topologie"] = "des difficultés de topologie",
        ["Colle:Perception visuelle:Ne sait pas où coller sur la feuille"] = "une incertitude sur l'emplacement du collage",

        // Colle - Geste
        ["Colle:Geste:Colle trop sortie"] = "une colle trop sortie du tube",
        ["Colle:Geste:Colle pas assez sortie"] = "une colle pas assez sortie du tube",
        ["Colle:Geste:Tube mal refermé"] = "un tube mal refermé",
        ["Colle:Geste:Vissage et dévissage sans fin"] = "un vissage et dévissage sans fin du bouchon",
        ["Colle:Geste:Tapote la colle"] = "un tapotement de la colle",
        ["Colle:Geste:Colle tombée à terre"] = "la colle tombée à terre",
        ["Colle:Geste:Colle mal rebouchée"] = "une colle mal rebouchée",

        // Colle - Résultat
        ["Colle:Résultat:Colle seulement au milieu, coins non collés"] = "un collage uniquement au milieu avec les coins non collés",
        ["Colle:Résultat:Figure qui dépasse de la feuille"] = "une figure qui dépasse de la feuille",
        ["Colle:Résultat:Abondance de colle"] = "une abondance de colle",
        ["Colle:Résultat:Surplus de colle sur la table, la feuille et les doigts"] = "un surplus de colle sur la table, la feuille et les doigts",
        ["Colle:Résultat:Ne rebouche pas la colle"] = "un oubli de reboucher la colle",
        ["Colle:Résultat:Forme froissée"] = "une forme froissée",

        // ========================================
        // EquerreCE2 - Prise
        // ========================================
        ["EquerreCE2:Prise:Équerre à l'envers"] = "à l'envers",

        // EquerreCE2 - Geste
        ["EquerreCE2:Geste:Positionnement non précis"] = "un positionnement imprécis",
        ["EquerreCE2:Geste:Rotation non intuitive"] = "une rotation non intuitive",
        ["EquerreCE2:Geste:Vérifie plusieurs fois"] = "des vérifications répétées",
        ["EquerreCE2:Geste:Non-connaissance du tracé de la marque d'angle droit"] = "une méconnaissance du tracé de la marque d'angle droit",

        // EquerreCE2 - Résultat
        ["EquerreCE2:Résultat:Angles droits non trouvés"] = "des angles droits non trouvés",
        ["EquerreCE2:Résultat:Marques d'angles droits mal orientées"] = "des marques d'angles droits mal orientées",

        // ========================================
        // CompasCE2 - Prise
        // ========================================
        ["CompasCE2:Prise:Poing fermé"] = "avec le poing fermé",
        ["CompasCE2:Prise:Pluridigitale, sur les branches"] = "avec une prise pluridigitale sur les branches",

        // CompasCE2 - Geste
        ["CompasCE2:Geste:Difficulté d'écartement"] = "des difficultés d'écartement",
        ["CompasCE2:Geste:Aiguille déviée du 0 cm"] = "une aiguille déviée du 0 cm",
        ["CompasCE2:Geste:Mine déviée du 6 cm"] = "une mine déviée du 6 cm",
        ["CompasCE2:Geste:Compas très penché"] = "un compas très penché",
        ["CompasCE2:Geste:Abduction du membre supérieur"] = "une abduction du membre supérieur",
        ["CompasCE2:Geste:Mouvement non fluide, par à-coups"] = "un mouvement non fluide, par à-coups",
        ["CompasCE2:Geste:Hyperpression"] = "une hyperpression",
        ["CompasCE2:Geste:Recommence une 2ème fois, ne repique pas au même endroit"] = "une reprise sans repiquer au même endroit",
        ["CompasCE2:Geste:Lenteur"] = "une lenteur d'exécution",
        ["CompasCE2:Geste:Règle tombée à terre"] = "la règle tombée à terre",

        // CompasCE2 - Résultat
        ["CompasCE2:Résultat:Cercle semi-ouvert"] = "un cercle semi-ouvert",
        ["CompasCE2:Résultat:Plusieurs piqûres, centre déchiré"] = "plusieurs piqûres avec un centre déchiré",
        ["CompasCE2:Résultat:Mesures non respectées"] = "des mesures non respectées",
        ["CompasCE2:Résultat:Cercle qui dépasse de la feuille"] = "un cercle qui dépasse de la feuille",
        ["CompasCE2:Résultat:Variation de pression du tracé"] = "une variation de pression du tracé",

        // ========================================
        // EquerreCM1
        // ========================================
        ["EquerreCM1:Choix des instruments:Règle et équerre"] = "la règle et l'équerre",

        ["EquerreCM1:Prise:Tenue au bout des doigts"] = "au bout des doigts",
        ["EquerreCM1:Prise:Équerre à l'envers"] = "à l'envers",

        ["EquerreCM1:Geste:Non-utilisation de l'angle droit de l'équerre"] = "une non-utilisation de l'angle droit de l'équerre",
        ["EquerreCM1:Geste:Utilisation des graduations comme repère"] = "une utilisation des graduations comme repère",
        ["EquerreCM1:Geste:Départ à côté du 0 cm"] = "un départ à côté du 0 cm",
        ["EquerreCM1:Geste:Fin qui dépasse du 3 cm"] = "une fin qui dépasse du 3 cm",
        ["EquerreCM1:Geste:Fait le tour de l'équerre, angles arrondis"] = "un contournement de l'équerre avec des angles arrondis",
        ["EquerreCM1:Geste:Dérape à la fin de l'équerre"] = "un dérapage à la fin de l'équerre",
        ["EquerreCM1:Geste:Orientation non intuitive"] = "une orientation non intuitive",
        ["EquerreCM1:Geste:Hypopression"] = "une hypopression",

        ["EquerreCM1:Résultat:Déviation de la trajectoire initiale"] = "une déviation de la trajectoire initiale",
        ["EquerreCM1:Résultat:Mesure non respectée, écart de plus de 1 mm"] = "une mesure non respectée avec un écart de plus de 1 mm",
        ["EquerreCM1:Résultat:Angles non droits, écart de plus de 3 degrés"] = "des angles non droits avec un écart de plus de 3 degrés",
        ["EquerreCM1:Résultat:Coins non reliés, en croix"] = "des coins non reliés, en croix",
        ["EquerreCM1:Résultat:Double trait"] = "un double trait",
        ["EquerreCM1:Résultat:Manque de soin"] = "un manque de soin",

        // ========================================
        // CompasEgalites
        // ========================================
        ["CompasEgalites:Prise:Pluridigitale, sur les branches"] = "avec une prise pluridigitale sur les branches",

        ["CompasEgalites:Planification:Difficultés de planification, ne sait pas comment faire"] = "des difficultés de planification, {p} ne sachant pas comment procéder",
        ["CompasEgalites:Planification:Réussi par les étapes séquencées par l'adulte"] = "une réussite uniquement grâce aux étapes séquencées par l'adulte",

        ["CompasEgalites:Geste:Aiguille déviée du début du segment"] = "une aiguille déviée du début du segment",
        ["CompasEgalites:Geste:Mine déviée de la fin du segment"] = "une mine déviée de la fin du segment",
        ["CompasEgalites:Geste:Écartement non fluide"] = "un écartement non fluide",

        ["CompasEgalites:Résultat:Égalités non trouvées"] = "des égalités non trouvées",
        ["CompasEgalites:Résultat:Non-connaissance du tracé des marques de segments"] = "une méconnaissance du tracé des marques de segments",

        // ========================================
        // CompasTriangle
        // ========================================
        ["CompasTriangle:Prise compas:Pluridigitale"] = "avec une prise pluridigitale",
        ["CompasTriangle:Prise règle:À l'envers"] = "à l'envers",

        ["CompasTriangle:Planification:Difficultés de planification, ne sait pas comment faire"] = "des difficultés de planification, {p} ne sachant pas comment procéder",
        ["CompasTriangle:Planification:Réussi par les étapes très séquencées par l'adulte"] = "une réussite uniquement grâce aux étapes très séquencées par l'adulte",
        ["CompasTriangle:Planification:Mauvais point de départ de l'arc de cercle"] = "un mauvais point de départ pour l'arc de cercle",

        ["CompasTriangle:Geste:Aiguille déviée du 0 cm sur la règle"] = "une aiguille déviée du 0 cm sur la règle",
        ["CompasTriangle:Geste:Mine déviée du 4 et du 6 cm"] = "une mine déviée du 4 et du 6 cm",
        ["CompasTriangle:Geste:Rotation par à-coups"] = "une rotation par à-coups",
        ["CompasTriangle:Geste:Règle tombée à terre"] = "la règle tombée à terre",
        ["CompasTriangle:Geste:Déviation de la règle pour relier les points"] = "une déviation de la règle lors du tracé des segments",

        ["CompasTriangle:Résultat:Mesures non respectées de plus de 1 mm"] = "des mesures non respectées de plus de 1 mm",
        ["CompasTriangle:Résultat:Traits non joints"] = "des traits non joints",
        ["CompasTriangle:Résultat:Double trait"] = "un double trait",
        ["CompasTriangle:Résultat:Manque de soin"] = "un manque de soin",
    };

    /// <summary>
    /// Récupère l'intro pour une catégorie.
    /// </summary>
    public static string? GetCategoryIntro(ManosExerciceCode code, string categorie)
    {
        // The enum value is formatted by its member name, so each table key must spell the member
        // exactly as declared. For code Ciseaux and category "Prise des ciseaux" the key is
        // "Ciseaux:Prise des ciseaux". The dictionary uses the default string comparer, which is
        // ordinal, so case, accents and spaces must all match: "Resultat" without the accent, or
        // "prise" in lower case, finds nothing. A null category is interpolated as an empty
        // string, which gives a key such as "Ciseaux:" that is not in the table.
        var key = $"{code}:{categorie}";
        // GetValueOrDefault yields null for any pair missing from the table instead of throwing,
        // hence the nullable return type, and the caller must supply its own wording in that case.
        // The intros are sentence openers meant to be followed by fragments. A Prise intro such as
        // "{P} tient la gomme" ends on the tool, while Geste and Résultat intros end on "on note"
        // or "montre" and expect noun phrases. The returned string still contains its
        // placeholders.
        return _categoryIntros.GetValueOrDefault(key);
    }

    /// <summary>
    /// Récupère le fragment pour un item observé.
    /// </summary>
    public static string? GetItemFragment(ManosExerciceCode code, string categorie, string item)
    {
        // The key adds the item name as a third colon-separated part and uses the same exact
        // ordinal matching as the intro key. For code Ciseaux, category "Résultat" and item
        // "Déviation > 1 mm" the key is "Ciseaux:Résultat:Déviation > 1 mm". An item name is found
        // only under the exercise and category it is stored with. "Lenteur" is keyed under Geste
        // for TailleCrayon, RegleCarre and CompasCE2, but Ciseaux stores "Lenteur d'exécution"
        // instead, so "Ciseaux:Geste:Lenteur" misses.
        var key = $"{code}:{categorie}:{item}";
        // An unknown combination returns null rather than throwing. Each fragment is shaped to
        // continue its category intro. Prise fragments are adverbial complements, so "{P} tient la
        // gomme" followed by "avec le poing fermé" reads as one clause. Geste and Résultat
        // fragments are noun phrases that include their article, such as "une hypopression", and
        // are meant to follow "on note". The two Planification fragments for CompasEgalites and
        // CompasTriangle contain {p}, so fragments need ResolveGender just as intros do.
        return _itemFragments.GetValueOrDefault(key);
    }

    /// <summary>
    /// Applique le genre au texte ({P} → Il/Elle, {p} → il/elle).
    /// </summary>
    public static string ResolveGender(string text, bool isMale)
    {
        // Replacement is ordinal and case-sensitive, so "{P}" and "{p}" are handled separately.
        // The order of the two calls does not matter, because neither inserted word contains a
        // brace. With isMale false, "Pour le choix des instruments, {p} utilise" becomes "Pour le
        // choix des instruments, elle utilise" and "{P} tient le compas" becomes "Elle tient le
        // compas". Text without placeholders comes back with the same content, any other brace
        // tokens are left as they are, and a null text throws NullReferenceException.
        return text
            .Replace("{P}", isMale ? "Il" : "Elle")
            .Replace("{p}", isMale ? "il" : "elle");
    }

    /// <summary>
    /// Joint les fragments avec des virgules et "et" final.
    /// </summary>
    public static string JoinFragments(List<string> fragments)
    {
        // The result is chosen by list size. An empty list gives an empty string, so a category
        // with no ticked items contributes nothing. Without this check the general path below
        // would call GetRange with a count of -1 and throw. A null list throws on the Count
        // access.
        if (fragments.Count == 0) return string.Empty;
        // A single fragment is returned unchanged. Without this case the general path would join
        // an empty range and produce " et " followed by the fragment.
        if (fragments.Count == 1) return fragments[0];
        // Two fragments are joined by " et " with no comma, for example "une mine cassée et une
        // mine peu taillée". This is the same text the general path below would produce for two
        // items.
        if (fragments.Count == 2) return $"{fragments[0]} et {fragments[1]}";
        
        // For three or more fragments, GetRange copies every fragment except the last, and those
        // are joined with ", ". The last one is appended after " et ", with no comma before it,
        // and ^1 indexes that last element. For ["une lenteur d'exécution", "une hypopression",
        // "un double trait"] the result is "une lenteur d'exécution, une hypopression et un double
        // trait". List order is kept, and entries are neither filtered nor deduplicated, so a
        // repeated fragment appears twice.
        return string.Join(", ", fragments.GetRange(0, fragments.Count - 1)) + " et " + fragments[^1];
    }
}
