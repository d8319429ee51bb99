/*
 * Shows a modal window that asks for an optional payment reference and closes with either the
 * trimmed text or null. The prompt text depends on the payment method, Enter triggers the save
 * path and Escape triggers the skip path, so each way out of the dialog ends in a Close call. The
 * controls are looked up by name only after the layout has loaded.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;

namespace Jalrarix.Views.Facturation
{
    /// <summary>
    /// Dialogue modal pour saisir une référence optionnelle lors de la facturation.
    /// Se ferme avec la référence saisie ou null.
    /// </summary>
    public partial class PaymentReferenceDialog : Window
    {
        public PaymentReferenceDialog(string paymentMethod)
        {
            InitializeComponent();

            var label = this.FindControl<TextBlock>("PromptLabel");
            var input = this.FindControl<TextBox>("ReferenceInput");

            if (label is not null)
            {
                // Any method other than exactly "Chèque", including null, gets the transfer
                // prompt.
                label.Text = paymentMethod == "Chèque"
                    ? "Numéro de chèque (optionnel)"
                    : "Référence du virement (optionnel)";
            }

            // Focus sur le champ de saisie lors de l'ouverture.
            if (input is not null)
            {
                Opened += (_, _) => input.Focus();
            }
        }

        private void OnEnregistrerClick(object? sender, RoutedEventArgs e)
        {
            var text = this.FindControl<TextBox>("ReferenceInput")?.Text?.Trim();
            // Whitespace-only input trims to an empty string, so saving it returns null, the same
            // as skipping.
            Close(string.IsNullOrEmpty(text) ? null : text);
        }

        private void OnIgnorerClick(object? sender, RoutedEventArgs e)
        {
            Close(null);
        }

        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter reuses the save handler, so the same trimming and null rule applies.
                OnEnregistrerClick(sender, new RoutedEventArgs());
                // Marking the key as handled stops it from reaching other handlers.
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Close(null);
                e.Handled = true;
            }
        }
    }
}
