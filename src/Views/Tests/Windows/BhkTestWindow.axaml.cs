/*
 * Code-behind for a window that fits itself to the screen on opening, focuses the first numeric
 * field of the Enfants or Ados version chosen by its BhkTestViewModel, and closes with true only
 * after a successful save, or with false on cancel.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Jalrarix.Helpers;
using Jalrarix.ViewModels.Tests;

namespace Jalrarix.Views.Tests.Windows;

public partial class BhkTestWindow : Window
{
    public BhkTestWindow()
    {
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        // Ajuster la taille de la fenêtre à l'écran
        WindowSizeHelper.AdaptToScreen(this, heightRatio: 0.95, widthRatio: 0.9);

        // Focus le premier champ d'éval de la version correspondant au patient
        if (DataContext is BhkTestViewModel vm)
        {
            // Enfants is checked first, so if both flags are set only its field gets focus; with
            // neither set, nothing is focused.
            if (vm.IsEnfantsVersion && FirstCritereEnfantsNumericUpDown is not null)
            {
                FirstCritereEnfantsNumericUpDown.Focus();
            }
            else if (vm.IsAdosVersion && FirstCritereAdosNumericUpDown is not null)
            {
                FirstCritereAdosNumericUpDown.Focus();
            }
        }
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BhkTestViewModel viewModel)
        {
            // When SaveAsync returns false, the window stays open.
            var success = await viewModel.SaveAsync();
            if (success)
            {
                // The true result tells the opener that a save succeeded, as distinct from the
                // false result passed on cancel.
                Close(true);
            }
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
