/*
 * Builds French narrative text about one patient for a report, section by section, from the
 * patient record, its anamnesis and several per-patient lists fetched through injected services.
 * Each public generator loads its own data by patient id. It returns string.Empty when the data it
 * needs is absent or when anything inside it throws, logging the error in that case. Otherwise it
 * assembles sentences using shared helpers for age, subject pronouns and school-grade labels.
 * GenerateFullPatientSectionAsync calls the ten generators one after another in a fixed order and
 * joins the non-blank results with blank lines, so the report's section order is set there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace Jalrarix.Services.Narrative
{
    /// <summary>
    /// Keeps no per-call state beyond the injected services and a fixed French culture, so one
    /// instance can serve any number of patients. Because every generator fetches its own data, a
    /// full-section build reads the patient record up to seven times and the anamnesis up to five
    /// times.
    /// </summary>
    public class PatientNarrativeService : IPatientNarrativeService
    {
        private readonly IPatientService _patientService;
        private readonly IRelationalService<Fratrie> _fratrieService;
        private readonly IRelationalService<AntecedentMedical> _antecedentMedicalService;
        private readonly IRelationalService<BilanAnterieur> _bilanAnterieurService;
        /// <summary>
        /// Serves both the past-follow-up and the current-follow-up generators, which split the
        /// same records on IsOngoing.
        /// </summary>
        private readonly IRelationalService<SuiviAnterieur> _suiviAnterieurService;
        private readonly IRelationalService<OutilScolaire> _outilScolaireService;
        private readonly ILogger<PatientNarrativeService> _logger;

        /// <summary>
        /// Culture française pour les noms de mois.
        /// </summary>
        private static readonly System.Globalization.CultureInfo FrenchCulture = new("fr-FR");

        /// <summary>
        /// Only stores the injected services and checks none of them; a missing dependency would
        /// surface later inside a generator's try block and come back as an empty section.
        /// </summary>
        public PatientNarrativeService(
            IPatientService patientService,
            IRelationalService<Fratrie> fratrieService,
            IRelationalService<AntecedentMedical> antecedentMedicalService,
            IRelationalService<BilanAnterieur> bilanAnterieurService,
            IRelationalService<SuiviAnterieur> suiviAnterieurService,
            IRelationalService<OutilScolaire> outilScolaireService,
            ILogger<PatientNarrativeService> logger)
        {
            _patientService = patientService;
            _fratrieService = fratrieService;
            _antecedentMedicalService = antecedentMedicalService;
            _bilanAnterieurService = bilanAnterieurService;
            _suiviAnterieurService = suiviAnterieurService;
            _outilScolaireService = outilScolaireService;
            _logger = logger;
        }

        /// <summary>
        /// Produces a single paragraph of up to five sentences joined by spaces: identity with age,
        /// current school, repeated grades, AESH hours and RASED support. Only the identity
        /// sentence is unconditional; each other sentence appears only when its field is filled. A
        /// patient that cannot be found is logged as a warning rather than an error, but both that
        /// case and any exception return an empty string.
        /// </summary>
        public async Task<string> GenerateIdentityAndSchoolParagraphAsync(Guid patientId)
        {
            try
            {
                var patient = await _patientService.GetByIdAsync(patientId);
                if (patient == null)
                {
                    _logger.LogWarning("Patient {PatientId} introuvable pour génération identité", patientId);
                    return string.Empty;
                }

                var paragraphs = new List<string>();

                // Phrase 1 : Identité (Prénom + sexe + âge en années et mois)
                string genderTerm = patient.Gender == Gender.Female ? "une fille" : 
                                    patient.Gender == Gender.Male ? "un garçon" : "un enfant";
                // Age is counted in completed calendar years and months up to today, giving text
                // such as "7 ans et 4 mois", or just "7 ans" when the month count is zero.
                string ageText = CalculateAgeWithMonths(patient.DateOfBirth);
                
                paragraphs.Add($"{patient.FirstName} est {genderTerm} de {ageText}.");

                // Phrase 2 : Scolarité actuelle (si renseignée)
                if (patient.SchoolGrade != SchoolGrade.None)
                {
                    // The school sentence is built piece by piece so that a blank school name or
                    // city simply drops out. With both present it reads like "Cette année, elle
                    // fréquente l'école des Tilleuls en CE2 à Nantes"; with neither, "Cette année,
                    // elle fréquente en CE2".
                    string pronoun = GetSubjectPronoun(patient.Gender);
                    string schoolGradeText = GetSchoolGradeText(patient.SchoolGrade);
                    string schoolSentence = $"Cette année, {pronoun} fréquente";
                    
                    if (!string.IsNullOrWhiteSpace(patient.SchoolName))
                    {
                        schoolSentence += $" l'école {patient.SchoolName}";
                    }
                    
                    schoolSentence += $" en {schoolGradeText}";
                    
                    if (!string.IsNullOrWhiteSpace(patient.SchoolCity))
                    {
                        schoolSentence += $" à {patient.SchoolCity}";
                    }
                    
                    // The closing period is added once, after all optional parts, so it lands at
                    // the end whichever parts were present.
                    paragraphs.Add(schoolSentence + ".");
                }

                // Phrase 3 : Redoublements
                if (!string.IsNullOrWhiteSpace(patient.RedoubledGrades))
                {
                    // RedoubledGrades is inserted exactly as entered, so the stored text has to
                    // read naturally after "a redoublé".
                    string pronoun = GetSubjectPronoun(patient.Gender, capitalize: true);
                    paragraphs.Add($"{pronoun} a redoublé {patient.RedoubledGrades}.");
                }

                // Phrase 4 : AESH (si concerné)
                if (patient.HasAesh && patient.AeshHoursPerWeek.HasValue)
                {
                    // Requires both the flag and an hour count; HasAesh without hours yields no
                    // sentence at all.
                    string pronoun = GetSubjectPronoun(patient.Gender, capitalize: true);
                    paragraphs.Add($"{pronoun} bénéficie de {patient.AeshHoursPerWeek.Value} h d'AESH par semaine.");
                }

                // Phrase 5 : RASED (si concerné)
                if (patient.HasRased)
                {
                    // Unlike AESH, this depends on the flag alone and carries no extra detail.
                    string pronoun = GetSubjectPronoun(patient.Gender, capitalize: true);
                    paragraphs.Add($"{pronoun} bénéficie du RASED.");
                }

                // Assembler tous les paragraphes, séparés par des espaces
                return string.Join(" ", paragraphs);
            }
            catch (Exception ex)
            {
                // Any failure while reading or formatting produces an empty paragraph, which the
                // full-section builder then skips.
                _logger.LogError(ex, "Erreur génération identité patient {PatientId}", patientId);
                return string.Empty;
            }
        }

        /// <summary>
        /// Calcule l'âge d'un patient en années et mois accomplis.
        /// </summary>
        /// <param name="birthDate">Date de naissance</param>
        /// <returns>Format "X ans et Y mois" ou "X ans" si 0 mois</returns>
        private static string CalculateAgeWithMonths(DateTime birthDate)
        {
            // Uses the local date without a time part, so the computed age changes at local
            // midnight.
            var today = DateTime.Today;
            // Starts from raw calendar differences and corrects them below. Example: a birth day
            // on the 20th, today on the 10th of the same month nine years later, gives years 9 and
            // months 0 at this point.
            int years = today.Year - birthDate.Year;
            int months = today.Month - birthDate.Month;
            
            // Ajuster si le jour du mois actuel est avant le jour de naissance
            if (today.Day < birthDate.Day)
            {
                // A month counts only once its day has been reached. In the example, the 10th is
                // before the 20th, so months drops to -1.
                months--;
            }
            
            // Ajuster si les mois sont négatifs
            if (months < 0)
            {
                // Borrows a year when the month difference is negative. The example becomes 8
                // years and 11 months, giving "8 ans et 11 mois".
                months += 12;
                years--;
            }
            
            // Construire le texte
            if (months == 0)
            {
                // The plural "s" is added only above one, so one year gives "1 an" and zero years
                // gives "0 an".
                return $"{years} an{(years > 1 ? "s" : "")}";
            }
            else
            {
                return $"{years} an{(years > 1 ? "s" : "")} et {months} mois";
            }
        }

        /// <summary>
        /// Calcule l'âge d'un patient en années.
        /// </summary>
        private static int CalculateAge(DateTime birthDate)
        {
            // Used only to rank the patient among siblings, whose ages are stored as whole years.
            var today = DateTime.Today;
            int age = today.Year - birthDate.Year;
            
            // today.AddYears(-age) is the date exactly that many years ago. A birth date later
            // than it means this year's birthday has not yet come. For example, a year difference
            // of 10 with the birthday next month gives 9.
            if (birthDate.Date > today.AddYears(-age))
            {
                age--;
            }
            
            return age;
        }

        /// <summary>
        /// Retourne le pronom sujet selon le genre.
        /// </summary>
        /// <param name="gender">Genre du patient</param>
        /// <param name="capitalize">True pour majuscule en début de phrase</param>
        private static string GetSubjectPronoun(Gender gender, bool capitalize = false)
        {
            // Female gives "elle"; every other gender value, Male or not, gives "il".
            string pronoun = gender == Gender.Female ? "elle" : "il";
            // Uppercases only the first letter, so "elle" becomes "Elle" and "il" becomes "Il".
            // Both pronouns have at least two characters, so the range slice always has something
            // to take.
            return capitalize ? char.ToUpper(pronoun[0]) + pronoun[1..] : pronoun;
        }

        /// <summary>
        /// Retourne le texte affiché pour un niveau scolaire.
        /// </summary>
        private static string GetSchoolGradeText(SchoolGrade grade)
        {
            // Maps each listed grade to its usual French label; any unmapped value, such as None,
            // falls back to its enum member name.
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
                SchoolGrade.Terminale => "Terminale",
                _ => grade.ToString()
            };
        }

        /// <summary>
        /// Lists previous assessments oldest first under a "Bilans antérieurs :" heading, one
        /// indented line per assessment in the form "  &lt;specialty&gt; par &lt;practitioner&gt;
        /// en &lt;month name&gt; &lt;year&gt;." The practitioner part is dropped when blank.
        /// </summary>
        public async Task<string> GenerateBilansAnterieursAsync(Guid patientId)
        {
            try
            {
                var bilans = await _bilanAnterieurService.GetByPatientIdAsync(patientId);
                // A null or empty list returns nothing, so the heading is never emitted on its
                // own.
                if (bilans == null || !bilans.Any())
                {
                    return string.Empty;
                }

                var paragraphs = new List<string>();

                // Paragraphe des bilans antérieurs
                var bilanEntries = bilans.OrderBy(b => b.AssessmentDate)
                    .Select(b => 
                    {
                        // The two-space indent lines entries up under the heading, matching the
                        // other list sections.
                        var entry = $"  {b.Specialty}";
                        if (!string.IsNullOrWhiteSpace(b.PractitionerName))
                            entry += $" par {b.PractitionerName}";
                        
                        // Format avec mois en toutes lettres + année en chiffres
                        entry += $" en {b.AssessmentDate.ToString("MMMM yyyy", FrenchCulture)}";
                        
                        return entry + ".";
                    });
                
                // The month name comes from the fr-FR culture through the "MMMM yyyy" pattern,
                // followed by the four-digit year. The outer list holds only this one entry, so
                // the final join returns it unchanged.
                paragraphs.Add("Bilans antérieurs :\n" + string.Join("\n", bilanEntries));
                return string.Join("\n", paragraphs);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur génération bilans antérieurs patient {PatientId}", patientId);
                return string.Empty;
            }
        }

        /// <summary>
        /// Lists completed follow-ups, ordered by start date, each as "  &lt;specialty&gt; par
        /// &lt;practitioner&gt; de &lt;month year&gt; à &lt;month year&gt;."
        /// </summary>
        public async Task<string> GenerateSuivisAnterieursAsync(Guid patientId)
        {
            try
            {
                var suivis = await _suiviAnterieurService.GetByPatientIdAsync(patientId);
                // A follow-up counts as finished only if it is not ongoing and has an end date. A
                // record that is neither ongoing nor dated appears neither here nor among current
                // follow-ups. A null result from the service becomes null here and is handled by
                // the check below.
                var suivisTermines = suivis?.Where(s => !s.IsOngoing && s.EndDate.HasValue).ToList();
                
                if (suivisTermines == null || !suivisTermines.Any())
                {
                    return string.Empty;
                }

                var paragraphs = new List<string>();

                // Paragraphe des suivis antérieurs
                var suiviEntries = suivisTermines.OrderBy(s => s.StartDate)
                    .Select(s => 
                    {
                        // Reading EndDate with the null-forgiving operator relies on the HasValue
                        // filter above; every record reaching this lambda has an end date.
                        var entry = $"  {s.Specialty}";
                        if (!string.IsNullOrWhiteSpace(s.PractitionerName))
                            entry += $" par {s.PractitionerName}";
                        
                        // Mois en toutes lettres + année en chiffres
                        entry += $" de {s.StartDate.ToString("MMMM yyyy", FrenchCulture)} " +
                                 $"à {s.EndDate!.Value.ToString("MMMM yyyy", FrenchCulture)}";
                        
                        return entry + ".";
                    });
                
                paragraphs.Add("Suivis antérieurs :\n" + string.Join("\n", suiviEntries));
                return string.Join("\n", paragraphs);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur génération suivis antérieurs patient {PatientId}", patientId);
                return string.Empty;
            }
        }

        /// <summary>
        /// Lists ongoing follow-ups from the same service as past ones, ordered by start date, each
        /// as "  &lt;specialty&gt; par &lt;practitioner&gt; depuis &lt;month year&gt;."
        /// </summary>
        public async Task<string> GenerateSuivisActuelsAsync(Guid patientId)
        {
            try
            {
                var suivis = await _suiviAnterieurService.GetByPatientIdAsync(patientId);
                // IsOngoing alone decides membership here; an end date on an ongoing record is
                // ignored.
                var suivisEnCours = suivis?.Where(s => s.IsOngoing).ToList();
                
                if (suivisEnCours == null || !suivisEnCours.Any())
                {
                    return string.Empty;
                }

                var paragraphs = new List<string>();
                var enCoursEntries = suivisEnCours.OrderBy(s => s.StartDate)
                    .Select(s => 
                    {
                        var entry = $"  {s.Specialty}";
                        if (!string.IsNullOrWhiteSpace(s.PractitionerName))
                            entry += $" par {s.PractitionerName}";
                        
                        // Format avec mois en toutes lettres + année en chiffres
                        entry += $" depuis {s.StartDate.ToString("MMMM yyyy", FrenchCulture)}";
                        
                        return entry + ".";
                    });
                
                paragraphs.Add("Suivis actuels :\n" + string.Join("\n", enCoursEntries));
                return string.Join("\n", paragraphs);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur génération suivis actuels patient {PatientId}", patientId);
                return string.Empty;
            }
        }

        /// <summary>
        /// Describes the patient's rank in the sibling group and then the brothers and sisters with
        /// their ages, in one indented paragraph under "Antécédents familiaux :".
        /// </summary>
        public async Task<string> GenerateAntecedentsFamiliauxAsync(Guid patientId)
        {
            try
            {
                var patient = await _patientService.GetByIdAsync(patientId);
                var fratrie = await _fratrieService.GetByPatientIdAsync(patientId);
                
                // Without at least one sibling record the whole section is skipped, so an only
                // child gets no family paragraph.
                if (patient == null || fratrie == null || !fratrie.Any())
                {
                    return string.Empty;
                }

                // Paragraphe unique pour les antécédents familiaux
                var paragraphs = new List<string>();

                // Phrase 1: Position dans la fratrie
                var totalSiblings = fratrie.Count + 1; // +1 pour le patient
                // The patient's whole-year age is compared with each sibling's stored Age to find
                // the rank.
                int patientAge = CalculateAge(patient.DateOfBirth);
                // Only strictly older siblings move the patient down. Example: siblings aged 12, 9
                // and 9 with a 9-year-old patient give one older sibling, position 2 ("le second"
                // or "la seconde") in a group of 4.
                var olderSiblings = fratrie.Count(f => f.Age > patientAge);
                var position = olderSiblings + 1;
                
                // Ranks beyond second use the masculine "le <n>ème" form for any gender, for
                // example "le 3ème".
                var positionDescription = position switch
                {
                    1 => patient.Gender == Gender.Female ? "l'aînée" : "l'aîné",
                    2 => patient.Gender == Gender.Female ? "la seconde" : "le second",
                    _ => $"le {position}ème"
                };
                
                // Sample output: "<FirstName> est l'aînée d'une fratrie de 3." The group size is
                // the sibling count plus the patient.
                paragraphs.Add($"{patient.FirstName} est {positionDescription} d'une fratrie de {totalSiblings}.");

                // Phrase 2: Fratrie (frères et sœurs)
                if (fratrie.Any())
                {
                    // Séparer les frères et sœurs
                    var brothers = fratrie.Where(f => f.Gender.Equals("Garçon", StringComparison.OrdinalIgnoreCase) || 
                                                      f.Gender.Equals("M", StringComparison.OrdinalIgnoreCase) ||
                                                      f.Gender.Equals("Masculin", StringComparison.OrdinalIgnoreCase)).ToList();
                    
                    // Sibling gender is free text matched case-insensitively against three
                    // spellings per sex. A sibling matching neither set still counts in the group
                    // size but is named in neither list. A null Gender makes Equals throw, which
                    // the catch turns into an empty section.
                    var sisters = fratrie.Where(f => f.Gender.Equals("Fille", StringComparison.OrdinalIgnoreCase) || 
                                                     f.Gender.Equals("F", StringComparison.OrdinalIgnoreCase) ||
                                                     f.Gender.Equals("Féminin", StringComparison.OrdinalIgnoreCase)).ToList();

                    var genderFraterieParts = new List<string>();

                    // Frères
                    if (brothers.Any())
                    {
                        string fraterTerm = brothers.Count == 1 ? "frère" : "frères";
                        // Counts up to three are spelled out in words; larger counts fall back to
                        // digits.
                        string bCountText = brothers.Count == 1 ? "un" : brothers.Count == 2 ? "deux" : brothers.Count == 3 ? "trois" : brothers.Count.ToString();
                        
                        // Ages are listed in stored order, not sorted. For example, two brothers
                        // aged 14 and 10 give "deux frères de 14 ans et 10 ans".
                        string bAgesText = brothers.Count != 1 
                            ? $"{bCountText} {fraterTerm} de {string.Join(" et ", brothers.Select(b => $"{b.Age} ans"))}"
                            : $"{bCountText} {fraterTerm} de {brothers[0].Age} ans";
                        
                        genderFraterieParts.Add(bAgesText);
                    }

                    // Sœurs
                    if (sisters.Any())
                    {
                        string fraterTerm = sisters.Count == 1 ? "sœur" : "sœurs";
                        // Same scheme as for brothers, with the feminine "une" for a single
                        // sister.
                        string sCountText = sisters.Count == 1 ? "une" : sisters.Count == 2 ? "deux" : sisters.Count == 3 ? "trois" : sisters.Count.ToString();
                        
                        string sAgesText = sisters.Count != 1 
                            ? $"{sCountText} {fraterTerm} de {string.Join(" et ", sisters.Select(s => $"{s.Age} ans"))}"
                            : $"{sCountText} {fraterTerm} de {sisters[0].Age} ans";
                        
                        genderFraterieParts.Add(sAgesText);
                    }

                    // Combiner les deux phrases si les deux sont présentes
                    if (genderFraterieParts.Any())
                    {
                        string pronoun = GetSubjectPronoun(patient.Gender, capitalize: true);
                        // Brother and sister parts join with "et", for example "Il a deux frères
                        // de 14 ans et 10 ans et une sœur de 6 ans."
                        paragraphs.Add($"{pronoun} a " + string.Join(" et ", genderFraterieParts) + ".");
                    }
                }

                // The rank sentence is always present, so this section is never just a heading.
                return "Antécédents familiaux :\n  " + string.Join(" ", paragraphs);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur génération antécédents familiaux patient {PatientId}", patientId);
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds up to four sentences, on birth, walking and daytime and night-time dryness, from
        /// the anamnesis. Both the patient and the anamnesis are required. The section is empty
        /// when no sentence applies.
        /// </summary>
        public async Task<string> GenerateAntecedentsPersonnelsAsync(Guid patientId)
        {
            try
            {
                var patient = await _patientService.GetByIdAsync(patientId);
                var anamnesis = await _patientService.GetAnamnesisAsync(patientId);
                
                if (patient == null || anamnesis == null)
                {
                    return string.Empty;
                }

                var paragraphs = new List<string>();

                // Phrase 1: Naissance (conditionnelle)
                if (anamnesis.BornAtWeeks.HasValue)
                {
                    string pronoun = GetSubjectPronoun(patient.Gender, capitalize: true);
                    string genderTerm = patient.Gender == Gender.Female ? "née" : "né";
                    
                    // Déterminer si terme ou prématuré
                    string termDescription = anamnesis.BornAtWeeks.Value >= 37 
                        ? "à " + anamnesis.BornAtWeeks.Value + " semaines"
                        : "prématurément à " + anamnesis.BornAtWeeks.Value + " semaines";
                    
                    // At 37 weeks or more the week count is replaced by "à terme", so a term birth
                    // never shows its number of weeks.
                    if (anamnesis.BornAtWeeks.Value >= 37)
                        termDescription = "à terme";
                    
                    string naissanceText = $"{pronoun} est {genderTerm} {termDescription}";
                    
                    // Ajouter le poids si renseigné
                    if (anamnesis.BirthWeight.HasValue)
                    {
                        // The weight is in kilograms and is split into whole kilos and the
                        // remainder in grams. For example, 3.5 gives 3 and 500, rendered "avec un
                        // poids de 3 kilos 500".
                        int kilo = (int)anamnesis.BirthWeight.Value;
                        int grammes = (int)((anamnesis.BirthWeight.Value - kilo) * 1000);
                        // "kilo" takes an "s" only above one.
                        naissanceText += $" avec un poids de {kilo} kilo{(kilo > 1 ? "s" : "")}";
                        // A whole-kilo weight such as 3.0 yields 0 grams, so no gram figure is
                        // written.
                        if (grammes > 0)
                            naissanceText += $" {grammes}";
                    }
                    
                    paragraphs.Add(naissanceText + ".");
                }

                // Phrase 2: Marche (conditionnelle)
                if (anamnesis.AgeStartedWalking.HasValue)
                {
                    string pronoun = GetSubjectPronoun(patient.Gender, capitalize: true);
                    
                    // AgeStartedWalking is a month count, printed as stored, for example "vers 13
                    // mois".
                    string walkingText = $"{pronoun} a commencé à marcher vers " +
                        $"{anamnesis.AgeStartedWalking} mois";
                    
                    // Ajouter le mode de crawl si renseigné
                    if (!string.IsNullOrWhiteSpace(anamnesis.CrawlingMode))
                    {
                        // The crawling mode is lowercased with the current culture and added in
                        // parentheses after the age.
                        walkingText += " (" + anamnesis.CrawlingMode.ToLower() + ")";
                    }
                    
                    paragraphs.Add(walkingText + ".");
                }

                // Phrase 3: Propreté de jour (conditionnelle)
                if (anamnesis.AgeDaytimeDryness.HasValue)
                {
                    string pronoun = GetSubjectPronoun(patient.Gender, capitalize: true);
                    // The flag is a plain bool, so false is always reported as "après la
                    // maternelle".
                    string beforeAfterPreschool = anamnesis.DaytimeDrynessBeforePreschool 
                        ? "avant la maternelle" 
                        : "après la maternelle";
                    
                    string propreteText = $"{pronoun} a acquis la propreté de jour vers " +
                        $"{anamnesis.AgeDaytimeDryness} ans ({beforeAfterPreschool})";
                    
                    // Ongoing accidents extend the sentence instead of replacing it, so the
                    // acquisition age is still given.
                    if (anamnesis.HasDaytimeAccidents)
                    {
                        propreteText += ", mais présente encore des accidents actuellement";
                    }
                    
                    paragraphs.Add(propreteText + ".");
                }

                // Phrase 4: Propreté de nuit (conditionnelle)
                if (anamnesis.AgeNighttimeDryness.HasValue)
                {
                    string pronoun = GetSubjectPronoun(patient.Gender, capitalize: true);
                    string beforeAfterPreschool = anamnesis.NighttimeDrynessBeforePreschool 
                        ? "avant la maternelle" 
                        : "après la maternelle";
                    
                    string propreteText = $"{pronoun} a acquis la propreté nocturne vers " +
                        $"{anamnesis.AgeNighttimeDryness} ans ({beforeAfterPreschool})";
                    
                    if (anamnesis.HasNighttimeAccidents)
                    {
                        propreteText += ", mais présente encore des accidents actuellement";
                    }
                    
                    paragraphs.Add(propreteText + ".");
                }
                else if (anamnesis.HasNighttimeAccidents)
                {
                    // Cas particulier: accidents nocturnes sans âge de propreté acquise
                    string pronoun = GetSubjectPronoun(patient.Gender, capitalize: true);
                    // Reached only when no night-dryness age is recorded but accidents are
                    // flagged; no age is available, so the text states that dryness is not yet
                    // acquired.
                    paragraphs.Add($"{pronoun} n'a pas encore acquis la propreté nocturne.");
                }

                // Every sentence above is optional, so an anamnesis with none of these fields set
                // produces no heading.
                if (!paragraphs.Any())
                {
                    return string.Empty;
                }

                return "Antécédents personnels :\n  " + string.Join(" ", paragraphs);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur génération antécédents personnels patient {PatientId}", patientId);
                return string.Empty;
            }
        }

        /// <summary>
        /// Combines ongoing medical conditions with vision and language details from the anamnesis.
        /// Only the patient is required: without an anamnesis the conditions sentence is still
        /// returned on its own.
        /// </summary>
        public async Task<string> GenerateAntecedentsMedicauxAsync(Guid patientId)
        {
            try
            {
                var patient = await _patientService.GetByIdAsync(patientId);
                var anamnesis = await _patientService.GetAnamnesisAsync(patientId);
                // All three reads run before the patient check, so they happen even for an unknown
                // id.
                var antecedents = await _antecedentMedicalService.GetByPatientIdAsync(patientId);
                
                if (patient == null)
                {
                    return string.Empty;
                }

                var paragraphs = new List<string>();
                
                // Extraire et concaténer toutes les descriptions d'antécédents en cours
                if (antecedents != null && antecedents.Any(a => a.IsOngoing))
                {
                    // Keeps only ongoing conditions with a non-blank description and lowercases
                    // them invariantly. The query is deferred, so it runs once for Any and again
                    // for the join. Example: "Asthme" and "Eczéma" give "<FirstName> est atteinte
                    // de asthme, eczéma."
                    var antecedentDescriptions = antecedents
                        .Where(a => a.IsOngoing)
                        .Select(a => a.Description)
                        .Where(d => !string.IsNullOrWhiteSpace(d))
                        .Select(d => d.ToLowerInvariant());
                    
                    if (antecedentDescriptions.Any())
                    {
                        string genderTerm = patient.Gender == Gender.Female ? "atteinte" : "atteint";
                        paragraphs.Add($"{patient.FirstName} est {genderTerm} de {string.Join(", ", antecedentDescriptions)}.");
                    }
                }

                // Si pas d'anamnèse, retourner les antécédents médicaux seuls
                if (anamnesis == null)
                {
                    // With no anamnesis the conditions sentence is the only possible content, and
                    // nothing is returned if it is absent too.
                    return paragraphs.Any() ? "Antécédents médicaux :\n  " + string.Join(" ", paragraphs) : string.Empty;
                }

                // SANTÉ GÉNÉRALE : Lunettes, problèmes de langage

                // Vision et lunettes
                if (anamnesis.HasGlasses)
                {
                    // Vision indications are collected in a fixed order, whichever flags are set.
                    var glassesIndications = new List<string>();
                    if (anamnesis.IsMyope) glassesIndications.Add("myopie");
                    if (anamnesis.IsHypermetrope) glassesIndications.Add("hypermétropie");
                    if (anamnesis.IsAstigmate) glassesIndications.Add("astigmatisme");
                    if (anamnesis.IsPresbyte) glassesIndications.Add("presbytie");
                    if (anamnesis.HasStrabisme) glassesIndications.Add("strabisme");
                    if (anamnesis.HasGlassesDeRepos) glassesIndications.Add("lunettes de repos");
                    
                    // Produces "porte des lunettes" alone, or with the indications in parentheses,
                    // for example "(myopie, astigmatisme)"; indication flags are ignored when
                    // HasGlasses is false.
                    string visionPhrase = $"{patient.FirstName} porte des lunettes";
                    if (glassesIndications.Any())
                    {
                        visionPhrase += $" ({string.Join(", ", glassesIndications)})";
                    }
                    paragraphs.Add(visionPhrase + ".");
                }

                // Langage oral
                if (!string.IsNullOrWhiteSpace(anamnesis.OralLanguageIssues))
                {
                    // Language issues are inserted verbatim after "présente", so they are expected
                    // as a lowercase phrase.
                    paragraphs.Add($"Sur le plan du langage oral, {patient.FirstName} présente {anamnesis.OralLanguageIssues}.");
                }

                // Langage écrit
                if (!string.IsNullOrWhiteSpace(anamnesis.WrittenLanguageIssues))
                {
                    paragraphs.Add($"Sur le plan du langage écrit, {patient.FirstName} présente {anamnesis.WrittenLanguageIssues}.");
                }

                // Reached when an anamnesis exists but no condition, glasses or language text
                // applies.
                if (!paragraphs.Any())
                {
                    return string.Empty;
                }

                return "Antécédents médicaux :\n  " + string.Join(" ", paragraphs);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur génération antécédents médicaux patient {PatientId}", patientId);
                return string.Empty;
            }
        }

        /// <summary>
        /// Turns anamnesis flags into up to six daily-life lines: organisation, time, gestures,
        /// meals, personal care and dressing. The lines are joined by newlines with no section
        /// heading. Each line appears only if at least one of its flags is set, and its autonomy
        /// label is fixed text regardless of which flags triggered it.
        /// </summary>
        public async Task<string> GenerateDailyLifeActivitiesAsync(Guid patientId)
        {
            try
            {
                _logger.LogInformation("Génération activités vie quotidienne pour patient {PatientId}", patientId);
                
                var patient = await _patientService.GetByIdAsync(patientId);
                if (patient == null)
                    return string.Empty;

                // The anamnesis is read only after the patient is confirmed, so an unknown id
                // costs a single read.
                var anamnesis = await _patientService.GetAnamnesisAsync(patientId);
                if (anamnesis == null)
                    return string.Empty;

                var sections = new List<string>();

                // 1. ORGANISATION
                var organizationIssues = new List<string>();
                if (anamnesis.DisorganizedRoom)
                    organizationIssues.Add("chambre non rangée, ne retrouve pas rapidement ses affaires");
                if (anamnesis.ForgetsThings)
                    organizationIssues.Add("oublie régulièrement ses affaires");

                if (organizationIssues.Any())
                {
                    // Organisation and time difficulties are joined with commas into one sentence.
                    sections.Add("Organisation : Non autonome. Difficultés : " + string.Join(", ", organizationIssues) + ".");
                }

                // 2. GESTION DU TEMPS
                var timeIssues = new List<string>();
                if (anamnesis.DifficultTimeManagement)
                    timeIssues.Add("nécessité de faire des rappels des tâches à réaliser, exécutées à la dernière minute");
                if (anamnesis.SlowMovements)
                    timeIssues.Add("lenteur qui s'améliore avec la routine");

                if (timeIssues.Any())
                {
                    sections.Add("Gestion du temps : Non autonome. Difficultés : " + string.Join(", ", timeIssues) + ".");
                }

                // 3. GESTES GLOBAUX
                var gestureIssues = new List<string>();
                if (anamnesis.ClumsyBumpsInto)
                    gestureIssues.Add("se cogne régulièrement");
                if (anamnesis.ClumsyDropsObjects)
                    gestureIssues.Add("laisse parfois tomber les objets");
                if (anamnesis.ClumsyFalls)
                    gestureIssues.Add("tombe régulièrement");
                if (anamnesis.IsFatigable)
                    gestureIssues.Add("fatigabilité");

                if (gestureIssues.Any())
                {
                    // Gestures carry no autonomy label, only the list of difficulties.
                    sections.Add($"Gestes et maladresse : {String.Join(", ", gestureIssues)}.");
                }

                // 4. REPAS
                var mealIssues = new List<string>();
                if (anamnesis.MealSpills)
                    mealIssues.Add("fait tomber les aliments pour se servir ou pour porter à la bouche");
                if (anamnesis.MealFoodAround)
                    mealIssues.Add("de la nourriture se retrouve autour de l'assiette");
                if (anamnesis.MealCuttingDifficulty)
                    mealIssues.Add("couper les viandes dures");
                if (anamnesis.MealCutleryDifficulty)
                    mealIssues.Add("l'utilisation des couverts n'est pas toujours adéquate");
                if (anamnesis.MealBringToMouth)
                    mealIssues.Add("difficultés à porter le couvert à la bouche");

                if (mealIssues.Any())
                {
                    // Meal, personal-care and dressing difficulties are joined with ". " rather
                    // than commas, so each item reads as a separate clause.
                    sections.Add("Repas : Autonome et indépendant. Difficultés : " + string.Join(". ", mealIssues) + ".");
                }

                // 5. SOINS PERSONNELS
                var hygieneIssues = new List<string>();
                if (anamnesis.HygieneTeeth)
                    hygieneIssues.Add("brossage des dents");
                if (anamnesis.HygieneHair)
                    hygieneIssues.Add("se coiffer");
                if (anamnesis.HygieneWash)
                    hygieneIssues.Add("se laver le corps et les cheveux, besoin d'étayage pour les étapes de la douche");
                if (anamnesis.HygieneNose)
                    hygieneIssues.Add("se moucher");

                if (hygieneIssues.Any())
                {
                    sections.Add("Soins personnels : Partiellement autonome et indépendant. Difficultés : " + string.Join(". ", hygieneIssues) + ".");
                }

                // 6. HABILLAGE
                var dressingIssues = new List<string>();
                if (anamnesis.DressingFrontBack)
                    dressingIssues.Add("confusion devant derrière");
                if (anamnesis.DressingButtons)
                    dressingIssues.Add("petits boutons avec les attaches décalées, boutons des jeans");
                if (anamnesis.DressingZipper)
                    dressingIssues.Add("fermeture éclair");
                if (anamnesis.DressingSocks)
                    dressingIssues.Add("enfiler des chaussettes avec le talon bien placé");
                if (anamnesis.DressingShoes)
                    dressingIssues.Add("mettre les chaussures");
                if (anamnesis.DressingLaces)
                    dressingIssues.Add("lacets non serrés");

                if (dressingIssues.Any())
                {
                    sections.Add("Habillage : Autonome et indépendant. Difficultés : " + string.Join(". ", dressingIssues) + ".");
                }

                // With every flag false the section is empty rather than a bare list of headers.
                if (!sections.Any())
                {
                    return string.Empty;
                }

                return string.Join("\n", sections);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur génération activités vie quotidienne patient {PatientId}", patientId);
                return string.Empty;
            }
        }

        /// <summary>
        /// Describes cycling and swimming milestones, regular sport, screen time and other hobbies
        /// as short clauses. The clauses are joined by ". " with one final period after the
        /// "Loisirs : " prefix.
        /// </summary>
        public async Task<string> GenerateLoisirsAsync(Guid patientId)
        {
            try
            {
                _logger.LogInformation("Génération loisirs pour patient {PatientId}", patientId);
                
                var patient = await _patientService.GetByIdAsync(patientId);
                var anamnesis = await _patientService.GetAnamnesisAsync(patientId);
                
                if (patient == null || anamnesis == null)
                {
                    return string.Empty;
                }

                var loisirsInfo = new List<string>();
                // The pronoun is computed once and reused, since each clause it begins starts a
                // sentence.
                string pronoun = GetSubjectPronoun(patient.Gender, capitalize: true);

                // Apprentissage vélo
                if (anamnesis.AgeBiking.HasValue)
                {
                    // The age is inserted from the nullable value, which the HasValue check
                    // guarantees is set here.
                    loisirsInfo.Add($"{pronoun} a appris à faire du vélo (2 roues) à {anamnesis.AgeBiking} ans");
                }

                // Apprentissage natation
                if (anamnesis.AgeSwimming.HasValue)
                {
                    string swimmingText = $"{pronoun} a appris à nager sans aides à {anamnesis.AgeSwimming} ans";
                    
                    // Ajouter difficultés de coordination si présentes
                    if (anamnesis.SwimmingCoordDifficulty)
                    {
                        swimmingText += " avec des difficultés de coordination bras/jambes";
                    }
                    
                    loisirsInfo.Add(swimmingText);
                }

                // Sport régulier
                if (!string.IsNullOrWhiteSpace(anamnesis.RegularSport))
                {
                    // Sport and hobby clauses use the first name instead of the pronoun and insert
                    // the stored text verbatim.
                    loisirsInfo.Add($"{patient.FirstName} pratique régulièrement {anamnesis.RegularSport}");
                }

                // Temps d'écran
                if (anamnesis.ScreenTimeWeekday.HasValue || anamnesis.ScreenTimeWeekend.HasValue)
                {
                    // Either or both screen-time values may be present, for example "Temps d'écran
                    // : 2h/jour en semaine, 4h/jour le weekend".
                    var screenTimes = new List<string>();
                    if (anamnesis.ScreenTimeWeekday.HasValue)
                        screenTimes.Add($"{anamnesis.ScreenTimeWeekday}h/jour en semaine");
                    if (anamnesis.ScreenTimeWeekend.HasValue)
                        screenTimes.Add($"{anamnesis.ScreenTimeWeekend}h/jour le weekend");
                    
                    loisirsInfo.Add($"Temps d'écran : {string.Join(", ", screenTimes)}");
                }

                // Autres loisirs
                if (!string.IsNullOrWhiteSpace(anamnesis.OtherHobbies))
                {
                    loisirsInfo.Add($"{patient.FirstName} apprécie également {anamnesis.OtherHobbies}");
                }

                if (!loisirsInfo.Any())
                {
                    return string.Empty;
                }

                // The final period is appended here because the clauses above carry none of their
                // own.
                return "Loisirs : " + string.Join(". ", loisirsInfo) + ".";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur génération loisirs patient {PatientId}", patientId);
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds up to six school sub-sections from anamnesis flags and the patient's school-tool
        /// list: organisation, writing, fine motor skills, relations, performance and tools. The
        /// sub-sections are joined by newlines. Patient and anamnesis are both required, and the
        /// section is empty when no sub-section applies.
        /// </summary>
        public async Task<string> GenerateSchoolSectionAsync(Guid patientId)
        {
            try
            {
                _logger.LogInformation("Génération section scolarité pour patient {PatientId}", patientId);
                
                var patient = await _patientService.GetByIdAsync(patientId);
                if (patient == null)
                {
                    return string.Empty;
                }

                var anamnesis = await _patientService.GetAnamnesisAsync(patientId);
                if (anamnesis == null)
                {
                    return string.Empty;
                }

                var sections = new List<string>();
                // The lowercase pronoun is for clauses that sit inside a list; the capitalized one
                // starts a sentence.
                string schoolPronoun = GetSubjectPronoun(patient.Gender, capitalize: false);
                string patientPronoun = GetSubjectPronoun(patient.Gender, capitalize: true);

                // 1. ORGANISATION SCOLAIRE
                var orgIssues = new List<string>();
                if (anamnesis.DisorganizedBackpack)
                    orgIssues.Add("cartable mal organisé, les affaires sont difficiles à retrouver");
                if (anamnesis.DisorganizedLocker)
                    orgIssues.Add("casier mal rangé");
                if (anamnesis.ForgetsHomework)
                    orgIssues.Add("oublie régulièrement de noter les devoirs");

                if (orgIssues.Any())
                {
                    sections.Add("Organisation scolaire : Non autonome. Difficultés : " + string.Join(", ", orgIssues) + ".");
                }

                // 2. ÉCRITURE ET GRAPHISME
                var writingIssues = new List<string>();
                if (anamnesis.WritingDifficultySinceKindergarten)
                    writingIssues.Add("difficultés à écrire présentes depuis la maternelle");
                if (anamnesis.SlowWriting)
                    writingIssues.Add("écriture lente impactant le suivi en classe");
                if (anamnesis.PainfulWriting)
                    writingIssues.Add("douleurs lors de l'écriture (crampes, fatigue)");
                if (anamnesis.NeedsExtraTime)
                    writingIssues.Add("besoin d'un tiers temps pour compenser");
                if (anamnesis.DifficultyUnderstandingMaps)
                    writingIssues.Add("difficultés à lire et comprendre les cartes de géographie");
                if (anamnesis.DifficultyUnderstandingGraphs)
                    writingIssues.Add("difficultés à lire et interpréter les graphiques");

                if (writingIssues.Any())
                {
                    // Majuscule en début de détail
                    string writingDetails = string.Join(", ", writingIssues);
                    // Capitalizes only the first character of the joined details. The list is
                    // non-empty here and its items are non-empty literals, so index 0 exists.
                    writingDetails = char.ToUpper(writingDetails[0]) + writingDetails.Substring(1);
                    
                    sections.Add($"Écriture et graphisme : Des difficultés sont présentes. " +
                                $"{patientPronoun} présente : {writingDetails}.");
                }

                // 3. MOTRICITÉ FINE ET DESSIN
                var motorIssues = new List<string>();
                if (anamnesis.FineMotorCrafts)
                    motorIssues.Add("difficultés lors du bricolage (manipulation d'outils, assemblage)");
                if (anamnesis.FineMotorSmallItems)
                    motorIssues.Add("difficultés à manipuler les petits éléments");
                if (anamnesis.FineMotorColoring)
                    motorIssues.Add("difficultés lors du coloriage (débordements, pression irrégulière)");
                if (anamnesis.FineMotorGraphs)
                    motorIssues.Add("difficultés à réaliser des graphiques précis");
                // This item starts with the lowercase pronoun; it is capitalized only when it
                // happens to be first in the list.
                if (anamnesis.DislikesDrawing)
                    motorIssues.Add($"{schoolPronoun} n'aime pas dessiner et évite cette activité");
                if (anamnesis.DrawingsNotResembling)
                    motorIssues.Add("les productions graphiques ne ressemblent pas à l'idée de départ");
                if (anamnesis.DrawingsPoor)
                    motorIssues.Add("les dessins sont pauvres en détails et en qualité");

                if (motorIssues.Any())
                {
                    // Majuscule en début de détail
                    string motorDetails = string.Join(", ", motorIssues);
                    motorDetails = char.ToUpper(motorDetails[0]) + motorDetails.Substring(1);
                    
                    sections.Add($"Motricité fine et dessin : Des difficultés sont présentes. " +
                                $"{patientPronoun} présente : {motorDetails}.");
                }

                // 4. RELATIONS SCOLAIRES
                var relationIssues = new List<string>();
                if (anamnesis.RelationDifficultyChildren)
                    relationIssues.Add("avec les autres enfants en général");
                if (anamnesis.RelationDifficultyYounger)
                    relationIssues.Add("avec les enfants plus jeunes");
                if (anamnesis.RelationDifficultySameAge)
                    relationIssues.Add("avec les pairs du même âge");
                if (anamnesis.RelationDifficultyOlder)
                    relationIssues.Add("avec les enfants plus vieux");
                if (anamnesis.RelationDifficultyTeachers)
                    relationIssues.Add("avec les enseignants");

                // PAP (compté dans relations scolaires)
                string papDetails = string.Empty;
                // The PAP sentence ends with a trailing space so that relation difficulties can
                // follow directly.
                if (anamnesis.HasPAP)
                    papDetails = $"{patient.FirstName} bénéficie d'un PAP (Projet d'Accueil Personnalisé) mis en place à l'école. ";

                // On a string, Any() enumerates characters, so it is true exactly when the PAP
                // sentence was set.
                if (papDetails.Any() || relationIssues.Any())
                {
                    // TrimEnd drops the PAP sentence's trailing space when no relation
                    // difficulties follow.
                    sections.Add(("Relations scolaires : " + papDetails +
                                (relationIssues.Any() ? $"{patientPronoun} présente des difficultés relationnelles " + string.Join(", ", relationIssues) + "." : "")).TrimEnd());
                }

                // 5. PERFORMANCE SCOLAIRE
                var performanceIssues = new List<string>();
                if (!string.IsNullOrWhiteSpace(anamnesis.EasySubjects))
                    performanceIssues.Add($"les matières avec le plus de facilités sont : {anamnesis.EasySubjects}");
                // The three branches are exclusive. Difficulty with hours gives the combined
                // clause, for example "environ 2 heures par soir"; difficulty alone or hours alone
                // each give a shorter clause. A value of 1 stays singular ("heure").
                if (anamnesis.HomeworkDifficulty && anamnesis.HomeworkTimeHours.HasValue)
                    performanceIssues.Add($"{schoolPronoun} a des difficultés à faire ses devoirs, qui lui prennent environ {anamnesis.HomeworkTimeHours.Value} heure{(anamnesis.HomeworkTimeHours.Value > 1 ? "s" : "")} par soir");
                else if (anamnesis.HomeworkDifficulty)
                    performanceIssues.Add($"{schoolPronoun} présente des difficultés pour réaliser ses devoirs");
                else if (anamnesis.HomeworkTimeHours.HasValue)
                    performanceIssues.Add($"les devoirs lui prennent environ {anamnesis.HomeworkTimeHours.Value} heure{(anamnesis.HomeworkTimeHours.Value > 1 ? "s" : "")} par soir");

                if (performanceIssues.Any())
                {
                    // Majuscule en début de détail
                    string perfDetails = string.Join(". ", performanceIssues);
                    // Capitalizes the first clause; a later clause after ". " keeps its own
                    // lowercase start.
                    perfDetails = char.ToUpper(perfDetails[0]) + perfDetails.Substring(1);
                    
                    sections.Add($"Performance scolaire : {perfDetails}.");
                }

                // 6. UTILISATION DES OUTILS SCOLAIRES
                var outils = await _outilScolaireService.GetByPatientIdAsync(patientId);
                // Tools are fetched only here. Blank names are dropped and the rest are lowercased
                // invariantly, in stored order.
                if (outils != null && outils.Any())
                {
                    var mentionedTools = outils
                        .Select(o => o.ToolName)
                        .Where(n => !string.IsNullOrWhiteSpace(n))
                        .Select(n => n.ToLowerInvariant())
                        .ToList();
                    
                    if (mentionedTools.Any())
                    {
                        sections.Add($"Outils scolaires : {patient.FirstName} présente des difficultés d'utilisation avec les outils suivants : {string.Join(", ", mentionedTools)}.");
                    }
                }

                if (!sections.Any())
                {
                    return string.Empty;
                }

                // The logged count is the number of non-empty sub-sections, from one to six.
                _logger.LogInformation("Section scolarité générée avec {SectionCount} sous-sections pour patient {PatientId}", 
                    sections.Count, patientId);

                return string.Join("\n", sections);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Erreur génération section scolarité patient {PatientId}", patientId);
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs the ten generators in sequence and in a fixed order: identity, assessments, past
        /// and current follow-ups, family, personal and medical history, daily life, leisure and
        /// school. Each generator catches its own errors and returns an empty string, so a failing
        /// section drops out while the others are still produced.
        /// </summary>
        public async Task<string> GenerateFullPatientSectionAsync(Guid patientId)
        {
            try
            {
                _logger.LogInformation("Génération section narrative complète pour patient {PatientId}", patientId);

                var sections = new List<string>();

                // 1. Identité et scolarité
                var identityAndSchool = await GenerateIdentityAndSchoolParagraphAsync(patientId);
                // Blank results are skipped so that no empty block ends up between the blank-line
                // separators.
                if (!string.IsNullOrWhiteSpace(identityAndSchool))
                    sections.Add(identityAndSchool);

                // 2. Bilans antérieurs
                var bilans = await GenerateBilansAnterieursAsync(patientId);
                if (!string.IsNullOrWhiteSpace(bilans))
                    sections.Add(bilans);

                // 3. Suivis antérieurs
                var suivisAnterieurs = await GenerateSuivisAnterieursAsync(patientId);
                if (!string.IsNullOrWhiteSpace(suivisAnterieurs))
                    sections.Add(suivisAnterieurs);

                // 4. Suivis actuels
                var suivisActuels = await GenerateSuivisActuelsAsync(patientId);
                if (!string.IsNullOrWhiteSpace(suivisActuels))
                    sections.Add(suivisActuels);

                // 5. Antécédents familiaux
                var antecedentsFamiliaux = await GenerateAntecedentsFamiliauxAsync(patientId);
                if (!string.IsNullOrWhiteSpace(antecedentsFamiliaux))
                    sections.Add(antecedentsFamiliaux);

                // 6. Antécédents personnels
                var antecedentsPersonnels = await GenerateAntecedentsPersonnelsAsync(patientId);
                if (!string.IsNullOrWhiteSpace(antecedentsPersonnels))
                    sections.Add(antecedentsPersonnels);

                // 7. Antécédents médicaux
                var antecedentsMedicaux = await GenerateAntecedentsMedicauxAsync(patientId);
                if (!string.IsNullOrWhiteSpace(antecedentsMedicaux))
                    sections.Add(antecedentsMedicaux);

                // 8. Activités de vie quotidienne
                var vieQuotidienne = await GenerateDailyLifeActivitiesAsync(patientId);
                if (!string.IsNullOrWhiteSpace(vieQuotidienne))
                    sections.Add(vieQuotidienne);

                // 9. Loisirs
                var loisirs = await GenerateLoisirsAsync(patientId);
                if (!string.IsNullOrWhiteSpace(loisirs))
                    sections.Add(loisirs);

                // 10. Scolarité
                var scolarite = await GenerateSchoolSectionAsync(patientId);
                if (!string.IsNullOrWhiteSpace(scolarite))
                    sections.Add(scolarite);

                // Joindre toutes les sections avec deux sauts de ligne
                var result = string.Join("\n\n", sections);
                
                // The count covers only the non-blank sections, at most ten.
                _logger.LogInformation("Section narrative générée avec {SectionCount} paragraphes", sections.Count);
                return result;
            }
            catch (Exception ex)
            {
                // The generators already catch their own errors, so this handler covers failures
                // outside them, such as in logging or joining.
                _logger.LogError(ex, "Erreur génération section narrative complète patient {PatientId}", patientId);
                return string.Empty;
            }
        }
    }
}
