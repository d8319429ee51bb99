/*
 * Opens the main window headless after signing in, picks each sidebar entry by its index and
 * checks that exactly one view of the expected type appears and that nothing was logged while
 * switching.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Jalrarix.ViewModels;
using Jalrarix.Views;
using Jalrarix.Views.Patients;
using Xunit;

namespace Jalrarix.Tests;

public class MainWindowTests
{
    private static async Task<MainWindow> OpenAsync()
    {
        await TestSession.SignInAsync();
        var window = new MainWindow { DataContext = TestSession.Get<MainWindowViewModel>() };
        window.Show();
        return window;
    }

    private static async Task Settle()
    {
        // Twenty waits of 25 ms, about half a second, give the section switch time to finish; the
        // loop does not poll any condition.
        for (var i = 0; i < 20; i++) await Task.Delay(25);
    }

    [AvaloniaTheory]
    [InlineData(0, typeof(DashboardView))]
    [InlineData(1, typeof(PatientsView))]
    [InlineData(2, typeof(BilansView))]
    [InlineData(3, typeof(PlanningView))]
    [InlineData(4, typeof(FacturationView))]
    public async Task Each_sidebar_section_opens_with_its_view(int section, Type view)
    {
        using var log = new LogCapture();
        var window = await OpenAsync();

        // The first ListBox found in the visual tree is the one driven here, so indices 0 to 4
        // must match the InlineData rows in that order.
        window.GetVisualDescendants().OfType<ListBox>().First().SelectedIndex = section;
        await Settle();

        Assert.Single(window.GetVisualDescendants(), v => v.GetType() == view);
        Assert.Empty(log.Messages);
        window.Close();
    }
}
