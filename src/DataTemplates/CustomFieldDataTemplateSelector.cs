/*
 * Builds the editor for one custom field item as a vertical stack: a label, then one input control
 * picked by the field's type and bound two-way to the matching value property of the item.
 * Avalonia calls Match to decide whether this template applies, then Build for each matching item.
 * The bindings carry only a path, so they resolve against the DataContext that the built panel
 * inherits.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Jalrarix.Core;
using Jalrarix.ViewModels;

namespace Jalrarix.DataTemplates;

/// <summary>
/// Choisit l'éditeur d'un champ personnalisé selon son FieldType : libellé (FieldName, « * » si
/// obligatoire) puis le contrôle lié à Value, NumericValue, BoolValue ou DateValue.
/// </summary>
public class CustomFieldDataTemplateSelector : IDataTemplate
{
    public bool Match(object? data) => data is CustomFieldItemViewModel;

    public Control? Build(object? param)
    {
        // Build can still be handed other data, and then it returns no control.
        if (param is not CustomFieldItemViewModel field)
            return null;

        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock
        {
            Text = field.IsRequired ? $"{field.FieldName} *" : field.FieldName,
            FontWeight = FontWeight.Medium
        });

        // Text and any undefined FieldType value fall to the single-line TextBox at the end.
        // ComboBox.ItemsSource is assigned once from SelectOptions rather than bound, and the
        // selected option is written back into Value. For Bool, the field name appears twice, in
        // the label above and as the CheckBox content.
        Control editor = field.FieldType switch
        {
            CustomFieldType.MultilineText => new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 60,
                [!TextBox.TextProperty] = new Binding(nameof(CustomFieldItemViewModel.Value)) { Mode = BindingMode.TwoWay }
            },
            CustomFieldType.Select => new ComboBox
            {
                ItemsSource = field.SelectOptions,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                [!ComboBox.SelectedItemProperty] = new Binding(nameof(CustomFieldItemViewModel.Value)) { Mode = BindingMode.TwoWay }
            },
            CustomFieldType.Number => new NumericUpDown
            {
                [!NumericUpDown.ValueProperty] = new Binding(nameof(CustomFieldItemViewModel.NumericValue)) { Mode = BindingMode.TwoWay }
            },
            CustomFieldType.Bool => new CheckBox
            {
                Content = field.FieldName,
                [!CheckBox.IsCheckedProperty] = new Binding(nameof(CustomFieldItemViewModel.BoolValue)) { Mode = BindingMode.TwoWay }
            },
            CustomFieldType.Date => new DatePicker
            {
                [!DatePicker.SelectedDateProperty] = new Binding(nameof(CustomFieldItemViewModel.DateValue)) { Mode = BindingMode.TwoWay }
            },
            _ => new TextBox
            {
                [!TextBox.TextProperty] = new Binding(nameof(CustomFieldItemViewModel.Value)) { Mode = BindingMode.TwoWay }
            }
        };
        panel.Children.Add(editor);
        return panel;
    }
}
