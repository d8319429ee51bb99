using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using Jalrarix.Core;
using Jalrarix.Models.Domain;
using Jalrarix.Services;

namespace Jalrarix.ViewModels;

/// <summary>
/// ViewModel pour la vue de détail d'un patient
/// </summary>
public partial class PatientDetailViewModel : ViewModelBase
{
    // Champs "Evaluations difficultées/Types de ressenté"
    [ObservableProperty] private bool _painfulWriting;
    /// <summary>
    /// These checklist flags all start false, so a new record shows every difficulty unchecked.
    /// Each field generates a public property, such as NeedsExtraTime, that raises PropertyChanged
    /// only when its value actually changes.
    /// </summary>
    [ObservableProperty] private bool _needsExtraTime;
    [ObservableProperty] private bool _difficultyUnderstandingMaps;
    [ObservableProperty] private bool _difficultyUnderstandingGraphs;
    /// <summary>
    /// The four fine-motor flags are independent of one another, so any combination, including none
    /// or all four, is a valid state.
    /// </summary>
    [ObservableProperty] private bool _fineMotorCrafts;
    [ObservableProperty] private bool _fineMotorSmallItems;
    [ObservableProperty] private bool _fineMotorColoring;
    [ObservableProperty] private bool _fineMotorGraphs;
    [ObservableProperty] private bool _dislikesDrawing;
    [ObservableProperty] private bool _drawingsNotResembling;
    [ObservableProperty] private bool _drawingsPoor;
    
    // Collections
    [ObservableProperty] private ObservableCollection<BilanAnterieur> _bilansAnterieurs = new();
    /// <summary>
    /// Each collection starts as an empty instance rather than null, so bindings can enumerate it
    /// straight away. Adding or removing items raises CollectionChanged on the collection only. The
    /// view model raises PropertyChanged for the property only when the whole instance is replaced.
    /// </summary>
    [ObservableProperty] private ObservableCollection<SuiviAnterieur> _suivisAnterieurs = new();
    [ObservableProperty] private ObservableCollection<AntecedentMedical> _antecedentsMedicaux = new();
    [ObservableProperty] private ObservableCollection<Fratrie> _fratries = new();
    /// <summary>
    /// The generated setter compares with the default equality comparer, which for these
    /// collections is reference equality. Assigning the same instance again therefore raises no
    /// notification, so a rebound view needs a new instance.
    /// </summary>
    [ObservableProperty] private ObservableCollection<OutilScolaire> _outilsScolaires = new();

    /// <summary>
    /// Anamnèse du patient (informations sur les parents)
    /// </summary>
    [ObservableProperty]
    private PatientAnamnesis? _anamnesis = new();
    
    /// <summary>
    /// Indique si le patient a des modifications non sauvegardées
    /// </summary>
    [ObservableProperty]
    private bool _isDirty;
    
    /// <summary>
    /// Message d'erreur à afficher
    /// </summary>
    [ObservableProperty]
    private string? _errorMessage;
    
    /// <summary>
    /// Statut de la dernière tentative de sauvegarde
    /// </summary>
    [ObservableProperty]
    private string? _lastSaveStatus;
    
    /// <summary>
    /// Indique si une sauvegarde est en cours
    /// </summary>
    [ObservableProperty]
    private bool _isSaving;
    
    /// <summary>
    /// Email du patient
    /// </summary>
    [ObservableProperty]
    private string _email = string.Empty;

    /// <summary>
    /// Erreur de validation via l'email
    /// </summary>
    [ObservableProperty]
    private string? _emailError;

    /// <summary>
    /// Numéro de téléphone du patient
    /// </summary>
    [ObservableProperty]
    private string _phone = string.Empty;

    /// <summary>
    /// Message d'erreur affiché utilisé pour le numéro de téléphone
    /// </summary>
    [ObservableProperty]
    private string? _phoneError;

    /// <summary>
    /// Adresse postale du patient
    /// </summary>
    [ObservableProperty]
    private string _address = string.Empty;

    /// <summary>
    /// Notes libres concernant le patient
    /// </summary>
    [ObservableProperty]
    private string _notes = string.Empty;

    /// <summary>
    /// Identifiant du patient actuellement en cours d'édition
    /// </summary>
    [ObservableProperty]
    private Guid? _patientId;

    /// <summary>
    /// Collection des champs personnalisés affichés pour le patient courant.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<CustomFieldItemViewModel> _customFields = new();
    /// <summary>
    /// Situation parentale du patient (parents ensemble, séparés, divorcés, garde alternée, etc.)
    /// </summary>
    [ObservableProperty]
    private string _parentalSituation = string.Empty;

    /// <summary>
    /// Mode de garde (conjointe, exclusive à la mère, exclusive au père, etc.)
    /// </summary>
    [ObservableProperty]
    private string _custodyMode = string.Empty;
    
    /// <summary>
    /// Prénom du patient
    /// </summary>
    [ObservableProperty]
    private string _firstName = string.Empty;
    
    /// <summary>
    /// Nom de famille du patient
    /// </summary>
    [ObservableProperty]
    private string _lastName = string.Empty;
    
    /// <summary>
    /// Date de naissance du patient
    /// </summary>
    [ObservableProperty]
    private DateTimeOffset? _dateOfBirth;
    
    /// <summary>
    /// Genre du patient
    /// </summary>
    [ObservableProperty]
    private Gender _gender = Gender.Child;
    
}
