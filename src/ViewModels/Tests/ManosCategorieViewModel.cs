using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Jalrarix.ViewModels.Tests;

/// <summary>
/// ViewModel pour une catégorie d'observation MAN.OS.
/// </summary>
public partial class ManosCategorieViewModel : ObservableObject
{
    /// <summary>
    /// Nom de la catégorie.
    /// </summary>
    public string Nom { get; set; } = string.Empty;

    /// <summary>
    /// Items possibles avec états CheckBox.
    /// </summary>
    public ObservableCollection<ManosItemViewModel> Items { get; set; } = new();

    /// <summary>
    /// Nombre d'items cochés dans cette catégorie.
    /// </summary>
    public int NbCoches => Items.Count(i => i.IsChecked);

    /// <summary>
    /// Initialise les conflits entre items d'une même catégorie.
    /// </summary>
    public void InitializeConflicts()
    {
        // Wires mutual exclusion inside this category. Checking an item unchecks and disables the
        // item named by its ConflictItemName, and unchecking it enables that item again. Calling
        // this twice attaches each handler twice.
        foreach (var item in Items)
        {
            if (string.IsNullOrEmpty(item.ConflictItemName))
                continue;

            // Lors du changement d'état d'un item
            item.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName != nameof(ManosItemViewModel.IsChecked))
                    return;

                var changedItem = sender as ManosItemViewModel;
                // Changes on a disabled item are ignored, so checking a disabled item in code
                // leaves its partner untouched.
                if (changedItem == null || !changedItem.IsEnabled)
                    return;

                // Si l'item vient d'être coché
                if (changedItem.IsChecked && !string.IsNullOrEmpty(changedItem.ConflictItemName))
                {
                    // The partner is found by exact text. If nothing matches, the change has no
                    // effect.
                    var conflictItem = Items.FirstOrDefault(i =>
                        i.Texte == changedItem.ConflictItemName);

                    if (conflictItem != null)
                    {
                        // Unchecking comes before disabling, so the partner's own handler still
                        // sees it enabled and runs for this change.
                        conflictItem.IsChecked = false;
                        conflictItem.IsEnabled = false;
                    }
                }
                // Si l'item vient d'être décoché
                else if (!changedItem.IsChecked && !string.IsNullOrEmpty(changedItem.ConflictItemName))
                {
                    var conflictItem = Items.FirstOrDefault(i =>
                        i.Texte == changedItem.ConflictItemName);

                    if (conflictItem != null)
                    {
                        conflictItem.IsEnabled = true;
                    }
                }
            };
        }
    }
}
