using CommunityToolkit.Mvvm.ComponentModel;
using Jalrarix.Models.Tests;

namespace Jalrarix.ViewModels.Tests;

/// <summary>
/// ViewModel pour une activité individuelle MCRO
/// </summary>
public partial class MCROActivityViewModel : ObservableObject
{
    /// <summary>
    /// Nom de l'activité
    /// </summary>
    [ObservableProperty]
    private string _activityName = string.Empty;

    /// <summary>
    /// Importance de l'activité pour le patient
    /// </summary>
    [ObservableProperty]
    private int _importance = 5;

    /// <summary>
    /// Rendement dans l'activité
    /// </summary>
    [ObservableProperty]
    private int _rendement = 5;

    /// <summary>
    /// Satisfaction dans l'activité
    /// </summary>
    [ObservableProperty]
    private int _satisfaction = 5;

    /// <summary>
    /// Convertit le ViewModel en modèle domaine
    /// </summary>
    public MCROActivity ToModel()
    {
        // Copies the four fields one to one. A new property must be added both here and in
        // FromModel.
        return new MCROActivity
        {
            ActivityName = ActivityName,
            Importance = Importance,
            Rendement = Rendement,
            Satisfaction = Satisfaction
        };
    }

    /// <summary>
    /// Crée un ViewModel depuis un modèle domaine
    /// </summary>
    public static MCROActivityViewModel FromModel(MCROActivity activity)
    {
        // Expects a non-null activity. Stored values replace the defaults of 5 as they are, with
        // no range check.
        return new MCROActivityViewModel
        {
            ActivityName = activity.ActivityName,
            Importance = activity.Importance,
            Rendement = activity.Rendement,
            Satisfaction = activity.Satisfaction
        };
    }
}
