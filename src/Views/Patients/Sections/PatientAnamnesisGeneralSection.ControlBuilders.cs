/*
 * Builds the controls shown in the rows of two lists in this section: follow-up rows get a date
 * picker, display-only text blocks and editable combo box and text box fields for specialty and
 * practitioner, and both lists get a delete button. Each builder takes the IServiceProvider handed
 * over while the XAML is loaded and returns a new control bound by property name to the row's data
 * context. GetRoot pulls the section instance out of that provider so edits can reach its handlers
 * and the date picker can find its converter. The delete buttons instead reach their command
 * through the enclosing UserControl's DataContext and pass the row itself as the parameter.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace Jalrarix.Views.Patients.Sections
{
    public partial class PatientAnamnesisGeneralSection : PatientSectionBase
    {
        private static partial class ControlBuilders
        {
            public static object BuildSuiviEndDatePicker(IServiceProvider serviceProvider)
            {
                var datePicker = new DatePicker();
                // The converter is resolved by resource key while the template is being built; if
                // the key is missing or the resource is not an IValueConverter, the EndDate binding
                // gets no converter.
                var converter = FindMonthYearConverter(GetRoot(serviceProvider));
                datePicker.Bind(DatePicker.SelectedDateProperty, new Binding("EndDate") { Converter = converter });
                return datePicker;
            }

            public static object BuildSuiviSpecialtyTextBlock(IServiceProvider serviceProvider)
            {
                // The display counterpart of the specialty combo box; long names are cut with an
                // ellipsis instead of wrapping.
                var textBlock = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                textBlock.Bind(TextBlock.TextProperty, new Binding("Specialty"));
                return textBlock;
            }

            public static object BuildSuiviSpecialtyComboBox(IServiceProvider serviceProvider)
            {
                var comboBox = new ComboBox
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch
                };
                // TwoWay, so picking an entry writes the chosen string back to the row's Specialty
                // property.
                comboBox.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Specialty") { Mode = BindingMode.TwoWay });

                var root = GetRoot(serviceProvider);
                // Without a root the combo box still binds two-way to Specialty, but changing the
                // discipline no longer runs the section's handler.
                if (root is not null)
                {
                    // Direct together with Bubble lets the handler receive SelectionChanged raised
                    // by this combo box itself.
                    comboBox.AddHandler(
                        SelectingItemsControl.SelectionChangedEvent,
                        root.OnSuiviAnterieurSelectionChanged,
                        RoutingStrategies.Direct | RoutingStrategies.Bubble);
                }

                // The bound Specialty value is matched against these strings, so a stored value must
                // equal one of them exactly to show as selected. Renaming an entry leaves existing
                // records without a visible selection.
                comboBox.Items.Add("Pas d'information");
                comboBox.Items.Add("Ergothérapie");
                comboBox.Items.Add("Orthophonie");
                comboBox.Items.Add("Neuropsychologie");
                comboBox.Items.Add("Psychomotricité");
                comboBox.Items.Add("Orthoptie");
                comboBox.Items.Add("Psychologie");
                comboBox.Items.Add("Pédopsychiatrie");
                return comboBox;
            }

            public static object BuildSuiviPractitionerTextBlock(IServiceProvider serviceProvider)
            {
                var textBlock = new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                textBlock.Bind(TextBlock.TextProperty, new Binding("PractitionerName"));
                return textBlock;
            }

            /// <summary>
            /// Editable counterpart of the practitioner text block, stretched to fill its cell.
            /// </summary>
            public static object BuildSuiviPractitionerTextBox(IServiceProvider serviceProvider)
            {
                var textBox = new TextBox
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Center
                };
                textBox.Bind(TextBox.TextProperty, new Binding("PractitionerName") { Mode = BindingMode.TwoWay });

                var root = GetRoot(serviceProvider);
                if (root is not null)
                {
                    // The section is notified when focus leaves the box, so its handler runs once
                    // per edit rather than on every keystroke; with no root, only the binding
                    // updates PractitionerName.
                    textBox.AddHandler(
                        InputElement.LostFocusEvent,
                        root.OnSuiviPractitionerLostFocus,
                        RoutingStrategies.Direct | RoutingStrategies.Bubble);
                }

                return textBox;
            }

            public static object BuildDeleteSuiviButton(IServiceProvider serviceProvider)
            {
                // The two delete builders differ only in the command name looked up on the
                // ancestor's DataContext.
                return CreateDeleteButton("DeleteSuiviAnterieurCommand");
            }

            public static object BuildDeleteAntecedentButton(IServiceProvider serviceProvider)
            {
                return CreateDeleteButton("DeleteAntecedentMedicalCommand");
            }

            private static Button CreateDeleteButton(string commandName)
            {
                var button = new Button
                {
                    Content = "🗑\uFE0F",
                    Background = new ImmutableSolidColorBrush(Colors.Transparent)
                };
                // A row's own DataContext is the list item, so the command is read from the
                // nearest UserControl ancestor instead; for example, commandName
                // "DeleteSuiviAnterieurCommand" gives the path
                // DataContext.DeleteSuiviAnterieurCommand.
                button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(UserControl)
                    }
                });
                // An empty Binding passes the row's data context itself, so the command receives
                // the item of the row whose button was clicked.
                button.Bind(Button.CommandParameterProperty, new Binding());
                ToolTip.SetTip(button, "Supprimer");
                return button;
            }

            /// <summary>
            /// Returns null when the provider offers no IRootObjectProvider or when the root is
            /// some other type; callers then skip the wiring that needs the section.
            /// </summary>
            private static PatientAnamnesisGeneralSection? GetRoot(IServiceProvider serviceProvider)
            {
                var provider = serviceProvider.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider;
                return provider?.RootObject as PatientAnamnesisGeneralSection;
            }
        }
    }
}
