/*
 * Opens the settings window on the container's SettingsViewModel, changes every editable control,
 * saves through the save button, then reopens a new window to compare its values. A second test
 * saves a signature image and then removes it. Fields and Values walk the logical tree in the same
 * order, so their lists line up position by position across both windows.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Jalrarix.ViewModels;
using Jalrarix.ViewModels.Settings;
using Jalrarix.Views.Settings;
using Xunit;

namespace Jalrarix.Tests;

public class SettingsTests
{
    /// <summary>
    /// InitializeAsync runs before the window is bound and shown, so a reopened window shows what
    /// the previous save stored.
    /// </summary>
    private static async Task<SettingsWindow> OpenAsync()
    {
        var vm = TestSession.Get<SettingsViewModel>();
        await vm.InitializeAsync();
        var window = new SettingsWindow { DataContext = vm };
        window.Show();
        return window;
    }

    /// <summary>
    /// Logical-tree order makes index i the same field in both windows, and Distinct keeps each
    /// control once.
    /// </summary>
    private static List<Control> Fields(Window window) => window.GetLogicalDescendants().OfType<Control>()
        .Where(c => c is TextBox or NumericUpDown or ToggleButton or ComboBox or ListBox).Distinct().ToList();

    /// <summary>
    /// ComboBox and ListBox both fall under SelectingItemsControl and are compared by
    /// SelectedIndex.
    /// </summary>
    private static List<object?> Values(Window window) => Fields(window).Select(c => c switch
    {
        TextBox t => t.Text, NumericUpDown n => n.Value, ToggleButton b => b.IsChecked,
        SelectingItemsControl s => (object?)s.SelectedIndex, _ => null
    }).ToList();

    /// <summary>
    /// Raises the routed Click on the first button whose content equals the text, then waits 20 ×
    /// 25 ms, 500 ms in all, for the work the click starts.
    /// </summary>
    private static async Task Click(Window window, string content)
    {
        window.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, content))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        for (var i = 0; i < 20; i++) await Task.Delay(25);
    }

    [AvaloniaFact]
    public async Task Every_field_of_the_window_is_saved_and_shown_again()
    {
        await TestSession.SignInAsync();
        var planning = TestSession.Get<PlanningViewModel>();
        await planning.InitializeAsync();
        using var log = new LogCapture();
        var window = await OpenAsync();
        var before = Values(window);
        var index = 0;
        foreach (var field in Fields(window))
        {
            index++;
            switch (field)
            {
                case TextBox t: t.Text = $"T{index}"; break;
                // Each field gets a different step above its minimum: with Minimum 0, Increment 1
                // and index 3 the value becomes 3.
                case NumericUpDown n: n.Value = n.Minimum + n.Increment * index; break;
                // A null IsChecked becomes true, so the value always changes.
                case ToggleButton b: b.IsChecked = b.IsChecked != true; break;
                // Index 0 becomes 1 and index 1 becomes 0.
                case ComboBox c: c.SelectedIndex = 1 - c.SelectedIndex; break;
                case ListBox l: l.SelectedIndex = 3; break;
            }
        }
        var entered = Values(window);

        await Click(window, "💾 Enregistrer");

        Assert.False(window.IsVisible);
        // The saved hour must also reach the planning view model initialised above.
        Assert.Equal(((SettingsViewModel)window.DataContext!).DayStartHour, planning.Settings.DayStartHour);
        var reopened = await OpenAsync();
        Assert.Equal(entered, Values(reopened));
        // Zip pairs each entered value with its original; a field still holding its old value
        // would pass the reopen check without proving it was saved.
        Assert.All(entered.Zip(before), p => Assert.NotEqual(p.Second, p.First));
        Assert.Empty(log.Messages);
        reopened.Close();
    }

    [AvaloniaFact]
    public async Task Saved_signature_is_previewed_on_reopening_and_removed()
    {
        await TestSession.SignInAsync();
        var window = await OpenAsync();
        var signature = Path.Combine(TestApp.DataFolder, $"signature_{Guid.NewGuid():N}.png");
        window.CaptureRenderedFrame()!.Save(signature);
        ((SettingsViewModel)window.DataContext!).SignatureImagePath = signature;
        await Click(window, "💾 Enregistrer");

        var reopened = await OpenAsync();
        var preview = reopened.FindControl<Image>("SignaturePreviewImage")!;
        Assert.NotNull(preview.Source);
        await Click(reopened, "✖ Supprimer");
        Assert.Null(preview.Source);
        Assert.Null(((SettingsViewModel)reopened.DataContext!).SignatureImagePath);
        reopened.Close();
    }
}
