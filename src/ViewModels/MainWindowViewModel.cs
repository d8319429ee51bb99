/*
 * Runs the main window's shell: it holds five fixed navigation tabs, swaps the view model shown
 * for the selected tab, and offers commands to open settings and to log out. Every route to a tab
 * ends in Navigate, whether through the command, NavigateToTab or setting SelectedNavItem, and
 * Navigate resolves the tab's view model from the DI container each time. Logout clears the saved
 * sign-in state and opens a fresh login window. When that login window closes, the app either
 * builds a new main window or shuts down.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Jalrarix.Models.UI;
using Jalrarix.Services.Interfaces;
using Jalrarix.ViewModels.Settings;
using Jalrarix.Views;
using Jalrarix.Views.Settings;
using Microsoft.Extensions.DependencyInjection;

namespace Jalrarix.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Used as a service locator. Tab, settings and login view models, and the next
    /// MainWindowViewModel after a re-login, are resolved here only at the moment they are needed.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly IAuthService _authService;
    private readonly ILogger<MainWindowViewModel> _logger;

    /// <summary>
    /// Content area bound by the view. It becomes null when a tab id has no match in Navigate.
    /// </summary>
    [ObservableProperty]
    private ViewModelBase _currentView;

    /// <summary>
    /// The generated setter calls OnSelectedNavItemChanged only when the value actually differs.
    /// This is what stops Navigate and the change hook from calling each other forever.
    /// </summary>
    [ObservableProperty]
    private NavigationItem _selectedNavItem;

    public ObservableCollection<NavigationItem> NavigationItems { get; }

    /// <summary>
    /// Computed on each read, with nothing here raising a change notification for it. It falls back
    /// to "Utilisateur" when no user is signed in.
    /// </summary>
    public string UserName => _authService.CurrentUser?.FullName ?? "Utilisateur";

    public MainWindowViewModel(
        IServiceProvider serviceProvider,
        IAuthService authService,
        ILogger<MainWindowViewModel> logger)
    {
        _serviceProvider = serviceProvider;
        _authService = authService;
        _logger = logger;

        // The hash code tags this instance, so the instances created across logout and re-login
        // can be told apart in the logs.
        _logger.LogInformation("🏗️ MainWindowViewModel constructor called - Instance ID: {InstanceId}, User: {User}",
            GetHashCode(), authService.CurrentUser?.Email ?? "NULL");

        // Initialize navigation menu
        NavigationItems = new ObservableCollection<NavigationItem>
        {
            new() { Id = "dashboard", Label = "Dashboard", Icon = "🏠", IsEnabled = true },
            new() { Id = "patients", Label = "Patients", Icon = "👥", IsEnabled = true },
            new() { Id = "bilans", Label = "Bilans", Icon = "📋", IsEnabled = true },
            new() { Id = "planning", Label = "Planning", Icon = "📅", IsEnabled = true },
            new() { Id = "facturation", Label = "Facturation", Icon = "💶", IsEnabled = true }
        };

        // Default to Dashboard
        SelectedNavItem = NavigationItems[0];
        // The assignment above has already run Navigate through OnSelectedNavItemChanged, so the
        // dashboard is resolved twice at startup. The result of this second call is the one left
        // in CurrentView.
        Navigate(SelectedNavItem);
    }

    /// <summary>
    /// Generates NavigateCommand, which the view binds with a NavigationItem parameter.
    /// </summary>
    [RelayCommand]
    private void Navigate(NavigationItem item)
    {
        _logger.LogInformation("🧭 Navigation requested to: {ItemId}", item?.Id ?? "null");

        // Null or disabled items leave both CurrentView and SelectedNavItem unchanged.
        if (item == null || !item.IsEnabled)
        {
            _logger.LogWarning("⚠️ Navigation blocked - tab is disabled or null: {ItemId}", item?.Id ?? "null");
            return;
        }

        _logger.LogInformation("🛠️ Creating ViewModel for tab: {ItemId}", item.Id);

        // These ids must match those in NavigationItems. An unknown id yields null and clears the
        // content area. A view model type missing from the container makes GetRequiredService
        // throw.
        ViewModelBase? targetView = item.Id switch
        {
            "dashboard" => _serviceProvider.GetRequiredService<DashboardViewModel>(),
            "patients" => _serviceProvider.GetRequiredService<PatientsViewModel>(),
            "bilans" => _serviceProvider.GetRequiredService<BilansViewModel>(),
            "planning" => _serviceProvider.GetRequiredService<PlanningViewModel>(),
            "facturation" => _serviceProvider.GetRequiredService<FacturationViewModel>(),
            _ => null
        };

        CurrentView = targetView;
        // Coming from the command with a different item, this assignment re-enters Navigate once
        // through the change hook. That inner call resolves the view model again and replaces
        // CurrentView, then finds the item unchanged and stops.
        SelectedNavItem = item;

        _logger.LogInformation("✅ Navigation completed successfully to: {ItemId}", item.Id);
    }

    [RelayCommand]
    private async Task OpenSettingsAsync()
    {
        try
        {
            // InitializeAsync is awaited before the window is built, so the settings open already
            // loaded. Any failure, including a failed resolution, is only logged.
            var vm = _serviceProvider.GetRequiredService<SettingsViewModel>();
            await vm.InitializeAsync();
            var window = new SettingsWindow { DataContext = vm };

            var main = App.GetCurrentMainWindow();
            if (main != null)
            {
                // Modal: the await lasts until the settings window closes.
                await window.ShowDialog(main);
            }
            else
            {
                window.Show();
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de l'ouverture des paramètres");
        }
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        _logger.LogInformation("🚪 Logout requested by user");

        try
        {
            // Step 1: Logout and clear authentication state
            _logger.LogInformation("🛠️ Calling AuthService.LogoutAsync()");
            // If this throws, the remember-me token and the window switch are skipped, and the
            // main window stays open.
            await _authService.LogoutAsync();
            _logger.LogInformation("✅ AuthService logout completed - user data cleared");

            // Also clear persisted remember-me token
            var rememberMe = _serviceProvider.GetRequiredService<IRememberMeService>();
            await rememberMe.ClearAsync();
            _logger.LogInformation("✅ RememberMe token supprimé suite à la déconnexion manuelle");

            // Step 2: Get current MainWindow instance
            var currentMainWindow = ((App)Application.Current!).GetMainWindow();

            // Without a main window the user is still signed out, but no login window appears.
            if (currentMainWindow != null)
            {
                _logger.LogInformation("🏠 Found MainWindow - preparing to close and show LoginWindow");

                // Step 3: Create fresh LoginViewModel using DI
                _logger.LogInformation("🛠️ Creating new LoginViewModel from DI container");
                var freshLoginViewModel = _serviceProvider.GetRequiredService<LoginViewModel>();

                // Step 4: Create LoginWindow fresh
                _logger.LogInformation("🛠️ Creating new LoginWindow");
                var loginWindow = new LoginWindow();

                // Step 5: Set ViewModel and wire up event BEFORE showing window
                _logger.LogInformation("🔄 Setting ViewModel and subscribing to LoginSucceeded event");
                loginWindow.SetViewModel(freshLoginViewModel);

                // Subscribed before Show so the close is always caught. The handler outlives this
                // view model's window, which is closed just below.
                loginWindow.Closed += (sender, args) =>
                {
                    _logger.LogInformation("🔄 LoginWindow Closed event triggered after logout");
                    _logger.LogInformation("📊 Status check - LoginSucceeded={LoginSucceeded}, IsAuthenticated={IsAuthenticated}",
                        loginWindow.LoginSucceeded, _authService.IsAuthenticated);

                    // Both the window's flag and the auth state must agree before the session
                    // counts as restored.
                    if (loginWindow.LoginSucceeded && _authService.IsAuthenticated)
                    {
                        // User successfully logged back in
                        _logger.LogInformation("✅ Re-login successful for user: {User}", _authService.CurrentUser?.Email ?? "Unknown");

                        // Create and show new MainWindow
                        _logger.LogInformation("🏠 Creating new MainWindow for re-logged user");

                        var appLifetime = Application.Current!.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
                        if (appLifetime != null)
                        {
                            _logger.LogInformation("🛠️ Creating MainWindowViewModel from DI (will be new Transient instance)");

                            // Assigning to the lifetime makes the new window the app's main
                            // window. The freshly resolved view model's constructor navigates to
                            // the dashboard on its own.
                            appLifetime.MainWindow = new MainWindow
                            {
                                DataContext = _serviceProvider.GetRequiredService<MainWindowViewModel>()
                            };
                            appLifetime.MainWindow.Show();

                            _logger.LogInformation("✅ MainWindow displayed successfully after re-login");
                        }
                    }
                    else
                    {
                        // User closed login window without logging in - close application
                        _logger.LogWarning("⚠️ User closed LoginWindow without re-authenticating");
                        _logger.LogInformation("🛑 Shutting down application...");

                        var appLifetime = Application.Current!.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
                        if (appLifetime != null)
                        {
                            // Any other close of the login window ends the application.
                            appLifetime.Shutdown();
                            _logger.LogInformation("✅ Application shutdown completed");
                        }
                    }
                };

                _logger.LogInformation("✅ LoginWindow event handlers configured");

                // Step 6: Show LoginWindow
                loginWindow.Show();
                // The login window is shown before this window closes, so a window stays open
                // through the switch.
                _logger.LogInformation("✅ LoginWindow displayed");

                // Step 7: Close MainWindow
                currentMainWindow.Close();
                _logger.LogInformation("✅ MainWindow closed - logout flow completed");
            }
            else
            {
                _logger.LogWarning("⚠️ MainWindow not found - cannot complete logout flow");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Error occurred during logout process");
        }
    }

    /// <summary>
    /// Unknown ids are ignored silently. For example, "patients" finds the second item and runs the
    /// same Navigate path as a click.
    /// </summary>
    public void NavigateToTab(string tabId)
    {
        var item = NavigationItems.FirstOrDefault(n => n.Id == tabId);
        if (item != null)
            Navigate(item);
    }

    /// <summary>
    /// Toolkit hook invoked by the generated SelectedNavItem setter. Null is skipped, so clearing
    /// the selection leaves the current view in place.
    /// </summary>
    partial void OnSelectedNavItemChanged(NavigationItem value)
    {
        if (value != null)
            Navigate(value);
    }

}
