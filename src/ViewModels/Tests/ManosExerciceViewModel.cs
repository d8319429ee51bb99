using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalrarix.ViewModels.Tests;

/// <summary>
/// ViewModel pour un exercice MAN.OS.
/// </summary>
public partial class ManosExerciceViewModel : ObservableObject
{
    /// <summary>
    /// Code de l'exercice.
    /// </summary>
    public Core.ManosExerciceCode Code { get; set; }

    /// <summary>
    /// Nom de l'outil utilisé.
    /// </summary>
    public string Outil { get; set; } = string.Empty;

    /// <summary>
    /// Description de l'exercice.
    /// </summary>
    public string Description { get; set; } = string.Empty;

    /// <summary>
    /// Titre complet combinant outil + description.
    /// </summary>
    public string TitreComplet => $"{Outil} - {Description}";

    /// <summary>
    /// Résultat de l'exercice.
    /// </summary>
    [ObservableProperty]
    private Core.ManosResultat _resultat;

    /// <summary>
    /// Catégories d'observation.
    /// </summary>
    public ObservableCollection<ManosCategorieViewModel> Categories { get; set; } = new();

    /// <summary>
    /// Index du résultat pour le binding (RadioButton).
    /// </summary>
    public int ResultatIndex
    {
        // Assumes the ManosResultat numeric values follow the radio button order. The setter casts
        // any int without a range check.
        get => (int)Resultat;
        set
        {
            Resultat = (Core.ManosResultat)value;
            // The generated Resultat setter notifies only for Resultat, so ResultatIndex is raised
            // here as well.
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Indique si l'exercice a été évalué.
    /// </summary>
    public bool IsEvalue => Resultat != Core.ManosResultat.NonEvalue;

    /// <summary>
    /// Nombre d'observations cochées dans toutes les catégories.
    /// </summary>
    public int NbObservationsCoches => Categories.Sum(c => c.Items.Count(i => i.IsChecked));
}
