/*
 * Resets the anamnesis fields, builds French preview sentences from them, and loads, saves and
 * edits the patient's one-to-many records. LoadCollectionsAsync resolves one relational service
 * per record type from the service provider and fetches by PatientId. It then reads the anamnesis
 * and maps it onto the view model's properties; SaveCollectionsAsync goes the other way, for the
 * anamnesis only. The add, update and delete commands each write a single item to storage, and the
 * add and delete commands change the matching local list only after that write succeeds. Every
 * method that needs PatientId returns early when it has no value.
 */
using CommunityToolkit.Mvvm.Input;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Jalrarix.ViewModels;

/// <summary>
/// PatientDetailViewModel.Collections.cs - Gestion des collections 1:n pour patient
/// 🔗 Contient BilanAnterieur, SuiviAnterieur, AntecedentMedical, Fratrie, OutilScolaire
/// </summary>
public partial class PatientDetailViewModel
{
    /// <summary>
    /// Puts every anamnesis field back to an empty state: nullable ages, weights, durations and
    /// screen times become null, free-text fields become an empty string, and yes/no flags become
    /// false. Since the previews below test for null or blank text, the previews built from these
    /// fields all return an empty string until real values are set.
    /// </summary>
    private void InitializeAnamnesisDefaults()
    {
        BornAtWeeks = null;
        BirthWeight = null;
        AgeStartedWalking = null;
        CrawlingMode = string.Empty;
        AgeDaytimeDryness = null;
        HasDaytimeAccidents = false;
        DaytimeDrynessBeforePreschool = false;
        AgeNighttimeDryness = null;
        HasNighttimeAccidents = false;
        NighttimeDrynessBeforePreschool = false;
        OralLanguageIssues = string.Empty;
        WrittenLanguageIssues = string.Empty;

        HasGlasses = false;
        GlassesType = string.Empty;
        IsMyope = false;
        IsHypermetrope = false;
        IsAstigmate = false;
        IsPresbyte = false;
        HasStrabisme = false;
        HasGlassesDeRepos = false;

        ClumsyDropsObjects = false;
        ClumsyBumpsInto = false;
        ClumsyFalls = false;
        SlowMovements = false;
        DifficultTimeManagement = false;
        IsFatigable = false;

        MealCutleryDifficulty = false;
        MealCuttingDifficulty = false;
        MealSpills = false;
        MealFoodAround = false;
        MealBringToMouth = false;

        DressingFrontBack = false;
        DressingButtons = false;
        DressingZipper = false;
        DressingSocks = false;
        DressingShoes = false;
        DressingLaces = false;

        HygieneTeeth = false;
        HygieneHair = false;
        HygieneWash = false;
        HygieneNose = false;

        AgeBiking = null;
        AgeSwimming = null;
        SwimmingCoordDifficulty = false;
        RegularSport = string.Empty;

        ScreenTimeWeekday = null;
        ScreenTimeWeekend = null;
        OtherHobbies = string.Empty;

        HasPAP = false;

        RelationDifficultyChildren = false;
        RelationDifficultyYounger = false;
        RelationDifficultySameAge = false;
        RelationDifficultyOlder = false;
        RelationDifficultyTeachers = false;

        EasySubjects = string.Empty;
        HomeworkDifficulty = false;
        HomeworkTimeHours = null;

        LackOfCareGeneral = false;
        LackOfCareNotebooks = false;
        LackOfCareFolders = false;
        LackOfCareRulers = false;
        DisorganizedBackpack = false;
        DisorganizedLocker = false;
        DisorganizedRoom = false;
        ForgetsThings = false;
        ForgetsHomework = false;

        WritingDifficultySinceKindergarten = false;
        SlowWriting = false;
        PainfulWriting = false;
        NeedsExtraTime = false;
        DifficultyUnderstandingMaps = false;
        DifficultyUnderstandingGraphs = false;
        FineMotorCrafts = false;
        FineMotorSmallItems = false;
        FineMotorColoring = false;
        FineMotorGraphs = false;
        DislikesDrawing = false;
        DrawingsNotResembling = false;
        DrawingsPoor = false;
    }
    /// <summary>
    /// Yields a sentence only when the text has non-whitespace content. For example, FirstName
    /// "Léa" and issues "un bégaiement" give "Sur le plan du langage oral, Léa présente un
    /// bégaiement." The text is inserted as typed, so its casing and punctuation carry into the
    /// sentence.
    /// </summary>
    public string OralLanguagePreview =>
        !string.IsNullOrWhiteSpace(OralLanguageIssues)
            ? $"Sur le plan du langage oral, {FirstName} présente {OralLanguageIssues}."
            : string.Empty;

    /// <summary>
    /// Same rule as the oral language preview, applied to the written language text.
    /// </summary>
    public string WrittenLanguagePreview =>
        !string.IsNullOrWhiteSpace(WrittenLanguageIssues)
            ? $"Sur le plan du langage écrit, {FirstName} présente {WrittenLanguageIssues}."
            : string.Empty;

    public string CrawlingModePreview
    {
        get
        {
            // Without a walking age there is no sentence, even if a crawling mode was entered,
            // because the crawling mode only decorates the walking sentence.
            if (AgeStartedWalking == null)
                return string.Empty;

            // Any gender value other than Female, including an unset one, gives the masculine
            // pronoun.
            string prefix = Gender == Gender.Female ? "Elle" : "Il";
            string result = $"{prefix} a commencé à marcher vers {AgeStartedWalking} mois";

            // The mode is lower-cased with the current culture and put in parentheses. For
            // example, age 14 and mode "Quatre pattes" give "Il a commencé à marcher vers 14 mois
            // (quatre pattes)." for a patient who is not female.
            if (!string.IsNullOrWhiteSpace(CrawlingMode))
                result += $" ({CrawlingMode.ToLower()})";

            return result + ".";
        }
    }

    /// <summary>
    /// Returns an empty string for blank text; otherwise the sport text is placed after the first
    /// name exactly as entered.
    /// </summary>
    public string RegularSportPreview =>
        !string.IsNullOrWhiteSpace(RegularSport)
            ? $"{FirstName} pratique régulièrement {RegularSport}."
            : string.Empty;

    /// <summary>
    /// Follows the same blank-text rule as the sport preview, with the hobbies text placed after
    /// "apprécie également".
    /// </summary>
    public string OtherHobbiesPreview =>
        !string.IsNullOrWhiteSpace(OtherHobbies)
            ? $"{FirstName} apprécie également {OtherHobbies}."
            : string.Empty;

    /// <summary>
    /// Phrase générée pour les antécédents médicaux
    /// </summary>
    public string AntecedentsMedicauxPreview
    {
        get
        {
            // Only ongoing entries with a non-blank description count. A new entry from
            // AddAntecedentMedicalAsync has an empty description and IsOngoing false, so it stays
            // out of the sentence until both are filled. The null-conditional makes a null
            // collection behave like an empty one.
            var antecedents = AntecedentsMedicaux?
                .Where(a => a.IsOngoing && !string.IsNullOrWhiteSpace(a.Description))
                .ToList();

            if (antecedents == null || !antecedents.Any())
                return string.Empty;

            // Chooses the feminine or masculine agreement of the adjective from the patient's
            // gender, using the same rule as the walking preview.
            string atteinte = Gender == Gender.Female ? "atteinte" : "atteint";
            // Descriptions are lower-cased with the invariant culture and joined with commas. For
            // example, "Asthme" and "Eczéma" for a female patient give "Léa est atteinte de
            // asthme, eczéma."
            string antecedentsList = string.Join(", ", antecedents.Select(a => a.Description.ToLowerInvariant()));

            return $"{FirstName} est {atteinte} de {antecedentsList}.";
        }
    }

    /// <summary>
    /// Force le rafraîchissement du preview des antécédents (à appeler après ajout/suppression)
    /// </summary>
    public void RefreshAntecedentsMedicauxPreview()
    {
        // The preview is computed on each read from the collection, so a bound view only picks up
        // list changes when this notification is raised. The add and delete antecedent commands
        // call this method after changing the list.
        OnPropertyChanged(nameof(AntecedentsMedicauxPreview));
    }

    /// <summary>
    /// Initialise les collections vides
    /// </summary>
    private void InitializeCollections()
    {
        // New empty lists are assigned in place of any existing ones, and setting Anamnesis to
        // null marks that no record has been loaded yet.
        BilansAnterieurs = [];
        SuivisAnterieurs = [];
        AntecedentsMedicaux = [];
        Fratries = [];
        OutilsScolaires = [];
        Anamnesis = null;
        _logger.LogDebug("✨ Collections initialisées (vides)");
    }

    /// <summary>
    /// Charge toutes les collections 1:n depuis la BD
    /// </summary>
    private async Task LoadCollectionsAsync()
    {
        // Without an id there is nothing to query, so the method logs a warning and returns,
        // leaving the current collections as they are.
        if (!PatientId.HasValue)
        {
            _logger.LogWarning("⚠️ LoadCollectionsAsync appelé sans PatientId");
            return;
        }

        _logger.LogInformation("📥 Chargement des collections pour patient {PatientId}...", PatientId.Value);

        try
        {
            // 🔗 Charger les entités 1:n
            var bilansList = await _serviceProvider
                .GetRequiredService<IRelationalService<BilanAnterieur>>()
                .GetByPatientIdAsync(PatientId.Value);
            // Sorted with the most recent assessment first. AddBilanAnterieurAsync inserts new
            // items, dated today, at index 0, which fits this newest-first order.
            BilansAnterieurs = [.. bilansList.OrderByDescending(b => b.AssessmentDate)];

            var suivisList = await _serviceProvider
                .GetRequiredService<IRelationalService<SuiviAnterieur>>()
                .GetByPatientIdAsync(PatientId.Value);
            // Same newest-first ordering, by start date; AddSuiviAnterieurAsync also inserts at
            // index 0.
            SuivisAnterieurs = [.. suivisList.OrderByDescending(s => s.StartDate)];

            var antecedentsList = await _serviceProvider
                .GetRequiredService<IRelationalService<AntecedentMedical>>()
                .GetByPatientIdAsync(PatientId.Value);
            // Antecedents keep the order in which the service returns them.
            AntecedentsMedicaux = [.. antecedentsList];

            var fratriesList = await _serviceProvider
                .GetRequiredService<IRelationalService<Fratrie>>()
                .GetByPatientIdAsync(PatientId.Value);
            // Siblings are sorted by ascending age. AddFratrieAsync appends new siblings with Age
            // 0 at the end, so they sit last until the next load re-sorts them.
            Fratries = [.. fratriesList.OrderBy(f => f.Age)];

            var outilsList = await _serviceProvider
                .GetRequiredService<IRelationalService<OutilScolaire>>()
                .GetByPatientIdAsync(PatientId.Value);
            // School tools keep the service's order.
            OutilsScolaires = [.. outilsList];

            // Logs each tool's name details; a length of -1 marks a null name, which separates a
            // null name from empty text.
            _logger.LogInformation("📋 OutilsScolaires chargés ({Count} items):", OutilsScolaires.Count);
            foreach (var outil in OutilsScolaires)
            {
                _logger.LogInformation("  - Id: {Id}, ToolName: '{ToolName}' (Length: {Length}, IsEmpty: {IsEmpty}, IsNull: {IsNull})", 
                    outil.Id, 
                    outil.ToolName, 
                    outil.ToolName?.Length ?? -1,
                    string.IsNullOrEmpty(outil.ToolName),
                    outil.ToolName == null);
            }

            // 📖 Charger l'anamnèse (singleton 1:1)
            Anamnesis = await _patientService.GetAnamnesisAsync(PatientId.Value);
            // Anamnesis can be null here, as the summary log below reports, and the mapping is
            // called in that case too.
            MapAnamnesisToViewModel(Anamnesis);

            _logger.LogInformation(
                "✅ Collections chargées : {BilanCount} bilans, {SuiviCount} suivis, {AntecedentCount} antécédents, {FratrieCount} fratries, {OutilCount} outils, Anamnèse: {HasAnamnesis}",
                BilansAnterieurs.Count, SuivisAnterieurs.Count, AntecedentsMedicaux.Count, Fratries.Count, OutilsScolaires.Count, Anamnesis != null ? "Oui" : "Non");
        }
        catch (Exception ex)
        {
            // The error is logged and then rethrown so the caller sees the failure. Collections
            // assigned before the failing call keep their new contents, and those after it keep
            // their old ones.
            _logger.LogError(ex, "❌ Erreur lors du chargement des collections");
            throw;
        }
    }

    /// <summary>
    /// Sauvegarde l'anamnèse
    /// </summary>
    private async Task SaveCollectionsAsync()
    {
        // Without an id the anamnesis can't be linked to a patient, so the method logs a warning
        // and returns without saving.
        if (!PatientId.HasValue)
        {
            _logger.LogWarning("⚠️ SaveCollectionsAsync appelé sans PatientId");
            return;
        }

        _logger.LogInformation("💾 Sauvegarde des collections...");

        try
        {
            // 📖 Sauvegarder TOUTE l'anamnèse (70 propriétés)
            Anamnesis = GetAnamnesisFromViewModel();
            // The cast is safe because of the guard above. The id is set after the mapping so the
            // saved record belongs to the current patient, whatever the mapped object held.
            Anamnesis.PatientId = (Guid)PatientId;
            // Only the anamnesis is written here. The one-to-many records are stored one by one,
            // by the commands below, at the moment each is added, updated or removed.
            await _patientService.SaveAnamnesisAsync(Anamnesis);
            _logger.LogDebug("✅ Anamnèse sauvegardée (70 propriétés mappées)");

            _logger.LogInformation("✅ Collections sauvegardées");
        }
        catch (Exception ex)
        {
            // The error is logged and rethrown so the caller can react to a failed save.
            _logger.LogError(ex, "❌ Erreur lors de la sauvegarde des collections");
            throw;
        }
    }

    /// <summary>
    /// The toolkit generates AddFratrieCommand from this method. The sibling is created in storage
    /// before it is added to the local list, so a failed create leaves the list unchanged. That
    /// error is logged but not rethrown.
    /// </summary>
    [RelayCommand]
    private async Task AddFratrieAsync()
    {
        if (!PatientId.HasValue)
        {
            _logger.LogWarning("⚠️ Impossible d'ajouter une fratrie sans PatientId");
            return;
        }

        try
        {
            // ✨ Créer avec FLUID defaults - Pas de champ requis à renseigner!
            var newFratrie = new Fratrie
            {
                Id = Guid.NewGuid(),
                PatientId = PatientId.Value,
                Age = 0,
                Gender = string.Empty
            };

            // The sibling is stored with Age 0 and an empty gender, so no input is needed before
            // it exists.
            await _serviceProvider.GetRequiredService<IRelationalService<Fratrie>>()
                .CreateAsync(newFratrie);

            // Ajouter à la collection locale
            Fratries.Add(newFratrie);
            _logger.LogDebug("✅ Fratrie ajoutée");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors de l'ajout d'une fratrie");
        }
    }

    /// <summary>
    /// Writes the item passed as the command parameter in its current state; only storage is
    /// written and the local list is not changed.
    /// </summary>
    [RelayCommand]
    private async Task UpdateFratrieAsync(Fratrie item)
    {
        // A null parameter is ignored without logging.
        if (item == null)
            return;

        try
        {
            await _serviceProvider.GetRequiredService<IRelationalService<Fratrie>>()
                .UpdateAsync(item);

            _logger.LogDebug("✅ Fratrie mise à jour");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors de la mise à jour d'une fratrie");
        }
    }

    /// <summary>
    /// The item is deleted in storage by its Id first. It is removed from the local list only if
    /// that call succeeds, so a failure keeps it visible.
    /// </summary>
    [RelayCommand]
    private async Task DeleteFratrieAsync(Fratrie item)
    {
        if (item == null)
            return;

        try
        {
            await _serviceProvider.GetRequiredService<IRelationalService<Fratrie>>()
                .DeleteAsync(item.Id);

            // Retirer de la collection locale
            Fratries.Remove(item);
            _logger.LogDebug("✅ Fratrie supprimée");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors de la suppression d'une fratrie");
        }
    }

    /// <summary>
    /// The new assessment is dated today, with "Pas d'information" as its specialty and an empty
    /// practitioner name.
    /// </summary>
    [RelayCommand]
    private async Task AddBilanAnterieurAsync()
    {
        if (!PatientId.HasValue)
        {
            _logger.LogWarning("⚠️ Impossible d'ajouter un bilan sans PatientId");
            return;
        }

        try
        {
            // ✨ Créer avec FLUID defaults - Pas de champ requis à renseigner!
            var newBilan = new BilanAnterieur
            {
                Id = Guid.NewGuid(),
                PatientId = PatientId.Value,
                AssessmentDate = DateTime.Today,
                Specialty = "Pas d'information",
                PractitionerName = string.Empty
            };

            // The assessment is stored before being inserted at index 0, which matches the
            // newest-first order of the loaded list.
            await _serviceProvider.GetRequiredService<IRelationalService<BilanAnterieur>>()
                .CreateAsync(newBilan);

            // Ajouter à la collection locale
            BilansAnterieurs.Insert(0, newBilan);
            _logger.LogDebug("✅ Bilan antérieur ajouté");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors de l'ajout d'un bilan antérieur");
        }
    }

    /// <summary>
    /// Persists the edited assessment; the local list is not changed.
    /// </summary>
    [RelayCommand]
    private async Task UpdateBilanAnterieurAsync(BilanAnterieur item)
    {
        if (item == null)
            return;

        try
        {
            await _serviceProvider.GetRequiredService<IRelationalService<BilanAnterieur>>()
                .UpdateAsync(item);

            _logger.LogDebug("✅ Bilan antérieur mis à jour");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors de la mise à jour d'un bilan antérieur");
        }
    }

    /// <summary>
    /// Deletes in storage by Id, then removes the item locally only on success.
    /// </summary>
    [RelayCommand]
    private async Task DeleteBilanAnterieurAsync(BilanAnterieur item)
    {
        if (item == null)
            return;

        try
        {
            await _serviceProvider.GetRequiredService<IRelationalService<BilanAnterieur>>()
                .DeleteAsync(item.Id);

            // Retirer de la collection locale
            BilansAnterieurs.Remove(item);
            _logger.LogDebug("✅ Bilan antérieur supprimé");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors de la suppression d'un bilan antérieur");
        }
    }

    /// <summary>
    /// Follows the same steps as the assessment add, with today as the start date and new items
    /// inserted at index 0.
    /// </summary>
    [RelayCommand]
    private async Task AddSuiviAnterieurAsync()
    {
        if (!PatientId.HasValue)
        {
            _logger.LogWarning("⚠️ Impossible d'ajouter un suivi sans PatientId");
            return;
        }

        try
        {
            // ✨ Créer avec FLUID defaults - Pas de champ requis à renseigner!
            var newSuivi = new SuiviAnterieur
            {
                Id = Guid.NewGuid(),
                PatientId = PatientId.Value,
                StartDate = DateTime.Today,
                Specialty = "Pas d'information",
                PractitionerName = string.Empty
            };

            await _serviceProvider.GetRequiredService<IRelationalService<SuiviAnterieur>>()
                .CreateAsync(newSuivi);

            // Ajouter à la collection locale
            SuivisAnterieurs.Insert(0, newSuivi);
            _logger.LogDebug("✅ Suivi antérieur ajouté");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors de l'ajout d'un suivi antérieur");
        }
    }

    /// <summary>
    /// Persists the edited follow-up; only storage is written.
    /// </summary>
    [RelayCommand]
    private async Task UpdateSuiviAnterieurAsync(SuiviAnterieur item)
    {
        if (item == null)
            return;

        try
        {
            await _serviceProvider.GetRequiredService<IRelationalService<SuiviAnterieur>>()
                .UpdateAsync(item);

            _logger.LogDebug("✅ Suivi antérieur mis à jour");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors de la mise à jour d'un suivi antérieur");
        }
    }

    /// <summary>
    /// The follow-up is removed locally only after the storage delete succeeds.
    /// </summary>
    [RelayCommand]
    private async Task DeleteSuiviAnterieurAsync(SuiviAnterieur item)
    {
        if (item == null)
            return;

        try
        {
            await _serviceProvider.GetRequiredService<IRelationalService<SuiviAnterieur>>()
                .DeleteAsync(item.Id);

            // Retirer de la collection locale
            SuivisAnterieurs.Remove(item);
            _logger.LogDebug("✅ Suivi antérieur supprimé");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors de la suppression d'un suivi antérieur");
        }
    }

    /// <summary>
    /// The new antecedent starts with an empty description and not ongoing, so the preview text is
    /// unchanged. The refresh is still raised after the local add.
    /// </summary>
    [RelayCommand]
    private async Task AddAntecedentMedicalAsync()
    {
        if (!PatientId.HasValue)
        {
            _logger.LogWarning("⚠️ Impossible d'ajouter un antécédent sans PatientId");
            return;
        }

        try
        {
            // ✨ Créer avec FLUID defaults - Pas de champ requis à renseigner!
            var newAntecedent = new AntecedentMedical
            {
                Id = Guid.NewGuid(),
                PatientId = PatientId.Value,
                Description = string.Empty,
                IsOngoing = false
            };

            await _serviceProvider.GetRequiredService<IRelationalService<AntecedentMedical>>()
                .CreateAsync(newAntecedent);

            // Ajouter à la collection locale
            AntecedentsMedicaux.Add(newAntecedent);

            // Forcer le rafraîchissement du preview
            RefreshAntecedentsMedicauxPreview();

            _logger.LogDebug("✅ Antécédent médical ajouté");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors de l'ajout d'un antécédent médical");
        }
    }

    /// <summary>
    /// Persists the edited antecedent; this method raises no preview refresh of its own.
    /// </summary>
    [RelayCommand]
    private async Task UpdateAntecedentMedicalAsync(AntecedentMedical item)
    {
        if (item == null)
            return;

        try
        {
            await _serviceProvider.GetRequiredService<IRelationalService<AntecedentMedical>>()
                .UpdateAsync(item);

            _logger.LogDebug("✅ Antécédent médical mis à jour");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors de la mise à jour d'un antécédent médical");
        }
    }

    /// <summary>
    /// After a successful storage delete, the antecedent is removed locally and the preview is
    /// refreshed, so a removed ongoing entry drops out of the sentence.
    /// </summary>
    [RelayCommand]
    private async Task DeleteAntecedentMedicalAsync(AntecedentMedical item)
    {
        if (item == null)
            return;

        try
        {
            await _serviceProvider.GetRequiredService<IRelationalService<AntecedentMedical>>()
                .DeleteAsync(item.Id);

            // Retirer de la collection locale
            AntecedentsMedicaux.Remove(item);

            // Forcer le rafraîchissement du preview
            RefreshAntecedentsMedicauxPreview();

            _logger.LogDebug("✅ Antécédent médical supprimé");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors de la suppression d'un antécédent médical");
        }
    }

    /// <summary>
    /// The tool name is prefilled with "Pas d'information" and stored before being appended. A
    /// failed create is logged and leaves the list unchanged.
    /// </summary>
    [RelayCommand]
    private async Task AddOutilScolaireAsync()
    {
        if (!PatientId.HasValue)
        {
            _logger.LogWarning("⚠️ Impossible d'ajouter un outil sans PatientId");
            return;
        }

        try
        {
            // ✨ Préremplir le texte prédéfini "Pas d'information" pour une cohérence et une efficacité de l'app.
            var newOutil = new OutilScolaire
            {
                Id = Guid.NewGuid(),
                PatientId = PatientId.Value,
                ToolName = "Pas d'information"
            };

            await _serviceProvider.GetRequiredService<IRelationalService<OutilScolaire>>()
                .CreateAsync(newOutil);

            // Ajouter à la collection locale
            OutilsScolaires.Add(newOutil);
            _logger.LogDebug("✅ Outil scolaire ajouté");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur lors de l'ajout d'un outil scolaire");
        }
    }
}
