/*
 * Hosts the detail window of an assessment and turns the requests raised by its
 * AssessmentDetailViewModel into dialogs and child windows. Once a view model becomes the
 * DataContext, its delete, test-selection, open-test-window and Word-export events are routed to
 * handlers here, and each handler re-reads DataContext or resolves services from App.Services when
 * it runs. Save, cancel and Escape close the window with true or false as its dialog result. An
 * unsaved-changes prompt comes first when IsDirty is set. Opening a test builds the matching test
 * view model, shows its window modally over this one, then reloads the assessment's tests.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Jalrarix.Helpers;
using Jalrarix.ViewModels.Bilans;
using FluentAvalonia.UI.Controls;
using System.Windows.Input;
using Jalrarix.Services.Interfaces;
using Serilog;
using ContentDialogButton = FluentAvalonia.UI.Controls.ContentDialogButton;

namespace Jalrarix.Views.Bilans.Windows;

public partial class AssessmentDetailWindow : Window
{
    /// <summary>
    /// Only the window-level handlers can be attached here. The view model events can be wired only
    /// after a DataContext exists, which is why that work waits for DataContextChanged.
    /// </summary>
    public AssessmentDetailWindow()
    {
        InitializeComponent();

        // S'abonner aux événements du ViewModel
        DataContextChanged += OnDataContextChanged;
        // Listening for keys on the window lets Escape share the cancel path instead of closing
        // the window directly.
        KeyDown += OnKeyDown;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        // Sizing runs once the window is opened, after base.OnOpened. The helper receives 0.95 as
        // widthRatio and 0.9 as heightRatio.
        WindowSizeHelper.AdaptToScreen(this, widthRatio: 0.95, heightRatio: 0.9);
    }

    /// <summary>
    /// Gère les touches du clavier
    /// </summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        // ESC → Quitter (appelle OnCancelClick qui vérifie s'il y a des modifications)
        if (e.Key == Key.Escape)
        {
            // Escape never closes the window by itself. It goes through OnCancelClick, so a dirty
            // view model still gets the save, discard or continue prompt. Handled marks the key as
            // consumed.
            OnCancelClick(null, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // Whenever the new DataContext is an assessment view model, its four request events are
        // wired to this window. The handlers do not keep the sender; they read DataContext again
        // when they run.
        if (DataContext is AssessmentDetailViewModel vm)
        {
            // Écouter les demandes de suppression
            vm.DeleteRequested += OnDeleteRequested;

            // Écouter les demandes de sélection de test
            vm.TestSelectionRequested += OnTestSelectionRequested;

            // Écouter les demandes d'ouverture des fenêtres de test
            vm.OpenTestWindowRequested += OnOpenTestWindowRequested;

            // Écouter les demandes d'export Word
            vm.ExportToWordRequested += OnExportToWordRequested;
        }
    }

    /// <summary>
    /// Gère la demande de suppression du bilan
    /// </summary>
    private async void OnDeleteRequested(object? sender, EventArgs e)
    {
        // Deletion takes two steps: the view model raises DeleteRequested, this handler asks for
        // confirmation, and only after that is ConfirmDeleteAsync called.
        if (DataContext is not AssessmentDetailViewModel vm)
        {
            return;
        }

        // Demander confirmation
        var confirmationDialog = new ContentDialog
        {
            Title = "⚠️ Supprimer le bilan",
            Content = $"Êtes-vous sûr de vouloir supprimer définitivement le bilan '{vm.Title}' ?\n\n" +
                     "Cette action est irréversible et supprimera également :\n" +
                     "- Tous les tests associés à ce bilan",
            PrimaryButtonText = "🗑️ Oui, supprimer",
            CloseButtonText = "❌ Annuler",
            DefaultButton = ContentDialogButton.Close
        };

        // DefaultButton is Close, so the keyboard default in this dialog cancels rather than
        // deletes.
        var confirmationResult = await confirmationDialog.ShowAsync();

        // Any result other than Primary, including dismissing the dialog, leaves both the
        // assessment and the window untouched.
        if (confirmationResult != ContentDialogResult.Primary)
        {
            // L'utilisateur a annulé ou fermé le dialog → NE PAS fermer la fenêtre
            return;
        }

        // L'utilisateur a confirmé
        // Exécuter la suppression
        var deleted = await vm.ConfirmDeleteAsync();

        // Close(true) hands true back to whoever awaited ShowDialog on this window, the same value
        // a successful save produces. A false result keeps the window open.
        if (deleted)
        {
            // La suppression a réussi, fermer la fenêtre
            Close(true);
        }
        // Si deleted == false, le message d'erreur est déjà affiché dans le ViewModel
    }

    private async void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        // Saves through the view model and closes with true only when SaveAsync reports success.
        // On false the window stays open for further editing.
        if (DataContext is not AssessmentDetailViewModel vm)
        {
            return;
        }

        // The try is needed because an async void handler has no caller to receive an exception
        // from SaveAsync. The message is shown in a dialog and the window stays open.
        try
        {
            var success = await vm.SaveAsync();

            if (success)
            {
                Close(true);
            }
        }
        catch (Exception ex)
        {
            // Gestion d'erreur globale pour capturer les exceptions non gérées
            var errorDialog = new ContentDialog
            {
                Title = "❌ Erreur critique",
                Content = $"Une erreur inattendue s'est produite lors de la sauvegarde :\n\n{ex.Message}\n\n" +
                         "Veuillez réessayer ou contacter le support.",
                CloseButtonText = "OK"
            };

            await errorDialog.ShowAsync();
        }
    }

    private async void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        // Without an assessment view model there is nothing to save, so the window closes with
        // false straight away.
        if (DataContext is not AssessmentDetailViewModel vm)
        {
            Close(false);
            return;
        }

        // Vérifier s'il y a des modifications non sauvegardées
        if (vm.IsDirty)
        {
            // The three buttons give three outcomes. Primary saves and then closes, Secondary
            // closes with false and drops the edits, and the close button
            // (ContentDialogResult.None) returns to editing with the window still open.
            var result = await new ContentDialog
            {
                Title = "⚠️ Modifications non sauvegardées",
                Content = "Vous avez des modifications non sauvegardées. Que souhaitez-vous faire ?",
                PrimaryButtonText = "💾 Sauvegarder et fermer",
                SecondaryButtonText = "❌ Quitter sans sauvegarder",
                CloseButtonText = "↩️ Continuer l'édition"
            }.ShowAsync();

            // Save-and-close needs both a true result from SaveAsync and an empty ErrorMessage. If
            // either check fails, the window stays open so the message can be read.
            if (result == ContentDialogResult.Primary)
            {
                // Sauvegarder et fermer
                if (await vm.SaveAsync() && string.IsNullOrEmpty(vm.ErrorMessage))
                {
                    Close(true);
                }
            }
            else if (result == ContentDialogResult.Secondary)
            {
                // Quitter sans sauvegarder
                Close(false);
            }
            // else → ContentDialogResult.None → continuer l'édition (dialog fermé)
        }
        else
        {
            // Pas de modifications → fermer sans demander
            Close(false);
        }
    }

    /// <summary>
    /// Gère le double-clic sur un test pour l'éditer
    /// </summary>
    private async void OnTestsDataGridDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A double-tap on the grid edits whatever SelectedTest holds at that moment. With no
        // selected test the gesture does nothing.
        if (DataContext is not AssessmentDetailViewModel vm)
        {
            return;
        }

        // Déclencher la commande d'édition du test sélectionné
        if (vm.SelectedTest != null)
        {
            await vm.EditTestCommand.ExecuteAsync(vm.SelectedTest);
        }
    }

    /// <summary>
    /// Gère la demande de sélection d'un test
    /// </summary>
    private async void OnTestSelectionRequested(object? sender, EventArgs e)
    {
        if (DataContext is not AssessmentDetailViewModel vm)
        {
            return;
        }

        // Everything from the service lookup to the final creation call sits in one try. A failure
        // anywhere, including in CreateAndOpenTestAsync after a selection, ends in the error
        // dialog below.
        try
        {
            // Récupérer les codes des tests activés du praticien
            var authService = App.Services?.GetService(typeof(Services.Interfaces.IAuthService)) as Services.Interfaces.IAuthService;

            // When the auth service cannot be resolved or its ActivatedTestCodes is null, the list
            // is empty and every test in the dialog is shown disabled.
            var activatedTests = authService?.ActivatedTestCodes ?? new List<string>();

            // Construire l'URL du dashboard dynamiquement
            var appSettings = App.GetService<Jalrarix.Core.AppSettings>();
            // TrimEnd leaves exactly one slash before Dashboard/Tests, whether or not the
            // configured base URL ends with '/'.
            var dashboardUrl = appSettings.Api.BaseUrl.TrimEnd('/') + "/Dashboard/Tests";
            var activationUrl = $"⚠️ Test non validé. Activez-le sur {dashboardUrl}";

            // Déterminer si un test est activé
            // MCRO → accepté MCRO ou MCREO (code renommé en MCRO, MCREO conservé pour rétrocompatibilité)
            // BARRAGE_DES_H → accepté BARRAGE_DES_H ou BarrageH
            bool IsTestEnabled(string testCode)
            {
                // Matching is exact string equality. For example, if the activated codes contain
                // only MCREO, IsTestEnabled("MCRO") is true and IsTestEnabled("BHK") is false.
                // BarrageH enables BARRAGE_DES_H in the same way.
                if (testCode == "MCRO")
                    return activatedTests.Contains("MCRO") || activatedTests.Contains("MCREO");
                if (testCode == "BARRAGE_DES_H")
                    return activatedTests.Contains("BARRAGE_DES_H") || activatedTests.Contains("BarrageH");
                return activatedTests.Contains(testCode);
            }

            // Créer la liste des tests disponibles avec leur statut d'activation
            var availableTests = new List<Jalrarix.ViewModels.Tests.TestDefinitionViewModel>
            {
                new Jalrarix.ViewModels.Tests.TestDefinitionViewModel(
                    "MCRO",
                    "MCRO - Mesure Canadienne du Rendement Occupationnel",
                    "Évaluation centrée sur le client pour identifier les difficultés de performance occupationnelle",
                    IsTestEnabled("MCRO"),
                    IsTestEnabled("MCRO") ? "" : activationUrl),
                new Jalrarix.ViewModels.Tests.TestDefinitionViewModel(
                    "BHK",
                    "BHK - Échelle d'évaluation rapide de l'écriture",
                    "Test d'évaluation de la qualité et de la vitesse de l'écriture manuscrite (CP à 3ème)",
                    IsTestEnabled("BHK"),
                    IsTestEnabled("BHK") ? "" : activationUrl),
                new Jalrarix.ViewModels.Tests.TestDefinitionViewModel(
                    "LESPARGOT",
                    "LESPARGOT - Lenteur d'écriture",
                    "Évaluation de la vitesse d'écriture via 3 épreuves : dictée, répétition, copie (optionnelle)",
                    IsTestEnabled("LESPARGOT"),
                    IsTestEnabled("LESPARGOT") ? "" : activationUrl),
                new Jalrarix.ViewModels.Tests.TestDefinitionViewModel(
                    "EVIC",
                    "EVIC - Vitesse de frappe au clavier",
                    "Évaluation de la vitesse de frappe au clavier via 3 épreuves : Dictée, Répétition, BHK/Copie",
                    IsTestEnabled("EVIC"),
                    IsTestEnabled("EVIC") ? "" : activationUrl),
                new Jalrarix.ViewModels.Tests.TestDefinitionViewModel(
                    "BARRAGE_DES_H",
                    "Barrage des H - Attention soutenue",
                    "Test de barrage simple : barrer toutes les lettres H (34 total) en 3 minutes maximum (GS à CM2 uniquement)",
                    IsTestEnabled("BARRAGE_DES_H"),
                    IsTestEnabled("BARRAGE_DES_H") ? "" : activationUrl),
                new Jalrarix.ViewModels.Tests.TestDefinitionViewModel(
                    "MAN_OS",
                    "MAN.OS - Manipulation Outils Scolaires",
                    "Evaluation de la manipulation des outils scolaires (taille-crayon, gomme, regle, ciseaux, colle, equerre, compas)",
                    IsTestEnabled("MAN_OS"),
                    IsTestEnabled("MAN_OS") ? "" : activationUrl),
                new Jalrarix.ViewModels.Tests.TestDefinitionViewModel(
                    "BEERY_VISUAL",
                    "Beery Visual - Perception visuelle",
                    "Test de perception visuelle - reperage de figures identiques (30 questions, ages 4-18 ans)",
                    IsTestEnabled("BEERY_VISUAL"),
                    IsTestEnabled("BEERY_VISUAL") ? "" : activationUrl)
            };

            // Créer un StackPanel pour afficher les tests avec red si désactivé
            var testsPanel = new StackPanel { Spacing = 8 };

            // Variable pour stocker la sélection actuelle (pas juste un booléen)
            ListBoxItem? selectedItem = null;
            // Each of the seven definitions gets activationUrl as its message when disabled and an
            // empty string when enabled. selectedItem, selectedBorder and dialogRef are captured
            // by the per-item lambdas below, so all items share them and each read sees the latest
            // value.
            Border? selectedBorder = null;
            // dialogRef is filled in only after the dialog is created further down. The lambdas
            // capture the variable itself, so a double-tap made while the dialog is showing finds
            // it set.
            ContentDialog? dialogRef = null;

            // Each test becomes a Border that holds its name and description, plus the activation
            // message when the test is disabled. The Border's Tag holds the definition.
            foreach (var test in availableTests)
            {
                var testItem = new StackPanel { Spacing = 4 };
                var nameText = new TextBlock
                {
                    Text = test.TestName,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                    FontSize = 14
                };
                var descText = new TextBlock
                {
                    Text = test.Description,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(127, 140, 141)),
                    FontSize = 12
                };

                testItem.Children.Add(nameText);
                testItem.Children.Add(descText);

                // Ajouter le message d'activation si le test est désactivé
                if (!test.IsEnabled && !string.IsNullOrEmpty(test.DisabledMessage))
                {
                    // The italic activation line is added only for a disabled test with a
                    // non-empty DisabledMessage, and in this list that message is always
                    // activationUrl.
                    var disabledText = new TextBlock
                    {
                        Text = test.DisabledMessage,
                        FontStyle = Avalonia.Media.FontStyle.Italic,
                        Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(231, 76, 60)),
                        FontSize = 11
                    };
                    testItem.Children.Add(disabledText);
                }

                // A disabled test gets IsEnabled false, no hand cursor and no pointer handlers
                // below, so it can be neither selected nor opened from the dialog.
                var border = new Border
                {
                    Child = testItem,
                    IsEnabled = test.IsEnabled, // DÉSACTIVER le Border si le test est désactivé
                    Padding = new Avalonia.Thickness(12),
                    CornerRadius = new Avalonia.CornerRadius(4),
                    BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(221, 221, 221)),
                    BorderThickness = new Avalonia.Thickness(1),
                    Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.White),
                    Tag = test, // Stocker le test directement
                    Cursor = test.IsEnabled ? new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) : null
                };

                // Gestion du double-clic pour ouverture immédiate
                if (test.IsEnabled)
                {
                    // Gestion de la sélection via PointerPressed
                    border.PointerPressed += (s, e) =>
                    {
                        // Désélectionner l'ancienne bordure (et enlever le background)
                        if (selectedBorder != null)
                        {
                            // On a single press, the previously highlighted border goes back to a
                            // white background and its ListBoxItem is unselected before the new
                            // choice is recorded.
                            selectedBorder.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.White);
                        }

                        // Mettre à jour IsSelected du ListBoxItem
                        if (selectedItem != null)
                        {
                            selectedItem.IsSelected = false;
                        }

                        // Sélectionner la nouvelle
                        selectedItem = new ListBoxItem { Content = test, IsSelected = true };
                        // A new ListBoxItem is created on every press only to carry the definition
                        // in Content. It is never added to a ListBox; the Primary branch after the
                        // dialog reads the chosen test from it.
                        selectedBorder = border;

                        // Appliquer le highlight
                        border.Background = new Avalonia.Media.SolidColorBrush(
                            Avalonia.Media.Color.FromRgb(230, 240, 255)); // Light blue
                    };

                    // A double-tap bypasses the Ajouter button: it hides the selection dialog
                    // first, then creates and opens the tapped test directly.
                    border.DoubleTapped += async (s, e) =>
                    {
                        // Fermer le dialogue d'abord pour éviter qu'il reste ouvert
                        dialogRef?.Hide();
                        // The test code comes from the loop variable captured by this lambda, so
                        // each border opens its own test.
                        await vm.CreateAndOpenTestAsync(test.TestCode);
                        e.Handled = true;
                    };
                }

                testsPanel.Children.Add(border);
            }

            // MaxHeight caps the list at 400 units, so the entries scroll inside the dialog
            // instead of growing it.
            var scrollViewer = new ScrollViewer
            {
                Content = testsPanel,
                MinWidth = 500,
                MaxHeight = 400
            };

            // Primary is the default button. Pressing Enter before any test has been pressed
            // therefore closes the dialog without adding anything.
            var selectionDialog = new ContentDialog
            {
                Title = "🧪 Sélectionner un test",
                Content = scrollViewer,
                PrimaryButtonText = "Ajouter",
                CloseButtonText = "Annuler",
                DefaultButton = ContentDialogButton.Primary
            };

            // Stocker la référence pour pouvoir la fermer depuis le double-clic
            dialogRef = selectionDialog;

            // ShowAsync completes when the dialog closes, either through a button or through the
            // Hide call made by a double-tap.
            var result = await selectionDialog.ShowAsync();

            // Ajouter acts only after a single press has recorded a test. Otherwise selectedItem
            // is null, the pattern match fails, and nothing is created.
            if (result == ContentDialogResult.Primary)
            {
                // Récupérer le test sélectionné
                if (selectedItem?.Content is Jalrarix.ViewModels.Tests.TestDefinitionViewModel testDef)
                {
                    // Créer le test directement sans passer par vm.SelectedTest
                    await vm.CreateAndOpenTestAsync(testDef.TestCode);
                }
            }
        }
        catch (Exception ex)
        {
            // Shows any failure from the lookups, the dialog or test creation. The selection
            // dialog is already closed by then, or was never shown.
            var errorDialog = new ContentDialog
            {
                Title = "❌ Erreur",
                Content = $"Erreur lors de la sélection du test :\n\n{ex.Message}",
                CloseButtonText = "OK"
            };

            await errorDialog.ShowAsync();
        }
    }

    /// <summary>
    /// Gère la demande d'ouverture de la fenêtre d'un test spécifique
    /// </summary>
    private async void OnOpenTestWindowRequested(object? sender, (string TestCode, Guid TestResultId) args)
    {
        // Each Open method awaits ShowDialog, so the code after the switch runs once the test
        // window has closed, or once a method has returned early after its error dialog. In both
        // cases the tests are then reloaded. An exception skips the reload and shows the error
        // dialog instead.
        try
        {
            // Dispatch is on the exact test code, and the cases match the codes offered in the
            // selection dialog. Any other code gets the not-implemented dialog and still leads to
            // the reload below.
            switch (args.TestCode)
            {
                case "MCRO":
                    await OpenMCROTestWindowAsync(args.TestResultId);
                    break;
                case "BHK":
                    await OpenBHKTestWindowAsync(args.TestResultId);
                    break;
                case "LESPARGOT":
                    await OpenLESPARGOTTestWindowAsync(args.TestResultId);
                    break;
                case "EVIC":
                    await OpenEVICTestWindowAsync(args.TestResultId);
                    break;
                case "BARRAGE_DES_H":
                    await OpenBarrageDesHTestWindowAsync(args.TestResultId);
                    break;
                case "MAN_OS":
                    await OpenManosTestWindowAsync(args.TestResultId);
                    break;
                case "BEERY_VISUAL":
                    await OpenBeeryVisualTestWindowAsync(args.TestResultId);
                    break;
                default:
                    var notImplementedDialog = new ContentDialog
                    {
                        Title = "⚠️ Non implémenté",
                        Content = $"La fenêtre pour le test '{args.TestCode}' n'est pas encore implémentée.",
                        CloseButtonText = "OK"
                    };
                    await notImplementedDialog.ShowAsync();
                    break;
            }

            // La fenêtre du test est fermée : recharger les tests et la conclusion auto
            if (DataContext is AssessmentDetailViewModel vm) await vm.LoadTestsAsync();
        }
        catch (Exception ex)
        {
            var errorDialog = new ContentDialog
            {
                Title = "❌ Erreur",
                Content = $"Erreur lors de l'ouverture du test :\n\n{ex.Message}",
                CloseButtonText = "OK"
            };

            await errorDialog.ShowAsync();
        }
    }

    /// <summary>
    /// Ouvre la fenêtre du test MCRO
    /// </summary>
    private async Task OpenMCROTestWindowAsync(Guid testResultId)
    {
        // The services are resolved from App.Services at call time. If either one is missing, the
        // method returns without opening a window or showing a message.
        var testResultService = App.Services?.GetService(typeof(Services.Interfaces.ITestResultService)) as Services.Interfaces.ITestResultService;
        var logger = App.Services?.GetService(typeof(Microsoft.Extensions.Logging.ILogger<ViewModels.Tests.MCROTestViewModel>)) as Microsoft.Extensions.Logging.ILogger<ViewModels.Tests.MCROTestViewModel>;

        if (testResultService == null || logger == null)
        {
            return;
        }

        // Récupérer le test pour charger ses données
        var testResult = await testResultService.GetByIdAsync(testResultId);
        Models.Tests.MCROTestData? testData = null;

        // Stored data is parsed only when it exists and is not the empty JSON object. A null
        // record, blank text or "{}" all start the view model with null data.
        if (testResult != null && !string.IsNullOrWhiteSpace(testResult.TestData) && testResult.TestData != "{}")
        {
            try
            {
                // A deserialization error is swallowed and treated as no data, so an unreadable
                // record opens as a fresh test instead of failing.
                testData = System.Text.Json.JsonSerializer.Deserialize<Models.Tests.MCROTestData>(testResult.TestData);
            }
            catch
            {
                // Si la désérialisation échoue, on démarre sans données
                testData = null;
            }
        }

        // MCRO gets its data through the constructor, and no InitializeAsync call is made before
        // its window is shown.
        var mcroViewModel = new ViewModels.Tests.MCROTestViewModel(testResultService, logger, testResultId, testData);

        // Créer la fenêtre dynamiquement pour éviter d'appeler InitializeComponent() dans le constructeur
        var testWindow = new Views.Tests.Windows.MCROTestWindow
        {
            DataContext = mcroViewModel
        };

        // Using this window as owner makes the test window modal over the assessment. The returned
        // task completes when the test window closes.
        await testWindow.ShowDialog(this);
    }

    /// <summary>
    /// Ouvre la fenêtre du test BHK
    /// </summary>
    private async Task OpenBHKTestWindowAsync(Guid testResultId)
    {
        // All five dependencies must resolve. If any is null, an error dialog is shown and no test
        // window is opened.
        var testResultService = App.Services?.GetService(typeof(Services.Interfaces.ITestResultService)) as Services.Interfaces.ITestResultService;
        var patientService = App.Services?.GetService(typeof(Services.Interfaces.IPatientService)) as Services.Interfaces.IPatientService;
        var assessmentService = App.Services?.GetService(typeof(Services.Interfaces.IAssessmentService)) as Services.Interfaces.IAssessmentService;
        var dsCalculator = App.Services?.GetService(typeof(Business.Bhk.BhkDSCalculator)) as Business.Bhk.BhkDSCalculator;
        var logger = App.Services?.GetService(typeof(Microsoft.Extensions.Logging.ILogger<ViewModels.Tests.BhkTestViewModel>)) as Microsoft.Extensions.Logging.ILogger<ViewModels.Tests.BhkTestViewModel>;

        if (testResultService == null || patientService == null || assessmentService == null || dsCalculator == null || logger == null)
        {
            var errorDialog = new ContentDialog
            {
                Title = "❌ Erreur",
                Content = "Un ou plusieurs services nécessaires pour le test BHK sont manquants.",
                CloseButtonText = "OK"
            };
            await errorDialog.ShowAsync();
            return;
        }

        // Récupérer le test pour charger ses données
        var testResult = await testResultService.GetByIdAsync(testResultId);
        Models.Tests.BhkTestData? testData = null;

        // The parsing rules are the same as for MCRO: only non-blank data other than "{}" is
        // deserialized, and a JSON error falls back to null.
        if (testResult != null && !string.IsNullOrWhiteSpace(testResult.TestData) && testResult.TestData != "{}")
        {
            try
            {
                testData = System.Text.Json.JsonSerializer.Deserialize<Models.Tests.BhkTestData>(testResult.TestData);
            }
            catch
            {
                // Si la désérialisation échoue, on démarre sans données
                testData = null;
            }
        }

        var bhkViewModel = new ViewModels.Tests.BhkTestViewModel(
            testResultService,
            patientService,
            assessmentService,
            dsCalculator,
            logger,
            testResultId,
            testData);

        // Initialiser le ViewModel (chargement du patient et du bilan)
        await bhkViewModel.InitializeAsync();

        // Afficher le warning d'incohérence s'il existe
        if (!string.IsNullOrEmpty(bhkViewModel.InconsistencyWarning))
        {
            // InconsistencyWarning is read after InitializeAsync has loaded the patient and
            // assessment. The warning must be acknowledged before the test window appears.
            var warningDialog = new ContentDialog
            {
                Title = "⚠️ Incohérence Détectée",
                Content = bhkViewModel.InconsistencyWarning,
                CloseButtonText = "Compris"
            };

            await warningDialog.ShowAsync();
        }

        // Créer la fenêtre dynamiquement pour éviter d'appeler InitializeComponent() dans le constructeur
        var testWindow = new Views.Tests.Windows.BhkTestWindow
        {
            DataContext = bhkViewModel
        };

        await testWindow.ShowDialog(this);
    }

    /// <summary>
    /// Ouvre la fenêtre du test LESPARGOT
    /// </summary>
    private async Task OpenLESPARGOTTestWindowAsync(Guid testResultId)
    {
        // dsCalculator here holds an EspargotCalculator. As with BHK, a missing dependency shows
        // an error dialog and opens nothing.
        var testResultService = App.Services?.GetService(typeof(Services.Interfaces.ITestResultService)) as Services.Interfaces.ITestResultService;
        var patientService = App.Services?.GetService(typeof(Services.Interfaces.IPatientService)) as Services.Interfaces.IPatientService;
        var assessmentService = App.Services?.GetService(typeof(Services.Interfaces.IAssessmentService)) as Services.Interfaces.IAssessmentService;
        var dsCalculator = App.Services?.GetService(typeof(Business.Espargot.EspargotCalculator)) as Business.Espargot.EspargotCalculator;
        var logger = App.Services?.GetService(typeof(Microsoft.Extensions.Logging.ILogger<ViewModels.Tests.EspargotTestViewModel>)) as Microsoft.Extensions.Logging.ILogger<ViewModels.Tests.EspargotTestViewModel>;

        if (testResultService == null || patientService == null || assessmentService == null || dsCalculator == null || logger == null)
        {
            var errorDialog = new ContentDialog
            {
                Title = "❌ Erreur",
                Content = "Un ou plusieurs services nécessaires pour le test LESPARGOT sont manquants.",
                CloseButtonText = "OK"
            };
            await errorDialog.ShowAsync();
            return;
        }

        // Unlike MCRO and BHK, no stored data is read here; the view model gets only testResultId
        // and loads what it needs during InitializeAsync.
        var lespargotViewModel = new ViewModels.Tests.EspargotTestViewModel(
            testResultService,
            patientService,
            assessmentService,
            dsCalculator,
            logger,
            testResultId);

        // Initialiser le ViewModel (chargement du patient et du bilan)
        await lespargotViewModel.InitializeAsync();

        // Créer la fenêtre avec le ViewModel
        var testWindow = App.Services?.GetService(typeof(Views.Tests.Windows.EspargotTestWindow)) as Views.Tests.Windows.EspargotTestWindow;
        // This window is resolved from the service container instead of being constructed. It
        // receives its view model through SetViewModel rather than DataContext, and if the
        // container returns nothing an error dialog is shown instead.
        if (testWindow == null)
        {
            var errorDialog = new ContentDialog
            {
                Title = "❌ Erreur",
                Content = "Impossible de créer la fenêtre LESPARGOT.",
                CloseButtonText = "OK"
            };
            await errorDialog.ShowAsync();
            return;
        }

        testWindow.SetViewModel(lespargotViewModel);
        await testWindow.ShowDialog(this);
    }

    /// <summary>
    /// Ouvre la fenêtre du test EVIC
    /// </summary>
    private async Task OpenEVICTestWindowAsync(Guid testResultId)
    {
        // Follows the LESPARGOT sequence: resolve five dependencies, await InitializeAsync, then
        // show a container-resolved window that receives its view model through SetViewModel.
        var testResultService = App.Services?.GetService(typeof(Services.Interfaces.ITestResultService)) as Services.Interfaces.ITestResultService;
        var patientService = App.Services?.GetService(typeof(Services.Interfaces.IPatientService)) as Services.Interfaces.IPatientService;
        var assessmentService = App.Services?.GetService(typeof(Services.Interfaces.IAssessmentService)) as Services.Interfaces.IAssessmentService;
        var calculator = App.Services?.GetService(typeof(Business.Evic.EvicCalculator)) as Business.Evic.EvicCalculator;
        var logger = App.Services?.GetService(typeof(Microsoft.Extensions.Logging.ILogger<ViewModels.Tests.EvicTestViewModel>)) as Microsoft.Extensions.Logging.ILogger<ViewModels.Tests.EvicTestViewModel>;

        if (testResultService == null || patientService == null || assessmentService == null || calculator == null || logger == null)
        {
            var errorDialog = new ContentDialog
            {
                Title = "❌ Erreur",
                Content = "Un ou plusieurs services nécessaires pour le test EVIC sont manquants.",
                CloseButtonText = "OK"
            };
            await errorDialog.ShowAsync();
            return;
        }

        var evicViewModel = new ViewModels.Tests.EvicTestViewModel(
            testResultService,
            patientService,
            assessmentService,
            calculator,
            logger,
            testResultId);

        // Initialiser le ViewModel (chargement du patient et du bilan)
        await evicViewModel.InitializeAsync();

        // Créer la fenêtre avec le ViewModel
        var testWindow = App.Services?.GetService(typeof(Views.Tests.Windows.EvicTestWindow)) as Views.Tests.Windows.EvicTestWindow;
        if (testWindow == null)
        {
            var errorDialog = new ContentDialog
            {
                Title = "❌ Erreur",
                Content = "Impossible de créer la fenêtre EVIC.",
                CloseButtonText = "OK"
            };
            await errorDialog.ShowAsync();
            return;
        }

        testWindow.SetViewModel(evicViewModel);
        await testWindow.ShowDialog(this);
    }

    /// <summary>
    /// Opens the Barrage des H test. Five dependencies are resolved, the view model is initialized,
    /// and a window built directly with that view model as DataContext is shown modally.
    /// </summary>
    private async Task OpenBarrageDesHTestWindowAsync(Guid testResultId)
    {
        var testResultService = App.Services?.GetService(typeof(Services.Interfaces.ITestResultService)) as Services.Interfaces.ITestResultService;
        var patientService = App.Services?.GetService(typeof(Services.Interfaces.IPatientService)) as Services.Interfaces.IPatientService;
        var assessmentService = App.Services?.GetService(typeof(Services.Interfaces.IAssessmentService)) as Services.Interfaces.IAssessmentService;
        var calculator = App.Services?.GetService(typeof(Business.BarrageDesH.BarrageDesHCalculator)) as Business.BarrageDesH.BarrageDesHCalculator;
        var logger = App.Services?.GetService(typeof(Microsoft.Extensions.Logging.ILogger<ViewModels.Tests.BarrageDesHTestViewModel>)) as Microsoft.Extensions.Logging.ILogger<ViewModels.Tests.BarrageDesHTestViewModel>;

        if (testResultService == null || patientService == null || assessmentService == null || calculator == null || logger == null)
        {
            var errorDialog = new ContentDialog
            {
                Title = "❌ Erreur",
                Content = "Un ou plusieurs services nécessaires pour le test Barrage des H sont manquants.",
                CloseButtonText = "OK"
            };
            await errorDialog.ShowAsync();
            return;
        }

        var viewModel = new ViewModels.Tests.BarrageDesHTestViewModel(
            testResultService,
            patientService,
            assessmentService,
            calculator,
            logger,
            testResultId);

        // InitializeAsync is awaited before the window is created, so the window starts from an
        // already loaded view model.
        await viewModel.InitializeAsync();

        var testWindow = new Views.Tests.Windows.BarrageDesHTestWindow
        {
            DataContext = viewModel
        };

        await testWindow.ShowDialog(this);
    }

    /// <summary>
    /// Needs only four dependencies and no calculator. Otherwise it follows the same resolve,
    /// initialize and show sequence as Barrage des H.
    /// </summary>
    private async Task OpenManosTestWindowAsync(Guid testResultId)
    {
        var testResultService = App.Services?.GetService(typeof(Services.Interfaces.ITestResultService)) as Services.Interfaces.ITestResultService;
        var patientService = App.Services?.GetService(typeof(Services.Interfaces.IPatientService)) as Services.Interfaces.IPatientService;
        var assessmentService = App.Services?.GetService(typeof(Services.Interfaces.IAssessmentService)) as Services.Interfaces.IAssessmentService;
        var logger = App.Services?.GetService(typeof(Microsoft.Extensions.Logging.ILogger<ViewModels.Tests.ManosTestViewModel>)) as Microsoft.Extensions.Logging.ILogger<ViewModels.Tests.ManosTestViewModel>;

        if (testResultService == null || patientService == null || assessmentService == null || logger == null)
        {
            var errorDialog = new ContentDialog
            {
                Title = "Erreur",
                Content = "Un ou plusieurs services necessaires pour le test MAN.OS sont manquants.",
                CloseButtonText = "OK"
            };
            await errorDialog.ShowAsync();
            return;
        }

        var viewModel = new ViewModels.Tests.ManosTestViewModel(
            testResultService,
            patientService,
            assessmentService,
            logger,
            testResultId);

        await viewModel.InitializeAsync();

        var testWindow = new Views.Tests.Windows.ManosTestWindow
        {
            DataContext = viewModel
        };

        await testWindow.ShowDialog(this);
    }

    /// <summary>
    /// Same sequence as Barrage des H, with a BeeryVisualCalculator as the fifth dependency and a
    /// window built directly with its view model as DataContext.
    /// </summary>
    private async Task OpenBeeryVisualTestWindowAsync(Guid testResultId)
    {
        var testResultService = App.Services?.GetService(typeof(Services.Interfaces.ITestResultService)) as Services.Interfaces.ITestResultService;
        var patientService = App.Services?.GetService(typeof(Services.Interfaces.IPatientService)) as Services.Interfaces.IPatientService;
        var assessmentService = App.Services?.GetService(typeof(Services.Interfaces.IAssessmentService)) as Services.Interfaces.IAssessmentService;
        var calculator = App.Services?.GetService(typeof(Business.BeeryVisual.BeeryVisualCalculator)) as Business.BeeryVisual.BeeryVisualCalculator;
        var logger = App.Services?.GetService(typeof(Microsoft.Extensions.Logging.ILogger<ViewModels.Tests.BeeryVisualTestViewModel>)) as Microsoft.Extensions.Logging.ILogger<ViewModels.Tests.BeeryVisualTestViewModel>;

        if (testResultService == null || patientService == null || assessmentService == null || calculator == null || logger == null)
        {
            var errorDialog = new ContentDialog
            {
                Title = "Erreur",
                Content = "Un ou plusieurs services necessaires pour le test Beery Visual sont manquants.",
                CloseButtonText = "OK"
            };
            await errorDialog.ShowAsync();
            return;
        }

        var viewModel = new ViewModels.Tests.BeeryVisualTestViewModel(
            testResultService,
            patientService,
            assessmentService,
            calculator,
            logger,
            testResultId);

        await viewModel.InitializeAsync();

        var testWindow = new Views.Tests.Windows.BeeryVisualTestWindow
        {
            DataContext = viewModel
        };

        await testWindow.ShowDialog(this);
    }

    /// <summary>
    /// Gère la demande d'export Word du bilan ergothérapique
    /// </summary>
    private async void OnExportToWordRequested(object? sender, Guid assessmentId)
    {
        // The whole export is in one try, so an exception from the lookups, the file dialog, the
        // export or launching the file ends in the error dialog at the end.
        try
        {
            // Récupérer les services nécessaires
            var assessmentService = App.Services?.GetService(typeof(Services.Interfaces.IAssessmentService)) as Services.Interfaces.IAssessmentService;
            var patientService = App.Services?.GetService(typeof(Services.Interfaces.IPatientService)) as Services.Interfaces.IPatientService;

            // Construire un nom de fichier explicite : BilanErgo_Prenom_Nom_YYYYMMDDHHMMSS.docx
            var defaultFileName = $"BilanErgo_{assessmentId:N}.docx";
            // The fallback name uses the GUID in N format, 32 hex digits without hyphens. It is
            // kept whenever a service, the assessment or its patient cannot be found.
            if (assessmentService != null && patientService != null)
            {
                var assessment = await assessmentService.GetByIdAsync(assessmentId);
                if (assessment != null)
                {
                    var patient = await patientService.GetByIdAsync(assessment.PatientId);
                    if (patient != null)
                    {
                        var dateStr = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                        // Spaces become underscores and a null name becomes Inconnu, so a first
                        // name of two space-separated words is written with one underscore between
                        // them. The timestamp uses local time down to the second.
                        var firstName = patient.FirstName?.Replace(" ", "_") ?? "Inconnu";
                        var lastName = patient.LastName?.Replace(" ", "_") ?? "Inconnu";
                        defaultFileName = $"BilanErgo_{firstName}_{lastName}_{dateStr}.docx";
                    }
                }
            }

            // Demander à l'utilisateur où sauvegarder le fichier
            var saveDialog = new Avalonia.Controls.SaveFileDialog
            {
                Title = "Exporter le bilan en Word",
                Filters = new List<Avalonia.Controls.FileDialogFilter>
                {
                    new Avalonia.Controls.FileDialogFilter
                    {
                        Name = "Documents Word",
                        Extensions = new List<string> { "docx" }
                    },
                    new Avalonia.Controls.FileDialogFilter
                    {
                        Name = "Tous les fichiers",
                        Extensions = new List<string> { "*" }
                    }
                },
                DefaultExtension = "docx",
                InitialFileName = defaultFileName
            };

            // The returned path is used for the export. A null or empty value, which is what a
            // cancelled dialog gives, ends the export with no message.
            var result = await saveDialog.ShowAsync(this);

            if (string.IsNullOrEmpty(result))
            {
                // L'utilisateur a annulé
                return;
            }

            // Récupérer le service d'export Word
            var wordExportService = App.Services?.GetService(typeof(Services.Interfaces.IWordExportService)) as Services.Interfaces.IWordExportService;

            if (wordExportService == null)
            {
                var errorDialog = new ContentDialog
                {
                    Title = "❌ Erreur",
                    Content = "Service d'export Word non disponible.",
                    CloseButtonText = "OK"
                };
                await errorDialog.ShowAsync();
                return;
            }

            // Afficher un indicateur de progression (optionnel, mais sympa pour l'UX)
            var progressDialog = new ContentDialog
            {
                Title = "📄 Export en cours...",
                Content = "Génération du document Word en cours, veuillez patienter...",
                CloseButtonText = null // Pas de bouton de fermeture pour éviter l'interruption
            };

            // Afficher le dialog de manière asynchrone (non-modal)
            _ = progressDialog.ShowAsync();

            // Exporter le bilan
            bool success;
            // The progress dialog is started without being awaited, so the export runs while it is
            // displayed. The finally hides it whether the export succeeds, returns false or
            // throws, and a thrown exception then reaches the outer catch.
            try
            {
                success = await wordExportService.ExportAssessmentAsync(assessmentId, result);
            }
            finally
            {
                // Fermer le dialog de progression
                progressDialog.Hide();
            }

            // A false result from the export service shows a generic failure dialog. A true result
            // offers to open the file that was just written.
            if (success)
            {
                // Succès
                var successDialog = new ContentDialog
                {
                    Title = "✅ Export réussi",
                    Content = $"Le bilan a été exporté avec succès :\n\n{result}\n\nVoulez-vous ouvrir le fichier ?",
                    PrimaryButtonText = "📂 Ouvrir",
                    CloseButtonText = "Fermer"
                };

                var dialogResult = await successDialog.ShowAsync();

                if (dialogResult == ContentDialogResult.Primary)
                {
                    // Ouvrir le fichier avec l'application par défaut
                    var process = new System.Diagnostics.Process
                    {
                        StartInfo = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = result,
                            UseShellExecute = true
                        }
                    };
                    // With UseShellExecute, the operating system opens the saved path with
                    // whatever program is associated with its extension instead of running it as
                    // an executable.
                    process.Start();
                }
            }
            else
            {
                // Échec
                var errorDialog = new ContentDialog
                {
                    Title = "❌ Échec de l'export",
                    Content = "Une erreur s'est produite lors de l'export du bilan.\nConsultez les logs pour plus de détails.",
                    CloseButtonText = "OK"
                };
                await errorDialog.ShowAsync();
            }
        }
        catch (Exception ex)
        {
            var errorDialog = new ContentDialog
            {
                Title = "❌ Erreur",
                Content = $"Erreur lors de l'export Word :\n\n{ex.Message}",
                CloseButtonText = "OK"
            };

            await errorDialog.ShowAsync();
        }
    }
}
