/*
 * Shows and edits one patient through a PatientDetailViewModel that holds the state, while the
 * window handles only confirmation dialogs and closing. Save, Cancel, Escape and the view model's
 * DeleteRequested event each lead to Close(true) or Close(false), so the window's result tells the
 * caller whether the patient was saved or deleted. Cancel and Escape share one path that asks
 * before discarding edits when the view model reports IsDirty. The delete handler is attached
 * whenever a PatientDetailViewModel becomes the DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Jalrarix.Helpers;
using Jalrarix.ViewModels;
using FluentAvalonia.UI.Controls;

namespace Jalrarix.Views.Patients.Windows;

/// <summary>
/// Fenêtre de détail patient avec architecture MVVM.
/// Le ViewModel gère l'état et la logique.
/// Le code-behind ne gère que les interactions UI (confirmations, fermeture).
/// </summary>
public partial class PatientDetailWindow : Window {
    public PatientDetailWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
        KeyDown += OnKeyDown;
    }

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        // Adapter la taille de la fenêtre au périmètre visible de l'écran
        WindowSizeHelper.AdaptToScreen(this, widthRatio: 0.95, heightRatio: 0.9);
    }

    private void OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Escape) {
            // Escape reuses the Cancel path, so unsaved edits still trigger the
            // save/discard/continue prompt; marking it handled stops the key from going any
            // further.
            OnCancelClick(null, new RoutedEventArgs());
            e.Handled = true;
        }
    }
    
    private void OnDataContextChanged(object? sender, System.EventArgs e)
    {
        if (DataContext is PatientDetailViewModel vm) {
            // Confirmation de suppression gérée par la fenêtre
            vm.DeleteRequested += OnDeleteRequested;
        }
    }

    private async void OnDeleteRequested(object? sender, System.EventArgs e)
    {
        // The handler is async void, so it returns quietly when no view model is set instead of
        // throwing.
        var vm = DataContext as PatientDetailViewModel;
        if (vm is null)
        {
            return;
        }
        
        // Demander confirmation explicite
        var dialog = new ContentDialog
        {
            Title = "⚠️ Supprimer le patient",
            Content = $"Êtes-vous sûr de vouloir supprimer définitivement {vm.FirstName} {vm.LastName} ?\n\n" +
                     $"Cette action est irréversible et supprimera également :\n" +
                     $"- Toutes les données anamnèse\n" +
                     $"- Tous les bilans et suivis\n" +
                     $"- Tous les antécédents médicaux\n" +
                     $"- La fratrie\n" +
                     $"- Les outils scolaires",
            PrimaryButtonText = "🗑️ Oui, supprimer",
            CloseButtonText = "❌ Annuler",
            DefaultButton = ContentDialogButton.Close
        };
        
        var result = await dialog.ShowAsync();
        // Cancel is the default button, and only the Primary result goes on to delete; any other
        // result leaves the window open and the data untouched.
        if (result == ContentDialogResult.Primary)
        {
            // L'utilisateur a confirmé
            if (await vm.ConfirmDeleteAsync())
            {
                // The window closes only when ConfirmDeleteAsync reports success; on false it
                // stays open.
                Close(true);
            }
        }
        // Si Annuler, ne rien faire
    }
    
    private void OnScrollViewerSizeChanged(object? sender, Avalonia.Controls.SizeChangedEventArgs e)
    {
        if (sender is ScrollViewer scrollViewer) {
            // Soustraire le padding (24px de chaque côté = 48px total)
            var viewportWidth = scrollViewer.Bounds.Width - 48; // Padding left + right
            // For example, a width of 800 stores 752 under this resource key, replacing any
            // earlier value each time the size changes.
            Resources["ScrollViewerMaxWidth"] = viewportWidth;
        }
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PatientDetailViewModel vm)
        {
            return;
        }

        try
        {
            // A false result keeps the window open for corrections; an exception is caught below
            // and its message shown, also leaving the window open.
            if (await vm.SaveAsync()) {
                Close(true);
            }
        }
        catch (System.Exception ex)
        {
            // Erreur inattendue
            await new ContentDialog
            {
                Title = "❌ Erreur critique",
                Content = $"Une erreur inattendue s'est produite lors de la sauvegarde :\n\n{ex.Message}\n\nVeuillez réessayer ou contacter le support.",
                CloseButtonText = "OK"
            }.ShowAsync();
        }
    }

    private async void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        var vm = DataContext as PatientDetailViewModel;
        if (vm is null)
        {
            // Without a view model there is nothing to save, so the window closes with a false
            // result.
            Close(false);
            return;
        }

        if (vm.IsDirty)
        {
            var dialog = new ContentDialog
            {
                Title = "⚠️ Modifications non sauvegardées",
                Content = "Vous avez des modifications non sauvegardées. Que souhaitez-vous faire ?",
                PrimaryButtonText = "💾 Sauvegarder et fermer",
                SecondaryButtonText = "❌ Quitter sans sauvegarder",
                CloseButtonText = "↩️ Continuer l'édition"
            };
            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // Both a true return and an empty ErrorMessage are required; otherwise the window
                // stays open so the user can keep editing. The "continue editing" button falls
                // through both branches and also leaves it open.
                if (await vm.SaveAsync() && string.IsNullOrEmpty(vm.ErrorMessage)) {
                    Close(true);
                }
            }
            else if (result == ContentDialogResult.Secondary)
            {
                Close(false);
            }
        }
        else
        {
            // With no pending changes there is nothing to lose, so the window closes without
            // asking.
            Close(false);
        }
    }
}
