/*
 * Builds the settings window's whole visual tree in code rather than markup: three tabs (planning,
 * practitioner and billing, data) sit above a footer with a status banner and the cancel and save
 * buttons. Small static helpers build the repeated pieces: tabs, titled card sections, labelled
 * fields, two-column pairs, numeric and text editors, notes and status banners. Every editor binds
 * by property name to whatever DataContext the window has, and click handlers are attached here.
 * The signature preview image is registered in a name scope that is completed only after all tabs
 * exist.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Input;
using Jalrarix.Views.Planning;
using System.Collections.Generic;
using System.Linq;

namespace Jalrarix.Views.Settings;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// A single NameScope is created first and passed to the practitioner tab so the preview image
    /// can register in it. The scope is attached to the window and completed only after every tab
    /// is built, because a completed scope takes no further registrations. The window-level styles
    /// are added before the tabs so the "label" and "card" classes used by the helpers style them.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        Title = "⚙\uFE0F Paramètres";
        Width = 680;
        Height = 640;
        MinWidth = 580;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        CanResize = true;
        ShowInTaskbar = false;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Jalrarix/Assets/jalrarix.ico")));

        Styles.Add(new Style(x => x.OfType<Window>())
        {
            Setters = { new Setter(TemplatedControl.BackgroundProperty, ResourceBrush("BackgroundBrush")) }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 10d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, ResourceBrush("TextMutedBrush")),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 3))
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, ResourceBrush("BorderBrush")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(Decorator.PaddingProperty, new Thickness(14, 12, 14, 12)),
                new Setter(Border.BackgroundProperty, ResourceBrush("CardBrush"))
            }
        });

        var tabs = new TabControl { Margin = new Thickness(16, 12, 16, 0) };
        Grid.SetRow(tabs, 0);
        tabs.Items.Add(CreatePlanningTab());
        tabs.Items.Add(CreatePractitionerTab(nameScope));
        tabs.Items.Add(CreateDataTab());

        var footer = CreateFooter();
        Grid.SetRow(footer, 1);

        Content = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Children = { tabs, footer }
        };

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Stacks three sections: working hours, display options, and the default prices for each
    /// appointment kind.
    /// </summary>
    private TabItem CreatePlanningTab()
    {
        // Item order fixes the index mapping: 0 is Sunday and 1 is Monday. It matches DayOfWeek
        // values, so FirstDayOfWeek must stay 0 or 1, and reordering the items swaps the
        // stored meaning.
        var firstDayOfWeek = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            [!SelectingItemsControl.SelectedIndexProperty] = new Binding("FirstDayOfWeek"),
            Items = { "Dimanche", "Lundi" }
        };

        // Columns "*,16,*" and rows "Auto,12,Auto" make column 1 and row 1 fixed gaps, so the four
        // price fields go in cells (0,0), (0,2), (2,0) and (2,2).
        var prices = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,16,*"),
            RowDefinitions = new RowDefinitions("Auto,12,Auto")
        };
        // Prices range from 0 to 9999 in steps of 0.5. With "F2" formatting, 12.5 is shown as
        // 12.50.
        AddCell(prices, 0, 0, CreateField("🔵 Bilan", CreateNumber("DefaultPriceBilan", 0m, 9999m, 0.5m, "F2")));
        AddCell(prices, 0, 2, CreateField("🟢 Suivi", CreateNumber("DefaultPriceSuivi", 0m, 9999m, 0.5m, "F2")));
        AddCell(prices, 2, 0, CreateField("🟠 Consultation", CreateNumber("DefaultPriceConsultation", 0m, 9999m, 0.5m, "F2")));
        AddCell(prices, 2, 2, CreateField("⚫ Autre", CreateNumber("DefaultPriceAutre", 0m, 9999m, 0.5m, "F2")));

        // Start hour is limited to 0–23 and end hour to 1–24, each checked on its own. The "0"
        // format shows whole numbers only. The default duration runs from 5 to 480 minutes in
        // 5-minute steps.
        return CreateTab("📅  Planning",
            CreateSection("Amplitude horaire",
                CreatePair(
                    CreateField("Heure de début", CreateNumber("DayStartHour", 0m, 23m, 1m, "0")),
                    CreateField("Heure de fin", CreateNumber("DayEndHour", 1m, 24m, 1m, "0")))),
            CreateSection("Options d'affichage",
                new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        CreatePair(
                            CreateField("Durée par défaut (min)", CreateNumber("DefaultDurationMinutes", 5m, 480m, 5m, "0")),
                            CreateField("Premier jour de semaine", firstDayOfWeek)),
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                new ToggleSwitch
                                {
                                    // Empty OnContent and OffContent keep the switch itself free
                                    // of text; the neighbouring TextBlock carries the label
                                    // instead.
                                    [!ToggleButton.IsCheckedProperty] = new Binding("ShowWeekends"),
                                    OnContent = "",
                                    OffContent = ""
                                },
                                new TextBlock
                                {
                                    Text = "Afficher les week-ends",
                                    VerticalAlignment = VerticalAlignment.Center,
                                    FontSize = 12
                                }
                            }
                        }
                    }
                }),
            CreateSection("Tarifs par défaut (€)", prices));
    }

    /// <summary>
    /// Builds the identity, contact and billing sections and the signature area, and registers the
    /// preview image in the window's name scope.
    /// </summary>
    private TabItem CreatePractitionerTab(NameScope nameScope)
    {
        // The prefix box is capped at 140 pixels and left-aligned so the short code does not
        // stretch across the card.
        var invoicePrefix = CreateTextBox("InvoicePrefix", "FACT");
        invoicePrefix.MaxWidth = 140;
        invoicePrefix.HorizontalAlignment = HorizontalAlignment.Left;

        // Items and selection both come from the DataContext. The background has zero alpha, so
        // the card shows through behind the colour choices.
        var colorList = new ListBox
        {
            [!ItemsControl.ItemsSourceProperty] = new Binding("AvailablePdfColors"),
            [!SelectingItemsControl.SelectedItemProperty] = new Binding("SelectedPdfColor"),
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            BorderThickness = new Thickness(0),
            ItemsPanel = CreateColorItemsPanel(),
            ItemTemplate = CreateColorItemTemplate()
        };
        // Zero padding and a 1-pixel margin keep the item containers tight around whatever the
        // item template draws.
        colorList.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(1))
            }
        });
        // Every Border inside a selected item gets a white 2-pixel outline. This marks the chosen
        // colour only if the item template contains a Border.
        colorList.Styles.Add(new Style(x => x.OfType<ListBoxItem>().Class(":selected").Descendant().OfType<Border>())
        {
            Setters =
            {
                new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(Colors.White)),
                new Setter(Border.BorderThicknessProperty, new Thickness(2))
            }
        });

        // No Source is bound here. The image is reached through the name "SignaturePreviewImage",
        // which is both set on the control and registered in the scope.
        var signaturePreview = new Image
        {
            Name = "SignaturePreviewImage",
            Stretch = Stretch.Uniform,
            Margin = new Thickness(4)
        };
        // The name passed here must match the Name above for a lookup by name to return this
        // control.
        nameScope.Register("SignaturePreviewImage", signaturePreview);

        var pickSignatureButton = new Button
        {
            Content = "📁 Parcourir...",
            Padding = new Thickness(12, 6, 12, 6)
        };
        // Clicking runs OnPickSignatureClick.
        pickSignatureButton.Click += OnPickSignatureClick;

        // Shown only while SignatureImagePath is non-null. An empty string would still show the button.
        var removeSignatureButton = new Button
        {
            Content = "✖ Supprimer",
            Padding = new Thickness(12, 6, 12, 6),
            [!Visual.IsVisibleProperty] = new Binding("SignatureImagePath") { Converter = ObjectConverters.IsNotNull }
        };
        // Clicking runs OnRemoveSignatureClick.
        removeSignatureButton.Click += OnRemoveSignatureClick;

        // Passing "120,16,*" to CreatePair gives the postal code a fixed 120-pixel column while
        // the city takes the rest. The payment options and the colour list use a field spacing of
        // 5 instead of the default 3.
        return CreateTab("💶  Praticien / Facturation",
            CreateSection("Identité professionnelle",
                new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        CreateField("Nom du praticien (affiché sur les factures)",
                            CreateTextBox("PractitionerName", "Ex : Marie DUPONT, Ergothérapeute")),
                        CreatePair(
                            CreateField("N° ADELI", CreateTextBox("AdeliNumber", "999999999")),
                            CreateField("SIRET", CreateTextBox("Siret", "12345678900010")))
                    }
                }),
            CreateSection("Coordonnées",
                new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        CreateField("Adresse", CreateTextBox("Address", "12 rue des Lilas")),
                        CreatePair(
                            CreateField("Code postal", CreateTextBox("PostalCode", "75001")),
                            CreateField("Ville", CreateTextBox("City", "Paris")),
                            "120,16,*"),
                        CreatePair(
                            CreateField("Téléphone", CreateTextBox("Phone", "06 00 00 00 00")),
                            CreateField("Email professionnel", CreateTextBox("PractitionerEmail", "cabinet@exemple.fr")))
                    }
                }),
            CreateSection("Facturation",
                new StackPanel
                {
                    Spacing = 12,
                    Children =
                    {
                        CreateField("Préfixe des numéros de facture", invoicePrefix),
                        CreateField("Moyens de paiement acceptés",
                            new StackPanel
                            {
                                Orientation = Orientation.Horizontal,
                                Spacing = 16,
                                Children =
                                {
                                    CreatePaymentOption("AcceptEspeces", "Espèces"),
                                    CreatePaymentOption("AcceptCheque", "Chèque"),
                                    CreatePaymentOption("AcceptVirement", "Virement"),
                                    CreatePaymentOption("AcceptCb", "CB")
                                }
                            },
                            5),
                        CreateField("IBAN (affiché sur les factures)",
                            CreateTextBox("Iban", "FR76 1234 5678 9012 3456 7890 123")),
                        CreateField("Couleur des factures PDF", colorList, 5)
                    }
                }),
            CreateSection("Signature sur les factures",
                new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new StackPanel
                        {
                            // The preview box sits next to a vertical stack holding the browse and
                            // remove buttons.
                            Orientation = Orientation.Horizontal,
                            Spacing = 12,
                            VerticalAlignment = VerticalAlignment.Center,
                            Children =
                            {
                                new Border
                                {
                                    // The preview box is fixed at 140×56 with a white background,
                                    // so the signature is shown on white whatever the theme.
                                    Width = 140,
                                    Height = 56,
                                    BorderBrush = ResourceBrush("BorderBrush"),
                                    BorderThickness = new Thickness(1),
                                    CornerRadius = new CornerRadius(4),
                                    Background = new ImmutableSolidColorBrush(Colors.White),
                                    Child = signaturePreview
                                },
                                new StackPanel
                                {
                                    Spacing = 4,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Children = { pickSignatureButton, removeSignatureButton }
                                }
                            }
                        },
                        new TextBlock
                        {
                            Text = "Formats : PNG, JPG — affiché en bas à droite du PDF",
                            FontSize = 10,
                            Foreground = ResourceBrush("TextMutedBrush")
                        }
                    }
                }));
    }

    /// <summary>
    /// Builds the export and import sections with their notes, then a status banner bound to
    /// DataTransferStatus.
    /// </summary>
    private TabItem CreateDataTab()
    {
        // The button is disabled while IsExporting is true. It watches only that flag, so an
        // import in progress does not disable it.
        var exportButton = new Button
        {
            Content = "💾  Exporter les données",
            [!InputElement.IsEnabledProperty] = new Binding("IsExporting") { Converter = BoolConverters.Not },
            Padding = new Thickness(14, 9, 14, 9),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Clicking runs OnExportDataClick.
        exportButton.Click += OnExportDataClick;

        // The button is disabled while IsImporting is true, and only by that flag.
        var importButton = new Button
        {
            Content = "📂  Importer des données",
            [!InputElement.IsEnabledProperty] = new Binding("IsImporting") { Converter = BoolConverters.Not },
            Padding = new Thickness(14, 9, 14, 9),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // Clicking runs OnImportDataClick.
        importButton.Click += OnImportDataClick;

        // A fixed opaque brush that replaces PrimaryBrush for the import section's bar and title.
        var importAccent = new ImmutableSolidColorBrush(0xFFD97706);

        // The banner uses StringConverters.IsNotNullOrEmpty, so both null and "" hide it.
        return CreateTab("💾  Données",
            CreateSection("Exporter mes données",
                new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock
                        {
                            // Wrapping keeps the long description inside the card's width.
                            TextWrapping = TextWrapping.Wrap,
                            FontSize = 12,
                            Foreground = ResourceBrush("TextMutedBrush"),
                            Text = "Exporte toutes vos données (patients, bilans, planning, facturation, signature) dans un fichier ZIP portable."
                        },
                        CreateNote(
                            "ℹ\uFE0F  Les identifiants de connexion doivent être identiques sur les deux machines pour que l'import fonctionne.",
                            new ImmutableSolidColorBrush(0xFFE8F4FD),
                            new ImmutableSolidColorBrush(0xFF1565C0)),
                        exportButton
                    }
                }),
            CreateSection("Importer des données",
                new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        CreateNote(
                            "⚠\uFE0F  Cette opération remplace TOUTES vos données actuelles par celles du fichier ZIP. Un backup est créé automatiquement avant l'import. L'application doit être redémarrée après l'opération.",
                            new ImmutableSolidColorBrush(0xFFFEF3C7),
                            new ImmutableSolidColorBrush(0xFF92400E)),
                        importButton
                    }
                },
                importAccent),
            CreateStatusBanner("DataTransferStatus", StringConverters.IsNotNullOrEmpty, new Thickness(12, 8, 12, 8)));
    }

    /// <summary>
    /// Column layout "*,Auto,Auto" gives the status the remaining width and sizes cancel and save
    /// to their content, at the right edge.
    /// </summary>
    private Border CreateFooter()
    {
        // Footer status shows whenever SaveStatus is non-null, even when it is empty. The data
        // tab's banner hides on empty strings too.
        var status = CreateStatusBanner("SaveStatus", ObjectConverters.IsNotNull, new Thickness(10, 6, 10, 6));
        // Left alignment makes the banner only as wide as its text instead of filling column 0.
        status.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(status, 0);

        // The 8-pixel right margin is the only gap between the cancel and save buttons.
        var cancelButton = new Button
        {
            Content = "Annuler",
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(14, 9, 14, 9)
        };
        // Clicking runs OnCancelClick.
        cancelButton.Click += OnCancelClick;
        Grid.SetColumn(cancelButton, 1);

        // The save button carries an "accent" class; no style for that class is added in this
        // window.
        var saveButton = new Button
        {
            Content = "💾 Enregistrer",
            Classes = { "accent" },
            Padding = new Thickness(14, 9, 14, 9)
        };
        // Clicking runs OnSaveClick.
        saveButton.Click += OnSaveClick;
        Grid.SetColumn(saveButton, 2);

        // A 1-pixel top border separates the footer from the tabs above it.
        return new Border
        {
            Background = ResourceBrush("SurfaceBrush"),
            BorderBrush = ResourceBrush("BorderBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(20, 14, 20, 14),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Children = { status, cancelButton, saveButton }
            }
        };
    }

    /// <summary>
    /// Sections are added in the order they are passed, with 16 pixels between them and a total
    /// width of at most 560. The ScrollViewer shows a vertical bar only when the content is taller
    /// than the tab.
    /// </summary>
    private static TabItem CreateTab(string header, params Control[] sections)
    {
        // MaxWidth keeps forms readable when the window is widened beyond its 680-pixel default.
        var stack = new StackPanel { Spacing = 16, MaxWidth = 560 };
        stack.Children.AddRange(sections);

        return new TabItem
        {
            Header = header,
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(4, 12, 4, 8),
                Content = stack
            }
        };
    }

    /// <summary>
    /// Returns a small header (a coloured bar and a bold title) above a Border with class "card"
    /// that wraps the body.
    /// </summary>
    private StackPanel CreateSection(string title, Control body, IBrush? accent = null)
    {
        // When no accent is given, the resource brush is used. If the key is missing, the result
        // is null and the bar and title get no brush.
        var accentBrush = accent ?? ResourceBrush("PrimaryBrush");

        return new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new StackPanel
                {
                    // The bar and title sit side by side, 6 pixels apart.
                    Orientation = Orientation.Horizontal,
                    Spacing = 6,
                    Children =
                    {
                        new Border
                        {
                            // A 3×13 rounded bar that acts as the accent marker before the title.
                            Width = 3,
                            Height = 13,
                            CornerRadius = new CornerRadius(2),
                            Background = accentBrush,
                            VerticalAlignment = VerticalAlignment.Center
                        },
                        new TextBlock
                        {
                            Text = title,
                            FontSize = 11,
                            FontWeight = FontWeight.Bold,
                            Foreground = accentBrush,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    }
                },
                new Border
                {
                    Classes = { "card" },
                    Child = body
                }
            }
        };
    }

    /// <summary>
    /// The label takes the window's "label" style: 10-point semibold muted text with a 3-pixel
    /// bottom margin. The spacing argument adds space between the label and the editor.
    /// </summary>
    private static StackPanel CreateField(string label, Control editor, double spacing = 3)
    {
        return new StackPanel
        {
            Spacing = spacing,
            Children =
            {
                new TextBlock { Classes = { "label" }, Text = label },
                editor
            }
        };
    }

    /// <summary>
    /// The column string is expected to define three columns with the middle one as the gap,
    /// because right is always placed in column 2. The default "*,16,*" splits the width evenly
    /// around a 16-pixel gap.
    /// </summary>
    private static Grid CreatePair(Control left, Control right, string columns = "*,16,*")
    {
        // Grid column attached properties are set on the passed controls themselves, so any
        // earlier column setting on them is overwritten.
        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 2);

        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions(columns),
            Children = { left, right }
        };
    }

    /// <summary>
    /// Places content at (row, column) with attached properties before adding it. Gap rows and
    /// columns must be skipped by the caller.
    /// </summary>
    private static void AddCell(Grid grid, int row, int column, Control content)
    {
        Grid.SetColumn(content, column);
        Grid.SetRow(content, row);
        grid.Children.Add(content);
    }

    /// <summary>
    /// Minimum, maximum and step are decimals, matching NumericUpDown's value type. The format
    /// string controls display only.
    /// </summary>
    private static NumericUpDown CreateNumber(string path, decimal minimum, decimal maximum, decimal increment, string format)
    {
        return new NumericUpDown
        {
            [!NumericUpDown.ValueProperty] = new Binding(path),
            Minimum = minimum,
            Maximum = maximum,
            Increment = increment,
            FormatString = format,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
    }

    /// <summary>
    /// The watermark only shows an example while the bound text is empty; it never becomes the
    /// value.
    /// </summary>
    private static TextBox CreateTextBox(string path, string watermark)
    {
        return new TextBox
        {
            [!TextBox.TextProperty] = new Binding(path),
            Watermark = watermark
        };
    }

    /// <summary>
    /// The check box binds IsChecked to path, and the text sits next to it as a plain TextBlock.
    /// </summary>
    private static StackPanel CreatePaymentOption(string path, string label)
    {
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Children =
            {
                new CheckBox { [!ToggleButton.IsCheckedProperty] = new Binding(path) },
                new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center }
            }
        };
    }

    /// <summary>
    /// The text wraps inside a rounded block whose colours are chosen by the caller.
    /// </summary>
    private static Border CreateNote(string text, IBrush background, IBrush foreground)
    {
        return new Border
        {
            Background = background,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 8, 10, 8),
            Child = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11,
                Foreground = foreground,
                Text = text
            }
        };
    }

    /// <summary>
    /// Both visibility and text bind to the same path. The converter decides when the banner shows:
    /// IsNotNull shows it for "", while IsNotNullOrEmpty hides it.
    /// </summary>
    private Border CreateStatusBanner(string path, IValueConverter visibilityConverter, Thickness padding)
    {
        // The banner uses PrimaryBrush with white text, whatever the status value.
        return new Border
        {
            Background = ResourceBrush("PrimaryBrush"),
            Padding = padding,
            CornerRadius = new CornerRadius(4),
            [!Visual.IsVisibleProperty] = new Binding(path) { Converter = visibilityConverter },
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding(path),
                Foreground = new ImmutableSolidColorBrush(Colors.White),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            }
        };
    }

    /// <summary>
    /// Looks up key from this window upward through the resource tree at call time. The result is
    /// null if the key is absent or the value is not a brush. Setters hold the brush found then;
    /// they do not track later resource changes.
    /// </summary>
    private IBrush? ResourceBrush(string key) => this.FindResource(key) as IBrush;
}
