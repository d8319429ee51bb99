using Jalrarix.Core;
using Microsoft.Extensions.Logging; // ✅ Pour ILogger

namespace Jalrarix.Business.Evic;

/// <summary>
/// Calculateur EVIC - Logique métier pour les calculs de scores
/// </summary>
public class EvicCalculator
{
    private readonly ILogger<EvicCalculator> _logger; // ✅ Champ logger

    /// <summary>
    /// Constructeur avec DI du logger
    /// </summary>
    public EvicCalculator(ILogger<EvicCalculator> logger)
    {
        _logger = logger;
        _logger.LogInformation("✅ EvicCalculator initialisé avec 29 formules EVIC");
    }

    // === CALCULS DE SCORES ===

    /// <summary>
    /// Calcul des scores pour épreuve "Dictée ordi"
    /// </summary>
    public (double scoreMotsParMin, double ds, string classification) CalculateDicteeOrdi(
        int nombreCaracteres,
        int dureeSecondes,
        SchoolGrade schoolGrade)
    {
        // Every exception, including the duration check below, is logged and then rethrown with
        // throw;, so the caller still receives the original exception and stack trace.
        try
        {
            // Validation
            if (dureeSecondes <= 0)
                throw new ArgumentException("La durée doit être supérieure à 0", nameof(dureeSecondes));

            // Score mots/min = (nombreCaractères × 10) / durée
            double scoreMotsParMin = Math.Round(
                (nombreCaracteres * 10.0) / dureeSecondes,
                2
            );

            // Ajustement automatique de la classe si nécessaire
            var gradeAjuste = AdjustSchoolGradeIfNeeded(schoolGrade);
            // The formula is looked up with the adjusted grade, not the one passed in. CP always
            // uses CE1 norms, and 5ème and 3ème depend on today's month, so recomputing the same
            // result in another period can give a different DS.
            var gradeString = ConvertSchoolGradeToString(gradeAjuste);

            // Calcul DS via formules
            var (moyenne, ecartType) = EvicFormulas.GetFormula(
                new EvicFormulaKey("Dictée", gradeString)
            );
            
            // The DS is computed from the score already rounded to two decimals (e.g. 250
            // characters in 60 s gives 41.67), then rounded itself.
            double ds = Math.Round(
                EvicFormulas.CalculateDS(scoreMotsParMin, moyenne, ecartType),
                2
            );

            string classification = EvicFormulas.InterpretDS(ds);

            _logger.LogDebug(
                "📊 Dictée ordi calculée: {Chars} car / {Duration}s = {Score:F2} mots/min, DS={Ds:F2} ({Class})",
                nombreCaracteres, dureeSecondes, scoreMotsParMin, ds, classification
            );

            return (scoreMotsParMin, ds, classification);
        }
        catch (Exception ex)
        {
            // Logs the grade as passed in, not the adjusted one.
            _logger.LogError(ex, 
                "❌ Erreur calcul Dictée ordi: {Chars} car, {Duration}s, {Grade}",
                nombreCaracteres, dureeSecondes, schoolGrade);
            throw;
        }
    }

    /// <summary>
    /// Calcul des scores pour épreuve "Répétition ordi"
    /// </summary>
    public (double scoreMotsParMin, double ds, string classification) CalculateRepetitionOrdi(
        int nombreMots,
        SchoolGrade schoolGrade)
    {
        try
        {
            // Score mots/min = nombreMots / 3 (épreuve 3 minutes fixe)
            double scoreMotsParMin = Math.Round(nombreMots / 3.0, 2);

            // Ajustement automatique de la classe si nécessaire
            var gradeAjuste = AdjustSchoolGradeIfNeeded(schoolGrade);

            // Conversion en string pour les formules EVIC
            var gradeString = ConvertSchoolGradeToString(gradeAjuste);

            // Calcul DS via formules
            var (moyenne, ecartType) = EvicFormulas.GetFormula(
                new EvicFormulaKey("Répétition", gradeString)
            );
            
            // Example: 100 words gives 33.33 before the DS is taken.
            double ds = Math.Round(
                EvicFormulas.CalculateDS(scoreMotsParMin, moyenne, ecartType),
                2
            );

            string classification = EvicFormulas.InterpretDS(ds);

            _logger.LogDebug(
                "📊 Répétition ordi calculée: {Mots} mots / 3 min = {Score:F2} mots/min, DS={Ds:F2} ({Class})",
                nombreMots, scoreMotsParMin, ds, classification
            );

            return (scoreMotsParMin, ds, classification);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, 
                "❌ Erreur calcul Répétition ordi: {Mots} mots, {Grade}",
                nombreMots, schoolGrade);
            throw;
        }
    }

    /// <summary>
    /// Calcul des scores pour BHK/Copie ordi (tous niveaux CP-CM2)
    /// ✅ Durée 5 min fixe pour tous les niveaux
    /// ✅ Genre requis CP-CM2 (Male/Female)
    /// </summary>
    public (double scoreMotsParMin, double ds, string classification) CalculateBhkCopieOrdi(
        int nombreCaracteres,
        SchoolGrade schoolGrade,
        Gender? gender)
    {
        // Unlike the other two tests, no month-based grade adjustment is applied, matching the
        // BHK/Copie branch of CheckClassAdjustment. Example: 450 characters gives 450 × 10 / 300 =
        // 15.00. The CP–3e norms count characters, only the Seconde norm is in words per minute.
        try
        {
            // 5 minutes fixe pour tous les niveaux CP-CM2
            double scoreMotsParMin = Math.Round((nombreCaracteres * 10.0) / 300.0, 2);

            // Conversion en string pour les formules EVIC
            string gradeString = ConvertSchoolGradeToString(schoolGrade);
            
            // The range test compares underlying enum values, so CP through CM2 must stay declared
            // consecutively in that order. Outside that range the gender stays null and the
            // formula key carries no gender, even when one is supplied.
            string? genderString = null;
            
            // Genre obligatoire pour CP-CM2 (BHK/Copie)
            if (schoolGrade is >= SchoolGrade.CP and <= SchoolGrade.CM2)
            {
                // Throws before any lookup; the catch below logs it and rethrows.
                if (!gender.HasValue)
                    throw new ArgumentException($"Genre requis pour BHK/Copie {gradeString} (CP-CM2)", nameof(gender));
                
                // Any value other than Male maps to "Female".
                genderString = gender.Value == Gender.Male ? "Male" : "Female";
            }

            var (moyenne, ecartType) = EvicFormulas.GetFormula(
                new EvicFormulaKey("BHK/Copie", gradeString, genderString)
            );
            
            double ds = Math.Round(
                EvicFormulas.CalculateDS(schoolGrade == SchoolGrade.Seconde ? scoreMotsParMin : nombreCaracteres, moyenne, ecartType),
                2
            );

            string classification = EvicFormulas.InterpretDS(ds);

            _logger.LogDebug(
                "📊 BHK/Copie ordi calculée: {Chars} car / 300s = {Score:F2} mots/min, DS={Ds:F2} ({Class})",
                nombreCaracteres, scoreMotsParMin, ds, classification
            );

            return (scoreMotsParMin, ds, classification);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "❌ Erreur calcul BHK/Copie ordi: {Chars} car, {Grade}, {Gender}",
                nombreCaracteres, schoolGrade, gender);
            throw;
        }
    }

/// <summary>
/// Vérifie et retourne si un ajustement de classe scolaire est nécessaire
/// Utilisé pour afficher un message informatif dans la View
/// </summary>
/// <param name="schoolGrade">Classe scolaire actuelle</param>
/// <param name="testType">Type d'épreuve (BHK/Copie : jamais d'ajustement)</param>
/// <returns>Message informatif ou chaîne vide si aucun ajustement nécessaire</returns>
/// <remarks>
/// Règles d'ajustement (selon mois actuel) :
/// - CP → CE1 : Toujours, toute l'année
/// - 5ème → 4ème (janv-août) OU 6ème (sept-déc)
/// - 3ème → 2nde (janv-août) OU 4ème (sept-déc)
/// </remarks>
public (bool isAdjusted, SchoolGrade adjustedGrade, string message) CheckClassAdjustment(
    SchoolGrade schoolGrade,
    string testType)
{
    // BHK/Copie : pas d'ajustement (CP→CM2 direct)
    if (testType == "BHK/Copie")
        return (false, schoolGrade, string.Empty);
    
    // Calcul de l'ajustement théorique pour ce mois
    var gradeAjuste = AdjustSchoolGradeIfNeeded(schoolGrade);
    
    // Pas d'ajustement nécessaire
    if (gradeAjuste == schoolGrade)
        return (false, schoolGrade, string.Empty);
    
    // Ajustement détecté - construire message informatif selon période
    var moisActuel = DateTime.Now.Month;
    // Uses the same month ≤ 8 boundary as AdjustSchoolGradeIfNeeded; change both together.
    string periodeActuelle = moisActuel <= 8 ? "janvier-août" : "septembre-décembre";
    
    // Example in October for Cinquieme: "Ajustement automatique pour 5ème (période
    // septembre-décembre) → 6ème".
    string message = $"Ajustement automatique pour {GetGradeFrenchName(schoolGrade)} " +
                    $"(période {periodeActuelle}) → {GetGradeFrenchName(gradeAjuste)}";
    
    _logger.LogInformation(
        "ℹ️ {Message} (test: {Test})",
        message, testType
    );
    
    return (true, gradeAjuste, message);
}

/// <summary>
/// Ajuste automatiquement la classe scolaire selon le mois actuel
/// pour utiliser les bonnes formules de calcul des scores EVIC
/// </summary>
/// <param name="grade">Classe scolaire actuelle</param>
/// <returns>Classe ajustée ou identique si pas d'ajustement nécessaire</returns>
/// <remarks>
/// Règles d'ajustement :
/// - CP → CE1 : Toujours
/// - 5ème : Jan-Août → 4ème / Sept-Déc → 6ème
/// - 3ème : Jan-Août → 2nde / Sept-Déc → 4ème
/// </remarks>
private SchoolGrade AdjustSchoolGradeIfNeeded(SchoolGrade grade)
{
    // Reads the local clock at call time: months 1 to 8 shift 5ème to 4ème and 3ème to 2nde, months
    // 9 to 12 shift 5ème to 6ème and 3ème to 4ème (the normed grades, as in ESPARGOT). Grades other
    // than CP, 5ème and 3ème pass through unchanged.
    var currentMonth = DateTime.Now.Month; // 1-12
    
    return grade switch
    {
        // CP → CE1 : Toujours
        SchoolGrade.CP => SchoolGrade.CE1,
        
        // 5ème → 4ème (jan-août) OU 6ème (sept-déc)
        SchoolGrade.Cinquieme => currentMonth <= 8 
            ? SchoolGrade.Quatrieme   // jan-août
            : SchoolGrade.Sixieme,    // sept-déc
            
        // 3ème → 2nde (jan-août) OU 4ème (sept-déc)
        SchoolGrade.Troisieme => currentMonth <= 8
            ? SchoolGrade.Seconde     // jan-août
            : SchoolGrade.Quatrieme,  // sept-déc
            
        _ => grade
    };
}

/// <summary>
/// Convertit SchoolGrade enum en string pour formules EVIC
/// Mapping : SchoolGrade.XXX → "XXX" (format EVIC)
/// </summary>
/// <param name="grade">Classe scolaire (enum)</param>
/// <returns>Code string EVIC (ex: "CP", "6E", "5E")</returns>
/// <exception cref="ArgumentException">Si la classe n'est pas supportée par EVIC</exception>
private string ConvertSchoolGradeToString(SchoolGrade grade)
{
        // Première, Terminale and any unlisted value throw ArgumentException here, although
        // GetGradeFrenchName has labels for the first two.
        return grade switch
    {
        SchoolGrade.CP => "CP",
        SchoolGrade.CE1 => "CE1",
        SchoolGrade.CE2 => "CE2",
        SchoolGrade.CM1 => "CM1",
        SchoolGrade.CM2 => "CM2",
        SchoolGrade.Sixieme => "6E",
        SchoolGrade.Cinquieme => "5E",
        SchoolGrade.Quatrieme => "4E",
        SchoolGrade.Troisieme => "3E",
        SchoolGrade.Seconde => "2ND",
        _ => throw new ArgumentException($"Classe non supportée pour EVIC: {grade}")
    };
}

    /// <summary>
    /// Convertit SchoolGrade en libellé français pour affichage
    /// </summary>
    /// <param name="grade">Classe scolaire enum</param>
    /// <returns>Libellé français (ex: "CP", "6ème", "5ème")</returns>
    private string GetGradeFrenchName(SchoolGrade grade)
    {
        // Falls back to the enum name instead of throwing, so display never fails on an unlisted
        // grade.
        return grade switch
        {
            SchoolGrade.CP => "CP",
            SchoolGrade.CE1 => "CE1",
            SchoolGrade.CE2 => "CE2",
            SchoolGrade.CM1 => "CM1",
            SchoolGrade.CM2 => "CM2",
            SchoolGrade.Sixieme => "6ème",
            SchoolGrade.Cinquieme => "5ème",
            SchoolGrade.Quatrieme => "4ème",
            SchoolGrade.Troisieme => "3ème",
            SchoolGrade.Seconde => "2nde",
            SchoolGrade.Premiere => "1ère",
            SchoolGrade.Terminale => "Term.",
            _ => grade.ToString()
        };
    }
}
