using Avalonia.Controls;
using Avalonia.Interactivity;
using Jalrarix.ViewModels;

namespace Jalrarix.Views;

/// <summary>
/// Vue du tableau de bord principal
/// </summary>
public partial class DashboardView : UserControl
{
    public DashboardView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Gestionnaire pour le clic sur "Nouveau patient"
    /// </summary>
    private void OnNewPatientClick(object? sender, RoutedEventArgs e)
    {
        // Outside a classic desktop lifetime there is no main window, so the click does nothing.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (desktop.MainWindow?.DataContext is MainWindowViewModel mainViewModel)
            {
                // Naviguer vers Patients et créer un nouveau patient
                mainViewModel.NavigateToTab("patients");

                // This relies on NavigateToTab setting CurrentView before returning. Otherwise the
                // type check fails and no patient is created, with no error shown.
                if (mainViewModel.CurrentView is PatientsViewModel patientsViewModel &&
                    patientsViewModel.CreateNewPatientCommand.CanExecute(null))
                {
                    patientsViewModel.CreateNewPatientCommand.Execute(null);
                }
            }
        }
    }

    /// <summary>
    /// Gestionnaire pour le clic sur le lien vers le site web
    /// </summary>
    private void OnOpenWebsiteClick(object? sender, RoutedEventArgs e)
    {
        // Since .NET Core, UseShellExecute defaults to false, and starting a URL without the shell
        // throws instead of opening the default browser.
        var psi = new System.Diagnostics.ProcessStartInfo("https://jalrarix.example") { UseShellExecute = true };
        System.Diagnostics.Process.Start(psi);
    }

    /// <summary>
    /// Gestionnaire pour le clic sur "Nouveau bilan"
    /// </summary>
    private void OnNewAssessmentClick(object? sender, RoutedEventArgs e)
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (desktop.MainWindow?.DataContext is MainWindowViewModel mainViewModel)
            {
                // Naviguer vers Bilans et créer un nouveau bilan
                mainViewModel.NavigateToTab("bilans");

                // Same order as for patients: navigate first, then read CurrentView.
                if (mainViewModel.CurrentView is BilansViewModel bilansViewModel &&
                    bilansViewModel.CreateNewAssessmentCommand.CanExecute(null))
                {
                    bilansViewModel.CreateNewAssessmentCommand.Execute(null);
                }
            }
        }
    }
}
