/*
 * A 3x3 picker whose cells are Borders tagged with position names: a click sets or toggles the
 * bindable SelectedPosition, and every change of that property restyles the cells. The click
 * handler only writes the property. The constructor's PropertyChanged hook then calls the restyle
 * method, which resets the border remembered in _previouslySelectedBorder and highlights the cell
 * whose tag matches.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Jalrarix.Core;

namespace Jalrarix.Views.Controls;

public partial class GridSelector3x3 : UserControl
{
    /// <summary>
    /// Two-way by default, so a click flows back to a bound source; starts at None.
    /// </summary>
    public static readonly StyledProperty<Position3x3> SelectedPositionProperty =
        AvaloniaProperty.Register<GridSelector3x3, Position3x3>(nameof(SelectedPosition),
            defaultValue: Position3x3.None,
            defaultBindingMode: BindingMode.TwoWay);

    /// <summary>
    /// The one highlighted cell, or null when none is, so a change resets only that cell instead of
    /// all nine.
    /// </summary>
    private Border? _previouslySelectedBorder;

    public Position3x3 SelectedPosition
    {
        get => GetValue(SelectedPositionProperty);
        set => SetValue(SelectedPositionProperty, value);
    }

    public GridSelector3x3()
    {
        InitializeComponent();
        this.PropertyChanged += (sender, e) =>
        {
            // Changes from a binding pass through here too, so the highlight follows outside
            // updates as well as clicks.
            if (e.Property.Name == nameof(SelectedPosition))
            {
                OnSelectedPositionChanged(SelectedPosition);
            }
        };
    }

    private void Cell_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Border border)
            return;

        var tag = border.Tag?.ToString();
        if (string.IsNullOrEmpty(tag))
            return;

        // Tags that don't parse as a Position3x3 are ignored; clicking the same cell twice sets
        // its position, then None.
        if (Enum.TryParse<Position3x3>(tag, out var position))
        {
            // Toggle selection: if already selected, deselect it
            if (SelectedPosition == position)
            {
                SelectedPosition = Position3x3.None;
            }
            else
            {
                SelectedPosition = position;
            }
        }
    }

    private void OnSelectedPositionChanged(Position3x3 newPosition)
    {
        // Reset previous selection
        if (_previouslySelectedBorder != null)
        {
            _previouslySelectedBorder.Background = Brushes.Transparent;
            _previouslySelectedBorder.BorderThickness = new Avalonia.Thickness(2);
            // If this resource isn't found, the border keeps its green highlight brush.
            if (Avalonia.Application.Current?.FindResource("SystemControlForegroundBaseMediumLowBrush") is IBrush brush)
            {
                _previouslySelectedBorder.BorderBrush = brush;
            }
        }

        // If None is selected, no border should be selected
        if (newPosition == Position3x3.None)
        {
            _previouslySelectedBorder = null;
            return;
        }

        // Highlight new selection
        if (Content is not Grid grid)
            return;

        // Find the selected border
        foreach (var child in grid.Children)
        {
            // Only direct children of the root Grid are searched, and tags are compared by enum
            // name; if none matches, nothing is highlighted.
            if (child is Border border && border.Tag?.ToString() == newPosition.ToString())
            {
                // Selected state styling
                border.Background = new SolidColorBrush(Color.Parse("#4CAF50"), opacity: 0.3);
                border.BorderThickness = new Avalonia.Thickness(3);
                border.BorderBrush = new SolidColorBrush(Color.Parse("#4CAF50"));
                _previouslySelectedBorder = border;
                break;
            }
        }
    }
}
