// Stand-in for FluentAvalonia 2.x (FluentAvalonia.UI.Controls.ContentDialog), which is not served for Avalonia 11.
// Only the members the program calls: Title, Content, PrimaryButtonText, SecondaryButtonText, CloseButtonText,
// DefaultButton, ShowAsync(), ShowAsync(Window), Hide(). It is drawn as a small modal Avalonia Window over the
// given window (or the app's active/main window) and returns the button pressed.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;

namespace FluentAvalonia.UI.Controls;

public enum ContentDialogResult
{
    None,
    Primary,
    Secondary
}

public enum ContentDialogButton
{
    None,
    Primary,
    Secondary,
    Close
}

public class ContentDialog
{
    private Window? _window;
    private ContentDialogResult _result;

    public object? Title { get; set; }
    public object? Content { get; set; }
    public string? PrimaryButtonText { get; set; }
    public string? SecondaryButtonText { get; set; }
    public string? CloseButtonText { get; set; }
    public ContentDialogButton DefaultButton { get; set; }

    /// <summary>Affiche le dialogue au-dessus de la fenêtre active de l'application.</summary>
    public Task<ContentDialogResult> ShowAsync() => ShowAsync(null);

    /// <summary>Affiche le dialogue au-dessus de <paramref name="owner"/> et rend le bouton pressé (None si fermé autrement).</summary>
    public async Task<ContentDialogResult> ShowAsync(Window? owner)
    {
        _result = ContentDialogResult.None;
        if (owner == null && Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            owner = desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8
        };
        AddButton(buttons, PrimaryButtonText, ContentDialogResult.Primary, ContentDialogButton.Primary);
        AddButton(buttons, SecondaryButtonText, ContentDialogResult.Secondary, ContentDialogButton.Secondary);
        AddButton(buttons, CloseButtonText, ContentDialogResult.None, ContentDialogButton.Close);

        var body = Content is string text
            ? new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }
            : Content;
        var layout = new DockPanel { Margin = new Thickness(24), LastChildFill = true };
        // A non-string Title is shown here as its ToString text. FluentAvalonia's dialog presents
        // any Title object as content.
        var title = new TextBlock
        {
            Text = Title?.ToString(),
            FontSize = 20,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        DockPanel.SetDock(title, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        buttons.Margin = new Thickness(0, 24, 0, 0);
        layout.Children.Add(title);
        layout.Children.Add(buttons);
        layout.Children.Add(new ContentControl { Content = body });

        _window = new Window
        {
            Title = Title?.ToString() ?? string.Empty,
            Content = layout,
            SizeToContent = SizeToContent.WidthAndHeight,
            MinWidth = 320,
            MaxWidth = 640,
            MaxHeight = 720,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen
        };

        if (owner != null && owner.IsVisible)
        {
            await _window.ShowDialog(owner);
        }
        else
        {
            var closed = new TaskCompletionSource();
            _window.Closed += (_, _) => closed.TrySetResult();
            _window.Show();
            await closed.Task;
        }

        _window = null;
        return _result;
    }

    /// <summary>Ferme le dialogue ; ShowAsync rend alors None.</summary>
    public void Hide()
    {
        _result = ContentDialogResult.None;
        _window?.Close();
    }

    private void AddButton(StackPanel panel, string? text, ContentDialogResult result, ContentDialogButton kind)
    {
        if (string.IsNullOrEmpty(text))
            return;

        var button = new Button
        {
            Content = text,
            MinWidth = 96,
            IsDefault = DefaultButton == kind,
            IsCancel = kind == ContentDialogButton.Close
        };
        if (DefaultButton == kind)
            button.Classes.Add("accent");
        button.Click += (_, _) =>
        {
            _result = result;
            _window?.Close();
        };
        panel.Children.Add(button);
    }
}
