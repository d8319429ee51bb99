/*
 * Code-behind for a settings window whose DataContext is expected to be a SettingsViewModel: it
 * forwards save, export and import to that view model's async commands and closes itself with true
 * or false as the dialog result. Escape and the cancel button close with false. Save closes with
 * true only when the view model's status text starts with the check mark. A chosen signature image
 * is copied to a fixed file under the user's application data folder. The preview is reloaded when
 * the window opens and after each pick or removal.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Jalrarix.ViewModels.Settings;
using System;
using System.IO;

namespace Jalrarix.Views.Settings;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        // The handler sits on the window, so Escape closes it from any child whose key event
        // bubbles up unhandled.
        KeyDown += OnKeyDown;
        // The preview waits for Opened so that a DataContext assigned after construction is seen.
        Opened += OnWindowOpened;
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close(false);
            e.Handled = true;
        }
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;

        await vm.SaveAllCommand.ExecuteAsync(null);

        // Ferme seulement si pas d'erreur
        if (vm.SaveStatus?.StartsWith("✅") == true)
        {
            Close(true);
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private void OnWindowOpened(object? sender, EventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
        {
            LoadSignaturePreview(vm.SignatureImagePath);
        }
    }

    private async void OnPickSignatureClick(object? sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Sélectionner une image de signature",
            Filters = new System.Collections.Generic.List<FileDialogFilter>
            {
                new FileDialogFilter { Name = "Images", Extensions = { "png", "jpg", "jpeg" } }
            },
            AllowMultiple = false
        };
        // ShowAsync yields null when the dialog is cancelled, so both null and an empty array mean
        // nothing was chosen.
        var result = await dialog.ShowAsync(this);
        if (result is not null && result.Length > 0)
        {
            // Copie dans ApplicationData\Jalrarix\signature.png
            try
            {
                var destFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Jalrarix");
                Directory.CreateDirectory(destFolder);
                // The name is always signature.png whatever the source extension, and overwrite
                // replaces any earlier pick.
                var destFile = Path.Combine(destFolder, "signature.png");
                File.Copy(result[0], destFile, overwrite: true);

                // The path and preview change only if the copy succeeded; any exception above is
                // swallowed and leaves both as they were.
                if (DataContext is SettingsViewModel vm)
                {
                    vm.SignatureImagePath = destFile;
                    LoadSignaturePreview(destFile);
                }
            }
            catch (Exception)
            {
            }
        }
    }

    private void OnRemoveSignatureClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel vm)
        {
            // Only the stored path is cleared; the copied file stays in the application data
            // folder.
            vm.SignatureImagePath = null;
            LoadSignaturePreview(null);
        }
    }

    private void LoadSignaturePreview(string? path)
    {
        // If no control has this name, the lookup returns null and the preview is skipped.
        var image = this.FindControl<Image>("SignaturePreviewImage");
        if (image is null) return;

        // A path to a missing file clears the preview instead of throwing in the Bitmap
        // constructor.
        if (!string.IsNullOrWhiteSpace(path) && File.Exists(path))
        {
            image.Source = new Bitmap(path);
        }
        else
        {
            image.Source = null;
        }
    }
    private async void OnExportDataClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;

        // Gives a default name such as export_jalrarix_yyyy-MM-dd.zip built from the local date.
        var date = DateTime.Now.ToString("yyyy-MM-dd");
        var defaultFileName = $"export_jalrarix_{date}.zip";

        var dialog = new SaveFileDialog
        {
            Title = "Exporter les données Jalrarix",
            InitialFileName = defaultFileName,
            Filters = new System.Collections.Generic.List<FileDialogFilter>
        {
            new FileDialogFilter { Name = "Archive ZIP", Extensions = { "zip" } }
        }
        };

        var path = await dialog.ShowAsync(this);
        // A cancelled save dialog returns null, which ends the export here.
        if (string.IsNullOrWhiteSpace(path)) return;

        await vm.ExportDataCommand.ExecuteAsync(path);
    }

    private async void OnImportDataClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not SettingsViewModel vm) return;

        var dialog = new Avalonia.Controls.OpenFileDialog
        {
            Title = "Sélectionner le fichier d'export Jalrarix",
            Filters = new System.Collections.Generic.List<FileDialogFilter>
        {
            new FileDialogFilter { Name = "Archive ZIP", Extensions = { "zip" } }
        },
            AllowMultiple = false
        };

        var result = await dialog.ShowAsync(this);
        if (result is null || result.Length == 0) return;

        var sourcePath = result[0];

        // Confirmation avant remplacement
        var confirmDialog = new FluentAvalonia.UI.Controls.ContentDialog
        {
            Title = "Confirmer l'import",
            Content = "⚠️ Cette opération va REMPLACER TOUTES vos données actuelles par celles du fichier sélectionné.\n\n" +
                      "Un backup sera créé automatiquement avant l'import.\n\n" +
                      "Veuillez redémarrer l'application après l'opération.\n\n" +
                      "Voulez-vous continuer ?",
            PrimaryButtonText = "Oui, importer",
            CloseButtonText = "Annuler"
        };

        var confirmation = await confirmDialog.ShowAsync(this);
        // Any outcome other than the primary button, including the close button, aborts the
        // import.
        if (confirmation != FluentAvalonia.UI.Controls.ContentDialogResult.Primary)
            return;

        await vm.ImportDataCommand.ExecuteAsync(sourcePath);
    }
}
