/*
 * Holds the editable patient form: contact, family, school, anamnesis and school-tool data, plus
 * the related collections and custom fields. The constructor fills defaults and then hooks
 * PropertyChanged. InitializeAsync either loads an existing patient and its collections or resets
 * the defaults, then loads custom fields and clears IsDirty, with auto-save blocked the whole
 * time. After that, each user-facing property change bumps a version counter, sets IsDirty and may
 * start a background SaveAsync, which runs at most once per 10-second window. SaveAsync runs one
 * call at a time under a semaphore: it validates five required fields, creates or updates the
 * patient, then saves the collections and custom fields. Deleting takes two steps: DeleteAsync
 * raises DeleteRequested, and the listener then calls ConfirmDeleteAsync.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Services.Data;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalrarix.ViewModels
{
    /// <summary>
    /// ViewModel pour Patient Detail Window (Edit/Create mode)
    /// Testable, isolé de l'UI, responsable de LoadPatientAsync + SaveAsync
    /// </summary>
    public partial class PatientDetailViewModel : ViewModelBase
    {
        #region Properties - Contact

        /// <summary>
        /// Each generated property here raises PropertyChanged on change, which the dirty tracking
        /// treats as a user edit that may start an auto-save.
        /// </summary>
        [ObservableProperty]
        private string _email = string.Empty;

        [ObservableProperty]
        private string _phone = string.Empty;

        [ObservableProperty]
        private string _address = string.Empty;

        [ObservableProperty]
        private string _notes = string.Empty;

        /// <summary>
        /// Indique si le patient a au moins une information de contact
        /// </summary>
        public bool HasContactInfo =>
    !string.IsNullOrWhiteSpace(Email) ||
    !string.IsNullOrWhiteSpace(Phone) ||
    !string.IsNullOrWhiteSpace(Address);

        /// <summary>
        /// Champs personnalisés du patient
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<CustomFieldItemViewModel> _customFields = new();

        #endregion

        #region Properties - Context Familial

        /// <summary>
        /// Free-text family fields; a null from the entity becomes an empty string on load, and the
        /// text is trimmed on save.
        /// </summary>
        [ObservableProperty]
        private string _parentalSituation = string.Empty;

        [ObservableProperty]
        private string _custodyMode = string.Empty;

        #endregion

        #region Properties - Informations Générales

        /// <summary>
        /// Required fields: a null, empty or whitespace-only value makes SaveAsync fail validation.
        /// In edit mode they also make up WindowTitle.
        /// </summary>
        [ObservableProperty]
        private string _firstName = string.Empty;

        [ObservableProperty]
        private string _lastName = string.Empty;

        #endregion

        #region Properties - Informations Scolaires

        /// <summary>
        /// Optional school fields, trimmed before they are written to the entity.
        /// </summary>
        [ObservableProperty]
        private string _schoolName = string.Empty;

        [ObservableProperty]
        private string _schoolCity = string.Empty;

        /// <summary>
        /// Kept as free text rather than a number, and mapped to the entity the same way as the
        /// other optional strings.
        /// </summary>
        [ObservableProperty]
        private string _redoubledGrades = string.Empty;

        #endregion

        #region Properties - Accompagnement Scolaire

        /// <summary>
        /// Collection des outils scolaires configurés pour ce patient
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<OutilScolaire> _outilsScolaires = new();

        /// <summary>
        /// Writes one tool straight to storage through the relational service, apart from
        /// SaveAsync, and leaves OutilsScolaires unchanged.
        /// </summary>
        [RelayCommand]
        private async Task UpdateOutilScolaireAsync(OutilScolaire item)
        {
            // A bound command parameter can arrive as null; the command logs it and does nothing.
            if (item == null)
            {
                _logger.LogWarning("⚠️ UpdateOutilScolaire appelé avec item null");
                return;
            }

            try
            {
                _logger.LogDebug("🔄 UpdateOutilScolaire - Id: {Id}, ToolName: '{ToolName}'", item.Id, item.ToolName);

                // The service is resolved from the provider on each call rather than held in a
                // field.
                var relationalService = _serviceProvider.GetRequiredService<IRelationalService<OutilScolaire>>();
                // The result is only logged; it changes neither the UI nor any error property.
                var result = await relationalService.UpdateAsync(item);

                _logger.LogDebug("✅ Outil scolaire mis à jour - Result: {Result}, Id: {Id}, ToolName: '{ToolName}'",
                    result, item.Id, item.ToolName);
            }
            catch (Exception ex)
            {
                // Failures are logged only; the user sees no error message or status.
                _logger.LogError(ex, "❌ Erreur lors de la mise à jour d'un outil scolaire - Id: {Id}", item.Id);
            }
        }

        /// <summary>
        /// Deletes a tool by its Id in storage, then drops it from the bound collection.
        /// </summary>
        [RelayCommand]
        private async Task DeleteOutilScolaireAsync(OutilScolaire item)
        {
            // A null parameter is ignored silently, unlike the update command, which logs a
            // warning.
            if (item == null) return;

            try
            {
                var relationalService = _serviceProvider.GetRequiredService<IRelationalService<OutilScolaire>>();
                await relationalService.DeleteAsync(item.Id);
                // The item is removed only after DeleteAsync returns, so a failed delete leaves it
                // visible. Removing from the collection raises CollectionChanged, not this view
                // model's PropertyChanged, so it doesn't set IsDirty.
                OutilsScolaires.Remove(item);
                _logger.LogDebug("✅ Outil scolaire supprimé");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Erreur lors de la suppression d'un outil scolaire");
            }
        }

        #endregion

        #region Properties - Anamnèse (Skills & Preferences)

        /// <summary>
        /// Sport régulier pratiqué (ex: "Natation 2x/semaine, Football le samedi")
        /// </summary>
        [ObservableProperty]
        private string _regularSport = string.Empty;

        /// <summary>
        /// Autres activités / loisirs (ex: "Dessin, Lecture, Jeux vidéo")
        /// </summary>
        [ObservableProperty]
        private string _otherHobbies = string.Empty;

        /// <summary>
        /// Mode de déplacement au sol (ex: "Rampe", "4 pattes", "Bondissement", "Demi glissé")
        /// </summary>
        [ObservableProperty]
        private string _crawlingMode = string.Empty;

        /// <summary>
        /// Problèmes de langage oral (ex: "Apraxie de la parole", "Troubles articulatoires")
        /// </summary>
        [ObservableProperty]
        private string _oralLanguageIssues = string.Empty;

        /// <summary>
        /// Problèmes de langage écrit (ex: "Dyslexie", "Dysorthographie")
        /// </summary>
        [ObservableProperty]
        private string _writtenLanguageIssues = string.Empty;

        /// <summary>
        /// Type de lunettes (ex: "Vision de loin", "Vision de près", "Myopie", "Presbytie")
        /// </summary>
        [ObservableProperty]
        private string _glassesType = string.Empty;

        #endregion

        #region Properties - Bilans antérieurs et Suivis

        /// <summary>
        /// Collection des bilans antérieurs
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<BilanAnterieur> _bilansAnterieurs = new();

        /// <summary>
        /// Collection des suivis antérieurs (kiné, ortho, psy)
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<SuiviAnterieur> _suivisAnterieurs = new();

        #endregion

        #region Collections

        /// <summary>
        /// Loaded with the patient in edit mode and written by SaveAsync after the patient row has
        /// been created or updated.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<AntecedentMedical> _antecedentsMedicaux = new();

        [ObservableProperty]
        private ObservableCollection<Fratrie> _fratries = new();

        [ObservableProperty]
        private string _easySubjects = string.Empty;

        #endregion

        #region State Properties

        /// <summary>
        /// Time (UTC) when the last auto-save was launched. Because it starts at MinValue, the
        /// first change after loading always passes the 10-second throttle.
        /// </summary>
        private DateTime _lastAutoSave = DateTime.MinValue;

        /// <summary>
        /// A semaphore with one slot serializes SaveAsync between background auto-saves and manual
        /// saves. For example, if two saves queue up in create mode, the second one runs after
        /// PatientId is set and takes the update branch instead of creating a second patient.
        /// </summary>
        private readonly SemaphoreSlim _saveLock = new(1, 1);

        /// <summary>
        /// Incremented atomically on every tracked change. SaveAsync compares it before and after
        /// saving to decide whether IsDirty may be cleared.
        /// </summary>
        private int _changeVersion;

        #endregion

        #region Computed Properties

        /// <summary>
        /// True si mode Edit (patient existe), False si mode Create
        /// </summary>
        public bool IsEditMode => PatientId.HasValue;

        /// <summary>
        /// True si mode Create (nouveau patient), False si mode Edit
        /// </summary>
        public bool IsCreateMode => !PatientId.HasValue;

        /// <summary>
        /// Titre de la fenêtre : "Nouveau patient" ou "Éditer [FirstName] [LastName]"
        /// </summary>
        public string WindowTitle => IsEditMode
            ? $"Éditer {FirstName} {LastName}"
            : "Nouveau patient";

        #endregion

        #region Constructor

        /// <summary>
        /// Every dependency is required; a null argument throws ArgumentNullException.
        /// </summary>
        public PatientDetailViewModel(
            IPatientService patientService,
            IAuthService authService,
            IServiceProvider serviceProvider,
            ILogger<PatientDetailViewModel> logger)
        {
            // InitializeDefaults runs before tracking is registered, so setting the defaults
            // neither marks the form dirty nor starts a save.
            _patientService = patientService ?? throw new ArgumentNullException(nameof(patientService));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Initialiser propriétés avec valeurs par défaut (pour éviter null)
            InitializeDefaults();

            // Register to property changes to track dirty state
            EnableIsDirtyTracking();
        }

        #endregion

        #region Initialization

        /// <summary>
        /// Initialiser le ViewModel (charger patient si Edit mode)
        /// </summary>
        public async Task InitializeAsync(Guid? patientId)
        {
            try
            {
                // While this flag is set, loaded values still raise PropertyChanged and set
                // IsDirty, but TriggerAutoSave returns early. That is why ResetIsDirty runs at the
                // end.
                _isLoading = true; // Block auto-save during loading

                // A null id means create mode; IsEditMode and IsCreateMode are both derived from
                // PatientId.
                PatientId = patientId;

                if (IsEditMode)
                {
                    _logger.LogInformation("🔧 Initialisation en mode EDIT pour patient {PatientId}", patientId);
                    // Throws if the patient can't be found; that exception reaches the rethrow
                    // below.
                    await LoadPatientAsync();
                }
                else
                {
                    _logger.LogInformation("➕ Initialisation en mode CREATE");
                    // Defaults are reset again here, so a form that already holds values starts
                    // empty in create mode.
                    InitializeDefaults();
                }

                // Charger les custom fields après le Patient
                await LoadCustomFieldsAsync();

                // Réinitialiser IsDirty après chargement (pas de sauvegarde initiale)
                ResetIsDirty();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Erreur lors de l'initialisation du ViewModel");
                // The exception is rethrown so the caller sees the failure; the finally block
                // still re-enables auto-save.
                throw;
            }
            finally
            {
                // Runs on success and on failure alike, so auto-save is never left disabled.
                _isLoading = false; // Enable auto-save after loading completes
            }
        }

        /// <summary>
        /// Charger le patient existant (Edit mode uniquement)
        /// </summary>
        private async Task LoadPatientAsync()
        {
            // Precondition: edit mode only. InitializeAsync calls this only after PatientId has
            // been set.
            if (!PatientId.HasValue)
            {
                throw new InvalidOperationException("PatientId doit être défini pour charger un patient");
            }

            _logger.LogInformation("📥 Chargement patient {PatientId}...", PatientId.Value);

            // The loaded entity is kept because the edit branch of SaveAsync changes this same
            // instance and passes it to UpdateAsync; without it, an edit-mode save throws.
            _patient = await _patientService.GetByIdAsync(PatientId.Value);
            if (_patient == null)
            {
                // A missing patient is treated as an error, not as a switch to create mode.
                throw new InvalidOperationException($"Patient {PatientId.Value} introuvable");
            }

            // Mapper Patient entity → ViewModel properties
            MapPatientToViewModel(_patient);

            // Charger les collections
            await LoadCollectionsAsync();

            _logger.LogInformation("✅ Patient chargé : {FullName}", _patient.GetFullName());
        }

        /// <summary>
        /// Initialiser valeurs par défaut pour nouveau patient
        /// </summary>
        private void InitializeDefaults()
        {
            // Resets every scalar field, then the collections and the anamnesis fields.
            FirstName = string.Empty;
            LastName = string.Empty;
            // The default birth date is today's local date at midnight, eight years back. Today's
            // date is Local kind, so the offset is the machine's local offset.
            DateOfBirth = new DateTimeOffset(DateTime.Today.AddYears(-8)); // Par défaut 8 ans
            // Gender and SchoolGrade start as NotSpecified, which SaveAsync rejects, so a new
            // patient can't be saved until both are chosen.
            Gender = Gender.NotSpecified;
            SchoolGrade = SchoolGrade.NotSpecified;
            SchoolName = string.Empty;
            SchoolCity = string.Empty;
            RedoubledGrades = string.Empty;
            HasAesh = false;
            // Null means no hours have been entered.
            AeshHoursPerWeek = null;
            HasRased = false;
            ParentalSituation = string.Empty;
            CustodyMode = string.Empty;
            Email = string.Empty;
            Phone = string.Empty;
            Address = string.Empty;
            Notes = string.Empty;

            // Initialiser collections
            InitializeCollections();

            // Initialiser champs anamnèse
            InitializeAnamnesisDefaults();

            _logger.LogDebug("✨ Valeurs par défaut initialisées");
        }

        /// <summary>
        /// Mapper Patient entity → ViewModel properties
        /// </summary>
        private void MapPatientToViewModel(Patient patient)
        {
            // Names are copied as stored; the other nullable strings are turned into empty strings
            // so bindings never get null.
            FirstName = patient.FirstName;
            LastName = patient.LastName;
            // The offset comes from the DateTime Kind: zero for Utc, the local offset otherwise.
            DateOfBirth = new DateTimeOffset(patient.DateOfBirth);
            Gender = patient.Gender;
            SchoolGrade = patient.SchoolGrade;
            SchoolName = patient.SchoolName ?? string.Empty;
            SchoolCity = patient.SchoolCity ?? string.Empty;
            RedoubledGrades = patient.RedoubledGrades ?? string.Empty;
            HasAesh = patient.HasAesh;
            AeshHoursPerWeek = patient.AeshHoursPerWeek;
            HasRased = patient.HasRased;
            ParentalSituation = patient.ParentalSituation ?? string.Empty;
            CustodyMode = patient.CustodyMode ?? string.Empty;
            Email = patient.Email ?? string.Empty;
            Phone = patient.Phone ?? string.Empty;
            Address = patient.Address ?? string.Empty;
            Notes = patient.Notes ?? string.Empty;

            _logger.LogDebug("✅ Propriétés mappées depuis Patient entity");
        }

        #endregion

        #region Helper Methods - Initialisation & Tracking

        /// <summary>
        /// Réinitialiser IsDirty à false après chargement initial
        /// </summary>
        private void ResetIsDirty()
        {
            // Setting IsDirty raises PropertyChanged, but IsDirty is on the ignore list, so this
            // doesn't loop back into tracking.
            IsDirty = false;
            _logger.LogDebug("🔄 IsDirty réinitialisé");
        }

        /// <summary>
        /// Activer le tracking des changements pour marquer IsDirty
        /// </summary>
        private void EnableIsDirtyTracking()
        {
            // Marquer IsDirty dès qu'une propriété change
            PropertyChanged += (s, e) =>
            {
                // Ignorer les changements de propriétés internes
                if (e.PropertyName == nameof(IsDirty) ||
                    e.PropertyName == nameof(IsEditMode) ||
                    e.PropertyName == nameof(IsCreateMode) ||
                    e.PropertyName == nameof(WindowTitle) ||
                    e.PropertyName == nameof(FullName) ||
                    e.PropertyName == nameof(Age) ||
                    e.PropertyName == nameof(AgeFormatted) ||
                    e.PropertyName == nameof(SchoolInfo) ||
                    e.PropertyName == nameof(SchoolSupportSummary) ||
                    e.PropertyName == nameof(FamilySummary) ||
                    e.PropertyName == nameof(HasContactInfo) ||
                    // Validation error properties (modifiées dans SaveAsync, ne doivent pas déclencher auto-save)
                    e.PropertyName == nameof(FirstNameError) ||
                    e.PropertyName == nameof(LastNameError) ||
                    e.PropertyName == nameof(DateOfBirthError) ||
                    e.PropertyName == nameof(GenderError) ||
                    e.PropertyName == nameof(SchoolGradeError) ||
                    e.PropertyName == nameof(ErrorMessage) ||
                    e.PropertyName == nameof(Anamnesis) ||
                    e.PropertyName == nameof(PatientId) ||
                    // Auto-save status properties (modifiées dans SaveAsync, ne doivent pas déclencher auto-save)
                    e.PropertyName == nameof(LastSaveStatus) ||
                    e.PropertyName == nameof(IsSaving))
                {
                    // The listed names are derived values, validation output or save status that
                    // the view model sets itself. Counting them would turn a save's own status
                    // updates into new edits that start yet another save.
                    return;
                }

                // The counter goes up before the dirty check, so every change counts, even while
                // the form is already dirty.
                Interlocked.Increment(ref _changeVersion);

                // Marquer dirty pour toute autre propriété (modification utilisateur)
                // IsDirty est un indicateur visuel uniquement, la sauvegarde est toujours active
                if (!IsDirty)
                {
                    // Set only on the first change, which avoids a notification and a log entry
                    // for each keystroke.
                    IsDirty = true;
                    _logger.LogDebug("✏️ Formulaire modifié (IsDirty = true)");
                }

                // 🚀 AUTO-SAVE : Trigger background save (throttled 10s)
                TriggerAutoSave();
            };

            _logger.LogDebug("👀 IsDirty tracking activé");
        }

        /// <summary>
        /// Declenche sauvegarde automatique avec throttle 10 secondes
        /// </summary>
        private void TriggerAutoSave()
        {
            // Ignore si chargement en cours (philosophy: no false saves)
            if (_isLoading)
            {
                // Values set during InitializeAsync must not be written back as if the user had
                // made them.
                _logger.LogDebug("⏸️ Sauvegarde ignorée (chargement en cours)");
                return;
            }

            // Vérif throttle 10s
            var now = DateTime.UtcNow;
            // On the first call this span is huge because _lastAutoSave starts at MinValue.
            var timeSinceLastSave = now - _lastAutoSave;

            // Example: a save starts at t=0. A change at t=4 is skipped (4 < 10), and a change at
            // t=12 starts a save. The change at t=4 is only written by the next save that actually
            // runs.
            if (timeSinceLastSave.TotalSeconds >= 10)
            {
                // The timestamp is taken when the save is launched, not when it finishes, so a
                // slow save doesn't stretch the window.
                _lastAutoSave = now;
                _logger.LogDebug("⏰ Throttle expiré ({0:F1}s) - Déclenchement sauvegarde automatique", timeSinceLastSave.TotalSeconds);

                // Background save (fire & forget, non-blocking)
                // ✅ BACKGROUND THREAD : Ensure SaveAsync() executes on thread pool, not UI thread
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Runs on the thread pool and waits on _saveLock, so it queues behind any
                        // save already in progress. Its bool result is discarded.
                        await SaveAsync();
                    }
                    catch (Exception ex)
                    {
                        // SaveAsync reports its own failures through LastSaveStatus and returns
                        // false, so this catch only sees exceptions thrown outside its try block.
                        _logger.LogError(ex, "❌ Erreur lors de la sauvegarde automatique");
                        // Don't show error to user (silent background save)
                    }
                });
            }
            else
            {
                // Example: 3.5 s after the last launch, this logs 6.5 s remaining.
                _logger.LogDebug("⏸️ Sauvegarde ignorée (throttle actif, {0:F1}s restantes)", 10 - timeSinceLastSave.TotalSeconds);
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Sauvegarder les modifications (Create ou Update)
        /// </summary>
        [RelayCommand]
        public async Task<bool> SaveAsync()
        {
            // The lock is taken before the try, so the Release in finally only runs once the lock
            // is actually held.
            await _saveLock.WaitAsync();
            // A snapshot of the change counter, taken after the lock is held; it is compared again
            // once all writes are done.
            var changeVersionAtStart = Volatile.Read(ref _changeVersion);
            try
            {
                _logger.LogInformation("💾 Début sauvegarde patient...");

                // Mettre à jour indicateur visuel "Sauvegarde en cours"
                IsSaving = true;
                // Status shown for both manual and automatic saves.
                LastSaveStatus = "💾 Sauvegarde automatique...";

                // Réinitialiser erreurs de validation et message d'erreur
                FirstNameError = null;
                // All errors are cleared first, so a field fixed since the last attempt no longer
                // shows its message.
                LastNameError = null;
                DateOfBirthError = null;
                GenderError = null;
                SchoolGradeError = null;
                ErrorMessage = null;

                // Validation : Vérifier tous les champs requis
                var hasErrors = false;
                // Labels are collected in check order and used to build the status text below.
                var missingFields = new System.Collections.Generic.List<string>();

                // Whitespace-only input counts as missing.
                if (string.IsNullOrWhiteSpace(FirstName))
                {
                    FirstNameError = "Le prénom est obligatoire";
                    missingFields.Add("Prénom");
                    hasErrors = true;
                }

                if (string.IsNullOrWhiteSpace(LastName))
                {
                    LastNameError = "Le nom est obligatoire";
                    missingFields.Add("Nom");
                    hasErrors = true;
                }

                // DateOfBirth is nullable, since the date picker can be cleared.
                if (DateOfBirth == null)
                {
                    DateOfBirthError = "La date de naissance est obligatoire";
                    missingFields.Add("Date de naissance");
                    hasErrors = true;
                }

                // NotSpecified is the default set by InitializeDefaults, so it counts as not
                // chosen.
                if (Gender == Gender.NotSpecified)
                {
                    GenderError = "Le genre est obligatoire";
                    missingFields.Add("Genre");
                    hasErrors = true;
                }

                if (SchoolGrade == SchoolGrade.NotSpecified)
                {
                    SchoolGradeError = "La classe scolaire est obligatoire";
                    missingFields.Add("Classe scolaire");
                    hasErrors = true;
                }

                // ✅ VALIDATION 5 CHAMPS : Si erreurs, ne pas sauvegarder
                if (hasErrors)
                {
                    _logger.LogWarning("⚠️ Validation échouée : champs obligatoires manquants");
                    // IsSaving must be reset here because the finally block only releases the
                    // lock.
                    IsSaving = false;

                    // Afficher liste des champs manquants
                    if (missingFields.Count == 1)
                    {
                        // One missing field is named on its own.
                        LastSaveStatus = $"❌ Le champ {missingFields[0]} n'est pas renseigné";
                    }
                    else if (missingFields.Count == 2)
                    {
                        // Two missing fields are joined with "et".
                        LastSaveStatus = $"❌ Les champs {missingFields[0]} et {missingFields[1]} ne sont pas renseignés";
                    }
                    else
                    {
                        // Three or more are joined with commas, with "et" before the last. For
                        // Prénom, Nom and Genre this gives "Prénom, Nom" followed by "et Genre".
                        var allButLast = string.Join(", ", missingFields.Take(missingFields.Count - 1));
                        LastSaveStatus = $"❌ Les champs {allButLast} et {missingFields.Last()} ne sont pas renseignés";
                    }

                    // Nothing is written to storage; the field errors stay set and IsDirty is left
                    // as it was.
                    return false;
                }

                // Create mode is PatientId being null, which holds for the first successful save
                // of a new form.
                if (IsCreateMode)
                {
                    // Créer nouveau patient
                    var patient = new Patient
                    {
                        Id = Guid.NewGuid(),
                        FirstName = FirstName.Trim(),
                        LastName = LastName.Trim(),
                        DateOfBirth = DateOfBirth?.DateTime ?? DateTime.Today.AddYears(-8),
                        Gender = Gender,
                        SchoolGrade = SchoolGrade,
                        SchoolName = SchoolName?.Trim(),
                        SchoolCity = SchoolCity?.Trim(),
                        RedoubledGrades = RedoubledGrades?.Trim(),
                        HasAesh = HasAesh,
                        AeshHoursPerWeek = AeshHoursPerWeek,
                        HasRased = HasRased,
                        ParentalSituation = ParentalSituation?.Trim(),
                        CustodyMode = CustodyMode?.Trim(),
                        Email = Email?.Trim(),
                        Phone = Phone?.Trim(),
                        Address = Address?.Trim(),
                        Notes = Notes?.Trim(),
                        CreatedAt = DateTime.UtcNow,
                        UpdatedAt = DateTime.UtcNow,
                        IsDeleted = false
                    };

                    // The returned entity is kept so that later saves update it rather than create
                    // another patient.
                    _patient = await _patientService.CreateAsync(patient);
                    // Setting PatientId switches the form to edit mode. PatientId is on the ignore
                    // list, so this doesn't start another auto-save.
                    PatientId = _patient.Id; // Update PatientId après création
                    _logger.LogInformation("✅ Patient créé : {PatientId} - {FullName}", _patient.Id, _patient.GetFullName());
                }
                else
                {
                    // Mettre à jour patient existant
                    if (_patient == null || !PatientId.HasValue)
                    {
                        // Thrown inside the try, so it ends in the catch below and the method
                        // returns false with an error status.
                        throw new InvalidOperationException("Patient entity null en mode Edit");
                    }

                    // Changes the entity loaded by LoadPatientAsync in place, then stamps
                    // UpdatedAt.
                    _patient.FirstName = FirstName.Trim();
                    _patient.LastName = LastName.Trim();
                    _patient.DateOfBirth = DateOfBirth?.DateTime ?? DateTime.Today.AddYears(-8);
                    _patient.Gender = Gender;
                    _patient.SchoolGrade = SchoolGrade;
                    _patient.SchoolName = SchoolName?.Trim();
                    _patient.SchoolCity = SchoolCity?.Trim();
                    _patient.RedoubledGrades = RedoubledGrades?.Trim();
                    _patient.HasAesh = HasAesh;
                    _patient.AeshHoursPerWeek = AeshHoursPerWeek;
                    _patient.HasRased = HasRased;
                    _patient.ParentalSituation = ParentalSituation?.Trim();
                    _patient.CustodyMode = CustodyMode?.Trim();
                    _patient.Email = Email?.Trim();
                    _patient.Phone = Phone?.Trim();
                    _patient.Address = Address?.Trim();
                    _patient.Notes = Notes?.Trim();
                    _patient.UpdatedAt = DateTime.UtcNow;

                    // A false result stops the save before the collections and custom fields are
                    // written.
                    var success = await _patientService.UpdateAsync(_patient);
                    if (!success)
                    {
                        _logger.LogError("❌ Échec mise à jour patient {PatientId}", PatientId.Value);
                        ErrorMessage = "Erreur lors de la mise à jour du patient";
                        IsSaving = false;
                        LastSaveStatus = "❌ Erreur de sauvegarde";
                        return false;
                    }

                    _logger.LogInformation("✅ Patient mis à jour : {PatientId} - {FullName}", _patient.Id, _patient.GetFullName());
                }

                // Sauvegarder les collections (antécédents, fratries, etc.)
                await SaveCollectionsAsync();

                // ✅ Sauvegarder les Custom Fields
                await SaveCustomFieldsAsync();

                // Réinitialiser IsDirty après sauvegarde
                if (Volatile.Read(ref _changeVersion) == changeVersionAtStart)
                {
                    // IsDirty is cleared only if nothing changed during the save. Example: the
                    // counter is 5 at the start, the user types during the save, it becomes 6, and
                    // since 6 ≠ 5 the form stays dirty.
                    ResetIsDirty();
                }

                // Mettre à jour statut sauvegarde
                IsSaving = false;
                // Local time, hours and minutes only.
                LastSaveStatus = $"✅ Sauvegardé à {DateTime.Now:HH:mm}";

                _logger.LogInformation("✅ Sauvegarde complète réussie");

                // Return success (auto-save doesn't close window)
                // Manual saves can close window via the calling code checking return value
                return true;
            }
            catch (Exception ex)
            {
                // Any failure in create, update, collections or custom fields ends here. If the
                // patient row was already written, it stays written.
                _logger.LogError(ex, "❌ Erreur lors de la sauvegarde");
                ErrorMessage = "Erreur lors de la sauvegarde du patient";
                IsSaving = false;
                LastSaveStatus = "❌ Erreur de sauvegarde";

                return false;
            }
            finally
            {
                // Always released, including after the early returns for failed validation or a
                // failed update.
                _saveLock.Release();
            }
        }

        /// <summary>
        /// Annuler les modifications (fermer fenêtre sans sauvegarder)
        /// </summary>
        [RelayCommand]
        private void Cancel()
        {
            // Only logs; the fields and IsDirty are left as they are.
            _logger.LogInformation("❌ Annulation des modifications");
            // Pas de sauvegarde, la Window gère la fermeture
        }

        /// <summary>
        /// Événement pour demander suppression du patient (au parent ViewModel)
        /// </summary>
        public event EventHandler? DeleteRequested;

        /// <summary>
        /// Supprimer le patient actuel (Edit mode uniquement)
        /// Déclenche l'événement DeleteRequested pour que le parent affiche la confirmation
        /// </summary>
        [RelayCommand]
        private async Task DeleteAsync()
        {
            // In create mode there is nothing stored to delete.
            if (!IsEditMode || !PatientId.HasValue)
            {
                _logger.LogWarning("⚠️ DeleteAsync appelé en mode Create ou sans PatientId");
                return;
            }

            try
            {
                _logger.LogInformation("🗑️ Demande de suppression patient {PatientId}...", PatientId.Value);

                // Déclencher événement pour que la Window affiche dialog de confirmation
                OnDeleteRequested();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Erreur lors de la demande de suppression");
                // Subscribers to DeleteRequested run synchronously inside OnDeleteRequested, so an
                // exception thrown by a handler lands here.
                ErrorMessage = $"Erreur : {ex.Message}";
            }
        }

        /// <summary>
        /// Confirmer suppression après validation de l'utilisateur (appelé par la Window)
        /// </summary>
        public async Task<bool> ConfirmDeleteAsync()
        {
            // The same guard as DeleteAsync, returning false instead of logging.
            if (!IsEditMode || !PatientId.HasValue)
            {
                return false;
            }

            try
            {
                _logger.LogInformation("🗑️ Suppression confirmée pour patient {PatientId}", PatientId.Value);

                // On success, PatientId and the fields are left unchanged; the caller decides what
                // to do with the true result.
                var success = await _patientService.DeleteAsync(PatientId.Value);

                if (success)
                {
                    _logger.LogInformation("✅ Patient supprimé avec succès");
                    return true;
                }
                else
                {
                    _logger.LogWarning("⚠️ Échec suppression patient");
                    ErrorMessage = "Erreur lors de la suppression du patient";
                    return false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Erreur lors de la suppression");
                ErrorMessage = $"Erreur lors de la suppression : {ex.Message}";
                return false;
            }
        }

        /// <summary>
        /// Déclencher l'événement DeleteRequested
        /// </summary>
        private void OnDeleteRequested()
        {
            // With no subscriber, nothing happens and DeleteAsync only logs.
            DeleteRequested?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Data Loading

        /// <summary>
        /// Charger les custom fields (définitions + valeurs)
        /// </summary>
        private async Task LoadCustomFieldsAsync()
        {
            try
            {
                _logger.LogInformation("📋 Chargement custom fields...");

                // GetService returns null when the service isn't registered, so custom fields are
                // optional rather than a startup failure.
                var customFieldService = _serviceProvider.GetService<ICustomFieldService>();
                if (customFieldService == null)
                {
                    _logger.LogWarning("⚠️ ICustomFieldService non disponible - Custom Fields désactivés");
                    CustomFields.Clear();
                    return;
                }

                // With no current user, the id falls back to Guid.Empty, which turns custom fields
                // off.
                var userId = _authService.CurrentUser?.Id ?? Guid.Empty;
                if (userId == Guid.Empty)
                {
                    _logger.LogWarning("⚠️ Utilisateur non authentifié - Custom Fields désactivés");
                    CustomFields.Clear();
                    return;
                }

                // Definitions belong to the current user, not to the patient.
                var definitions = await customFieldService.GetDefinitionsByUserIdAsync(userId);

                // With no definitions, no values are fetched.
                if (!definitions.Any())
                {
                    _logger.LogDebug("ℹ️ Aucun champ personnalisé défini pour l'utilisateur");
                    CustomFields.Clear();
                    return;
                }

                // A new patient has no stored values yet, so every field starts empty.
                var values = PatientId.HasValue
                    ? await customFieldService.GetValuesByPatientIdAsync(PatientId.Value)
                    : new List<CustomFieldValue>();

                // Cleared before refilling, so repeated loads don't add duplicates.
                CustomFields.Clear();
                foreach (var definition in definitions.OrderBy(d => d.SortOrder))
                {
                    // Each definition takes the first value carrying its id; with no match, null
                    // is passed and the item starts without a value.
                    var value = values.FirstOrDefault(v => v.CustomFieldDefinitionId == definition.Id);
                    var itemVm = new CustomFieldItemViewModel(definition, value);
                    CustomFields.Add(itemVm);
                }

                _logger.LogInformation($"✅ {CustomFields.Count} custom fields chargés");
            }
            catch (Exception ex)
            {
                // Errors are swallowed and the list is left empty, so InitializeAsync carries on
                // and still resets IsDirty.
                _logger.LogError(ex, "❌ Erreur lors du chargement des custom fields");
                CustomFields.Clear();
            }
        }

        #endregion
    }
}
