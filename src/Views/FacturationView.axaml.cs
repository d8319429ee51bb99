/*
 * Wires the view to a FacturationViewModel: the view model gets a callback that opens a modal
 * payment reference dialog, and it is initialized once the control loads.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Jalrarix.ViewModels;

namespace Jalrarix.Views;

public partial class FacturationView : UserControl
{
    public FacturationView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        if (DataContext is FacturationViewModel vm)
        {
            // This is reassigned on every data context change, so whichever view model is current
            // can open dialogs from this view.
            vm.ShowPaymentReferenceDialogAsync = ShowPaymentReferenceAsync;
        }
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is FacturationViewModel vm)
            await vm.InitializeAsync();
    }

    private async Task<string?> ShowPaymentReferenceAsync(string paymentMethod)
    {
        // Without a hosting Window, the callback returns null instead of a reference.
        if (TopLevel.GetTopLevel(this) is not Window window)
            return null;

        var dialog = new Facturation.PaymentReferenceDialog(paymentMethod);
        return await dialog.ShowDialog<string?>(window);
    }
}
