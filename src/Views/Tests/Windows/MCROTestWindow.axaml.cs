/*
 * Dialog window that sizes itself to the screen when opened, closes with true after a successful
 * save and closes with false on cancel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Jalrarix.Helpers;
using Jalrarix.ViewModels.Tests;

namespace Jalrarix.Views.Tests.Windows;

public partial class MCROTestWindow : Window
{
    public MCROTestWindow()
    {
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        WindowSizeHelper.AdaptToScreen(this, 0.95, 0.9);
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // If the DataContext is not that view model, or the save reports failure, the window stays
        // open.
        if (DataContext is MCROTestViewModel viewModel)
        {
            var success = await viewModel.SaveAsync();
            if (success)
            {
                Close(true);
            }
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }
}
