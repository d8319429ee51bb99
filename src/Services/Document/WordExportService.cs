/*
 * Builds a Word report for one assessment with OfficeIMO. ExportAssessmentAsync loads the
 * assessment, its patient and its test results through the injected services. It then appends a
 * practitioner header, a framed title, the patient narrative, one section per completed test and
 * an optional diagnostic conclusion, and saves to the given path. Each completed test is routed by
 * its TestCode to a builder that deserializes the stored JSON into a test-specific model and
 * writes headings, fixed explanatory text, score tables with colored D.S cells and French
 * sentences assembled from checkbox flags and counters. Every builder appends to the one shared
 * WordDocument in call order, so the order of calls fixes the order of content in the file. Two
 * helpers use reflection on OfficeIMO private fields to strip table borders and to keep
 * explanatory paragraphs with the content that follows.
 */
using DocumentFormat.OpenXml.Wordprocessing;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;
using OfficeIMO.Word;
using SixLabors.ImageSharp;
using System.Text;
using System.Text.Json;
using System.Linq;
using Color = SixLabors.ImageSharp.Color;

namespace Jalrarix.Services.Document;

/// <summary>
/// Holds no mutable fields of its own: everything one export needs lives in locals and in the
/// WordDocument passed down from ExportAssessmentAsync to every section builder.
/// </summary>
public class WordExportService : IWordExportService
{
    private readonly IAssessmentService _assessmentService;
    /// <summary>
    /// Used by ExportAssessmentAsync to check that the patient exists, and again inside the BHK and
    /// Beery builders, which fetch the patient by id to put the first name into their sentences.
    /// </summary>
    private readonly IPatientService _patientService;
    private readonly ITestResultService _testResultService;
    /// <summary>
    /// Supplies the whole patient section as one plain-text block, which
    /// AddNarrativePatientSectionAsync splits on blank lines and turns into paragraphs and bullet
    /// lists.
    /// </summary>
    private readonly IPatientNarrativeService _patientNarrativeService;
    /// <summary>
    /// Supplies the practitioner header text; AddPractitionerHeader puts each of its non-empty
    /// lines into the left cell of a borderless two-column table.
    /// </summary>
    private readonly IPractitionerNarrativeService _practitionerNarrativeService;
    private readonly ILogger<WordExportService> _logger;

    public WordExportService(
        IAssessmentService assessmentService,
        IPatientService patientService,
        ITestResultService testResultService,
        IPatientNarrativeService patientNarrativeService,
        IPractitionerNarrativeService practitionerNarrativeService,
        ILogger<WordExportService> logger)
    {
        // Each dependency is checked here, so a missing registration fails at construction with
        // the parameter name instead of as a NullReferenceException halfway through an export.
        _assessmentService = assessmentService ?? throw new ArgumentNullException(nameof(assessmentService));
        _patientService = patientService ?? throw new ArgumentNullException(nameof(patientService));
        _testResultService = testResultService ?? throw new ArgumentNullException(nameof(testResultService));
        _patientNarrativeService = patientNarrativeService ?? throw new ArgumentNullException(nameof(patientNarrativeService));
        _practitionerNarrativeService = practitionerNarrativeService ?? throw new ArgumentNullException(nameof(practitionerNarrativeService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }
        
        /// <summary>
        /// Returns true only once Save has run. A missing assessment, a missing patient, or any
        /// exception thrown while loading, building or saving yields false with a logged error, so
        /// callers get a flag rather than an exception. The order of the calls below is the order
        /// of the sections in the document: header, title, patient narrative, test results,
        /// conclusion.
        /// </summary>
        public async Task<bool> ExportAssessmentAsync(Guid assessmentId, string outputPath)
{
    try
    {
        _logger.LogInformation("📄 Début export Word pour bilan {AssessmentId}", assessmentId);
                
        // ✅ CHARGEMENT: Récupérer les données
        var assessment = await _assessmentService.GetByIdAsync(assessmentId);
        // Returning before WordDocument.Create means no file is created at outputPath when the
        // assessment id is unknown.
        if (assessment == null)
        {
            _logger.LogError("❌ Bilan {AssessmentId} introuvable", assessmentId);
            return false;
        }

        var patient = await _patientService.GetByIdAsync(assessment.PatientId);
        // The patient check also runs before the document is created. Later sections do not reuse
        // this object; they look the patient up again by assessment.PatientId.
        if (patient == null)
        {
            _logger.LogError("❌ Patient {PatientId} introuvable", assessment.PatientId);
            return false;
        }

        // The result may be null; the filtering below uses null-conditional operators so that a
        // null list behaves like an empty one.
        var testResults = await _testResultService.GetByAssessmentIdAsync(assessmentId);
                
        // ✅ CRÉATION: Document Word avec OfficeIMO
        using var document = WordDocument.Create(outputPath, createFromTemplate: false);
        
        // ✅ GÉNÉRATION: Utiliser les services narratifs pour le contenu patient
        AddPractitionerHeader(document);
        // The assessment title goes into a bordered one-cell table directly under the practitioner
        // header; an empty title still produces the frame.
        AddBorderedTitle(document, assessment.Title);
        // Awaited before any test section is added, because every section appends to the end of
        // the same document.
        await AddNarrativePatientSectionAsync(document, assessment.PatientId);
           

        // ✅ 4. RÉSULTATS DES TESTS AVEC NARRATIFS ENRICHIS
        // AJOUT: Résultats des tests complétés avec génération narrative
        var completedTests = testResults?.Where(t => t.CompletedAt.HasValue).ToList();
        // completedTests is null when testResults is null, and `?.Any() == true` turns both null
        // and empty into false, so an assessment with no completed tests gets no page break and no
        // results part. Results without CompletedAt are left out entirely; the others keep the
        // order returned by the service.
        if (completedTests?.Any() == true)
        {
            // One page break before the whole results part, not one per test, so consecutive tests
            // run on after each other.
            document.AddPageBreak(); // Nouvelle page pour les résultats
                
            // Sections are awaited one after another because each appends to the end of the shared
            // document; running them at the same time would interleave their paragraphs.
            foreach (var testResult in completedTests)
            {
                // Génération du contenu spécifique selon le type de test
                await AddTestResultSectionAsync(document, testResult, assessment.PatientId);
            }
        }
            
        // ✅ 5. CONCLUSION: Notes d'évaluation et synthèse
        bool hasContentToDisplay = !string.IsNullOrWhiteSpace(assessment.Notes) 
                                     || !string.IsNullOrWhiteSpace(assessment.DiagnosticDifficulties) 
                                     || !string.IsNullOrWhiteSpace(assessment.DiagnosticResources) 
                                     || !string.IsNullOrWhiteSpace(assessment.DiagnosticObjectives);
        // The conclusion page is written only when at least one of the four fields has
        // non-whitespace text. For example, an assessment with only DiagnosticObjectives filled
        // gets the page break, the title, a blank line and that single labelled block.
        if (hasContentToDisplay)
        {
            _logger.LogInformation("📝 Ajout de la conclusion du bilan {AssessmentId}", assessmentId);
                
            document.AddPageBreak(); // Nouvelle page pour la conclusion
            
            // The conclusion title is bold at 20 pt; AddParagraph returns the paragraph so its
            // formatting can be set after it is appended.
            var conclusionParagraph = document.AddParagraph("Diagnostic ergothérapique");
            conclusionParagraph.Bold = true;
            conclusionParagraph.FontSize = 20;
                
            // An empty paragraph acts as vertical spacing between the title and the first block.
            document.AddParagraph(string.Empty);
                
            // The four blocks follow a fixed order (test summary, difficulties, resources,
            // objectives), and each bold label is written only together with its own non-blank
            // text, so no label stands alone.
            if (!string.IsNullOrWhiteSpace(assessment.Notes))
            {
                document.AddParagraph("Récapitulatif des tests :").Bold = true;
                document.AddParagraph(assessment.Notes);
            }
                
            if (!string.IsNullOrWhiteSpace(assessment.DiagnosticDifficulties))
            {
                document.AddParagraph("Difficultés identifiées :").Bold = true;
                document.AddParagraph(assessment.DiagnosticDifficulties);
            }
                
            if (!string.IsNullOrWhiteSpace(assessment.DiagnosticResources))
            {
                document.AddParagraph("Forces et ressources :").Bold = true;
                document.AddParagraph(assessment.DiagnosticResources);
            }
                
            if (!string.IsNullOrWhiteSpace(assessment.DiagnosticObjectives))
            {
                document.AddParagraph("Objectifs de prise en charge :").Bold = true;
                document.AddParagraph(assessment.DiagnosticObjectives);
            }
        }
            
        // ✅ SAUVEGARDE: Document final
        document.Save();
            
        // Reached only after Save succeeds; the using declaration disposes the document when the
        // method exits, on this path and on the exception path alike.
        _logger.LogInformation("✅ Export Word réussi : {OutputPath}", outputPath);
        return true;
    }
    catch (Exception ex)
    {
        // Exceptions from any stage, including Save, end here; the method reports false and the
        // caller must decide whether a partially written file at outputPath matters.
        _logger.LogError(ex, "❌ Erreur export Word pour bilan {AssessmentId}", assessmentId);
        return false;
    }
}

/// <summary>
/// Dispatches on an exact, case-sensitive match of TestCode to one of seven builders, then appends
/// the clinical-notes part of GeneratedAnalysis. The analysis is added after the builder's content
/// for every code, including unrecognised ones, so it always sits at the end of that test's block.
/// </summary>
private async Task AddTestResultSectionAsync(WordDocument document, TestResult testResult, Guid patientId)
{
    // Dispatch vers les méthodes spécialisées selon le type de test
    switch (testResult.TestCode)
    {
        case "MCRO":
            await AddMCROSpecificContentAsync(document, testResult, patientId);
            break;
            
        case "BHK":
            await AddBHKSpecificContentAsync(document, testResult, patientId);
            break;

        case "LESPARGOT":
            await AddLESPARGOTSpecificContentAsync(document, testResult, patientId);
            break;

        case "EVIC":
            await AddEVICSpecificContentAsync(document, testResult, patientId);
            break;

            case "BARRAGE_DES_H":
            await AddBarrageDesHSpecificContentAsync(document, testResult, patientId);
            break;

        case "MAN_OS":
            await AddManosSpecificContentAsync(document, testResult, patientId);
            break;

        case "BEERY_VISUAL":
            await AddBeeryVisualSpecificContentAsync(document, testResult, patientId);
            break;

        // Any code outside the seven cases, including a null TestCode or one differing only in
        // letter case, lands here and writes a single placeholder line instead of test content.
        default:
            // Fallback pour tests non encore implémentés avec template spécialisé
            document.AddParagraph($"Type de test non reconnu pour l'export détaillé.");
            break;
    }

    // Ajout de l'analyse générée s'il y en a une (notes cliniques)
    if (!string.IsNullOrWhiteSpace(testResult.GeneratedAnalysis))
    {
        // ExtractAnalysisSummary keeps only the text from the "NOTES CLINIQUES :" line onward;
        // when that marker is absent it returns an empty string, so a non-blank analysis without
        // the marker adds nothing.
        var analysisExtract = ExtractAnalysisSummary(testResult.GeneratedAnalysis);
        if (!string.IsNullOrWhiteSpace(analysisExtract))
        {
            // A blank paragraph separates the test's own content from the appended clinical notes.
            document.AddParagraph();
            document.AddParagraph(analysisExtract);
        }
    }
}

/// <summary>
/// Deserializes TestData into MCROTestData and writes the fixed description, a score table with one
/// row per activity and the two averages. Any exception, such as malformed JSON, a null TestData
/// string or a null Activities list, is logged and replaced by an error paragraph; content already
/// appended before the failure stays in the document.
/// </summary>
private async Task AddMCROSpecificContentAsync(WordDocument document, TestResult testResult, Guid patientId)
{
    try
    {
        // ✅ 1. DÉSÉRIALISATION DES DONNÉES MCRO
        var testData = JsonSerializer.Deserialize<Models.Tests.MCROTestData>(testResult.TestData);
        // A JSON literal null gives a null object, and an empty activity list would give a
        // header-only table, so both cases get a short notice instead.
        if (testData == null || !testData.Activities.Any())
        {
            document.AddParagraph("Données MCRO non disponibles.");
            return;
        }

        // ✅ 2. SECTION "MCRO" - SOUS-TITRE
        document.AddParagraph("MCRO (Mesure Canadienne du Rendement Occupationnel)").Bold = true;
        var paragraph = document.AddParagraph("La MCRO repose sur une pratique ergothérapique centrée sur la personne, sur son occupation et son environnement. L'occupation est employée dans le sens d'activité. La mesure aide votre enfant à hiérarchiser parmi 5 activités difficiles les plus importantes pour lui au quotidien dans la sphère des soins personnels (toilette, habillage, repas…), de la scolarité et des loisirs.");
        var paragraph2 = document.AddParagraph("3 échelles sont utilisées pour mesurer l'activité au moment de l'évaluation. L'enfant se note lui-même. L'Importance représente l'importance de réaliser cette activité dans sa vie d'enfant. Le Rendement représente sa capacité à réaliser l'activité. La Satisfaction représente son sentiment de satisfaction de la façon dont l'activité est réalisée.");
        
        // Keep-with-next on both intro paragraphs asks Word to place them on the same page as the
        // paragraph that follows, so the explanation is not stranded at the bottom of a page.
        SetKeepWithNext(paragraph);
        SetKeepWithNext(paragraph2);
        // The table below is sized as one header row plus one row per activity; with 5 activities
        // it has 6 rows and 4 columns, and row i + 1 in the fill loop holds activity i.
        document.AddParagraph();

        // ✅ 3. REGROUPEMENT DE L'INFO ET DES SCORES
        var table = document.AddTable(testData.Activities.Count + 1, 4, WordTableStyle.TableGrid);

        // header de tableau
        table.Rows[0].Cells[0].Paragraphs[0].Text = "Activité";
        table.Rows[0].Cells[0].Paragraphs[0].Bold = true;
        table.Rows[0].Cells[1].Paragraphs[0].Text = "Importance";
        table.Rows[0].Cells[1].Paragraphs[0].Bold = true;
        table.Rows[0].Cells[2].Paragraphs[0].Text = "Rendement";
        table.Rows[0].Cells[2].Paragraphs[0].Bold = true;
        table.Rows[0].Cells[3].Paragraphs[0].Text = "Satisfaction";
        table.Rows[0].Cells[3].Paragraphs[0].Bold = true;

        // remplissage des données du tableau
        for (int i = 0; i < testData.Activities.Count; i++)
        {
            // Activities are written in list order with no sorting, so the table mirrors the order
            // stored in the test data.
            var activity = testData.Activities[i];
            
            table.Rows[i + 1].Cells[0].Paragraphs[0].Text = activity.ActivityName;
            // Scores are printed as stored with "/10" appended; an Importance of 8 shows as
            // "8/10".
            table.Rows[i + 1].Cells[1].Paragraphs[0].Text = $"{activity.Importance}/10";
            table.Rows[i + 1].Cells[2].Paragraphs[0].Text = $"{activity.Rendement}/10";
            table.Rows[i + 1].Cells[3].Paragraphs[0].Text = $"{activity.Satisfaction}/10";
        }
        
        document.AddParagraph();

        // The averages come precomputed from the model. Unlike the D.S cells, this F2 format uses
        // the current culture, so 6.5 prints as "6,50" under a French culture and "6.50" under an
        // invariant one.
        document.AddParagraph($"Moyenne Rendement : {testData.AverageRendement:F2}/10").Bold = true;
        document.AddParagraph($"Moyenne Satisfaction : {testData.AverageSatisfaction:F2}/10").Bold = true;
        // The thresholds sentence is fixed text; the code does not compare the averages against it
        // or colour them.
        document.AddParagraph("Une moyenne entre 0 et 6 est considérée comme insatisfaisante, tandis qu'une moyenne entre 7 et 10 est considérée comme satisfaisante.");
        
        document.AddParagraph();
    }
    catch (Exception ex)
    {
        // Failures inside this builder do not reach ExportAssessmentAsync's catch, so the export
        // continues with the next test.
        _logger.LogError(ex, "❌ Erreur désérialisation données MCRO");
        document.AddParagraph("Erreur lors du chargement des données MCRO.");
    }
}

// NOUVELLE MÉTHODE: Contenu spécifique BHK
private async Task AddBHKSpecificContentAsync(WordDocument document, TestResult testResult, Guid patientId)
{
    // Writes the BHK block: a title built from version, gender and grade, the fixed explanation,
    // the criteria table, an observation narrative and a bold conclusion. The patient is fetched
    // here so the narrative and conclusion can name the child; both fall back to "L'enfant" when
    // the patient is null. Errors are logged and replaced by an error paragraph.
    try
    {
        var testData = JsonSerializer.Deserialize<Models.Tests.BhkTestData>(testResult.TestData);
        
        if (testData == null)
        {
            document.AddParagraph("Données BHK non disponibles.");
            return;
        }

        // A null result is allowed; GenerateObservationsNarrative and GenerateBHKConclusion both
        // accept a nullable Patient.
        var patient = await _patientService.GetByIdAsync(patientId);

        // ✅ 2. SECTION "BHK" - SOUS-TITRE
        var heading = document.AddParagraph(GenerateBHKTitle(testData));
        // Test titles use 14 pt bold, one step above the 12 pt sub-sections of the multi-part
        // tests.
        heading.Bold = true;
        heading.FontSize = 14;

        document.AddParagraph();
        var firstparagraph = document.AddParagraph("Le BHK (Échelle d'évaluation rapide de l'écriture) évalue la qualité de l'écriture lors d'une tâche de copie de texte pendant 5 minutes.");
        var paragraph = document.AddParagraph("Les notes D.S (Déviation Standard) permettent de situer la performance de l'enfant par rapport aux normes de sa classe et de son genre. Une note D.S entre -1,3 et +1,3 est considérée comme dans la moyenne. En-dessous de -1,3 indique une performance en-dessous de la moyenne, au-dessus de +1,3 indique une performance au-dessus de la moyenne.");
        
        // Both intro paragraphs are kept with what follows so they stay on the page of the
        // criteria table.
        SetKeepWithNext(firstparagraph);
        SetKeepWithNext(paragraph);

        document.AddParagraph();

        // ✅ 3. TABLEAU RÉCAPITULATIF DES CRITÈRES (format ordonné - sortie vers PDF)
        AddBHKCriteriaTable(document, testData);

        document.AddParagraph();

        // ✅ 4. OBSERVATIONS NARRATIVES (conserver les cases à cocher comme texte)
        document.AddParagraph("Observations cliniques :").Bold = true;
        // The "Observations cliniques :" heading is written before the narrative is generated, so
        // the heading appears whatever the narrative contains.
        var observationsNarrative = GenerateObservationsNarrative(testData, patient);
        if (!string.IsNullOrWhiteSpace(observationsNarrative))
        {
            document.AddParagraph(observationsNarrative);
        }

        document.AddParagraph();

        // ✅ 5. CONCLUSION ET INTERPRÉTATION
        var conclusionParagraph = GenerateBHKConclusion(testData, patient);
        // The conclusion is one paragraph, bold as a whole.
        document.AddParagraph(conclusionParagraph).Bold = true;

        document.AddParagraph();
    }
    catch (Exception ex)
    {
        _logger.LogError(ex, "❌ Erreur désérialisation données BHK");
        document.AddParagraph("Erreur lors du chargement des données BHK.");
    }
}

private async Task AddLESPARGOTSpecificContentAsync(WordDocument document, TestResult testResult, Guid patientId)
{
    // Writes the LESPARGOT block: intro text, then the dictation and repetition sections always,
    // the copy section only when IncludeCopie is true, and finally free-text notes. Each section
    // adds its own table, coloured D.S cell and optional observations. Errors are logged and
    // replaced by an error paragraph.
    try
    {
        var testData = JsonSerializer.Deserialize<Models.Tests.EspargotTestData>(testResult.TestData);
        
        if (testData == null)
        {
            document.AddParagraph("Données LESPARGOT non disponibles.");
            return;
        }

        await _patientService.GetByIdAsync(patientId);

        // ✅ 2. SECTION "LESPARGOT" - SOUS-TITRE
        var heading = document.AddParagraph("LESPARGOT - Lenteur d'écriture");
        heading.Bold = true;
        heading.FontSize = 14;

        document.AddParagraph();
        var firstparagraph = document.AddParagraph("Le test LESPARGOT évalue la vitesse d'écriture à travers trois épreuves : dictée, répétition d'un mot, et optionnellement copie de texte. Chaque épreuve mesure la capacité de production écrite dans des contextes différents.");
        var paragraph = document.AddParagraph("Les notes D.S (Déviation Standard) permettent de situer la performance de l'enfant par rapport aux normes de sa classe. Une note D.S entre -1,3 et +1,3 est considérée comme dans la moyenne. En-dessous de -1,3 indique une performance en-dessous de la moyenne, au-dessus de +1,3 indique une performance au-dessus de la moyenne.");
        
        // Keep-with-next on both intro paragraphs keeps them on the same page as the dictation
        // section that follows.
        SetKeepWithNext(firstparagraph);
        SetKeepWithNext(paragraph);

        document.AddParagraph();

        // ✅ 3. SECTION DICTÉE
        AddLESPARGOTDicteeSection(document, testData);

        // ✅ 4. SECTION RÉPÉTITION
        AddLESPARGOTRepetitionSection(document, testData);

        // ✅ 5. SECTION COPIE (si incluse)
        if (testData.IncludeCopie)
        {
            // With IncludeCopie false, the copy scores and copy observations are not printed at
            // all, even if the data holds values for them.
            AddLESPARGOTCopieSection(document, testData);
        }

        // ✅ 6. NOTES COMPLÉMENTAIRES
        if (!string.IsNullOrWhiteSpace(testData.NotesComplementaires))
        {
            document.AddParagraph("Notes complémentaires :").Bold = true;
            document.AddParagraph(testData.NotesComplementaires);
            document.AddParagraph();
        }
    }
    catch (Exception ex)
    {
        _logger.LogError(ex, "❌ Erreur désérialisation données LESPARGOT");
        document.AddParagraph("Erreur lors du chargement des données LESPARGOT.");
    }
}

/// <summary>
/// Builds the dictation sub-section: 12 pt heading, italic subtitle, a two-row table of speed, D.S
/// and interpretation, then observations when any dictation flag is set.
/// </summary>
private void AddLESPARGOTDicteeSection(WordDocument document, Models.Tests.EspargotTestData testData)
{
    // Titre de la section
    var heading = document.AddParagraph("Dictée");
    heading.Bold = true;
    heading.FontSize = 12;

    // Sous-titre dictée
    var subtitle = document.AddParagraph("Dictée de phrases pendant 5 minutes");
    subtitle.Italic = true;
    document.AddParagraph();

    // Two rows by four columns: row 0 is the header, row 1 the single dictation result.
    WordTable dicteeTable = document.AddTable(2, 4, WordTableStyle.TableGrid);

    dicteeTable.Rows[0].Cells[0].Paragraphs[0].Text = "Épreuve";
    dicteeTable.Rows[0].Cells[0].Paragraphs[0].Bold = true;
    dicteeTable.Rows[0].Cells[1].Paragraphs[0].Text = "Vitesse (mots/min)";
    dicteeTable.Rows[0].Cells[1].Paragraphs[0].Bold = true;
    dicteeTable.Rows[0].Cells[2].Paragraphs[0].Text = "D.S";
    dicteeTable.Rows[0].Cells[2].Paragraphs[0].Bold = true;
    dicteeTable.Rows[0].Cells[3].Paragraphs[0].Text = "Interprétation";
    dicteeTable.Rows[0].Cells[3].Paragraphs[0].Bold = true;

    // The duration comes from the data in seconds, so 300 prints as "Dictée (300s)"; the speed
    // below uses the invariant culture, so 12.5 prints as "12.50".
    dicteeTable.Rows[1].Cells[0].Paragraphs[0].Text = $"Dictée ({testData.Dictee_DureeSecondes}s)";
    dicteeTable.Rows[1].Cells[1].Paragraphs[0].Text = testData.Dictee_MotsParMinute.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    AddColoredDSCell(dicteeTable.Rows[1].Cells[2], testData.Dictee_DS);
    dicteeTable.Rows[1].Cells[3].Paragraphs[0].Text = testData.Dictee_Interpretation;

    document.AddParagraph();

    // HasDicteeObservations checks exactly the nine flags GenerateDicteeObservationsNarrative
    // reads, so the bold heading appears if and only if the narrative has text.
    if (HasDicteeObservations(testData))
    {
        document.AddParagraph("Observations - Dictée :").Bold = true;
        var dicteeObs = GenerateDicteeObservationsNarrative(testData);
        if (!string.IsNullOrWhiteSpace(dicteeObs))
        {
            document.AddParagraph(dicteeObs);
        }
        document.AddParagraph();
    }
}

/// <summary>
/// Builds the repetition sub-section in the same shape as dictation: heading, subtitle, two-row
/// score table and optional observations.
/// </summary>
private void AddLESPARGOTRepetitionSection(WordDocument document, Models.Tests.EspargotTestData testData)
{
    // Titre de la section
    var heading = document.AddParagraph("Répétition");
    heading.Bold = true;
    heading.FontSize = 12;

    // Sous-titre répétition
    var subtitle = document.AddParagraph("Répétition d'un mot pendant 5 minutes");
    subtitle.Italic = true;
    document.AddParagraph();
    
    WordTable repetitionTable = document.AddTable(2, 4, WordTableStyle.TableGrid);

    repetitionTable.Rows[0].Cells[0].Paragraphs[0].Text = "Épreuve";
    repetitionTable.Rows[0].Cells[0].Paragraphs[0].Bold = true;
    repetitionTable.Rows[0].Cells[1].Paragraphs[0].Text = "Vitesse (mots/min)";
    repetitionTable.Rows[0].Cells[1].Paragraphs[0].Bold = true;
    repetitionTable.Rows[0].Cells[2].Paragraphs[0].Text = "D.S";
    repetitionTable.Rows[0].Cells[2].Paragraphs[0].Bold = true;
    repetitionTable.Rows[0].Cells[3].Paragraphs[0].Text = "Interprétation";
    repetitionTable.Rows[0].Cells[3].Paragraphs[0].Bold = true;

    // The label is fixed at 5 minutes, unlike the dictation and copy labels, which print the
    // stored duration.
    repetitionTable.Rows[1].Cells[0].Paragraphs[0].Text = $"Répétition (5 min)";
    repetitionTable.Rows[1].Cells[1].Paragraphs[0].Text = testData.Repetition_MotsParMinute.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    AddColoredDSCell(repetitionTable.Rows[1].Cells[2], testData.Repetition_DS);
    repetitionTable.Rows[1].Cells[3].Paragraphs[0].Text = testData.Repetition_Interpretation;

    document.AddParagraph();

    // HasRepetitionObservations counts a non-blank VitesseEvolution, while the narrative drops
    // values that CleanComboBoxValue rejects. When that is the only observation, the heading and a
    // blank paragraph are written with no text between them.
    if (HasRepetitionObservations(testData))
    {
        document.AddParagraph("Observations - Répétition :").Bold = true;
        var repetitionObs = GenerateRepetitionObservationsNarrative(testData);
        if (!string.IsNullOrWhiteSpace(repetitionObs))
        {
            document.AddParagraph(repetitionObs);
        }
        document.AddParagraph();
    }
}

/// <summary>
/// Builds the copy sub-section in the same shape: heading, subtitle, two-row score table and
/// optional observations.
/// </summary>
private void AddLESPARGOTCopieSection(WordDocument document, Models.Tests.EspargotTestData testData)
{
    // Titre de la section
    var heading = document.AddParagraph("Copie");
    heading.Bold = true;
    heading.FontSize = 12;

    // Sous-titre copie
    var subtitle = document.AddParagraph("Copie d'un texte pendant 5 minutes");
    subtitle.Italic = true;
    document.AddParagraph();
    
    WordTable copieTable = document.AddTable(2, 4, WordTableStyle.TableGrid);

    copieTable.Rows[0].Cells[0].Paragraphs[0].Text = "Épreuve";
    copieTable.Rows[0].Cells[0].Paragraphs[0].Bold = true;
    copieTable.Rows[0].Cells[1].Paragraphs[0].Text = "Vitesse (mots/min)";
    copieTable.Rows[0].Cells[1].Paragraphs[0].Bold = true;
    copieTable.Rows[0].Cells[2].Paragraphs[0].Text = "D.S";
    copieTable.Rows[0].Cells[2].Paragraphs[0].Bold = true;
    copieTable.Rows[0].Cells[3].Paragraphs[0].Text = "Interprétation";
    copieTable.Rows[0].Cells[3].Paragraphs[0].Bold = true;

    // The label uses the stored copy duration in seconds, for example "Copie (300s)".
    copieTable.Rows[1].Cells[0].Paragraphs[0].Text = $"Copie ({testData.Copie_DureeSecondes}s)";
    copieTable.Rows[1].Cells[1].Paragraphs[0].Text = testData.Copie_MotsParMinute.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    AddColoredDSCell(copieTable.Rows[1].Cells[2], testData.Copie_DS);
    copieTable.Rows[1].Cells[3].Paragraphs[0].Text = testData.Copie_Interpretation;

    document.AddParagraph();

    // HasCopieObservations counts LongTempsSeReprendre on its own, but the narrative only mentions
    // it after a lost-place count above zero. With only that flag set, the heading appears over an
    // empty narrative.
    if (HasCopieObservations(testData))
    {
        document.AddParagraph("Observations - Copie :").Bold = true;
        var copieObs = GenerateCopieObservationsNarrative(testData);
        if (!string.IsNullOrWhiteSpace(copieObs))
        {
            document.AddParagraph(copieObs);
        }
        document.AddParagraph();
    }
}

// Méthodes pour déterminer s'il y a des observations et les générer
private bool HasDicteeObservations(Models.Tests.EspargotTestData testData)
{
    // True as soon as any of the nine dictation flags is set.
    return testData.Dictee_EcritureMauvaiseQualite || testData.Dictee_MauvaiseLisibilite || 
           testData.Dictee_Chaotique || testData.Dictee_DifficulteRelecture ||
           testData.Dictee_ErreursOrthographeAccordPhonemeSegmentation || testData.Dictee_RayeCorrigeNombreusesFois ||
           testData.Dictee_DifficultesDoubleTache || testData.Dictee_EcritureMieuxReguleeAvecLignes || 
           testData.Dictee_NonRespectLignesInterlignes;
}

/// <summary>
/// Builds up to four paragraphs (behaviour during the test, production errors, use of lines,
/// dual-task load), each only when its flags are set. Every paragraph except the last ends with a
/// line break plus a blank line, so the returned string can end in blank lines. Gender Female gives
/// "la patiente"; every other value gives "le patient". It returns an empty string when no flag is
/// set.
/// </summary>
private string GenerateDicteeObservationsNarrative(Models.Tests.EspargotTestData testData)
{
    var narrative = new StringBuilder();
    var hasObservations = false;

    // D.S déjà affiché dans le tableau, on se concentre sur les observations

    var art = testData.Gender == Core.Gender.Female ? "la patiente" : "le patient";
    
    // ✅ OBSERVATIONS DURANT L'ÉPREUVE
    var dicteeObs = new List<string>();
    if (testData.Dictee_EcritureMauvaiseQualite) dicteeObs.Add("une écriture de mauvaise qualité");
    if (testData.Dictee_MauvaiseLisibilite) dicteeObs.Add("une mauvaise lisibilité");
    if (testData.Dictee_Chaotique) dicteeObs.Add("une écriture chaotique");
    if (testData.Dictee_DifficulteRelecture) dicteeObs.Add("des difficultés de relecture");
    
    // With quality and chaotic flags set this reads "Durant l'épreuve de dictée, le patient a
    // présenté une écriture de mauvaise qualité et une écriture chaotique."
    if (dicteeObs.Count > 0)
    {
        narrative.Append($"Durant l'épreuve de dictée, {art} a présenté ");
        narrative.Append(FormatListWithCommasAndFinalEt(dicteeObs));
        narrative.AppendLine(".");
        narrative.AppendLine();
        hasObservations = true;
    }
    
    // ✅ SUR LA PRODUCTION
    var productionObs = new List<string>();
    // The two production items are joined with " ainsi que " rather than the comma-and-"et"
    // helper, because there are at most two.
    if (testData.Dictee_ErreursOrthographeAccordPhonemeSegmentation) 
        productionObs.Add("des erreurs d'orthographe, d'accord, de transcription de phonème en graphème et de segmentation");
    if (testData.Dictee_RayeCorrigeNombreusesFois) 
        productionObs.Add("des ratures et corrections nombreuses");
        
    if (productionObs.Count > 0)
    {
        narrative.Append("Sur le plan de la production écrite, on observe ");
        narrative.Append(string.Join(" ainsi que ", productionObs));
        narrative.AppendLine(".");
        narrative.AppendLine();
        hasObservations = true;
    }

    // ✅ SUR L'ECRITURE EN LIGNE
    if (testData.Dictee_EcritureMieuxReguleeAvecLignes || testData.Dictee_NonRespectLignesInterlignes)
    {
        // The two line flags combine into one of three sentences: both set gives the contrast
        // sentence, otherwise the single matching statement.
        if (testData.Dictee_EcritureMieuxReguleeAvecLignes && testData.Dictee_NonRespectLignesInterlignes)
        {
            narrative.Append("Concernant l'utilisation des lignes, une écriture mieux régulée grâce aux lignes est observée, mais un non-respect des lignes et interlignes subsiste.");
        }
        else if (testData.Dictee_EcritureMieuxReguleeAvecLignes)
        {
            narrative.Append("L'écriture est mieux régulée grâce aux lignes.");
        }
        else
        {
            narrative.Append("Un non-respect des lignes et interlignes a été observé.");
        }
        // The first AppendLine ends the sentence and the second adds the blank line that separates
        // paragraphs inside the single Word paragraph.
        narrative.AppendLine();
        narrative.AppendLine();
        hasObservations = true;
    }

    // ✅ DOUBLE TÂCHE
    if (testData.Dictee_DifficultesDoubleTache)
    {
        narrative.Append("Des difficultés de double tâche ont été relevées, témoignant d'une charge cognitive importante lors de l'écriture sous dictée.");
        hasObservations = true;
    }

    // hasObservations is needed because each block appends conditionally; without it the caller
    // could not tell an empty narrative from a filled one.
    return hasObservations ? narrative.ToString() : string.Empty;
}

/// <summary>
/// True when any repetition flag is set or VitesseEvolution holds non-whitespace text, before any
/// ComboBox cleaning.
/// </summary>
private bool HasRepetitionObservations(Models.Tests.EspargotTestData testData)
{
    return testData.Repetition_RetoucheSurFormeLettres || testData.Repetition_ReflechitDirectionLettres || 
           testData.Repetition_GesteGraphiqueNonFluide || testData.Repetition_AutomatisationDifficile ||
           !string.IsNullOrWhiteSpace(testData.Repetition_VitesseEvolution) || testData.Repetition_ChoixEntreQualiteEtVitesse ||
           testData.Repetition_DouleurPoignetsForceArrets;
}

/// <summary>
/// Builds up to three paragraphs: behaviour during repetition, automation and speed, then
/// speed-quality trade-off and pain. Only the last block ends without a line break. It returns an
/// empty string when nothing applies.
/// </summary>
private string GenerateRepetitionObservationsNarrative(Models.Tests.EspargotTestData testData)
{
    var narrative = new StringBuilder();
    var hasObservations = false;

    var art = testData.Gender == Core.Gender.Female ? "la patiente" : "le patient";

    // ✅ OBSERVATIONS DURANT L'ÉPREUVE
    var repetitionObs = new List<string>();
    if (testData.Repetition_RetoucheSurFormeLettres) repetitionObs.Add("des retouches sur la forme des lettres");
    if (testData.Repetition_ReflechitDirectionLettres) repetitionObs.Add("une réflexion sur la direction des lettres");
    if (testData.Repetition_GesteGraphiqueNonFluide) repetitionObs.Add("un geste graphique non fluide");
    
    if (repetitionObs.Count > 0)
    {
        narrative.Append($"Durant l'épreuve de répétition, {art} a présenté ");
        narrative.Append(FormatListWithCommasAndFinalEt(repetitionObs));
        narrative.AppendLine(".");
        narrative.AppendLine();
        hasObservations = true;
    }

    // ✅ AUTOMATISATION/VITESSE
    var vitesseObs = new List<string>();
    if (testData.Repetition_AutomatisationDifficile) vitesseObs.Add("une automatisation difficile");
    // The speed value is cleaned, then lowercased into "une vitesse …"; a stored "Constante"
    // becomes "une vitesse constante".
    var cleanVitesse = CleanComboBoxValue(testData.Repetition_VitesseEvolution);
    if (!string.IsNullOrWhiteSpace(cleanVitesse)) 
        vitesseObs.Add($"une vitesse {cleanVitesse.ToLower()}");
        
    if (vitesseObs.Count > 0)
    {
        narrative.Append("Sur le plan de l'automatisation, on note ");
        // Joined with " avec ", so both items read "une automatisation difficile avec une vitesse
        // constante".
        narrative.Append(string.Join(" avec ", vitesseObs));
        narrative.AppendLine(".");
        narrative.AppendLine();
        hasObservations = true;
    }

    // ✅ CHOIX ET DOULEUR
    var choixDouleurObs = new List<string>();
    if (testData.Repetition_ChoixEntreQualiteEtVitesse) choixDouleurObs.Add("un choix entre qualité et vitesse");
    if (testData.Repetition_DouleurPoignetsForceArrets) choixDouleurObs.Add("des douleurs au poignet forçant des arrêts");
    
    // With both flags this reads "Par ailleurs, un choix entre qualité et vitesse et des douleurs
    // au poignet forçant des arrêts ont été relevés."
    if (choixDouleurObs.Count > 0)
    {
        narrative.Append("Par ailleurs, ");
        narrative.Append(string.Join(" et ", choixDouleurObs));
        narrative.Append(" ont été relevés.");
        hasObservations = true;
    }

    // Returns the accumulated text untrimmed, so trailing blank lines from earlier blocks stay in
    // the paragraph.
    return hasObservations ? narrative.ToString() : string.Empty;
}

/// <summary>
/// Combines the raw placement and visual-span strings, the behaviour flags, a positive lost-place
/// count and the error counters from HasCopieFautes.
/// </summary>
private bool HasCopieObservations(Models.Tests.EspargotTestData testData)
{
    return !string.IsNullOrWhiteSpace(testData.Copie_PlacementTexte) || 
           !string.IsNullOrWhiteSpace(testData.Copie_EmpanVisuel) || 
           testData.Copie_EcritSurMemeLigne || testData.Copie_TresGrandeMarge || testData.Copie_NombreuxAllersRetours || 
           testData.Copie_NeRegardePasEcriture || testData.Copie_PerduXFois > 0 || testData.Copie_LongTempsSeReprendre || 
           testData.Copie_SautMot || testData.Copie_SautLigne || testData.Copie_VerbaliseEcriture ||
           HasCopieFautes(testData);
}

/// <summary>
/// True when any of the eight copy error counters is above zero.
/// </summary>
private bool HasCopieFautes(Models.Tests.EspargotTestData testData)
{
    return testData.Copie_AccentsNonFaits > 0 || testData.Copie_OublisLettres > 0 || 
           testData.Copie_OublisPonctuation > 0 || testData.Copie_OublisMajuscule > 0 || 
           testData.Copie_OublisMots > 0 || testData.Copie_TransformeMots > 0 || 
           testData.Copie_RepetitionMots > 0 || testData.Copie_InverseLettres > 0;
}

/// <summary>
/// Builds up to five paragraphs for the copy test: placement and visual span, visual and motor
/// strategies, loss of place, skips and verbalising, then counted copy errors. Pronouns and past
/// participles follow Gender Female or, for any other value, masculine forms. It returns an empty
/// string when nothing applies.
/// </summary>
private string GenerateCopieObservationsNarrative(Models.Tests.EspargotTestData testData)
{
    var narrative = new StringBuilder();
    var hasObservations = false;

    // D.S déjà affiché dans le tableau, on se concentre sur les observations

    var isFemale = testData.Gender == Core.Gender.Female;
    var pronoun = isFemale ? "elle" : "il";
    var pronounCapitalized = isFemale ? "Elle" : "Il";
    var perduText = isFemale ? "s'est perdue" : "s'est perdu";
    var reprendreText = isFemale ? "reprise" : "repris";
    var art = testData.Gender == Core.Gender.Female ? "la patiente" : "le patient";

    // ✅ PLACEMENT ET EMPAN VISUEL
    var cleanPlacement = CleanComboBoxValue(testData.Copie_PlacementTexte);
    var cleanEmpan = CleanComboBoxValue(testData.Copie_EmpanVisuel);
    // Three shapes: both values give "… a placé le texte X et a présenté un empan visuel Y", and
    // each alone gives its own clause. Both are lowercased after cleaning.
    if (!string.IsNullOrWhiteSpace(cleanPlacement) || !string.IsNullOrWhiteSpace(cleanEmpan))
    {
        narrative.Append($"Durant l'épreuve de copie, ");
        if (!string.IsNullOrWhiteSpace(cleanPlacement) && !string.IsNullOrWhiteSpace(cleanEmpan))
        {
            narrative.Append($"{art} a placé le texte {cleanPlacement.ToLower()} et a présenté un empan visuel {cleanEmpan.ToLower()}");
        }
        else if (!string.IsNullOrWhiteSpace(cleanPlacement))
        {
            narrative.Append($"{art} a placé le texte {cleanPlacement.ToLower()}");
        }
        else
        {
            narrative.Append($"{art} a présenté un empan visuel {cleanEmpan.ToLower()}");
        }
        narrative.AppendLine(".");
        narrative.AppendLine();
        hasObservations = true;
    }

    // ✅ STRATÉGIES VISUELLES ET MOTRICES
    var strategieObs = new List<string>();
    if (testData.Copie_EcritSurMemeLigne) strategieObs.Add("a écrit sur la même ligne");
    if (testData.Copie_TresGrandeMarge) strategieObs.Add("a laissé une très grande marge à gauche");
    if (testData.Copie_NombreuxAllersRetours) strategieObs.Add("a effectué de nombreux allers-retours visuels entre le texte source et sa copie");
    if (testData.Copie_NeRegardePasEcriture) strategieObs.Add($"ne regardait pas ce qu'{pronoun} écrivait");
    
    if (strategieObs.Count > 0)
    {
        // If the placement paragraph was written, this one starts with the capitalised pronoun
        // ("Il …"); otherwise it opens with "Durant l'épreuve de copie, il …", so the test is
        // named once.
        if (!hasObservations)
        {
            narrative.Append($"Durant l'épreuve de copie, {pronoun}");
        }
        else
        {
            narrative.Append($"{pronounCapitalized}");
        }
        
        narrative.Append(" ");
        // Same joining rule as FormatListWithCommasAndFinalEt, written inline: three items give
        // "a, b et c".
        if (strategieObs.Count == 1)
        {
            narrative.Append(strategieObs[0]);
        }
        else if (strategieObs.Count == 2)
        {
            narrative.Append($"{strategieObs[0]} et {strategieObs[1]}");
        }
        else
        {
            narrative.Append(string.Join(", ", strategieObs.Take(strategieObs.Count - 1)));
            narrative.Append($" et {strategieObs.Last()}");
        }
        narrative.AppendLine(".");
        narrative.AppendLine();
        hasObservations = true;
    }

    // ✅ PERTE DE RÉFÉRENCE
    if (testData.Copie_PerduXFois > 0)
    {
        // One loss reads "une fois"; three read "3 fois", giving "Il s'est perdu 3 fois durant le
        // test".
        var foisText = testData.Copie_PerduXFois == 1 ? "une fois" : $"{testData.Copie_PerduXFois} fois";
        narrative.Append($"{pronounCapitalized} {perduText} {foisText} durant le test");
        // The slow-recovery remark is attached only to the lost-place sentence, so it is not
        // printed when the lost-place count is zero.
        if (testData.Copie_LongTempsSeReprendre)
            narrative.Append($" et a mis du temps à se {reprendreText}");
        narrative.AppendLine(".");
        narrative.AppendLine();
        hasObservations = true;
    }

    // ✅ SAUTS ET VERBALISATION
    var sautsVerbalisation = new List<string>();
    if (testData.Copie_SautMot) sautsVerbalisation.Add("des sauts de mot");
    if (testData.Copie_SautLigne) sautsVerbalisation.Add("des sauts de ligne");
    
    // Skips and verbalising share one sentence; when there are no skips, verbalising gets its own
    // sentence instead.
    if (sautsVerbalisation.Count > 0)
    {
        narrative.Append($"On observe {string.Join(" et ", sautsVerbalisation)}");
        if (testData.Copie_VerbaliseEcriture)
            narrative.Append(", ainsi qu'une verbalisation pendant l'écriture");
        narrative.AppendLine(".");
        narrative.AppendLine();
        hasObservations = true;
    }
    else if (testData.Copie_VerbaliseEcriture)
    {
        narrative.AppendLine($"{pronounCapitalized} a verbalisé pendant l'écriture.");
        narrative.AppendLine();
        hasObservations = true;
    }

    // ✅ FAUTES DE COPIE
    var fautes = new List<string>();
    // Each counter is pluralised by hand: 1 gives "1 accent non fait", 2 gives "2 accents non
    // faits".
    if (testData.Copie_AccentsNonFaits > 0) 
        fautes.Add(testData.Copie_AccentsNonFaits == 1 ? "1 accent non fait" : $"{testData.Copie_AccentsNonFaits} accents non faits");
    if (testData.Copie_OublisLettres > 0) 
        fautes.Add(testData.Copie_OublisLettres == 1 ? "1 oubli de lettre" : $"{testData.Copie_OublisLettres} oublis de lettres");
    if (testData.Copie_OublisPonctuation > 0)
        fautes.Add(testData.Copie_OublisPonctuation == 1 ? "1 oubli de ponctuation" : $"{testData.Copie_OublisPonctuation} oublis de ponctuation");
    if (testData.Copie_OublisMajuscule > 0)
        fautes.Add(testData.Copie_OublisMajuscule == 1 ? "1 oubli de majuscule" : $"{testData.Copie_OublisMajuscule} oublis de majuscules");
    if (testData.Copie_OublisMots > 0)
        fautes.Add(testData.Copie_OublisMots == 1 ? "1 oubli de mot" : $"{testData.Copie_OublisMots} oublis de mots");
    if (testData.Copie_TransformeMots > 0)
        fautes.Add(testData.Copie_TransformeMots == 1 ? "1 mot transformé" : $"{testData.Copie_TransformeMots} mots transformés");
    if (testData.Copie_RepetitionMots > 0)
        fautes.Add(testData.Copie_RepetitionMots == 1 ? "1 répétition de mot" : $"{testData.Copie_RepetitionMots} répétitions de mots");
    if (testData.Copie_InverseLettres > 0)
        fautes.Add(testData.Copie_InverseLettres == 1 ? "1 inversion de lettres" : $"{testData.Copie_InverseLettres} inversions de lettres");
    
    // The error list closes the narrative with a period and no line break.
    if (fautes.Count > 0)
    {
        narrative.Append("Des fautes de copie ont été observées : ");
        narrative.Append(string.Join(", ", fautes));
        narrative.Append(".");
        hasObservations = true;
    }

    // An empty string tells the caller to write nothing below the heading.
    return hasObservations ? narrative.ToString() : string.Empty;
}

/// <summary>
/// Writes the EVIC block in a fixed order (copy, dictation, repetition at the keyboard), after an
/// optional class-adjustment notice and followed by free-text notes. Unlike LESPARGOT, all three
/// sections are always printed. Errors are logged and replaced by an error paragraph.
/// </summary>
private async Task AddEVICSpecificContentAsync(WordDocument document, TestResult testResult, Guid patientId)
{
    try
    {
        var testData = JsonSerializer.Deserialize<Models.Tests.EvicTestData>(testResult.TestData);
        
        if (testData == null)
        {
            document.AddParagraph("Données EVIC non disponibles.");
            return;
        }

        await _patientService.GetByIdAsync(patientId);

        // ✅ 2. SECTION "EVIC" - SOUS-TITRE
        var heading = document.AddParagraph("EVIC - Vitesse de frappe au clavier");
        heading.Bold = true;
        heading.FontSize = 14;

        document.AddParagraph();

        var firstparagraph = document.AddParagraph("Le test EVIC évalue la vitesse de frappe au clavier à travers trois épreuves : dictée de texte, répétition d'un mot, et copie de texte. Chaque épreuve mesure la capacité de production écrite au clavier dans des contextes différents.");
        var paragraph = document.AddParagraph("Les notes D.S (Déviation Standard) permettent de situer la performance de l'enfant par rapport aux normes de sa classe. Une note D.S entre -1,3 et +1,3 est considérée comme dans la moyenne. En-dessous de -1,3 indique une performance en-dessous de la moyenne, au-dessus de +1,3 indique une performance au-dessus de la moyenne.");
        
        SetKeepWithNext(firstparagraph);
        SetKeepWithNext(paragraph);

        document.AddParagraph();

        // ✅ 2.5. AJUSTEMENT DE CLASSE (si applicable)
        if (testData.ClassAdjustmentApplied && !string.IsNullOrWhiteSpace(testData.ClassAdjustmentReason))
        {
            // Shown only when the adjustment flag is set and a reason is present; a set flag with
            // a blank reason prints nothing. The notice is italic and dark orange so it stands out
            // before the score tables.
            var adjustmentParagraph = document.AddParagraph($"⚠️ Ajustement de classe appliqué : {testData.ClassAdjustmentReason}");
            adjustmentParagraph.Italic = true;
            adjustmentParagraph.Color = Color.DarkOrange;
            
            document.AddParagraph();
        }

        // ✅ 3. SECTION COPIE ORDI
        AddEVICBhkCopieOrdiSection(document, testData);

        // ✅ 4. SECTION DICTÉE ORDI
        AddEVICDicteeOrdiSection(document, testData);

        // ✅ 5. SECTION RÉPÉTITION ORDI
        AddEVICRepetitionOrdiSection(document, testData);

        // ✅ 6. NOTES COMPLÉMENTAIRES
        if (!string.IsNullOrWhiteSpace(testData.NotesComplementaires))
        {
            document.AddParagraph("Notes complémentaires :").Bold = true;
            document.AddParagraph(testData.NotesComplementaires);
            document.AddParagraph();
        }
    }
    catch (Exception ex)
    {
        _logger.LogError(ex, "❌ Erreur désérialisation données EVIC");
        document.AddParagraph("Erreur lors du chargement des données EVIC.");
    }
}

/// <summary>
/// Builds the keyboard dictation sub-section: heading, subtitle with the duration in minutes,
/// two-row score table and optional observations.
/// </summary>
private void AddEVICDicteeOrdiSection(WordDocument document, Models.Tests.EvicTestData testData)
{
    // Titre de la section
    var heading = document.AddParagraph("Dictée ordi");
    heading.Bold = true;
    heading.FontSize = 12;

    // Sous-titre dictée
    var minutes = testData.DicteeOrdi_DureeSecondes / 60;
    // The subtitle gives the stored duration divided by 60, while the table row below prints the
    // same duration in seconds.
    var subtitle = document.AddParagraph($"Dictée de texte au clavier (durée: {minutes} minutes)");
    subtitle.Italic = true;
    document.AddParagraph();

    WordTable dicteeTable = document.AddTable(2, 4, WordTableStyle.TableGrid);

    dicteeTable.Rows[0].Cells[0].Paragraphs[0].Text = "Épreuve";
    dicteeTable.Rows[0].Cells[0].Paragraphs[0].Bold = true;
    dicteeTable.Rows[0].Cells[1].Paragraphs[0].Text = "Vitesse (mots/min)";
    dicteeTable.Rows[0].Cells[1].Paragraphs[0].Bold = true;
    dicteeTable.Rows[0].Cells[2].Paragraphs[0].Text = "D.S";
    dicteeTable.Rows[0].Cells[2].Paragraphs[0].Bold = true;
    dicteeTable.Rows[0].Cells[3].Paragraphs[0].Text = "Interprétation";
    dicteeTable.Rows[0].Cells[3].Paragraphs[0].Bold = true;

    dicteeTable.Rows[1].Cells[0].Paragraphs[0].Text = $"Dictée ({testData.DicteeOrdi_DureeSecondes}s)";
    dicteeTable.Rows[1].Cells[1].Paragraphs[0].Text = testData.DicteeOrdi_MotsParMinute.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    AddColoredDSCell(dicteeTable.Rows[1].Cells[2], testData.DicteeOrdi_DS);
    dicteeTable.Rows[1].Cells[3].Paragraphs[0].Text = testData.DicteeOrdi_Interpretation;

    document.AddParagraph();

    // HasDicteeOrdiObservations reads the raw hand and visual-span strings, while the narrative
    // cleans them, so a rejected ComboBox value alone can produce a heading with no text under it.
    if (HasDicteeOrdiObservations(testData))
    {
        document.AddParagraph("Observations - Dictée ordi :").Bold = true;
        var dicteeObs = GenerateDicteeOrdiObservationsNarrative(testData);
        if (!string.IsNullOrWhiteSpace(dicteeObs))
        {
            document.AddParagraph(dicteeObs);
        }
        document.AddParagraph();
    }
}

/// <summary>
/// Builds the keyboard repetition sub-section; its duration is fixed text (3 minutes, 180 s) rather
/// than read from the data.
/// </summary>
private void AddEVICRepetitionOrdiSection(WordDocument document, Models.Tests.EvicTestData testData)
{
    // Titre de la section
    var heading = document.AddParagraph("Répétition ordi");
    heading.Bold = true;
    heading.FontSize = 12;

    // Sous-titre répétition
    var subtitle = document.AddParagraph("Répétition d'un mot au clavier (3 minutes)");
    subtitle.Italic = true;
    document.AddParagraph();
    
    WordTable repetitionTable = document.AddTable(2, 4, WordTableStyle.TableGrid);

    repetitionTable.Rows[0].Cells[0].Paragraphs[0].Text = "Épreuve";
    repetitionTable.Rows[0].Cells[0].Paragraphs[0].Bold = true;
    repetitionTable.Rows[0].Cells[1].Paragraphs[0].Text = "Vitesse (mots/min)";
    repetitionTable.Rows[0].Cells[1].Paragraphs[0].Bold = true;
    repetitionTable.Rows[0].Cells[2].Paragraphs[0].Text = "D.S";
    repetitionTable.Rows[0].Cells[2].Paragraphs[0].Bold = true;
    repetitionTable.Rows[0].Cells[3].Paragraphs[0].Text = "Interprétation";
    repetitionTable.Rows[0].Cells[3].Paragraphs[0].Bold = true;

    // The 180 s label matches the 3 minutes in the subtitle above; both are literals.
    repetitionTable.Rows[1].Cells[0].Paragraphs[0].Text = $"Répétition (180s)";
    repetitionTable.Rows[1].Cells[1].Paragraphs[0].Text = testData.RepetitionOrdi_MotsParMinute.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    AddColoredDSCell(repetitionTable.Rows[1].Cells[2], testData.RepetitionOrdi_DS);
    repetitionTable.Rows[1].Cells[3].Paragraphs[0].Text = testData.RepetitionOrdi_Interpretation;

    document.AddParagraph();

    // HasRepetitionOrdiObservations includes the erased-word count, matching the fourth block of
    // GenerateRepetitionOrdiObservationsNarrative.
    if (HasRepetitionOrdiObservations(testData))
    {
        document.AddParagraph("Observations - Répétition ordi :").Bold = true;
        var repetitionObs = GenerateRepetitionOrdiObservationsNarrative(testData);
        if (!string.IsNullOrWhiteSpace(repetitionObs))
        {
            document.AddParagraph(repetitionObs);
        }
        document.AddParagraph();
    }
}

/// <summary>
/// Builds the keyboard copy sub-section with fixed 5-minute and 300 s labels and the BhkCopieOrdi
/// fields of the EVIC data.
/// </summary>
private void AddEVICBhkCopieOrdiSection(WordDocument document, Models.Tests.EvicTestData testData)
{
    // Titre de la section
    var heading = document.AddParagraph("Copie ordi");
    heading.Bold = true;
    heading.FontSize = 12;

    // Sous-titre copie
    var subtitle = document.AddParagraph("Copie de texte au clavier (5 minutes)");
    subtitle.Italic = true;
    document.AddParagraph();
    
    WordTable copieTable = document.AddTable(2, 4, WordTableStyle.TableGrid);

    copieTable.Rows[0].Cells[0].Paragraphs[0].Text = "Épreuve";
    copieTable.Rows[0].Cells[0].Paragraphs[0].Bold = true;
    copieTable.Rows[0].Cells[1].Paragraphs[0].Text = "Vitesse (mots/min)";
    copieTable.Rows[0].Cells[1].Paragraphs[0].Bold = true;
    copieTable.Rows[0].Cells[2].Paragraphs[0].Text = "D.S";
    copieTable.Rows[0].Cells[2].Paragraphs[0].Bold = true;
    copieTable.Rows[0].Cells[3].Paragraphs[0].Text = "Interprétation";
    copieTable.Rows[0].Cells[3].Paragraphs[0].Bold = true;

    // The 300 s label is a literal matching the 5 minutes in the subtitle.
    copieTable.Rows[1].Cells[0].Paragraphs[0].Text = $"Copie (300s)";
    copieTable.Rows[1].Cells[1].Paragraphs[0].Text = testData.BhkCopieOrdi_MotsParMinute.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    AddColoredDSCell(copieTable.Rows[1].Cells[2], testData.BhkCopieOrdi_DS);
    copieTable.Rows[1].Cells[3].Paragraphs[0].Text = testData.BhkCopieOrdi_Interpretation;

    document.AddParagraph();

    // Same gate-then-narrative pattern as the other sub-sections; the heading is written only when
    // the check passes.
    if (HasBhkCopieOrdiObservations(testData))
    {
        document.AddParagraph("Observations - Copie ordi :").Bold = true;
        var copieObs = GenerateBhkCopieOrdiObservationsNarrative(testData);
        if (!string.IsNullOrWhiteSpace(copieObs))
        {
            document.AddParagraph(copieObs);
        }
        document.AddParagraph();
    }
}

// ========================================
// OBSERVATIONS NARRATIVES POUR EVIC
// ========================================

private string GenerateDicteeOrdiObservationsNarrative(Models.Tests.EvicTestData testData)
{
    // Builds up to four paragraphs for keyboard dictation: hands and visual span, trouble locating
    // keys, correction strategies and note-taking quality. The subject is always "le patient",
    // whatever the stored gender. It returns an empty string when no block applies.
    var narrative = new StringBuilder();
    bool hasContent = false;

    // D.S déjà affiché dans le tableau, on se concentre sur les observations

    // 1. Information sur les mains et l'empan visuel (sans référence temporelle)
    var cleanMains = CleanComboBoxValue(testData.DicteeOrdi_MainsDoigts);
    var cleanEmpan = CleanComboBoxValue(testData.DicteeOrdi_EmpanVisuel);
    // With both values the text reads "…, le patient a utilisé X pour la frappe. Il écrit …"; with
    // only the span it reads "…, il écrit …", because the whole description is lowercased to
    // continue the sentence.
    if (!string.IsNullOrWhiteSpace(cleanMains) || !string.IsNullOrWhiteSpace(cleanEmpan))
    {
        narrative.Append("Durant l'épreuve de dictée au clavier");
        if (!string.IsNullOrWhiteSpace(cleanMains))
        {
            narrative.Append($", le patient a utilisé {cleanMains.ToLower()} pour la frappe");
        }
        if (!string.IsNullOrWhiteSpace(cleanEmpan))
        {
            if (!string.IsNullOrWhiteSpace(cleanMains))
            {
                narrative.Append($". {FormatEmpanVisuelDescription(cleanEmpan)}");
            }
            else
            {
                // ToLower applies to the entire description, so the fallback "Son empan visuel
                // était de type …" becomes "son empan …" after the comma.
                narrative.Append($", {FormatEmpanVisuelDescription(cleanEmpan).ToLower()}");
            }
        }
        narrative.AppendLine(".");
        narrative.AppendLine();
        hasContent = true;
    }

    // 2. Difficultés de localisation des touches
    var toucheObs = new List<string>();
    if (testData.DicteeOrdi_DiffTouche_Lettre) toucheObs.Add("les lettres");
    if (testData.DicteeOrdi_DiffTouche_Ponctuation) toucheObs.Add("la ponctuation");
    if (testData.DicteeOrdi_DiffTouche_Efface) toucheObs.Add("la touche effacer");
    if (testData.DicteeOrdi_DiffTouche_RetourLigne) toucheObs.Add("le retour à la ligne");
    if (testData.DicteeOrdi_DiffTouche_Espace) toucheObs.Add("l'espace");

    // Key names are joined with plain commas and no final "et", for example "les lettres,
    // l'espace".
    if (toucheObs.Count > 0)
    {
        narrative.Append($"Des difficultés à localiser les touches ont été observées concernant : ");
        narrative.Append(string.Join(", ", toucheObs));
        narrative.AppendLine(".");
        narrative.AppendLine();
        hasContent = true;
    }

    // 3. Corrections
    var correctionStrategies = FormatCorrectionsNarrative(
        testData.DicteeOrdi_Correction_EffaceMot, 
        testData.DicteeOrdi_Correction_EffacePhrase, 
        testData.DicteeOrdi_Correction_Fleches, 
        testData.DicteeOrdi_Correction_Souris);
        
    // FormatCorrectionsNarrative returns an empty string when all four flags are false; with
    // erase-word and mouse set it gives "efface tout le mot et utilise la souris pour se
    // repositionner".
    if (!string.IsNullOrWhiteSpace(correctionStrategies))
    {
        narrative.Append($"Pour corriger ses erreurs, le patient {correctionStrategies}");
        narrative.AppendLine(".");
        narrative.AppendLine();
        hasContent = true;
    }

    // 4. Qualité des notes
    var qualiteObs = new List<string>();
    if (testData.DicteeOrdi_QualiteNotes_AccentsNonFaits) qualiteObs.Add("accents non faits");
    if (testData.DicteeOrdi_QualiteNotes_OublisLettres) qualiteObs.Add("oublis de lettres");
    if (testData.DicteeOrdi_QualiteNotes_AjoutsLettres) qualiteObs.Add("ajouts de lettres");
    if (testData.DicteeOrdi_QualiteNotes_TransformationsMots) qualiteObs.Add("transformations de mots");

    // The quality block ends with a period and no line break, closing the narrative.
    if (qualiteObs.Count > 0)
    {
        narrative.Append($"Concernant la qualité de la prise de note, les éléments suivants ont été relevés : ");
        narrative.Append(string.Join(", ", qualiteObs));
        narrative.Append(".");
        hasContent = true;
    }

    // Note: Les commentaires sont intentionnellement exclus pour respecter la spécification

    return hasContent ? narrative.ToString() : string.Empty;
}

/// <summary>
/// Same first three blocks as keyboard dictation, then the number of erased words instead of
/// note-taking quality. It returns an empty string when nothing applies.
/// </summary>
private string GenerateRepetitionOrdiObservationsNarrative(Models.Tests.EvicTestData testData)
{
    var narrative = new StringBuilder();
    bool hasContent = false;

    // D.S déjà affiché dans le tableau, on se concentre sur les observations

    // 1. Information sur les mains et l'empan visuel (sans référence temporelle)
    var cleanMains = CleanComboBoxValue(testData.RepetitionOrdi_MainsDoigts);
    var cleanEmpan = CleanComboBoxValue(testData.RepetitionOrdi_EmpanVisuel);
    if (!string.IsNullOrWhiteSpace(cleanMains) || !string.IsNullOrWhiteSpace(cleanEmpan))
    {
        narrative.Append("Durant l'épreuve de répétition au clavier");
        if (!string.IsNullOrWhiteSpace(cleanMains))
        {
            narrative.Append($", le patient a utilisé {cleanMains.ToLower()} pour la frappe");
        }
        if (!string.IsNullOrWhiteSpace(cleanEmpan))
        {
            if (!string.IsNullOrWhiteSpace(cleanMains))
            {
                narrative.Append($". {FormatEmpanVisuelDescription(cleanEmpan)}");
            }
            else
            {
                narrative.Append($", {FormatEmpanVisuelDescription(cleanEmpan).ToLower()}");
            }
        }
        narrative.AppendLine(".");
        narrative.AppendLine();
        hasContent = true;
    }

    // 2. Difficultés de localisation des touches
    var toucheObs = new List<string>();
    if (testData.RepetitionOrdi_DiffTouche_Lettre) toucheObs.Add("les lettres");
    if (testData.RepetitionOrdi_DiffTouche_Ponctuation) toucheObs.Add("la ponctuation");
    if (testData.RepetitionOrdi_DiffTouche_Efface) toucheObs.Add("la touche effacer");
    if (testData.RepetitionOrdi_DiffTouche_RetourLigne) toucheObs.Add("le retour à la ligne");
    if (testData.RepetitionOrdi_DiffTouche_Espace) toucheObs.Add("l'espace");

    if (toucheObs.Count > 0)
    {
        narrative.Append($"Des difficultés à localiser les touches ont été observées concernant : ");
        narrative.Append(string.Join(", ", toucheObs));
        narrative.AppendLine(".");
        narrative.AppendLine();
        hasContent = true;
    }

    // 3. Corrections
    var correctionStrategies = FormatCorrectionsNarrative(
        testData.RepetitionOrdi_Correction_EffaceMot, 
        testData.RepetitionOrdi_Correction_EffacePhrase, 
        testData.RepetitionOrdi_Correction_Fleches, 
        testData.RepetitionOrdi_Correction_Souris);
        
    if (!string.IsNullOrWhiteSpace(correctionStrategies))
    {
        narrative.Append($"Pour corriger ses erreurs, le patient {correctionStrategies}");
        narrative.AppendLine(".");
        narrative.AppendLine();
        hasContent = true;
    }

    // 4. Nombre de mots effacés
    if (testData.RepetitionOrdi_NombreMotsEffaces > 0)
    {
        // Singular for exactly one: 1 gives "1 mot", 4 gives "4 mots".
        var motText = testData.RepetitionOrdi_NombreMotsEffaces == 1 ? "mot" : "mots";
        narrative.Append($"Le patient a effacé {testData.RepetitionOrdi_NombreMotsEffaces} {motText} durant l'épreuve.");
        hasContent = true;
    }

    // Note: Les commentaires sont intentionnellement exclus pour respecter la spécification

    return hasContent ? narrative.ToString() : string.Empty;
}

/// <summary>
/// Mirrors the keyboard dictation narrative field for field, reading the BhkCopieOrdi values and
/// opening with the copy test's name.
/// </summary>
private string GenerateBhkCopieOrdiObservationsNarrative(Models.Tests.EvicTestData testData)
{
    var narrative = new StringBuilder();
    bool hasContent = false;

    // D.S déjà affiché dans le tableau, on se concentre sur les observations

    // 1. Information sur les mains et l'empan visuel (sans référence temporelle)
    var cleanMains = CleanComboBoxValue(testData.BhkCopieOrdi_MainsDoigts);
    var cleanEmpan = CleanComboBoxValue(testData.BhkCopieOrdi_EmpanVisuel);
    if (!string.IsNullOrWhiteSpace(cleanMains) || !string.IsNullOrWhiteSpace(cleanEmpan))
    {
        narrative.Append("Durant l'épreuve de copie au clavier");
        if (!string.IsNullOrWhiteSpace(cleanMains))
        {
            narrative.Append($", le patient a utilisé {cleanMains.ToLower()} pour la frappe");
        }
        if (!string.IsNullOrWhiteSpace(cleanEmpan))
        {
            if (!string.IsNullOrWhiteSpace(cleanMains))
            {
                narrative.Append($". {FormatEmpanVisuelDescription(cleanEmpan)}");
            }
            else
            {
                narrative.Append($", {FormatEmpanVisuelDescription(cleanEmpan).ToLower()}");
            }
        }
        narrative.AppendLine(".");
        narrative.AppendLine();
        hasContent = true;
    }

    // 2. Difficultés de localisation des touches
    var toucheObs = new List<string>();
    if (testData.BhkCopieOrdi_DiffTouche_Lettre) toucheObs.Add("les lettres");
    if (testData.BhkCopieOrdi_DiffTouche_Ponctuation) toucheObs.Add("la ponctuation");
    if (testData.BhkCopieOrdi_DiffTouche_Efface) toucheObs.Add("la touche effacer");
    if (testData.BhkCopieOrdi_DiffTouche_RetourLigne) toucheObs.Add("le retour à la ligne");
    if (testData.BhkCopieOrdi_DiffTouche_Espace) toucheObs.Add("l'espace");

    if (toucheObs.Count > 0)
    {
        narrative.Append($"Des difficultés à localiser les touches ont été observées concernant : ");
        narrative.Append(string.Join(", ", toucheObs));
        narrative.AppendLine(".");
        narrative.AppendLine();
        hasContent = true;
    }

    // 3. Corrections
    var correctionStrategies = FormatCorrectionsNarrative(
        testData.BhkCopieOrdi_Correction_EffaceMot, 
        testData.BhkCopieOrdi_Correction_EffacePhrase, 
        testData.BhkCopieOrdi_Correction_Fleches, 
        testData.BhkCopieOrdi_Correction_Souris);
        
    if (!string.IsNullOrWhiteSpace(correctionStrategies))
    {
        narrative.Append($"Pour corriger ses erreurs, le patient {correctionStrategies}");
        narrative.AppendLine(".");
        narrative.AppendLine();
        hasContent = true;
    }

    // 4. Qualité des notes
    var qualiteObs = new List<string>();
    if (testData.BhkCopieOrdi_QualiteNotes_AccentsNonFaits) qualiteObs.Add("accents non faits");
    if (testData.BhkCopieOrdi_QualiteNotes_OublisLettres) qualiteObs.Add("oublis de lettres");
    if (testData.BhkCopieOrdi_QualiteNotes_AjoutsLettres) qualiteObs.Add("ajouts de lettres");
    if (testData.BhkCopieOrdi_QualiteNotes_TransformationsMots) qualiteObs.Add("transformations de mots");

    if (qualiteObs.Count > 0)
    {
        narrative.Append($"Concernant la qualité de la prise de note, les éléments suivants ont été relevés : ");
        narrative.Append(string.Join(", ", qualiteObs));
        narrative.Append(".");
        hasContent = true;
    }

    // Note: Les commentaires sont intentionnellement exclus pour respecter la spécification

    return hasContent ? narrative.ToString() : string.Empty;
}

// ========================================
// MÉTHODES UTILITAIRES POUR EVIC
// ========================================

// Méthodes utilitaires pour EVIC
private bool HasDicteeOrdiObservations(Models.Tests.EvicTestData testData)
{
    // True when either string is non-whitespace or any of the thirteen flags is set; the strings
    // are checked before ComboBox cleaning.
    return !string.IsNullOrWhiteSpace(testData.DicteeOrdi_MainsDoigts) || 
           !string.IsNullOrWhiteSpace(testData.DicteeOrdi_EmpanVisuel) ||
           testData.DicteeOrdi_DiffTouche_Lettre || testData.DicteeOrdi_DiffTouche_Ponctuation ||
           testData.DicteeOrdi_DiffTouche_Efface || testData.DicteeOrdi_DiffTouche_RetourLigne ||
           testData.DicteeOrdi_DiffTouche_Espace ||
           testData.DicteeOrdi_Correction_EffaceMot || testData.DicteeOrdi_Correction_EffacePhrase ||
           testData.DicteeOrdi_Correction_Fleches || testData.DicteeOrdi_Correction_Souris ||
           testData.DicteeOrdi_QualiteNotes_AccentsNonFaits || testData.DicteeOrdi_QualiteNotes_OublisLettres ||
           testData.DicteeOrdi_QualiteNotes_AjoutsLettres || testData.DicteeOrdi_QualiteNotes_TransformationsMots;
}

private bool HasRepetitionOrdiObservations(Models.Tests.EvicTestData testData)
{
    // Checks the repetition fields, with a positive erased-word count in place of the quality
    // flags.
    return !string.IsNullOrWhiteSpace(testData.RepetitionOrdi_MainsDoigts) || 
           !string.IsNullOrWhiteSpace(testData.RepetitionOrdi_EmpanVisuel) ||
           testData.RepetitionOrdi_DiffTouche_Lettre || testData.RepetitionOrdi_DiffTouche_Ponctuation ||
           testData.RepetitionOrdi_DiffTouche_Efface || testData.RepetitionOrdi_DiffTouche_RetourLigne ||
           testData.RepetitionOrdi_DiffTouche_Espace ||
           testData.RepetitionOrdi_Correction_EffaceMot || testData.RepetitionOrdi_Correction_EffacePhrase ||
           testData.RepetitionOrdi_Correction_Fleches || testData.RepetitionOrdi_Correction_Souris ||
           testData.RepetitionOrdi_NombreMotsEffaces > 0;
}

private bool HasBhkCopieOrdiObservations(Models.Tests.EvicTestData testData)
{
    // Checks the same set of fields as the dictation version, for the keyboard copy test.
    return !string.IsNullOrWhiteSpace(testData.BhkCopieOrdi_MainsDoigts) || 
           !string.IsNullOrWhiteSpace(testData.BhkCopieOrdi_EmpanVisuel) ||
           testData.BhkCopieOrdi_DiffTouche_Lettre || testData.BhkCopieOrdi_DiffTouche_Ponctuation ||
           testData.BhkCopieOrdi_DiffTouche_Efface || testData.BhkCopieOrdi_DiffTouche_RetourLigne ||
           testData.BhkCopieOrdi_DiffTouche_Espace ||
           testData.BhkCopieOrdi_Correction_EffaceMot || testData.BhkCopieOrdi_Correction_EffacePhrase ||
           testData.BhkCopieOrdi_Correction_Fleches || testData.BhkCopieOrdi_Correction_Souris ||
           testData.BhkCopieOrdi_QualiteNotes_AccentsNonFaits || testData.BhkCopieOrdi_QualiteNotes_OublisLettres ||
           testData.BhkCopieOrdi_QualiteNotes_AjoutsLettres || testData.BhkCopieOrdi_QualiteNotes_TransformationsMots;
}

/// <summary>
/// Colour follows only the sign of the value, not the ±1.3 average band in the intro text: -0.40 is
/// red, 2.10 is green, and exactly 0 keeps the default colour. The value is written with the
/// invariant culture, so it always uses a dot.
/// </summary>
private void AddColoredDSCell(WordTableCell cell, double ds)
{
    var dsText = ds.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    cell.Paragraphs[0].Text = dsText;
    
    // Application de la couleur selon la valeur D.S
    if (ds < 0)
    {
        // Valeur négative → Rouge (hors moyenne)
        cell.Paragraphs[0].Color = Color.Red;
    }
    else if (ds > 0)
    {
        // Valeur positive → Vert (au-dessus de la moyenne)
        cell.Paragraphs[0].Color = Color.Green;
    }
    // Note: Une valeur exactement égale à 0 n'aura pas de couleur spécifique
}

/// <summary>
/// A Version exactly equal to "Enfants" gives a child title with gender, where Male gives "Garçon"
/// and any other value "Fille"; any other Version gives the teenage title without gender. A girl in
/// CE2 on the child version gets "BHK Enfants - Fille CE2".
/// </summary>
private string GenerateBHKTitle(Models.Tests.BhkTestData testData)
{
    var gender = testData.Gender;
    var version = testData.Version;
    var schoolGrade = testData.SchoolGrade;

    // Grades not listed fall back to the enum member name.
    var niveauScolaire = schoolGrade switch
    {
        Core.SchoolGrade.CP => "CP",
        Core.SchoolGrade.CE1 => "CE1",
        Core.SchoolGrade.CE2 => "CE2",
        Core.SchoolGrade.CM1 => "CM1",
        Core.SchoolGrade.CM2 => "CM2",
        Core.SchoolGrade.Sixieme => "6ème",
        Core.SchoolGrade.Cinquieme => "5ème",
        Core.SchoolGrade.Quatrieme => "4ème",
        Core.SchoolGrade.Troisieme => "3ème",
        _ => testData.SchoolGrade.ToString()
    };

    // This is the same string comparison that AddBHKCriteriaTable and GenerateBHKConclusion use,
    // so the title, table and conclusion always describe the same version.
    if (version == "Enfants")
    {
        var genre = gender == Core.Gender.Male ? "Garçon" : "Fille";
        return $"BHK Enfants - {genre} {niveauScolaire}";
    }
    else
    {
        return $"BHK Ados - {niveauScolaire}";
    }
}

/// <summary>
/// Writes a two-column criteria table whose row count depends on the version: header, 13 or 9
/// criteria, then the quality total and the speed row. The row count and the number of
/// AddBHKCriteriaRow calls must stay equal, or an index goes past the last row.
/// </summary>
private void AddBHKCriteriaTable(WordDocument document, Models.Tests.BhkTestData testData)
{
    // Déterminer l'ordre des critères selon la version
    int nbCriteresQualite = testData.Version == "Enfants" ? 13 : 9; // 13 pour Enfants, 9 pour Ados
    // Child version: 1 + 13 + 2 = 16 rows; any other version: 1 + 9 + 2 = 12 rows.
    int totalRows = 1 + nbCriteresQualite + 2; // 1 header + critères + total + vitesse
    
    var table = document.AddTable(totalRows, 2, WordTableStyle.TableGrid);

    // Header (sans colonne Version)
    table.Rows[0].Cells[0].Paragraphs[0].Text = "Critère";
    table.Rows[0].Cells[0].Paragraphs[0].Bold = true;
    table.Rows[0].Cells[1].Paragraphs[0].Text = "Note D.S";
    table.Rows[0].Cells[1].Paragraphs[0].Bold = true;

    int currentRow = 1;

    // Repeats the Version test used for nbCriteresQualite, so the criteria written always match
    // the rows allocated.
    if (testData.Version == "Enfants")
    {
        // Ordre BHK 6-9 ans
        AddBHKCriteriaRow(table, currentRow++, "1. Écriture grande", testData.Critere1_DS);
        AddBHKCriteriaRow(table, currentRow++, "2. Inclinaison de la marge à droite", testData.Critere2_DS);
        AddBHKCriteriaRow(table, currentRow++, "3. Lignes non planes", testData.Critere3_DS);
        AddBHKCriteriaRow(table, currentRow++, "4. Mots serrés", testData.Critere4_DS);
        AddBHKCriteriaRow(table, currentRow++, "5. Écriture chaotique", testData.Critere5_DS);
        AddBHKCriteriaRow(table, currentRow++, "6. Liens interrompus entre les lettres", testData.Critere6_DS);
        AddBHKCriteriaRow(table, currentRow++, "7. Télescopages", testData.Critere7_DS);
        AddBHKCriteriaRow(table, currentRow++, "8. Variation hauteur lettres tronc", testData.Critere8_DS);
        AddBHKCriteriaRow(table, currentRow++, "9. Hauteur relative incorrecte des lettres", testData.Critere9_DS);
        AddBHKCriteriaRow(table, currentRow++, "10. Distortion de lettres", testData.Critere10_DS);
        AddBHKCriteriaRow(table, currentRow++, "11. Formes de lettres ambiguës", testData.Critere11_DS);
        AddBHKCriteriaRow(table, currentRow++, "12. Formes de lettres retouchées", testData.Critere12_DS);
        AddBHKCriteriaRow(table, currentRow++, "13. Hésitations et tremblements", testData.Critere13_DS);
    }
    else
    {
        // Ordre BHK 10-14 ans
        AddBHKCriteriaRow(table, currentRow++, "A. Variation hauteur lettres troncs", testData.CritereA_DS);
        AddBHKCriteriaRow(table, currentRow++, "B. Hauteur relative lettres troncs/hampe/jambage", testData.CritereB_DS);
        AddBHKCriteriaRow(table, currentRow++, "C. Télescopage", testData.CritereC_DS);
        AddBHKCriteriaRow(table, currentRow++, "D. Lettre ambiguë", testData.CritereD_DS);
        AddBHKCriteriaRow(table, currentRow++, "E. Lettre majuscule à l'intérieur des mots", testData.CritereE_DS);
        AddBHKCriteriaRow(table, currentRow++, "F. Parallélisme des lignes", testData.CritereF_DS);
        AddBHKCriteriaRow(table, currentRow++, "G. Stabilité des mots", testData.CritereG_DS);
        AddBHKCriteriaRow(table, currentRow++, "H. Stabilité des \"a\"", testData.CritereH_DS);
        AddBHKCriteriaRow(table, currentRow++, "I. Stabilité des \"t\"", testData.CritereI_DS);
    }

    // Total qualité
    AddBHKCriteriaRow(table, currentRow++, $"TOTAL QUALITÉ ({testData.QualiteInterpretation})", testData.Total_DS, true);
    
    // Vitesse
    var mpmVitesse = testData.MotsParMinute.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    // The speed row carries the words-per-minute figure in its label, formatted invariantly, while
    // its D.S cell is coloured like the others.
    AddBHKCriteriaRow(table, currentRow++, $"VITESSE ({testData.VitesseInterpretation}) - {mpmVitesse} mots/min", testData.Vitesse_DS, true);
}

/// <summary>
/// Fills one row: criterion name in column 0 and the invariant F2 D.S value in column 1, coloured
/// by sign like AddColoredDSCell. isBold is true only for the total and speed rows.
/// </summary>
private void AddBHKCriteriaRow(WordTable table, int rowIndex, string criterieName, double ds, bool isBold = false)
{
    table.Rows[rowIndex].Cells[0].Paragraphs[0].Text = criterieName;
    table.Rows[rowIndex].Cells[0].Paragraphs[0].Bold = isBold;

    var dsToken = ds.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    table.Rows[rowIndex].Cells[1].Paragraphs[0].Text = dsToken;
    table.Rows[rowIndex].Cells[1].Paragraphs[0].Bold = isBold;
    
    // Application de la couleur selon la valeur D.S
    if (ds < 0)
    {
        // Valeur négative → Rouge (hors moyenne)
        table.Rows[rowIndex].Cells[1].Paragraphs[0].Color = Color.Red;
    }
    else if (ds > 0)
    {
        // Valeur positive → Vert (au-dessus de la moyenne)
        table.Rows[rowIndex].Cells[1].Paragraphs[0].Color = Color.Green;
    }
    // Note: Une valeur exactement égale à 0 n'aura pas de couleur spécifique
}

/// <summary>
/// Always starts with one sentence about placement and visual span, then adds behaviour, copy
/// errors with an interpretation, and free-text notes as they apply. The name falls back to
/// "L'enfant" and pronouns follow Gender Female or masculine otherwise. TrimEnd at the end drops
/// the trailing blank lines.
/// </summary>
private string GenerateObservationsNarrative(Models.Tests.BhkTestData testData, Patient? patient)
{
    var narrative = new StringBuilder();
    // The null-coalescing fallback also applies when a fetched patient has a null FirstName.
    var patientName = patient?.FirstName ?? "L'enfant";
    var isFemale = testData.Gender == Core.Gender.Female;
    var pronoun = isFemale ? "elle" : "il";
    var pronounCapitalized = isFemale ? "Elle" : "Il";

    // Nettoyage des valeurs ComboBox
    var cleanPlacement = CleanComboBoxValue(testData.PlacementTexte);
    var cleanEmpan = CleanComboBoxValue(testData.EmpanVisuel);
    
    // Informations sur la tâche et l'empan visuel
    narrative.Append($"Durant la passation du test, {patientName}");
    
    if (!string.IsNullOrWhiteSpace(cleanPlacement))
    {
        // Matching is on the lowercased value, so "Devant" selects the "devant" case; unknown
        // values are inserted lowercased after "a placé le texte à recopier".
        var placementTexte = cleanPlacement.ToLower() switch
        {
            "devant" => $" a placé le texte à recopier devant {pronoun}",
            "côté opposé" => " a placé le texte à recopier du côté opposé à sa main dominante",
            "côté main dominante" => " a placé le texte à recopier du même côté que sa main dominante",
            _ => $" a placé le texte à recopier {cleanPlacement.ToLower()}"
        };
        narrative.Append(placementTexte);
    }
    else
    {
        narrative.Append(" a effectué la tâche de copie");
    }

    if (!string.IsNullOrWhiteSpace(cleanEmpan))
    {
        // These span labels are specific to the BHK data and differ from the keys of
        // FormatEmpanVisuelDescription; unmatched values fall back to "Son empan visuel est de
        // type …".
        var empanTexte = cleanEmpan.ToLower() switch
        {
            "lettre à lettre" => ". Son empan visuel est de type lettre à lettre, ce qui témoigne d'une stratégie de copie très séquentielle nécessitant de nombreux allers-retours visuels",
            "groupe de lettres" => ". Son empan visuel correspond à des groupes de lettres, indiquant une stratégie de copie progressive",
            "mot à mot" => ". Son empan visuel est de type mot à mot, reflétant une stratégie de copie par unités de sens",
            "2 mots" => ". Son empan visuel s'étend sur 2 mots, témoignant d'une bonne capacité de mémoire de travail visuelle",
            "3 mots" => ". Son empan visuel s'étend sur 3 mots, reflétant une excellente capacité de mémoire de travail visuelle",
            _ => $". Son empan visuel est de type {cleanEmpan.ToLower()}"
        };
        narrative.Append(empanTexte);
    }
    
    narrative.AppendLine(".");
    narrative.AppendLine();

    // Comportements durant l'épreuve
    var behaviors = new List<string>();
    if (testData.EcritSurMemeLigne) behaviors.Add($"{pronoun} écrit tout sur la même ligne");
    if (testData.TresGrandeMarge) behaviors.Add($"{pronoun} laisse une très grande marge à gauche");
    if (testData.NombreuxAllersRetours) behaviors.Add($"{pronoun} effectue de nombreux allers-retours visuels entre le modèle et sa copie");
    if (testData.NeRegardePasEcriture) behaviors.Add($"{pronoun} ne regarde pas ce qu'{pronoun} écrit");
    if (testData.VerbaliseEcriture) behaviors.Add($"{pronoun} verbalise pendant l'écriture");
    if (testData.SautMot) behaviors.Add("des sauts de mots sont observés");
    if (testData.SautLigne) behaviors.Add("des sauts de lignes sont observés");

    // The lost-place and slow-recovery remarks are written only inside this block, so they appear
    // only when at least one behaviour flag is set.
    if (behaviors.Count > 0)
    {
        narrative.Append("Sur le plan comportemental, plusieurs éléments significatifs ont été notés : ");
        if (behaviors.Count == 1)
        {
            narrative.Append(behaviors[0]);
        }
        else
        {
            // This loop puts a comma before the final "et": three behaviours give "a, b, et c",
            // unlike FormatListWithCommasAndFinalEt.
            for (int i = 0; i < behaviors.Count - 1; i++)
            {
                narrative.Append(behaviors[i]);
                narrative.Append(", ");
            }
            narrative.Append($"et {behaviors[behaviors.Count - 1]}");
        }
        narrative.Append(".");

        // A positive count gives the lost-place sentence, with the slow-recovery clause when set;
        // with no count, the slow-recovery flag alone gives a separate sentence about keeping
        // place in the text.
        if (testData.PerduXFois > 0)
        {
            var perduText = isFemale ? "s'est perdue" : "s'est perdu";
            var foisText = testData.PerduXFois == 1 ? "une fois" : $"{testData.PerduXFois} fois";
            narrative.Append($" {pronounCapitalized} {perduText} {foisText} durant la tâche");
            if (testData.LongTempsSeReprendre)
                narrative.Append(" et a mis beaucoup de temps à se reprendre");
            narrative.Append(".");
        }
        else if (testData.LongTempsSeReprendre)
        {
            narrative.Append($" {pronounCapitalized} a présenté des difficultés à maintenir sa place dans le texte.");
        }

        narrative.AppendLine();
        narrative.AppendLine();
    }

    // Analyse des fautes de copie
    var fauteNarrative = new List<string>();
    // Counters are pluralised one by one; 3 forgotten letters give "3 oublis de lettres".
    if (testData.AccentsNonFaits > 0) 
        fauteNarrative.Add(testData.AccentsNonFaits == 1 ? "1 accent non fait" : $"{testData.AccentsNonFaits} accents non faits");
    if (testData.OublisLettres > 0) 
        fauteNarrative.Add(testData.OublisLettres == 1 ? "1 oubli de lettre" : $"{testData.OublisLettres} oublis de lettres");
    if (testData.OublisPonctuation > 0)
        fauteNarrative.Add(testData.OublisPonctuation == 1 ? "1 oubli de ponctuation" : $"{testData.OublisPonctuation} oublis de ponctuation");
    if (testData.OublisMajuscule > 0)
        fauteNarrative.Add(testData.OublisMajuscule == 1 ? "1 oubli de majuscule" : $"{testData.OublisMajuscule} oublis de majuscules");
    if (testData.OublisMots > 0)
        fauteNarrative.Add(testData.OublisMots == 1 ? "1 oubli de mot" : $"{testData.OublisMots} oublis de mots");
    if (testData.TransformeMots > 0)
        fauteNarrative.Add(testData.TransformeMots == 1 ? "1 mot transformé" : $"{testData.TransformeMots} mots transformés");
    if (testData.RepetitionMots > 0)
        fauteNarrative.Add(testData.RepetitionMots == 1 ? "1 répétition de mot" : $"{testData.RepetitionMots} répétitions de mots");
    if (testData.InverseLettres > 0)
        fauteNarrative.Add(testData.InverseLettres == 1 ? "1 inversion de lettre" : $"{testData.InverseLettres} inversions de lettres");

    if (fauteNarrative.Count > 0)
    {
        narrative.Append("En ce qui concerne les fautes de copie, on observe : ");
        narrative.Append(string.Join(", ", fauteNarrative));
        narrative.Append(". ");

        // Interprétation des erreurs
        bool erreursAttentionMemoire = testData.OublisLettres > 2 || testData.OublisMots > 1 || testData.SautMot || testData.SautLigne;
        bool erreursRepresentationOrthographique = testData.TransformeMots > 1 || testData.InverseLettres > 1;
        bool erreursTraitementDetails = testData.AccentsNonFaits > 3 || testData.OublisPonctuation > 2 || testData.OublisMajuscule > 2;

        var erreursInterpretation = new List<string>();
        if (erreursAttentionMemoire) erreursInterpretation.Add("des difficultés d'attention visuelle et/ou de mémoire de travail");
        if (erreursRepresentationOrthographique) erreursInterpretation.Add("des fragilités sur le plan de la représentation orthographique des mots");
        if (erreursTraitementDetails) erreursInterpretation.Add("des difficultés dans le traitement des détails visuels (accents, ponctuation, majuscules)");

        if (erreursInterpretation.Count > 0)
        {
            narrative.Append($"Ces erreurs suggèrent ");
            narrative.Append(string.Join(" et ", erreursInterpretation));
            narrative.Append(".");
        }

        narrative.AppendLine();
        narrative.AppendLine();
    }

    // Notes complémentaires
    if (!string.IsNullOrWhiteSpace(testData.NotesComplementaires))
    {
        narrative.AppendLine($"Notes complémentaires : {testData.NotesComplementaires}");
    }

    // TrimEnd removes the line breaks left by the last block, so the Word paragraph does not end
    // in empty lines.
    return narrative.ToString().TrimEnd();
}

/// <summary>
/// Builds one paragraph: overall quality with its total D.S, up to three weak and three strong
/// criteria, the speed result, and a remark linking quality and speed. Unlike the observations
/// narrative, it names the patient by first and last name.
/// </summary>
private string GenerateBHKConclusion(Models.Tests.BhkTestData testData, Patient? patient)
{
    var conclusion = new StringBuilder();
    // A null patient gives "L'enfant"; a patient with a null name part just leaves that part empty
    // in the interpolation.
    var patientName = patient != null ? $"{patient.FirstName} {patient.LastName}" : "L'enfant";
    var pronoun = testData.Gender == Core.Gender.Female ? "elle" : "il";

    // Synthèse des résultats
    var totalDS = testData.Total_DS;
    var totalDSStr = totalDS.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    conclusion.Append($"En conclusion, {patientName} présente une qualité d'écriture {testData.QualiteInterpretation} ");
    conclusion.Append($"(D.S Total : {totalDSStr})");

    // Analyse des critères les plus impactants
    var criteresAnalyse = new List<(string Nom, double DS)>();

    // The criteria list repeats the table's version split with shorter names, which are lowercased
    // when listed.
    if (testData.Version == "Enfants")
    {
        criteresAnalyse.Add(("Écriture grande", testData.Critere1_DS));
        criteresAnalyse.Add(("Inclinaison de la marge", testData.Critere2_DS));
        criteresAnalyse.Add(("Lignes non planes", testData.Critere3_DS));
        criteresAnalyse.Add(("Mots serrés", testData.Critere4_DS));
        criteresAnalyse.Add(("Écriture chaotique", testData.Critere5_DS));
        criteresAnalyse.Add(("Liens interrompus", testData.Critere6_DS));
        criteresAnalyse.Add(("Télescopages", testData.Critere7_DS));
        criteresAnalyse.Add(("Variation hauteur lettres", testData.Critere8_DS));
        criteresAnalyse.Add(("Hauteur relative incorrecte", testData.Critere9_DS));
        criteresAnalyse.Add(("Distortion de lettres", testData.Critere10_DS));
        criteresAnalyse.Add(("Lettres ambiguës", testData.Critere11_DS));
        criteresAnalyse.Add(("Lettres retouchées", testData.Critere12_DS));
        criteresAnalyse.Add(("Hésitations et tremblements", testData.Critere13_DS));
    }
    else
    {
        criteresAnalyse.Add(("Variation hauteur lettres troncs", testData.CritereA_DS));
        criteresAnalyse.Add(("Hauteur relative lettres", testData.CritereB_DS));
        criteresAnalyse.Add(("Télescopage", testData.CritereC_DS));
        criteresAnalyse.Add(("Lettre ambiguë", testData.CritereD_DS));
        criteresAnalyse.Add(("Majuscule à l'intérieur des mots", testData.CritereE_DS));
        criteresAnalyse.Add(("Parallélisme des lignes", testData.CritereF_DS));
        criteresAnalyse.Add(("Stabilité des mots", testData.CritereG_DS));
        criteresAnalyse.Add(("Stabilité des \"a\"", testData.CritereH_DS));
        criteresAnalyse.Add(("Stabilité des \"t\"", testData.CritereI_DS));
    }

    // Points forts (D.S positif)
    var pointsForts = criteresAnalyse.Where(c => c.DS > 0.5).OrderByDescending(c => c.DS).Take(3).ToList();
    // Points les plus faibles (D.S négatif)
    var pointsFaibles = criteresAnalyse.Where(c => c.DS < -1.3).OrderBy(c => c.DS).Take(3).ToList();

    // Weaknesses are criteria below -1.3, most negative first; strengths are above 0.5, highest
    // first; each list is capped at three. For D.S values -2.1, -1.5, -0.8 and 0.7, the weaknesses
    // are the first two and the only strength is the last, while -0.8 is not mentioned.
    if (pointsFaibles.Count > 0)
    {
        conclusion.Append($", avec des difficultés particulièrement marquées concernant ");
        if (pointsFaibles.Count == 1)
        {
            conclusion.Append($"{pointsFaibles[0].Nom.ToLower()}");
        }
        else if (pointsFaibles.Count == 2)
        {
            conclusion.Append($"{pointsFaibles[0].Nom.ToLower()} et {pointsFaibles[1].Nom.ToLower()}");
        }
        else
        {
            conclusion.Append($"{pointsFaibles[0].Nom.ToLower()}, {pointsFaibles[1].Nom.ToLower()} et {pointsFaibles[2].Nom.ToLower()}");
        }
    }

    if (pointsForts.Count > 0)
    {
        if (pointsFaibles.Count > 0)
        {
            conclusion.Append(". À l'inverse, ");
        }
        else
        {
            conclusion.Append(". ");
        }
        // After ". À l'inverse, " the pronoun stays lower case; when there are no weaknesses it
        // follows ". " and is capitalised, giving "Il montre …".
        conclusion.Append($"{(pointsFaibles.Count > 0 ? pronoun : pronoun.Substring(0, 1).ToUpper() + pronoun.Substring(1))} montre des points forts sur ");
        if (pointsForts.Count == 1)
        {
            conclusion.Append($"{pointsForts[0].Nom.ToLower()}");
        }
        else if (pointsForts.Count == 2)
        {
            conclusion.Append($"{pointsForts[0].Nom.ToLower()} et {pointsForts[1].Nom.ToLower()}");
        }
        else
        {
            conclusion.Append($"{pointsForts[0].Nom.ToLower()}, {pointsForts[1].Nom.ToLower()} et {pointsForts[2].Nom.ToLower()}");
        }
    }

    // When there are neither weaknesses nor strengths, the first sentence ends right after the
    // total D.S in parentheses.
    conclusion.Append(". ");

    // Analyse de la vitesse
    var vitesseDS = testData.Vitesse_DS;
    var vitesseDSStr = vitesseDS.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    var mpmStr = testData.MotsParMinute.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
    conclusion.Append($"La vitesse d'écriture est {testData.VitesseInterpretation} ");
    conclusion.Append($"({mpmStr} mots par minute, D.S Vitesse : {vitesseDSStr})");

    // Corrélation qualité-vitesse
    // Convention : D.S négatif = hors moyenne, D.S positif = au-dessus de la moyenne
    var qualiteProblematique = testData.Total_DS < -1.3; 
    var vitesseLente = testData.Vitesse_DS < -1.3;
    var vitesseRapide = testData.Vitesse_DS > 1.3;

    // Only three combinations add a clause: poor quality with slow speed, poor quality with fast
    // speed, or acceptable quality with slow speed. Acceptable quality with fast speed, or poor
    // quality with average speed, adds nothing before the final period.
    if (qualiteProblematique && vitesseLente)
    {
        conclusion.Append(", ce qui est cohérent avec les difficultés observées sur le plan qualitatif");
    }
    else if (qualiteProblematique && vitesseRapide)
    {
        conclusion.Append(", ce qui suggère une vitesse d'exécution privilégiée au détriment de la qualité");
    }
    else if (!qualiteProblematique && vitesseLente)
    {
        conclusion.Append(", indiquant une stratégie privilégiant la précision au détriment de la rapidité");
    }

    conclusion.Append(".");

    return conclusion.ToString();
}

/// <summary>
/// Places the practitioner header in a centered, borderless 1×2 table: each non-empty line goes
/// into the left cell as its own left-aligned paragraph, and the right cell is left empty. An empty
/// paragraph after the table separates it from the title.
/// </summary>
private void AddPractitionerHeader(WordDocument document)
{
    // Génération des données du praticien
    var practitionerHeader = _practitionerNarrativeService.GeneratePractitionerHeader();

    // Création du tableau 1x2
    var table = document.AddTable(1, 2, WordTableStyle.TableGrid);
    
    table.Alignment = TableRowAlignmentValues.Center;
    // Widths are in dxa, twentieths of a point: 10772 dxa is 538.6 pt. The two cells below take
    // 5386 each, exactly half.
    table.Width = 10772;
    table.WidthType = TableWidthUnitValues.Dxa;

    // Borders are stripped after the table is created with the TableGrid style; the explicit
    // "none" borders in the table's own properties take precedence over the style's grid lines.
    RemoveTableBorders(table);

    // page width - 2*margin / 2
    table.Rows[0].Cells[0].Width = 5386;
    // Cell widths are set with the same unit as the table width, so the two halves add up to the
    // full width.
    table.Rows[0].Cells[0].WidthType = TableWidthUnitValues.Dxa;
    table.Rows[0].Cells[1].Width = 5386;
    table.Rows[0].Cells[1].WidthType = TableWidthUnitValues.Dxa;

    // Remplissage cellule gauche (1ere ligne à gauche, ensuite en retrait)
    var lines = practitionerHeader.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    // An empty or whitespace-only header leaves the left cell with its default empty paragraph.
    if (lines.Length > 0)
    {
        table.Rows[0].Cells[0].Paragraphs[0].Text = lines[0];
        table.Rows[0].Cells[0].Paragraphs[0].ParagraphAlignment = JustificationValues.Left;
        
        for (int i = 1; i < lines.Length; i++)
        {
            var paragraph = table.Rows[0].Cells[0].AddParagraph(lines[i]);
            paragraph.ParagraphAlignment = JustificationValues.Left;
        }
    }

    table.Rows[0].Cells[1].Paragraphs[0].Text = string.Empty;
    
    // Ligne vide de séparation
    document.AddParagraph();
}

/// <summary>
/// A 1×1 TableGrid table gives the title a visible frame, since its borders are not removed. It is
/// centered and has the same 10772 dxa width as the header, so the two line up.
/// </summary>
private void AddBorderedTitle(WordDocument document, string titleText)
{
    // Tableau pour créer un cadre autour du titre
    // Création du tableau 1x1 (titre centré)
    var titleTable = document.AddTable(1, 1, WordTableStyle.TableGrid);

    // Same alignment and width as the practitioner header table above.
    titleTable.Alignment = TableRowAlignmentValues.Center;
    titleTable.Width = 10772;
    titleTable.WidthType = TableWidthUnitValues.Dxa;
    
    var titleCell = titleTable.Rows[0].Cells[0];
    titleCell.Paragraphs[0].Text = titleText;
    titleCell.Paragraphs[0].Bold = true;
    titleCell.Paragraphs[0].FontSize = 18;
    titleCell.Paragraphs[0].ParagraphAlignment = JustificationValues.Center;
    
    // Ligne vide après le cadre
    document.AddParagraph();
}

/// <summary>
/// Splits the generated patient text into blocks on "\n\n", then into lines. A block whose first
/// line ends with ":" and whose other lines all start with two spaces becomes a bold title plus a
/// bulleted list; any other block becomes one paragraph per line followed by a blank paragraph. An
/// empty or whitespace-only narrative writes a single notice instead.
/// </summary>
private async Task AddNarrativePatientSectionAsync(WordDocument document, Guid patientId)
{
    _logger.LogInformation("📝 Génération section narrative pour patient {PatientId}", patientId);
    // Génération de la section patient complète
    var fullNarrative = await _patientNarrativeService.GenerateFullPatientSectionAsync(patientId);
    
    // A blank result is logged as a warning and replaced by a notice, so the document still has a
    // patient section.
    if (string.IsNullOrWhiteSpace(fullNarrative))
    {
        _logger.LogWarning("⚠️ Aucune donnée narrative disponible pour patient {PatientId}", patientId);
        document.AddParagraph("Informations patient non disponibles.");
        return;
    }
    
    // Nettoyage du texte généré (suppression des sauts de ligne screen reader)
    var paragraphs = fullNarrative.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
    
    // Block order is preserved, so the sections appear in the order produced by the patient
    // narrative service.
    foreach (var paragraph in paragraphs)
    {
        var lines = paragraph.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // For example "Identité :\n  Nom : X\n  Âge : 8 ans" becomes a bold "Identité :" and two
        // bullets; if one indented line lacks the two leading spaces, the whole block falls back
        // to plain paragraphs.
        if (lines.Length > 0)
        {
            // Titre de bloc (première ligne) - détection des titres de section
            if (lines.Length > 1 && lines[0].EndsWith(":") && lines.Skip(1).All(l => l.StartsWith("  ")))
            {
                // Titre de section (Identité, Contexte, etc.)
                var titleParagraph = document.AddParagraph(lines[0]);
                titleParagraph.Bold = true;
                
                // Liste à puces pour les éléments indentés
                var list = document.AddList(WordListStyle.Bulleted);
                for (int i = 1; i < lines.Length; i++)
                {
                    // TrimStart removes the indentation that marked the line as a list item; every
                    // item is at list level 0. Bulleted blocks get no blank paragraph after them.
                    list.AddItem(lines[i].TrimStart(), 0);
                }
            }
            else
            {
                // Paragraphe normal ou item simple
                document.AddParagraph(lines[0]);
                
                // Lignes suivantes
                for (int i = 1; i < lines.Length; i++)
                {
                    document.AddParagraph(lines[i]);
                }
                
                // Ligne vide après chaque section
                document.AddParagraph();
            }
        }
    }
    
    _logger.LogInformation("✅ Section narrative générée avec succès");
}

/// <summary>
/// Extrait le résumé de l'analyse générée (notes cliniques)
/// </summary>
private string ExtractAnalysisSummary(string generatedAnalysis)
{
    // Returns everything from the first line that trims to exactly "NOTES CLINIQUES :" to the end,
    // the marker line included. Lines before it are dropped, and without the marker the result is
    // empty.
    if (string.IsNullOrWhiteSpace(generatedAnalysis))
        return string.Empty;

    var result = new StringBuilder();
    var lines = generatedAnalysis.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    bool inClinicalSection = false;
    
    foreach (var line in lines)
    {
        // The comparison is exact after trimming, so a different spacing or letter case does not
        // start the section.
        if (line.Trim() == "NOTES CLINIQUES :")
        {
            inClinicalSection = true;
            result.AppendLine(line);
        }
        else if (inClinicalSection)
        {
            result.AppendLine(line);
        }
    }

    // Blank lines were already removed by the split, and TrimEnd drops the last line break.
    return result.ToString().TrimEnd();
}

/// <summary>
/// Reaches the OfficeIMO table's private "_table" field by reflection to get the underlying OpenXML
/// table, then replaces any table-level borders with explicit "none" borders on all six edges. If
/// the field or table cannot be obtained, it logs a warning and leaves the borders as they are;
/// exceptions are logged and not rethrown.
/// </summary>
private void RemoveTableBorders(WordTable table)
{
    try
    {
        // Accès au champ privé _table via réflexion
        var tableField = typeof(WordTable).GetField("_table", 
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        
        if (tableField == null)
        {
            _logger.LogWarning("⚠️ Impossible d'accéder au champ _table de WordTable");
            return;
        }
            
        // The `as` cast gives null rather than throwing if the field holds another type, which is
        // handled just below.
        var openXmlTable = tableField.GetValue(table) as DocumentFormat.OpenXml.Wordprocessing.Table;
        if (openXmlTable == null)
        {
            _logger.LogWarning("⚠️ Impossible de récupérer la table OpenXML");
            return;
        }

        var tblPr = openXmlTable.GetFirstChild<TableProperties>();
        if (tblPr == null)
        {
            tblPr = new TableProperties();
            // PrependChild puts the new table properties first, because the WordprocessingML
            // schema requires tblPr to be the first child of a table.
            openXmlTable.PrependChild(tblPr);
        }

        var tableBorders = new TableBorders(
            new TopBorder { Val = BorderValues.None },
            new LeftBorder { Val = BorderValues.None },
            new BottomBorder { Val = BorderValues.None },
            new RightBorder { Val = BorderValues.None },
            new InsideHorizontalBorder { Val = BorderValues.None },
            new InsideVerticalBorder { Val = BorderValues.None }
        );

        var existingBorders = tblPr.GetFirstChild<TableBorders>();
        if (existingBorders != null)
        {
            // The old border set is removed first so the table never holds two TableBorders
            // elements.
            existingBorders.Remove();
        }
            
        tblPr.AppendChild(tableBorders);
        _logger.LogDebug("✅ Bordures du tableau supprimées");
    }
    catch (Exception ex)
    {
        _logger.LogError(ex, "❌ Erreur lors de la suppression des bordures du tableau");
    }
}

/// <summary>
/// Reaches the OfficeIMO paragraph's private "_paragraph" field by reflection and adds a KeepNext
/// element to its properties, so Word keeps the paragraph on the same page as the next one. Calling
/// it twice adds only one KeepNext. Failures are logged and the paragraph keeps its normal layout.
/// </summary>
private void SetKeepWithNext(WordParagraph paragraph)
{
    try
    {
        // Accès au champ privé _paragraph via réflexion
        var paragraphField = typeof(WordParagraph).GetField("_paragraph", 
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        
        if (paragraphField == null)
        {
            _logger.LogWarning("⚠️ Impossible d'accéder au champ _paragraph de WordParagraph");
            return;
        }
            
        // A null result or another type leads to a warning and an early return.
        var openXmlParagraph = paragraphField.GetValue(paragraph) as DocumentFormat.OpenXml.Wordprocessing.Paragraph;
        if (openXmlParagraph == null)
        {
            _logger.LogWarning("⚠️ Impossible de récupérer le paragraphe OpenXML");
            return;
        }

        var pPr = openXmlParagraph.ParagraphProperties;
        if (pPr == null)
        {
            pPr = new ParagraphProperties();
            // Paragraph properties must be the first child of a paragraph, so a newly created one
            // is prepended rather than appended.
            openXmlParagraph.PrependChild(pPr);
        }

        // The check avoids adding a second KeepNext to a paragraph that already has one.
        if (pPr.GetFirstChild<KeepNext>() == null)
        {
            pPr.AppendChild(new KeepNext());
        }
    }
    catch (Exception ex)
    {
        _logger.LogError(ex, "❌ Erreur lors de l'application de KeepNext");
    }
}



// Méthodes utilitaires
private int CalculateAge(DateTime birthDate)
{
    // Computes age in whole years from today's date. The year difference is reduced by one when
    // this year's birthday is still ahead: born in year Y with today in Y + 10 but before the
    // birthday gives 10 - 1 = 9.
    var today = DateTime.Today;
    var age = today.Year - birthDate.Year;
    // AddYears on today's date handles leap-day birthdays, since adding years to February 29 lands
    // on February 28 in common years.
    if (birthDate.Date > today.AddYears(-age)) age--;
    return age;
}

/// <summary>
/// Male and Female get French labels; any other value reads "Non spécifié".
/// </summary>
private string GetGenderDisplay(Core.Gender gender)
{
    return gender switch
    {
        Core.Gender.Male => "Masculin",
        Core.Gender.Female => "Féminin",
        _ => "Non spécifié"
    };
}

/// <summary>
/// Draft and Completed get French labels; any other status falls back to the enum member name.
/// </summary>
private string GetStatusDisplay(Core.AssessmentStatus status)
{
    return status switch
    {
        Core.AssessmentStatus.Draft => "Brouillon",
        Core.AssessmentStatus.Completed => "Complété",
        _ => status.ToString()
    };
}

/// <summary>
/// Formate une liste d'éléments avec virgules et "et" pour l'énumération finale
/// Exemple: ["A", "B", "C"] → "A, B et C"
/// </summary>
private string FormatListWithCommasAndFinalEt(List<string> items)
{
    // Zero items give an empty string, one gives the item, two give "a et b", and three or more
    // give "a, b et c", with no comma before "et".
    if (items.Count == 0) return string.Empty;
    if (items.Count == 1) return items[0];
    if (items.Count == 2) return $"{items[0]} et {items[1]}";
    
    // Take(Count - 1) takes all but the last item, which is then added after " et ".
    return string.Join(", ", items.Take(items.Count - 1)) + " et " + items[items.Count - 1];
}

/// <summary>
/// Formate les corrections en narrative
/// </summary>
private string FormatCorrectionsNarrative(bool effaceMot, bool effacePhrase, bool fleches, bool souris)
{
    // Builds at most two phrases: one for erasing (word, sentence or both) and one for
    // repositioning (arrows, mouse or both), then joins them with " et ". All four flags false
    // give an empty string, which the callers treat as nothing to report.
    var corrections = new List<string>();
    
    if (effaceMot && effacePhrase)
        corrections.Add("efface tout le mot ainsi que toute la phrase");
    else if (effaceMot)
        corrections.Add("efface tout le mot");
    else if (effacePhrase)
        corrections.Add("efface toute la phrase");
        
    if (fleches && souris)
        corrections.Add("utilise les flèches directionnelles avec la souris pour se repositionner");
    else if (fleches)
        corrections.Add("utilise les flèches directionnelles");
    else if (souris)
        corrections.Add("utilise la souris pour se repositionner");
        
    return FormatListWithCommasAndFinalEt(corrections);
}

/// <summary>
/// Formate la description de l'empan visuel pour Word (avec majuscule)
/// Exemple: "lettre à lettre" -> "Il écrit lettre à lettre et fait donc beaucoup d'allers-retours visuels entre le texte et sa copie"
/// </summary>
private string FormatEmpanVisuelDescription(string empanVisuel)
{
    // Matching is case-insensitive through ToLower. Each known label maps to a full sentence
    // starting with "Il", and any other value gives "Son empan visuel était de type x". Callers
    // lowercase the result when it continues a sentence.
    return empanVisuel.ToLower() switch
    {
        "lettre à lettre" => "Il écrit lettre à lettre et fait donc beaucoup d'allers-retours visuels entre le texte et sa copie",
        "par groupe de 2 lettres" => "Il écrit par groupe de 2 lettres et fait donc beaucoup d'allers-retours visuels entre le texte et sa copie",
        "par groupe de 3 lettres" => "Il écrit par groupe de 3 lettres et fait donc beaucoup d'allers-retours visuels entre le texte et sa copie",
        "mot à mot" => "Il écrit mot à mot, reflétant une stratégie de copie par unités de sens",
        "par groupes de 2 mots" => "Il écrit par groupes de 2 mots, témoignant d'une bonne capacité de mémoire de travail visuelle",
        "par groupes de 3 mots" => "Il écrit par groupes de 3 mots, reflétant une excellente capacité de mémoire de travail visuelle",
        _ => $"Son empan visuel était de type {empanVisuel.ToLower()}"
    };
}

/// <summary>
/// Nettoie les valeurs ComboBox qui peuvent être mal converties
/// </summary>
private string CleanComboBoxValue(string value)
{
    // Rejects blank values and strings that contain "ComboBoxItem" or "Avalonia.Controls",
    // returning an empty string and logging a warning, blank input included. Any other value is
    // returned unchanged, without trimming.
    if (string.IsNullOrWhiteSpace(value) || 
        value.Contains("ComboBoxItem") || 
        value.Contains("Avalonia.Controls"))
    {
        _logger.LogWarning("⚠️ Valeur ComboBox invalide détectée lors de l'export : '{Value}', ignorée", value);
        return string.Empty;
    }
    return value;
}

/// <summary>
/// Génère le contenu spécifique pour le BHK Barrage des H
/// </summary>
private async Task AddBarrageDesHSpecificContentAsync(WordDocument document, TestResult testResult, Guid patientId)
{
    // Writes the Barrage des H block: intro text, a three-row table for the score and the elapsed
    // time with coloured D.S cells, then observations and notes only when they have text. Errors
    // are logged and replaced by an error paragraph.
    try
    {
        var testData = System.Text.Json.JsonSerializer.Deserialize<Models.Tests.BarrageDesHTestData>(testResult.TestData);
        
        if (testData == null)
        {
            document.AddParagraph("Données Barrage des H non disponibles.");
            return;
        }

        await _patientService.GetByIdAsync(patientId);

        // SECTION "Barrage des H" - SOUS-TITRE
        var heading = document.AddParagraph("Barrage des H");
        heading.Bold = true;
        heading.FontSize = 14;

        document.AddParagraph();
        
        var firstparagraph = document.AddParagraph("Le test Barrage des H évalue la stratégie d'exploration visuelle. Le patient doit barrer toutes les lettres \"H\" (34 au total) dans une grille de lettres, en un maximum de 3 minutes.");
        var paragraph = document.AddParagraph("Deux mesures sont analysées : le nombre de H barrés (précision/exactitude) et le temps écoulé (rapidité). Les notes D.S (Déviation Standard) permettent de situer la performance de l'enfant par rapport aux normes de sa classe. Une note D.S entre -1,3 et +1,3 est considérée comme dans la moyenne.");
        
        SetKeepWithNext(firstparagraph);
        SetKeepWithNext(paragraph);

        document.AddParagraph();

        // TABLEAU MÉTRIQUES STANDARDISÉES
        var metricsTable = document.AddTable(3, 4, WordTableStyle.TableGrid);
        
        // Headers
        metricsTable.Rows[0].Cells[0].Paragraphs[0].Text = "Métrique";
        metricsTable.Rows[0].Cells[0].Paragraphs[0].Bold = true;
        metricsTable.Rows[0].Cells[1].Paragraphs[0].Text = "Valeur";
        metricsTable.Rows[0].Cells[1].Paragraphs[0].Bold = true;
        metricsTable.Rows[0].Cells[2].Paragraphs[0].Text = "D.S.";
        metricsTable.Rows[0].Cells[2].Paragraphs[0].Bold = true;
        metricsTable.Rows[0].Cells[3].Paragraphs[0].Text = "Interprétation";
        metricsTable.Rows[0].Cells[3].Paragraphs[0].Bold = true;

        // Ligne Score (H barrés)
        metricsTable.Rows[1].Cells[0].Paragraphs[0].Text = "Score (H barrés)";
        // The total of 34 is fixed text. The percentage uses the current culture, so 30 hits with
        // a stored 88.235… show as "30/34 (88,24%)" under a French culture.
        metricsTable.Rows[1].Cells[1].Paragraphs[0].Text = $"{testData.NombreHBarres}/34 ({testData.PercentageCorrect:F2}%)";
        AddColoredDSCell(metricsTable.Rows[1].Cells[2], testData.DSScore);
        metricsTable.Rows[1].Cells[3].Paragraphs[0].Text = testData.InterpretationScore;

        // Ligne Temps
        metricsTable.Rows[2].Cells[0].Paragraphs[0].Text = "Temps écoulé";
        metricsTable.Rows[2].Cells[1].Paragraphs[0].Text = $"{testData.DureeSecondes}s";
        AddColoredDSCell(metricsTable.Rows[2].Cells[2], testData.DSTemps);
        metricsTable.Rows[2].Cells[3].Paragraphs[0].Text = testData.InterpretationTemps;

        document.AddParagraph();

        // OBSERVATIONS NARRATIVES
        var observationsText = GenerateBarrageDesHObservationsNarrative(testData);
        // Unlike the other builders, the observations heading is written only when the narrative
        // is non-empty, so it never stands alone.
        if (!string.IsNullOrWhiteSpace(observationsText))
        {
            document.AddParagraph("Observations cliniques :").Bold = true;
            document.AddParagraph(observationsText);
            document.AddParagraph();
        }

        // NOTES COMPLÉMENTAIRES
        if (!string.IsNullOrWhiteSpace(testData.NotesComplementaires))
        {
            document.AddParagraph("Notes complémentaires :").Bold = true;
            document.AddParagraph(testData.NotesComplementaires);
            document.AddParagraph();
        }
    }
    catch (Exception ex)
    {
        _logger.LogError(ex, "❌ Erreur désérialisation données Barrage des H");
        document.AddParagraph("Erreur lors du chargement des données Barrage des H.");
    }
}

/// <summary>
/// Génère les observations narratives pour Barrage des H
/// </summary>
private string GenerateBarrageDesHObservationsNarrative(Models.Tests.BarrageDesHTestData testData)
{
    // Collects up to three sentences (start position, visual strategy, error type) and joins them
    // with ". ". Any count below 34 counts as forgotten H, and the false-positive flag adds the
    // other error; with neither, no error sentence is added.
    var observations = new List<string>();

    // Position pointage pour pointage
    if (testData.PremierPointage != Core.Position3x3.Unknown)
    {
        // A start position of Unknown is skipped entirely rather than written as "position
        // inconnue".
        var positionName = GetPosition3x3DisplayName(testData.PremierPointage);
        observations.Add($"Le patient a démarré le barrage en {positionName}");
    }

    // Stratégie visuelle (identique à EVIC)
    if (!string.IsNullOrWhiteSpace(testData.StrategieVisuelle))
    {
        var strategie = testData.StrategieVisuelle.ToLower();
        if (testData.ChangementStrategie && !string.IsNullOrWhiteSpace(testData.StrategieApresChangement))
        {
            // The change is mentioned only when the change flag is set and the later strategy has
            // text; otherwise only the first strategy is reported.
            var strategieApres = testData.StrategieApresChangement.ToLower();
            observations.Add($"Le patient a adopté une stratégie {strategie}, puis a changé vers une stratégie {strategieApres}");
        }
        else
        {
            observations.Add($"Le patient a adopté une stratégie {strategie}");
        }
    }

    // Observations sur les erreurs
    bool aOublie = testData.NombreHBarres < 34;
    bool aFauxPositifs = testData.ErreurAutresLettresBarre;
    
    // The two error conditions combine into one of three sentences, so a single sentence covers
    // both when both apply.
    if (aOublie && aFauxPositifs)
    {
        observations.Add("Des H ont été oubliés et des autres lettres étaient barrées (faux positifs)");
    }
    else if (aOublie)
    {
        observations.Add("Des H ont été oubliés");
    }
    else if (aFauxPositifs)
    {
        observations.Add("Des autres lettres étaient barrées (faux positifs)");
    }

    // Construction du paragraphe final
    if (observations.Count == 0)
    {
        return string.Empty;
    }

    // For example, start TopLeft, no strategy, and 32 H crossed give "Le patient a démarré le
    // barrage en coin supérieur gauche. Des H ont été oubliés."
    return string.Join(". ", observations) + ".";
}

/// <summary>
/// Convertit Position3x3 en nom d'affichage
/// </summary>
private string GetPosition3x3DisplayName(Core.Position3x3 position)
{
    // Maps each of the nine grid cells to a French phrase; Unknown or any other value reads
    // "position inconnue".
    return position switch
    {
        Core.Position3x3.TopLeft => "coin supérieur gauche",
        Core.Position3x3.TopCenter => "milieu haut",
        Core.Position3x3.TopRight => "coin supérieur droit",
        Core.Position3x3.MiddleLeft => "milieu gauche",
        Core.Position3x3.Center => "centre",
        Core.Position3x3.MiddleRight => "milieu droit",
        Core.Position3x3.BottomLeft => "coin inférieur gauche",
        Core.Position3x3.BottomCenter => "milieu bas",
        Core.Position3x3.BottomRight => "coin inférieur droit",
        _ => "position inconnue"
    };
}

/// <summary>
/// Génère le contenu spécifique pour MAN.OS
/// </summary>
private async Task AddManosSpecificContentAsync(WordDocument document, TestResult testResult, Guid patientId)
{
    // Writes the MAN.OS block: intro, a table of exercises that have a result other than
    // NonEvalue, detailed observation lines for exercises with at least one ticked item, and
    // notes. A null exercise list throws and ends in the error paragraph.
    try
    {
        var testData = System.Text.Json.JsonSerializer.Deserialize<Models.Tests.ManosTestData>(testResult.TestData);

        if (testData == null)
        {
            document.AddParagraph("Données MAN.OS non disponibles.");
            return;
        }

        await _patientService.GetByIdAsync(patientId);

        // TITRE SECTION
        var heading = document.AddParagraph("MAN.OS - Manipulation des Outils Scolaires");
        heading.Bold = true;
        heading.FontSize = 14;
        document.AddParagraph();

        var intro = document.AddParagraph("Le test MAN.OS évalue la capacité de l'enfant à manipuler les outils scolaires courants. Plusieurs exercices sont réalisés avec différents outils (taille-crayon, gomme, règle, ciseaux, colle, équerre, compas). Pour chaque exercice, le résultat global et des observations qualitatives sont notés.");
        SetKeepWithNext(intro);
        document.AddParagraph();

        // TABLEAU RÉCAPITULATIF DES EXERCICES
        var exercicesAvecResultat = testData.Exercices.Where(e => e.Resultat != Core.ManosResultat.NonEvalue).ToList();
        // With no evaluated exercise, no table is written at all, avoiding a header-only table.
        if (exercicesAvecResultat.Count > 0)
        {
            var table = document.AddTable(exercicesAvecResultat.Count + 1, 3, WordTableStyle.TableGrid);

            // Headers
            table.Rows[0].Cells[0].Paragraphs[0].Text = "Outil";
            table.Rows[0].Cells[0].Paragraphs[0].Bold = true;
            table.Rows[0].Cells[1].Paragraphs[0].Text = "Exercice";
            table.Rows[0].Cells[1].Paragraphs[0].Bold = true;
            table.Rows[0].Cells[2].Paragraphs[0].Text = "Résultat";
            table.Rows[0].Cells[2].Paragraphs[0].Bold = true;

            // Données
            for (int i = 0; i < exercicesAvecResultat.Count; i++)
            {
                var exercice = exercicesAvecResultat[i];
                table.Rows[i + 1].Cells[0].Paragraphs[0].Text = exercice.Outil;
                table.Rows[i + 1].Cells[1].Paragraphs[0].Text = exercice.Description;
                table.Rows[i + 1].Cells[2].Paragraphs[0].Text = GetManosResultatDisplay(exercice.Resultat);
            }

            document.AddParagraph();
        }

        // NARRATIF DÉTAILLÉ PAR EXERCICE
        var exercicesAvecObservations = testData.Exercices.Where(e => e.Observations.Any(o => o.ItemsCoches.Count > 0)).ToList();
        // The "Observations détaillées :" heading is written only when at least one exercise has a
        // ticked item.
        if (exercicesAvecObservations.Count > 0)
        {
            document.AddParagraph("Observations détaillées :").Bold = true;

            foreach (var exercice in exercicesAvecObservations)
            {
                // Each returned line becomes its own paragraph; the bullet is a literal "•"
                // character and the indentation is leading spaces, not a Word list.
                var lines = GenerateManosExerciceNarrativeLines(exercice, testData.Gender);
                foreach (var line in lines)
                {
                    document.AddParagraph(line);
                }
            }

            document.AddParagraph();
        }

        // NOTES COMPLÉMENTAIRES
        if (!string.IsNullOrWhiteSpace(testData.NotesComplementaires))
        {
            document.AddParagraph("Notes complémentaires :").Bold = true;
            document.AddParagraph(testData.NotesComplementaires);
            document.AddParagraph();
        }
    }
    catch (Exception ex)
    {
        _logger.LogError(ex, "Erreur désérialisation données MAN.OS");
        document.AddParagraph("Erreur lors du chargement des données MAN.OS.");
    }
}

/// <summary>
/// Génère les lignes narratives "propres" pour un exercice MAN.OS.
/// Bullet point + paragraphes narratifs avec transitions, sans labels K/E/R ni tirets.
/// Structure :
///   • Outil - Description (Résultat) :
///     "Intro des observations k." "Intro des erreurs e."
///     "Intro des difficultés réussies r."
/// </summary>
private List<string> GenerateManosExerciceNarrativeLines(Models.Tests.ManosExerciceResult exercice, Core.Gender gender)
{
    // Returns a header line "• Outil - Description (résultat) :", then one line per observation
    // category that has ticked items, then an empty string used as a spacer. isMale is true for
    // every gender except Female.
    var lines = new List<string>();
    var isMale = gender != Core.Gender.Female;

    // The displayed result is lowercased inside the parentheses, for example "(réussite
    // partielle)".
    var resultatText = GetManosResultatDisplay(exercice.Resultat).ToLower();
    lines.Add($"• {exercice.Outil} - {exercice.Description} ({resultatText}) :");

    foreach (var obs in exercice.Observations)
    {
        if (obs.ItemsCoches.Count == 0) continue;

        // A category intro may be missing; the null case is handled below by capitalising the
        // joined fragments instead.
        var categorieIntro = Business.Manos.ManosNarrativeTemplates.GetCategoryIntro(exercice.ExerciceCode, obs.Categorie);

        // Résoudre les fragments et genrer
        var resolvedFragments = new List<string>();
        foreach (var item in obs.ItemsCoches)
        {
            var fragment = Business.Manos.ManosNarrativeTemplates.GetItemFragment(exercice.ExerciceCode, obs.Categorie, item);
            if (fragment != null)
            {
                resolvedFragments.Add(Business.Manos.ManosNarrativeTemplates.ResolveGender(fragment, isMale));
            }
            else
            {
                // An item with no template fragment is written as its own label, lowercased.
                resolvedFragments.Add(item.ToLower());
            }
        }

        if (resolvedFragments.Count == 0) continue;

        var itemsJoined = Business.Manos.ManosNarrativeTemplates.JoinFragments(resolvedFragments);

        // With an intro the line reads "   Intro fragments."; without one, the first letter of the
        // joined fragments is capitalised so the line still starts a sentence.
        if (categorieIntro != null)
        {
            var introResolved = Business.Manos.ManosNarrativeTemplates.ResolveGender(categorieIntro, isMale);
            lines.Add($"   {introResolved} {itemsJoined}.");
        }
        else
        {
            // Fallback : capitaliser le premier fragment
            var itemsCapitalized = char.ToUpper(itemsJoined[0]) + itemsJoined.Substring(1);
            lines.Add($"   {itemsCapitalized}.");
        }
    }

    // The empty string becomes an empty paragraph between exercises.
    lines.Add(""); // Ligne vide entre exercices

    return lines;
}

/// <summary>
/// NonEvalue and any unlisted value both read "Non évalué".
/// </summary>
private static string GetManosResultatDisplay(Core.ManosResultat resultat) => resultat switch
{
    Core.ManosResultat.Reussite => "Réussite",
    Core.ManosResultat.ReussitePartielle => "Réussite partielle",
    Core.ManosResultat.Echec => "Échec",
    _ => "Non évalué"
};

/// <summary>
/// Génère le contenu spécifique pour Beery Visual
/// </summary>
private async Task AddBeeryVisualSpecificContentAsync(WordDocument document, TestResult testResult, Guid patientId)
{
    // Writes the Beery Visual block: fixed description, a sentence built from the standard score,
    // raw score and age equivalent, an optional sentence on error types, and an optional
    // practitioner interpretation. Errors are logged and replaced by an error paragraph.
    try
    {
        var testData = JsonSerializer.Deserialize<Models.Tests.BeeryVisualTestData>(testResult.TestData);
        
        if (testData == null)
        {
            document.AddParagraph("Données Beery Visual non disponibles.");
            return;
        }

        var patient = await _patientService.GetByIdAsync(patientId);

        // TITRE SECTION
        var heading = document.AddParagraph("Beery Visual - Perception visuelle");
        heading.Bold = true;
        heading.FontSize = 14;
        document.AddParagraph();

        // DESCRIPTION
        var firstparagraph = document.AddParagraph("Perception visuelle du Beery : Repérage de figures identiques. La moyenne est entre 80 et 119.");
        SetKeepWithNext(firstparagraph);
        document.AddParagraph();

        // CONSTRUCTION PHRASE
        var pronoun = patient?.Gender == Core.Gender.Male ? "Il" : "Elle";
        // The pronoun is "Il" only for a Male patient; Female, any other value and a null patient
        // all get "Elle". The name falls back to "Le patient" when the patient is null.
        var patientName = patient != null ? patient.FirstName : "Le patient";
        
        // F0 rounds the standard score to a whole number (94.6 prints as 95), and the raw score is
        // shown out of 30. Interpretation and EquivalentAgeFormatted are inserted as stored.
        var phrase = $"{patientName} a un score standard de {testData.StandardScore:F0} (Note brute = {testData.RawScore}/30). {pronoun} se situe donc {testData.Interpretation} des enfants de son âge. {pronoun} a une perception visuelle équivalente à un enfant de {testData.EquivalentAgeFormatted}.";
        
        document.AddParagraph(phrase);

        // ERREURS OBSERVÉES
        var errorTypes = new List<string>();
        if (testData.ErreurOrientation) errorTypes.Add("d'orientation");
        if (testData.ErreurCompletionImage) errorTypes.Add("de complétion d'image");
        if (testData.ErreurProportion) errorTypes.Add("de proportion");
        
        // The error sentence and its spacer are added only when at least one error flag is set.
        if (errorTypes.Count > 0)
        {
            document.AddParagraph();
            
            string errorText;
            if (errorTypes.Count == 1)
            {
                errorText = errorTypes[0];
            }
            else
            {
                // Two errors give "d'orientation et de proportion", producing "Il perd des points
                // par des erreurs d'orientation et de proportion."
                errorText = string.Join(", ", errorTypes.Take(errorTypes.Count - 1)) + " et " + errorTypes.Last();
            }
            
            var errorPhrase = $"{pronoun} perd des points par des erreurs {errorText}.";
            document.AddParagraph(errorPhrase);
        }

        // INTERPRÉTATION SPÉCIFIQUE DU PRATICIEN (optionnel)
        if (!string.IsNullOrWhiteSpace(testData.InterpretationPraticien))
        {
            // The practitioner interpretation, when present, comes after the generated sentences
            // under its own bold heading.
            document.AddParagraph();
            var practitionerHeading = document.AddParagraph("Interprétation du praticien :");
            practitionerHeading.Bold = true;
            document.AddParagraph(testData.InterpretationPraticien);
        }

        document.AddParagraph();
    }
    catch (Exception ex)
    {
        _logger.LogError(ex, "Erreur désérialisation données Beery Visual");
        document.AddParagraph("Erreur lors du chargement des données Beery Visual.");
    }
}
}
