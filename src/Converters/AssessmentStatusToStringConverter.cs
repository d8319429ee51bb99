/*
 * Maps an assessment status to its display label for one-way bindings.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Jalrarix.Core;

namespace Jalrarix.Converters;

/// <summary>
/// AssessmentStatus → libellé (mêmes textes que AssessmentListItemViewModel).
/// </summary>
public class AssessmentStatusToStringConverter : IValueConverter
{
    /// <summary>
    /// Any value other than Draft or Completed shows its ToString text, and null gives null.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        AssessmentStatus.Draft => "Brouillon",
        AssessmentStatus.Completed => "Complété",
        _ => value?.ToString()
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
