/*
 * Builds the controls for the rows of the general anamnesis section: read-only text blocks and
 * matching editors for a previous assessment's date, specialty and practitioner, a delete button,
 * and follow-up start and end dates. Each public builder receives an IServiceProvider and returns
 * a new control whose properties are bound to the row's data context through CreateBinding. The
 * month-year helpers add a display format or a resource converter on top of that binding. Editors
 * that must notify the section resolve the section instance through GetRoot and subscribe its
 * handlers. No state is shared between calls beyond the two constants.
 */
namespace Jalrarix.Views.Patients.Sections {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Data.Core;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    using CompiledAvaloniaXaml;
    using Jalrarix.ViewModels;


    public partial class PatientAnamnesisGeneralSection : PatientSectionBase {
                private static partial class ControlBuilders {
                    /// <summary>
                    /// The format shows only the two-digit month and four-digit year, so the day
                    /// and time of the bound value are not displayed.
                    /// </summary>
                    private const string MonthYearFormat = "{0:MM/yyyy}";
                    /// <summary>
                    /// Resource key searched first in the section's resource scope, then in the
                    /// application resources.
                    /// </summary>
                    private const string MonthYearConverterKey = "MonthYearDateTimeOffsetConverter";

                    /// <summary>
                    /// Returns null when the key is found in neither scope or the resource is not
                    /// an IValueConverter, and the date picker binding then runs without a
                    /// converter.
                    /// </summary>
                    private static IValueConverter FindMonthYearConverter(PatientAnamnesisGeneralSection root) {
                        object resource = null;
                        // With a null root the section lookup is skipped and only the application
                        // is searched; a failed section lookup leaves resource null before the
                        // fallback.
                        if (root == null || !root.TryFindResource(MonthYearConverterKey, out resource)) {
                            // If Application.Current is null, resource stays null and the method
                            // returns null.
                            Application.Current?.TryFindResource(MonthYearConverterKey, out resource);
                        }
                        return resource as IValueConverter;
                    }

                    /// <summary>
                    /// Binds one property of the control's data context, read through an
                    /// INotifyPropertyChanged accessor so the control updates when the row raises
                    /// change notifications.
                    /// </summary>
                    private static CompiledBindingExtension CreateBinding(IPropertyInfo property) {
                        return new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                            .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                            .Build());
                    }

                    private static TextBlock CreateMonthYearTextBlock(IPropertyInfo property) {
                        TextBlock textBlock = new TextBlock();
                        CompiledBindingExtension binding = CreateBinding(property);
                        // Only the read-only display is formatted; the date picker gets a
                        // converter instead, because it binds a date value rather than text.
                        binding.StringFormat = MonthYearFormat;
                        textBlock.Bind(TextBlock.TextProperty, binding);
                        textBlock.VerticalAlignment = VerticalAlignment.Center;
                        return textBlock;
                    }

                    private static DatePicker CreateMonthYearDatePicker(IServiceProvider serviceProvider, IPropertyInfo property) {
                        DatePicker datePicker = new DatePicker();
                        CompiledBindingExtension binding = CreateBinding(property);
                        // The converter is resolved once, when the control is built, so a resource
                        // added later is not picked up by this picker.
                        binding.Converter = FindMonthYearConverter(GetRoot(serviceProvider));
                        datePicker.Bind(DatePicker.SelectedDateProperty, binding);
                        return datePicker;
                    }

                    private static TextBlock CreateTrimmedTextBlock(IPropertyInfo property) {
                        TextBlock textBlock = new TextBlock();
                        textBlock.Bind(TextBlock.TextProperty, CreateBinding(property));
                        textBlock.VerticalAlignment = VerticalAlignment.Center;
                        textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
                        return textBlock;
                    }

                    /// <summary>
                    /// The text block builders below ignore serviceProvider, because they need
                    /// neither the section instance nor its resources.
                    /// </summary>
                    public static object BuildBilanDateTextBlock(IServiceProvider serviceProvider) {
                        return CreateMonthYearTextBlock(XamlIlHelpers.GetAssessmentDatePropertyInfo());
                    }

                    public static object BuildBilanDatePicker(IServiceProvider serviceProvider) {
                        return CreateMonthYearDatePicker(serviceProvider, XamlIlHelpers.GetAssessmentDatePropertyInfo());
                    }

                    public static object BuildBilanSpecialtyTextBlock(IServiceProvider serviceProvider) {
                        return CreateTrimmedTextBlock(XamlIlHelpers.GetBilanSpecialtyPropertyInfo());
                    }

                    public static object BuildBilanSpecialtyComboBox(IServiceProvider serviceProvider) {
                        PatientAnamnesisGeneralSection root = GetRoot(serviceProvider);
                        ComboBox comboBox = new ComboBox();
                        CompiledBindingExtension binding = CreateBinding(XamlIlHelpers.GetBilanSpecialtyPropertyInfo());
                        // Two-way so that a chosen specialty is written back to the row item, not
                        // just displayed.
                        binding.Mode = BindingMode.TwoWay;
                        comboBox.Bind(SelectingItemsControl.SelectedItemProperty, binding);
                        // The selection handler lives on the section instance, so selection
                        // changes reach section code in addition to the binding write-back.
                        comboBox.SelectionChanged += root.OnBilanAnterieurSelectionChanged;
                        comboBox.HorizontalAlignment = HorizontalAlignment.Stretch;
                        // The eight entries are fixed strings, so the bound specialty is shown as
                        // selected only when its value equals one of them.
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

                    public static object BuildBilanPractitionerTextBlock(IServiceProvider serviceProvider) {
                        return CreateTrimmedTextBlock(XamlIlHelpers.GetBilanPractitionerNamePropertyInfo());
                    }

                    public static object BuildBilanPractitionerTextBox(IServiceProvider serviceProvider) {
                        PatientAnamnesisGeneralSection root = GetRoot(serviceProvider);
                        TextBox textBox = new TextBox();
                        CompiledBindingExtension binding = CreateBinding(XamlIlHelpers.GetBilanPractitionerNamePropertyInfo());
                        binding.Mode = BindingMode.TwoWay;
                        textBox.Bind(TextBox.TextProperty, binding);
                        // The section is notified when the field loses focus, after editing,
                        // rather than on each keystroke.
                        textBox.LostFocus += root.OnBilanPractitionerLostFocus;
                        textBox.HorizontalAlignment = HorizontalAlignment.Stretch;
                        textBox.VerticalAlignment = VerticalAlignment.Center;
                        return textBox;
                    }

                    public static object BuildDeleteBilanButton(IServiceProvider serviceProvider) {
                        Button button = new Button();
                        button.Content = "🗑\uFE0F";
                        // A row's data context is the row item, so the command is taken from the
                        // nearest UserControl ancestor's DataContext, cast to
                        // PatientDetailViewModel.
                        CompiledBindingExtension commandBinding = new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                            .Ancestor(typeof(UserControl), 0)
                            .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                            .TypeCast<PatientDetailViewModel>()
                            .Property(XamlIlHelpers.GetDeleteBilanAnterieurCommandPropertyInfo(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                            .Build());
                        button.Bind(Button.CommandProperty, commandBinding);
                        // A binding with no path passes the row item itself as the parameter,
                        // telling the command which entry to delete.
                        button.Bind(Button.CommandParameterProperty, new CompiledBindingExtension());
                        // Alpha is zero, so the background is fully transparent and only the icon
                        // shows.
                        button.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
                        ToolTip.SetTip(button, "Supprimer");
                        return button;
                    }

                    public static object BuildSuiviStartDateTextBlock(IServiceProvider serviceProvider) {
                        return CreateMonthYearTextBlock(XamlIlHelpers.GetStartDatePropertyInfo());
                    }

                    public static object BuildSuiviStartDatePicker(IServiceProvider serviceProvider) {
                        return CreateMonthYearDatePicker(serviceProvider, XamlIlHelpers.GetStartDatePropertyInfo());
                    }

                    /// <summary>
                    /// The end date has only a display builder here, and it uses the same
                    /// month-year format as the start date.
                    /// </summary>
                    public static object BuildSuiviEndDateTextBlock(IServiceProvider serviceProvider) {
                        return CreateMonthYearTextBlock(XamlIlHelpers.GetEndDatePropertyInfo());
                    }
                }
            }
}
