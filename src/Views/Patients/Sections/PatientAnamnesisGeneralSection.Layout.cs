/*
 * Builds the general anamnesis section entirely in code as a collapsed Expander. The Expander
 * holds three editable DataGrids (bilans, suivis, antécédents) followed by bordered subsections
 * for development, continence, language and vision. InitializeComponent wraps the section in a
 * RootObjectProvider and passes it down to every cell template, and the ControlBuilders cell
 * builders receive it each time a cell is realized. Every field binds by path to the DataContext
 * and routes LostFocus to the section's OnFieldLostFocus, while each grid reports finished edits
 * through its own CellEditEnding handler. Resources are looked up on the section first, then on
 * the application, and a key found in neither yields null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Jalrarix.Models;
using Jalrarix.ViewModels;
using System;
using System.Linq;

namespace Jalrarix.Views.Patients.Sections
{
    public partial class PatientAnamnesisGeneralSection : PatientSectionBase
    {
        /// <summary>
        /// Cette section n'a pas de .axaml : InitializeComponent construit la mise en page en code,
        /// la section servant d'objet racine aux ControlBuilders des cellules.
        /// </summary>
        private void InitializeComponent()
        {
            BuildLayout(new RootObjectProvider(this), this);
        }

        /// <summary>
        /// Minimal provider for the ControlBuilders: GetService returns this instance for any type
        /// it implements, which covers IServiceProvider, IRootObjectProvider and object, and
        /// returns null otherwise. Both RootObject and IntermediateRootObject are the section.
        /// </summary>
        private sealed class RootObjectProvider : IServiceProvider, IRootObjectProvider
        {
            public RootObjectProvider(object root) => RootObject = root;
            public object RootObject { get; }
            public object IntermediateRootObject => RootObject;
            /// <summary>
            /// For example, GetService(typeof(IRootObjectProvider)) returns the provider, while
            /// GetService(typeof(string)) returns null.
            /// </summary>
            public object? GetService(Type serviceType) => serviceType.IsInstanceOfType(this) ? this : null;
        }

        /// <summary>
        /// Builds the whole section in code. Every binding path is resolved against the
        /// DataContext, which the section's handlers expect to be a PatientDetailViewModel.
        /// </summary>
        private static void BuildLayout(IServiceProvider serviceProvider, PatientAnamnesisGeneralSection root)
        {
            // MaxWidth follows the "ScrollViewerMaxWidth" resource through an observable rather
            // than a one-time read, so it picks up the value once the resource becomes reachable
            // or changes.
            root.Bind(MaxWidthProperty, root.GetResourceObservable("ScrollViewerMaxWidth"));
            root.HorizontalAlignment = HorizontalAlignment.Stretch;

            var expander = new Expander
            {
                Header = "📋 Anamnèse - Général",
                IsExpanded = false
            };
            // The "section" class lets styles target this Expander. It starts collapsed, so its
            // content is only shown after the user expands it.
            expander.Classes.Add("section");
            root.Content = expander;

            var content = new StackPanel
            {
                Margin = new Thickness(16),
                Spacing = 20
            };
            expander.Content = content;

            // Bilans antérieurs
            var bilansPanel = new StackPanel { Spacing = 8 };
            content.Children.Add(bilansPanel);
            // The button's Command is bound by path, so AddBilanAnterieurCommand is resolved on
            // the DataContext, not on the section.
            bilansPanel.Children.Add(CreateListHeader("Bilans antérieurs", "➕ Ajouter un bilan", "AddBilanAnterieurCommand"));

            // Rows come from the BilansAnterieurs collection, and each finished cell edit is
            // reported to OnBilanAnterieurCellEditEnding. Columns are added afterwards because
            // CreateEditableGrid turns off auto-generation.
            var bilansGrid = CreateEditableGrid("BilansAnterieurs", root.OnBilanAnterieurCellEditEnding);
            bilansGrid.Columns.Add(CreateTemplateColumn("Date", new DataGridLength(110), null,
                ControlBuilders.BuildBilanDateTextBlock, ControlBuilders.BuildBilanDatePicker, serviceProvider));
            // The Spécialité and Praticien star widths split the remaining width 1:2. With 300 px
            // left, they get 100 and 200, but the 140 px minimum on Spécialité then takes
            // precedence over its share.
            bilansGrid.Columns.Add(CreateTemplateColumn("Spécialité", new DataGridLength(1, DataGridLengthUnitType.Star), 140,
                ControlBuilders.BuildBilanSpecialtyTextBlock, ControlBuilders.BuildBilanSpecialtyComboBox, serviceProvider));
            bilansGrid.Columns.Add(CreateTemplateColumn("Praticien", new DataGridLength(2, DataGridLengthUnitType.Star), 120,
                ControlBuilders.BuildBilanPractitionerTextBlock, ControlBuilders.BuildBilanPractitionerTextBox, serviceProvider));
            // No editor builder is passed, so this column has only a display template holding the
            // delete button and never switches to an editing template.
            bilansGrid.Columns.Add(CreateTemplateColumn("Actions", new DataGridLength(100), 100,
                ControlBuilders.BuildDeleteBilanButton, null, serviceProvider));
            bilansPanel.Children.Add(bilansGrid);

            // Suivis antérieurs
            var suivisPanel = new StackPanel { Spacing = 8 };
            content.Children.Add(suivisPanel);
            suivisPanel.Children.Add(CreateListHeader("Suivis antérieurs", "➕ Ajouter un suivi", "AddSuiviAnterieurCommand"));

            var suivisGrid = CreateEditableGrid("SuivisAnterieurs", root.OnSuiviAnterieurCellEditEnding);
            suivisGrid.Columns.Add(CreateTemplateColumn("Début", new DataGridLength(100), null,
                ControlBuilders.BuildSuiviStartDateTextBlock, ControlBuilders.BuildSuiviStartDatePicker, serviceProvider));
            suivisGrid.Columns.Add(CreateTemplateColumn("Fin", new DataGridLength(100), null,
                ControlBuilders.BuildSuiviEndDateTextBlock, ControlBuilders.BuildSuiviEndDatePicker, serviceProvider));
            // A plain check-box column bound to IsOngoing on the row item; Auto width sizes it to
            // its header and content, with no minimum.
            suivisGrid.Columns.Add(CreateCheckBoxColumn("Toujours d'actualité ?", "IsOngoing", DataGridLength.Auto, null));
            suivisGrid.Columns.Add(CreateTemplateColumn("Spécialité", new DataGridLength(1, DataGridLengthUnitType.Star), 120,
                ControlBuilders.BuildSuiviSpecialtyTextBlock, ControlBuilders.BuildSuiviSpecialtyComboBox, serviceProvider));
            suivisGrid.Columns.Add(CreateTemplateColumn("Praticien", new DataGridLength(2, DataGridLengthUnitType.Star), 100,
                ControlBuilders.BuildSuiviPractitionerTextBlock, ControlBuilders.BuildSuiviPractitionerTextBox, serviceProvider));
            suivisGrid.Columns.Add(CreateTemplateColumn("Actions", new DataGridLength(100), 100,
                ControlBuilders.BuildDeleteSuiviButton, null, serviceProvider));
            suivisPanel.Children.Add(suivisGrid);

            // Antécédents médicaux
            var antecedentsPanel = new StackPanel { Spacing = 8 };
            content.Children.Add(antecedentsPanel);
            antecedentsPanel.Children.Add(CreateListHeader("Antécédents médicaux", "➕ Ajouter un antécédent", "AddAntecedentMedicalCommand"));

            var antecedentsGrid = CreateEditableGrid("AntecedentsMedicaux", root.OnAntecedentMedicalCellEditEnding);
            // The only column not built from a template: a text column bound to Description, which
            // uses the DataGrid's default text editing.
            antecedentsGrid.Columns.Add(new DataGridTextColumn
            {
                Header = "Description",
                Binding = new Binding("Description"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 150
            });
            // Width and minimum are both 180, so resizing cannot shrink this column below its
            // starting width.
            antecedentsGrid.Columns.Add(CreateCheckBoxColumn("Toujours d'actualité ?", "IsOngoing", new DataGridLength(180), 180));
            antecedentsGrid.Columns.Add(CreateTemplateColumn("Actions", new DataGridLength(100), 100,
                ControlBuilders.BuildDeleteAntecedentButton, null, serviceProvider));
            antecedentsPanel.Children.Add(antecedentsGrid);

            // Read-only text under the grid showing AntecedentsMedicauxPreview; its visibility
            // follows the same property through the converter set up in CreateNarrativePreview.
            var antecedentsPreview = CreateNarrativePreview(root, "AntecedentsMedicauxPreview");
            antecedentsPreview.Margin = new Thickness(0, 4, 0, 0);
            antecedentsPanel.Children.Add(antecedentsPreview);

            // Développement
            var developpement = CreateSubsection(root, "Développement", content);
            var developpementGrid = CreateTwoByTwoGrid();
            developpement.Children.Add(developpementGrid);

            var naissanceField = CreateField(developpementGrid, 0, 0);
            naissanceField.Children.Add(new TextBlock { Text = "Naissance (semaines d'aménorrhée (SA))" });
            // Weeks accepted between 20 and 45, shown with no decimals. Passing null keeps the
            // NumericUpDown's default step.
            naissanceField.Children.Add(CreateNumericField(root, "BornAtWeeks", "Ex: 39", 20m, 45m, "0", null));

            var poidsField = CreateField(developpementGrid, 0, 1);
            poidsField.Children.Add(new TextBlock { Text = "Poids de naissance (kg)" });
            // Weight between 0.5 and 8 kg with two decimals and a 0.1 step, so one click up from
            // 3.25 gives 3.35.
            poidsField.Children.Add(CreateNumericField(root, "BirthWeight", "Ex: 3.25", 0.5m, 8m, "0.00", 0.1m));

            var marcheField = CreateField(developpementGrid, 1, 0);
            marcheField.Children.Add(new TextBlock { Text = "Âge marche (mois)" });
            // Months between 0 and 999, whole numbers.
            marcheField.Children.Add(CreateNumericField(root, "AgeStartedWalking", "Ex: 14", 0m, 999m, "0", null));

            var quatrePattesField = CreateField(developpementGrid, 1, 1);
            quatrePattesField.Children.Add(new TextBlock { Text = "Mode de déplacement à 4 pattes" });
            var quatrePattesComboBox = new ComboBox { IsEditable = true };
            // Because the combo box is editable, the text can be typed and need not be one of the
            // four listed options, so the field is bound to the text rather than the selected item.
            quatrePattesComboBox.Bind(ComboBox.TextProperty, new Binding("CrawlingMode"));
            // Attached before the items are added; the handler only depends on focus leaving the
            // combo box, not on its item list.
            AttachLostFocus(root, quatrePattesComboBox);
            quatrePattesComboBox.Items.Add("Bien alterné");
            quatrePattesComboBox.Items.Add("En rampant");
            quatrePattesComboBox.Items.Add("En reculant");
            quatrePattesComboBox.Items.Add("Pas de 4 pattes");
            quatrePattesField.Children.Add(quatrePattesComboBox);
            // The narrative preview sits under the combo box in the same grid cell.
            quatrePattesField.Children.Add(CreateNarrativePreview(root, "CrawlingModePreview"));

            // Continence
            var continence = CreateSubsection(root, "Continence", content);
            var continenceGrid = CreateTwoByTwoGrid();
            continence.Children.Add(continenceGrid);

            var propreteJourField = CreateField(continenceGrid, 0, 0);
            propreteJourField.Children.Add(new TextBlock { Text = "Âge propreté jour (années)" });
            // Years between 0 and 15; the night-time field below uses the same range.
            propreteJourField.Children.Add(CreateNumericField(root, "AgeDaytimeDryness", "Ex: 3", 0m, 15m, "0", null));

            var propreteJourDetails = CreateField(continenceGrid, 0, 1);
            // The right-hand cell of each row holds the two check boxes for that dryness age:
            // before preschool and still having accidents.
            propreteJourDetails.Children.Add(CreateCheckBox(root, "Avant maternelle", "DaytimeDrynessBeforePreschool"));
            propreteJourDetails.Children.Add(CreateCheckBox(root, "A encore des accidents diurnes", "HasDaytimeAccidents"));

            var propreteNuitField = CreateField(continenceGrid, 1, 0);
            propreteNuitField.Children.Add(new TextBlock { Text = "Âge propreté nuit (années)" });
            propreteNuitField.Children.Add(CreateNumericField(root, "AgeNighttimeDryness", "Ex: 4", 0m, 15m, "0", null));

            var propreteNuitDetails = CreateField(continenceGrid, 1, 1);
            propreteNuitDetails.Children.Add(CreateCheckBox(root, "Avant maternelle", "NighttimeDrynessBeforePreschool"));
            propreteNuitDetails.Children.Add(CreateCheckBox(root, "A encore des accidents nocturnes", "HasNighttimeAccidents"));

            // Langage
            var langage = CreateSubsection(root, "Langage", content);
            var langagePanel = new StackPanel { Spacing = 8 };
            langage.Children.Add(langagePanel);

            var oralPanel = new StackPanel { Spacing = 4 };
            langagePanel.Children.Add(oralPanel);
            oralPanel.Children.Add(new TextBlock { Text = "Problèmes à l'oral" });
            oralPanel.Children.Add(CreateTextField(root, "OralLanguageIssues", "Ex: Facilité, Bavard, Réservé, Bégaiement..."));
            oralPanel.Children.Add(CreateNarrativePreview(root, "OralLanguagePreview"));

            var ecritPanel = new StackPanel { Spacing = 4 };
            langagePanel.Children.Add(ecritPanel);
            ecritPanel.Children.Add(new TextBlock { Text = "Problèmes à l'écrit" });
            ecritPanel.Children.Add(CreateTextField(root, "WrittenLanguageIssues", "Ex: Facilité, Problème d'orthographe..."));
            ecritPanel.Children.Add(CreateNarrativePreview(root, "WrittenLanguagePreview"));

            // Vision
            var vision = CreateSubsection(root, "Vision", content);
            // This check box drives the visibility of the correction panel below through the
            // shared HasGlasses binding.
            vision.Children.Add(CreateCheckBox(root, "Porte des lunettes", "HasGlasses"));

            // A 20 px left margin indents the correction types under the glasses check box.
            var correctionPanel = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(20, 0, 0, 0)
            };
            // The correction types are shown only while HasGlasses is true. Their values stay
            // bound, and are not cleared, when the box is unchecked.
            correctionPanel.Bind(IsVisibleProperty, new Binding("HasGlasses"));
            vision.Children.Add(correctionPanel);
            correctionPanel.Children.Add(new TextBlock
            {
                Text = "Type(s) de correction :",
                FontWeight = FontWeight.Medium
            });
            correctionPanel.Children.Add(CreateCheckBox(root, "Myope", "IsMyope"));
            correctionPanel.Children.Add(CreateCheckBox(root, "Hypermétrope", "IsHypermetrope"));
            correctionPanel.Children.Add(CreateCheckBox(root, "Astigmate", "IsAstigmate"));
            correctionPanel.Children.Add(CreateCheckBox(root, "Presbyte", "IsPresbyte"));
            correctionPanel.Children.Add(CreateCheckBox(root, "Strabisme", "HasStrabisme"));
            correctionPanel.Children.Add(CreateCheckBox(root, "De repos", "HasGlassesDeRepos"));
        }

        /// <summary>
        /// Two-column header: the title takes the remaining width and wraps, and the auto-sized
        /// button sits on the right. commandPath is a binding path, so the command is looked up on
        /// the DataContext.
        /// </summary>
        private static Grid CreateListHeader(string title, string buttonText, string commandPath)
        {
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

            var titleBlock = new TextBlock
            {
                Text = title,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(titleBlock, 0);
            grid.Children.Add(titleBlock);

            var button = new Button
            {
                Content = buttonText,
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(button, 1);
            button.Bind(Button.CommandProperty, new Binding(commandPath));
            button.Classes.Add("accent");
            grid.Children.Add(button);

            return grid;
        }

        /// <summary>
        /// Grids are a fixed 150 px high and have no horizontal scroll bar, so the star columns
        /// must share the visible width. Auto-generation is off, so only the columns the caller
        /// adds appear. The handler is attached here, once per grid.
        /// </summary>
        private static DataGrid CreateEditableGrid(string itemsPath, EventHandler<DataGridCellEditEndingEventArgs> cellEditEnding)
        {
            var dataGrid = new DataGrid
            {
                AutoGenerateColumns = false,
                CanUserReorderColumns = false,
                CanUserResizeColumns = true,
                GridLinesVisibility = DataGridGridLinesVisibility.All,
                HeadersVisibility = DataGridHeadersVisibility.All,
                IsReadOnly = false,
                Height = 150,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            dataGrid.Bind(DataGrid.ItemsSourceProperty, new Binding(itemsPath));
            dataGrid.CellEditEnding += cellEditEnding;
            return dataGrid;
        }

        /// <summary>
        /// A null minWidth leaves the column's default minimum, and a null buildEditor leaves no
        /// CellEditingTemplate, which makes the column display-only.
        /// </summary>
        private static DataGridTemplateColumn CreateTemplateColumn(
            string header,
            DataGridLength width,
            double? minWidth,
            Func<IServiceProvider, object> buildCell,
            Func<IServiceProvider, object>? buildEditor,
            IServiceProvider serviceProvider)
        {
            var column = new DataGridTemplateColumn
            {
                Header = header,
                Width = width
            };
            if (minWidth.HasValue)
            {
                column.MinWidth = minWidth.Value;
            }
            column.CellTemplate = CreateTemplate(buildCell, serviceProvider);
            if (buildEditor != null)
            {
                column.CellEditingTemplate = CreateTemplate(buildEditor, serviceProvider);
            }
            return column;
        }

        private static IDataTemplate CreateTemplate(Func<IServiceProvider, object> build, IServiceProvider serviceProvider)
        {
            // Each time a cell is realized, the builder is called again with the same provider, so
            // every cell gets a new control. The data item and the second argument are ignored, so
            // the built control gets its row data through its own bindings against the cell's
            // DataContext. A builder that returns something other than a Control fails the cast
            // with an InvalidCastException.
            return new FuncDataTemplate<object>((_, _) => (Control)build(serviceProvider));
        }

        /// <summary>
        /// Same minimum-width rule as CreateTemplateColumn; the check box binds directly to
        /// bindingPath on the row item.
        /// </summary>
        private static DataGridCheckBoxColumn CreateCheckBoxColumn(string header, string bindingPath, DataGridLength width, double? minWidth)
        {
            var column = new DataGridCheckBoxColumn
            {
                Header = header,
                Binding = new Binding(bindingPath),
                Width = width
            };
            if (minWidth.HasValue)
            {
                column.MinWidth = minWidth.Value;
            }
            return column;
        }

        /// <summary>
        /// Adds the bordered box to parent immediately and returns its inner panel, whose first
        /// child is the title, so callers append their content after it. If the "BorderBrush"
        /// resource is missing or is not an IBrush, BorderBrush is null.
        /// </summary>
        private static StackPanel CreateSubsection(PatientAnamnesisGeneralSection root, string title, Panel parent)
        {
            var border = new Border
            {
                BorderBrush = FindStaticResource(root, "BorderBrush") as IBrush,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 8, 0, 0)
            };
            parent.Children.Add(border);

            var panel = new StackPanel { Spacing = 12 };
            border.Child = panel;
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontWeight = FontWeight.SemiBold,
                FontSize = 14
            });
            return panel;
        }

        /// <summary>
        /// Two equal columns and two auto-height rows. CreateField places each cell, so row and
        /// column indexes are 0 or 1.
        /// </summary>
        private static Grid CreateTwoByTwoGrid()
        {
            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnSpacing = 12,
                RowSpacing = 8
            };
        }

        /// <summary>
        /// Sets the Grid row and column attached properties on the field, then adds it to the grid,
        /// and returns the panel so the caller can fill in a label and an input.
        /// </summary>
        private static StackPanel CreateField(Grid grid, int row, int column)
        {
            var field = new StackPanel { Spacing = 4 };
            Grid.SetRow(field, row);
            Grid.SetColumn(field, column);
            grid.Children.Add(field);
            return field;
        }

        /// <summary>
        /// Value binds to valuePath, and Minimum, Maximum and FormatString are set from the
        /// arguments. A null increment keeps the control's own step. Every numeric field also gets
        /// the shared LostFocus handler.
        /// </summary>
        private static NumericUpDown CreateNumericField(
            PatientAnamnesisGeneralSection root,
            string valuePath,
            string watermark,
            decimal minimum,
            decimal maximum,
            string formatString,
            decimal? increment)
        {
            var numeric = new NumericUpDown();
            numeric.Bind(NumericUpDown.ValueProperty, new Binding(valuePath));
            numeric.Watermark = watermark;
            numeric.Minimum = minimum;
            numeric.Maximum = maximum;
            numeric.FormatString = formatString;
            if (increment.HasValue)
            {
                numeric.Increment = increment.Value;
            }
            AttachLostFocus(root, numeric);
            return numeric;
        }

        /// <summary>
        /// Text box bound to textPath, with the watermark as placeholder and the shared LostFocus
        /// handler.
        /// </summary>
        private static TextBox CreateTextField(PatientAnamnesisGeneralSection root, string textPath, string watermark)
        {
            var textBox = new TextBox();
            textBox.Bind(TextBox.TextProperty, new Binding(textPath));
            textBox.Watermark = watermark;
            AttachLostFocus(root, textBox);
            return textBox;
        }

        /// <summary>
        /// IsChecked is bound by path, and the check box also triggers OnFieldLostFocus when focus
        /// leaves it.
        /// </summary>
        private static CheckBox CreateCheckBox(PatientAnamnesisGeneralSection root, string content, string isCheckedPath)
        {
            var checkBox = new CheckBox { Content = content };
            checkBox.Bind(ToggleButton.IsCheckedProperty, new Binding(isCheckedPath));
            AttachLostFocus(root, checkBox);
            return checkBox;
        }

        /// <summary>
        /// Text and IsVisible are both bound to textPath; visibility goes through the
        /// "StringNotNullOrEmptyToVisibilityConverter" resource found by FindStaticResource. The
        /// "narrative-preview" class lets styles target these blocks.
        /// </summary>
        private static TextBlock CreateNarrativePreview(PatientAnamnesisGeneralSection root, string textPath)
        {
            var preview = new TextBlock();
            preview.Bind(TextBlock.TextProperty, new Binding(textPath));
            preview.Classes.Add("narrative-preview");
            preview.Bind(IsVisibleProperty, new Binding(textPath)
            {
                Converter = FindStaticResource(root, "StringNotNullOrEmptyToVisibilityConverter") as IValueConverter
            });
            preview.TextWrapping = TextWrapping.Wrap;
            return preview;
        }

        private static void AttachLostFocus(PatientAnamnesisGeneralSection root, InputElement element)
        {
            // Handling both Direct and Bubble routes means a LostFocus raised inside the control's
            // template also reaches OnFieldLostFocus, such as from the text box inside a
            // NumericUpDown or an editable ComboBox.
            element.AddHandler(LostFocusEvent, root.OnFieldLostFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        }

        /// <summary>
        /// The section's own lookup comes first. Application.Current is tried next, which covers a
        /// section not yet attached to a tree, where its own lookup cannot reach the application
        /// resources. Null is returned when neither has the key, and callers' "as" casts then yield
        /// null as well.
        /// </summary>
        private static object? FindStaticResource(PatientAnamnesisGeneralSection root, string key)
        {
            if (root.TryFindResource(key, out var value))
            {
                return value;
            }
            if (Application.Current != null && Application.Current.TryFindResource(key, out value))
            {
                return value;
            }
            return null;
        }
    }
}
