/*
 * Starts the desktop application: it loads configuration, sets up Serilog, builds the
 * dependency-injection container and chooses the first window. OnFrameworkInitializationCompleted
 * fixes the order: global exception hooks, then LoadConfiguration, then ConfigureServices (which
 * calls ConfigureSerilog before registering logging), then authentication, a remember-me
 * auto-login attempt, and finally either MainWindow directly or a LoginWindow whose Closed handler
 * opens MainWindow or shuts down. The built provider is held both in the private field and in the
 * static Services property, which views, view models and the static helpers read, and
 * OnShutdownRequested disposes it. An exception during startup goes to HandleStartupError, which
 * writes a crash report file and shows a minimal error window built in code.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Jalrarix.Services.Security;
using Jalrarix.Services.Auth;
using Jalrarix.Services.Database;
using Jalrarix.Services.Data;
using Jalrarix.Services.Narrative;
using Jalrarix.Services.Document;
using Jalrarix.Services.Domain;
using Jalrarix.Services.Update;
using Serilog;
using Jalrarix.Business.Bhk;
using Jalrarix.Business.Espargot;
using Jalrarix.Business.Evic;
using Jalrarix.Business.BarrageDesH;
using Jalrarix.Business.BeeryVisual;
using Jalrarix.Core;
using Jalrarix.Services.Interfaces;
using Jalrarix.ViewModels;
using Jalrarix.ViewModels.Settings;
using Jalrarix.ViewModels.Planning;
using Jalrarix.ViewModels.Bilans;
using Jalrarix.Views;
using Jalrarix.Views.Settings;
using Jalrarix.Views.Patients.Windows;
using Jalrarix.Views.Planning.Windows;
using Jalrarix.Views.Bilans.Windows;
using Jalrarix.Views.Tests.Windows;

namespace Jalrarix;

/// <summary>
/// Avalonia application object that owns startup, the service container, global exception handling
/// and shutdown cleanup.
/// </summary>
public class App : Application
{
    /// <summary>
    /// Same instance as the static Services property; the instance field is what
    /// OnShutdownRequested disposes.
    /// </summary>
    private ServiceProvider? _serviceProvider;
    /// <summary>
    /// Assigned by LoadConfiguration before ConfigureServices runs; ConfigureServices dereferences
    /// it with the null-forgiving operator, so that order must hold.
    /// </summary>
    private IConfiguration? _configuration;

    /// <summary>
    /// Conteneur d'injection de dépendances.
    /// Utilisé par les vues pour résoudre leurs ViewModels.
    /// </summary>
    public static ServiceProvider? Services { get; private set; }

    /// <summary>
    /// Alias pour Services - nécessaire pour compatibilité avec le code existant.
    /// </summary>
    public static ServiceProvider? ServiceProvider => Services;
    
    /// <summary>
    /// Obtient la fenêtre principale actuelle de l'application.
    /// </summary>
    public static global::Avalonia.Controls.Window? GetCurrentMainWindow()
    {
        // Returns null when no App is current or when the lifetime is not the classic desktop one.
        // Unlike the static MainWindow property, it returns whatever window is current, including
        // the LoginWindow or the startup error window.
        if (Avalonia.Application.Current is App app && app.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            return desktop.MainWindow;
        }
        return null;
    }

    public override void Initialize()
    {
        // Avalonia calls Initialize before OnFrameworkInitializationCompleted, so Services is
        // still null here and the compiled styles cannot take a provider from the container.
        AvaloniaXamlLoader.Load(this);
        // Pinceaux, espacements et styles communs (les fabriques n'utilisent pas le fournisseur de services)
        Styles.Add(CompiledAvaloniaXaml.AppStyles.Create(null!));
    }

    /// <summary>
    /// Avalonia does not await this override, so everything after the first await runs as a
    /// continuation. The surrounding try/catch routes any startup failure to HandleStartupError
    /// rather than to the global handlers.
    /// </summary>
    public override async void OnFrameworkInitializationCompleted()
    {
        // Enregistrer les gestionnaires d'exceptions globaux
        SetupGlobalExceptionHandlers();

        // LoadConfiguration must come before ConfigureServices because ConfigureSerilog and the
        // AppSettings binding both read _configuration.
        try
        {
            // Charger la configuration
            _configuration = LoadConfiguration();
            
            // Configurer les services
            ConfigureServices();
            
            // Vérifier que Services est initialisé
            if (Services == null)
            {
                throw new InvalidOperationException("Services provider not initialized");
            }
            
            // Resolved from the container, so these messages pass through the Serilog provider
            // registered in ConfigureServices and obey its minimum level.
            var logger = Services.GetRequiredService<ILogger<App>>();
            logger.LogInformation("🚀 Application initialization started");
            
            // Under any other lifetime, authentication and window creation are skipped entirely,
            // but completion is still logged and the base method still runs.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Gérer l'arrêt propre de l'application
                desktop.ShutdownRequested += OnShutdownRequested;

                // Désactiver Avalonia validation
                DisableAvaloniaDataAnnotationValidation();
                logger.LogInformation("✅ Avalonia data validation configured");

                // ====================================================================
                // AUTHENTIFICATION
                // ====================================================================

                logger.LogInformation("🔐 Initializing authentication service...");
                var authService = Services.GetRequiredService<IAuthService>();

                // Awaited before the remember-me check, so the IsAuthenticated value logged next
                // and the auto-login attempt both see the initialized service.
                await authService.InitializeAsync();
                logger.LogInformation("✅ Authentication service initialized. IsAuthenticated={IsAuthenticated}",
                    authService.IsAuthenticated);

                // RememberMe : tenter auto-login avant afficher LoginWindow
                var rememberMeService = Services.GetRequiredService<IRememberMeService>();
                // A null token means nothing usable was stored (the log below reports it as absent
                // or expired); only a non-null token leads to an auto-login attempt.
                var rememberMeToken = await rememberMeService.LoadTokenAsync();

                logger.LogInformation("🔑 RememberMe token: {Status}",
                    rememberMeToken != null ? $"valide jusqu'au {rememberMeToken.ExpiresAt:yyyy-MM-dd}" : "absent/expiré");

                bool autoLoginSuccess = false;
                if (rememberMeToken != null)
                {
                    logger.LogInformation("🔑 RememberMe: tentative d'auto-login pour {Email}", rememberMeToken.Email);
                    // Auto-login is attempted with the stored email only; its boolean result alone
                    // decides whether MainWindow or LoginWindow is shown.
                    autoLoginSuccess = await authService.TryAutoLoginAsync(rememberMeToken.Email);

                    // Clearing the token on failure means the next start goes straight to the
                    // login window instead of retrying the same token.
                    if (!autoLoginSuccess)
                    {
                        // Auto-login impossible → supprimer le token
                        await rememberMeService.ClearAsync();
                        logger.LogWarning("⚠️ RememberMe: auto-login échoué, token supprimé (email conservé)");
                    }
                }

                if (autoLoginSuccess)
                {
                    logger.LogInformation("✅ Auto-login RememberMe réussi pour {User}", authService.CurrentUser?.Email ?? "Unknown");
                    // MainWindowViewModel is registered as transient, so each resolve builds a
                    // fresh instance; the login success path below builds its own in the same way.
                    desktop.MainWindow = new MainWindow
                    {
                        DataContext = Services.GetRequiredService<MainWindowViewModel>()
                    };
                    desktop.MainWindow.Show();
                    logger.LogInformation("✅ MainWindow displayed successfully");
                }
                else
                {
                    // ====================================================================
                    // AFFICHER LOGINWINDOW SI PAS RECONNECTÉ
                    // ====================================================================

                    logger.LogInformation("🔒 Pas d'auto-login - affichage LoginWindow");

                    // Créer et afficher LoginWindow
                    var loginWindow = new LoginWindow();

                    // Récupérer LoginViewModel depuis le conteneur DI
                    var loginViewModel = Services.GetRequiredService<LoginViewModel>();

                    // The view model comes from the container so its dependencies are injected;
                    // LoginWindow itself is created with new and is not resolved through DI.
                    loginWindow.SetViewModel(loginViewModel);
                    logger.LogInformation("✅ LoginWindow created and ViewModel configured");

                    // Gérer la fermeture de LoginWindow
                    loginWindow.Closed += (sender, args) =>
                    {
                        // The handler captures desktop, authService and logger. It runs once when
                        // the login window closes, whether through a successful login or through
                        // the user closing it.
                        logger.LogInformation("🔄 LoginWindow closed event triggered");
                        logger.LogInformation("📊 Login status - LoginSucceeded={LoginSucceeded}, IsAuthenticated={IsAuthenticated}",
                            loginWindow.LoginSucceeded, authService.IsAuthenticated);

                        // Vérifier que le login a réussi
                        if (loginWindow.LoginSucceeded && authService.IsAuthenticated)
                        {
                            // Both LoginSucceeded and IsAuthenticated must be true; a window
                            // flagged as succeeded while the auth service reports no user still
                            // takes the shutdown path.
                            logger.LogInformation("✅ Login successful - creating MainWindow for user: {User}",
                                authService.CurrentUser?.Email ?? "Unknown");

                            // Créer MainWindow SEULEMENT après login réussi
                            desktop.MainWindow = new MainWindow
                            {
                                DataContext = Services.GetRequiredService<MainWindowViewModel>()
                            };
                            desktop.MainWindow.Show();

                            logger.LogInformation("✅ MainWindow displayed successfully after login");
                        }
                        else
                        {
                            // Login échoué ou fenêtre fermée sans connexion
                            logger.LogWarning("⚠️ User closed LoginWindow without authenticating - shutting down application");
                            // Closing without authenticating ends the process with exit code 0,
                            // the same code as a normal exit.
                            desktop.Shutdown(0);

                            logger.LogInformation("🛑 Application shutdown completed");
                        }
                    };

                    // Afficher LoginWindow comme fenêtre principale
                    desktop.MainWindow = loginWindow;
                    // LoginWindow is registered as MainWindow before it is shown; on success the
                    // Closed handler replaces desktop.MainWindow with the real MainWindow.
                    loginWindow.Show();

                    logger.LogInformation("✅ LoginWindow displayed successfully");
                }
            }

            logger.LogInformation("🎉 Application initialization completed successfully");
            // Reached only on the success path; when the catch runs, the base method is never
            // called.
            base.OnFrameworkInitializationCompleted();
        }
        catch (Exception ex)
        {
            // Exceptions from configuration, container building, authentication or window creation
            // all arrive here.
            HandleStartupError(ex);
        }
    }

    /// <summary>
    /// Configure les gestionnaires d'exceptions globaux pour capturer toutes les erreurs non gérées.
    /// Améliore la stabilité et le diagnostic en production.
    /// </summary>
    private void SetupGlobalExceptionHandlers()
    {
        // 1. Gestionnaire pour exceptions non gérées au niveau du domaine d'application
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

        // 2. Gestionnaire pour exceptions d'opérations asynchrones non observées
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        // Runs before ConfigureSerilog, so this message goes to whatever static Serilog logger is
        // in place at that moment.
        Serilog.Log.Information("✅ Gestionnaires d'exceptions globaux configurés");
    }

    /// <summary>
    /// Gère les exceptions non capturées au niveau du domaine d'application.
    /// S'exécute APRÈS que l'exception soit propagée jusqu'ici.
    /// </summary>
    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object and may not be an Exception; in that case this is
        // null, and the crash report falls back to its "Unknown exception" text.
        var exception = e.ExceptionObject as Exception;

        // Services is null if the crash happens before the container is built, and GetService
        // returns null for an unregistered type, so logging is skipped instead of throwing inside
        // the handler.
        var logger = Services?.GetService<ILogger<App>>();
        logger?.LogCritical(exception,
            "💥 Exception non gérée dans l'application (IsTerminating={IsTerminating})",
            e.IsTerminating);

        // Sauvegarder le crash report
        SaveCrashReport(exception);

        // Afficher dialog d'erreur si l'application ne se termine pas
        if (!e.IsTerminating)
        {
            // When IsTerminating is true the process is already going down, so only the log entry
            // and the crash report are produced.
            ShowErrorDialog("Erreur inattendue", exception);
        }
    }

    /// <summary>
    /// Gère les exceptions des tâches asynchrones non observées.
    /// Empêche l'application de crasher sur des exceptions Task oubliées.
    /// </summary>
    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        var logger = Services?.GetService<ILogger<App>>();
        logger?.LogError(e.Exception, "⚠️ Exception non observée dans une Task");

        // Marking the exception as observed stops the runtime from applying its
        // unobserved-task-exception policy to it; the report is written afterwards, so a failure
        // there cannot undo this.
        e.SetObserved();

        // Sauvegarder le crash report
        SaveCrashReport(e.Exception);
    }

    /// <summary>
    /// Gère les erreurs critiques survenues lors du démarrage de l'application.
    /// Affiche une fenêtre d'erreur minimale et termine proprement.
    /// </summary>
    private void HandleStartupError(Exception ex)
    {
        // The container may be half-built when startup fails, so resolving the logger is wrapped
        // and any error from it is swallowed before the report is written.
        try
        {
            var logger = Services?.GetService<ILogger<App>>();
            logger?.LogCritical(ex, "💥 Erreur critique au démarrage de l'application");
        }
        catch
        {
            // Ignorer si le logger n'est pas disponible
        }

        // Sauvegarder le crash report
        SaveCrashReport(ex);

        // Afficher une fenêtre d'erreur minimale
        ShowStartupErrorDialog(ex);
    }

    /// <summary>
    /// Sauvegarde un rapport de crash dans LocalAppData\Jalrarix\Crashes\crash_yyyyMMdd_HHmmss.txt
    /// </summary>
    private void SaveCrashReport(Exception? exception)
    {
        try
        {
            // The folder always sits under LocalApplicationData in a fixed subfolder; unlike the
            // logs folder, it ignores the App:AppDataFolder setting.
            var crashFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Jalrarix",
                "Crashes"
            );

            // CreateDirectory does nothing when the folder already exists, so calling it before
            // every report is harmless.
            Directory.CreateDirectory(crashFolder);

            // Names have one-second resolution, and WriteAllText replaces an existing file, so two
            // reports within the same second leave only the later one.
            var crashFile = Path.Combine(
                crashFolder,
                $"crash_{DateTime.Now:yyyyMMdd_HHmmss}.txt"
            );

            // Lines are joined with CRLF whatever the OS, and a null exception is written as
            // "Unknown exception".
            var crashContent = $"Jalrarix Crash Report\r\n" +
                              $"======================\r\n" +
                              $"Date: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n" +
                              $"OS: {Environment.OSVersion}\r\n" +
                              $".NET Version: {Environment.Version}\r\n\r\n" +
                              $"Exception:\r\n{exception?.ToString() ?? "Unknown exception"}\r\n";

            File.WriteAllText(crashFile, crashContent);

            Serilog.Log.Information("💾 Crash report sauvegardé: {CrashFile}", crashFile);
        }
        catch (Exception ex)
        {
            // Every failure is caught and logged here so that writing a report can never throw
            // back into the exception handlers that call this method.
            Serilog.Log.Error(ex, "❌ Impossible de sauvegarder le crash report");
        }
    }

    /// <summary>
    /// Affiche une fenêtre d'erreur minimale au démarrage.
    /// </summary>
    private void ShowStartupErrorDialog(Exception ex)
    {
        try
        {
            // Built entirely in code with stock controls, so it does not depend on XAML resources
            // or container services that may be the cause of the failure.
            var errorWindow = new global::Avalonia.Controls.Window
            {
                Title = "Erreur de démarrage - Jalrarix",
                Width = 600,
                Height = 400,
                CanResize = false,
                WindowStartupLocation = global::Avalonia.Controls.WindowStartupLocation.CenterScreen,
                Content = new global::Avalonia.Controls.StackPanel
                {
                    Margin = new global::Avalonia.Thickness(20),
                    Spacing = 15,
                    Children =
                    {
                        new global::Avalonia.Controls.TextBlock
                        {
                            Text = "❌ Erreur critique au démarrage",
                            FontSize = 18,
                            FontWeight = global::Avalonia.Media.FontWeight.Bold,
                            Foreground = global::Avalonia.Media.Brushes.Red
                        },
                        new global::Avalonia.Controls.TextBlock
                        {
                            Text = "L'application a rencontré une erreur critique et ne peut pas démarrer.",
                            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
                        },
                        new global::Avalonia.Controls.TextBlock
                        {
                            Text = "Détails de l'erreur :",
                            FontWeight = global::Avalonia.Media.FontWeight.Bold,
                            Margin = new global::Avalonia.Thickness(0, 10, 0, 0)
                        },
                        new global::Avalonia.Controls.ScrollViewer
                        {
                            // The fixed height keeps a long stack trace inside a scrollable area
                            // rather than stretching past the 400-pixel window.
                            Height = 200,
                            Content = new global::Avalonia.Controls.TextBlock
                            {
                                Text = ex.ToString(),
                                TextWrapping = global::Avalonia.Media.TextWrapping.Wrap,
                                FontFamily = new global::Avalonia.Media.FontFamily("Consolas,Courier New")
                            }
                        },
                        new global::Avalonia.Controls.TextBlock
                        {
                            Text = "Un rapport d'erreur a été sauvegardé dans AppData\\Jalrarix\\Crashes",
                            FontSize = 11,
                            Foreground = global::Avalonia.Media.Brushes.Gray,
                            TextWrapping = global::Avalonia.Media.TextWrapping.Wrap
                        }
                    }
                }
            };

            // The error window replaces whatever was registered as MainWindow, for example a login
            // window that was already shown when the failure occurred.
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = errorWindow;
                errorWindow.Show();
            }
        }
        catch
        {
            // Dernier recours : si même l'affichage d'erreur échoue, abandonner
        }
    }

    /// <summary>
    /// Dialog d'erreur runtime : n'affiche rien, les erreurs sont déjà capturées dans les try-catch des features.
    /// </summary>
    private void ShowErrorDialog(string title, Exception? exception)
    {
    }

    /// <summary>
    /// appsettings.json is required, so a missing file makes Build throw and the failure ends up in
    /// HandleStartupError. Environment variables are added after the JSON file, so a variable such
    /// as Api__Environment overrides the matching JSON key.
    /// </summary>
    private IConfiguration LoadConfiguration()
    {
        var configBuilder = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
            .AddEnvironmentVariables();
        
        var configuration = configBuilder.Build();
        
        // ✅ Log API environment selection
        var apiEnv = configuration["Api:Environment"] ?? "Local";
        // The comparison ignores case: "production" selects Api:ProductionUrl, while a missing
        // value or anything else, such as "Staging", selects Api:LocalUrl. The URL chosen here is
        // only logged; the HTTP clients use Api.BaseUrl from the bound AppSettings.
        var apiUrl = apiEnv.Equals("Production", StringComparison.OrdinalIgnoreCase)
            ? configuration["Api:ProductionUrl"]
            : configuration["Api:LocalUrl"];
        
        // Note: Logger Serilog pas encore configuré à ce stade
        Serilog.Log.Information("🌐 API Environment: {Env} → {Url}", apiEnv, apiUrl);
        
        return configuration;
    }
    
    /// <summary>
    /// Configure le système de logging avec Serilog.
    /// </summary>
    private LogLevel ConfigureSerilog()
    {
        // Used only for the logs path; the crash folder above uses a fixed name instead.
        var appDataFolder = _configuration?["App:AppDataFolder"] ?? "Jalrarix";
        var version = Jalrarix.Core.Constants.App.GetVersion();

        // 🆕 Production vs Local defaults
        var isProduction = _configuration?["Api:Environment"]?.Equals("Production", StringComparison.OrdinalIgnoreCase) == true;
        // The comparison yields null when the key is missing, and "== true" turns that null into
        // false, so a missing Api:Environment counts as local.
        var defaultLogLevel = isProduction ? "Warning" : "Information";
        var defaultRetentionDays = isProduction ? 7 : 30;
        // Logging:RetainedFileCountLimit must parse as an integer; if it is missing or not a
        // number, such as "abc", the default applies: 7 in production, 30 otherwise.
        var melRetentionLimit = int.TryParse(_configuration?["Logging:RetainedFileCountLimit"], out var melLimit) ? melLimit : defaultRetentionDays;

        // An explicit Logging:MinimumLevel wins over the environment default in both modes.
        var logLevel = _configuration?["Logging:MinimumLevel"] ?? defaultLogLevel;
        var logsFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            appDataFolder,
            "Logs"
        );
        
        // After the folder exists, the level text is lowercased and mapped; any value other than
        // debug, information, warning or error, for example "Trace", falls back to Information.
        Directory.CreateDirectory(logsFolder);
        
        // Convertir string en enum Serilog LogEventLevel
        var serilogLevel = logLevel.ToLower() switch
        {
            "debug" => Serilog.Events.LogEventLevel.Debug,
            "information" => Serilog.Events.LogEventLevel.Information,
            "warning" => Serilog.Events.LogEventLevel.Warning,
            "error" => Serilog.Events.LogEventLevel.Error,
            _ => Serilog.Events.LogEventLevel.Information
        };

        // 🆕 Minimum log level overrides to filter out excessive Microsoft framework logs
        Log.Logger = new Serilog.LoggerConfiguration()
            .MinimumLevel.Is(serilogLevel)
            .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
            .MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning)     // Silence HTTP client noise
            .Enrich.FromLogContext()
            .WriteTo.Debug(outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                path: Path.Combine(logsFolder, "jalrarix-.log"),
                rollingInterval: RollingInterval.Day,
                fileSizeLimitBytes: 1024 * 1024 * 1024, // 1GB
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                retainedFileCountLimit: melRetentionLimit,
                shared: true,
                flushToDiskInterval: TimeSpan.FromSeconds(1)
            )
            .CreateLogger();
        
        // From this point the static logger writes to the debug output and to one file per day,
        // where the rolling sink inserts the date before the extension of "jalrarix-.log".
        // Microsoft and System sources are held at Warning or above whatever the chosen level,
        // each daily file is capped at 1024^3 = 1,073,741,824 bytes, the file is flushed every
        // second, and shared mode lets several processes write to it.
        Serilog.Log.Information("========== Jalrarix v{Version} - Démarrage ==========", version);
        Serilog.Log.Information("Logs path: {LogsPath}", logsFolder);
        // This logs the raw configured string, not the mapped level, so "Trace" appears here even
        // though Information is in effect.
        Serilog.Log.Information("Log level: {LogLevel}", logLevel);
        
        // Convertir Serilog enum → MEL enum (MicrosoftExtensionsLogging)
        return serilogLevel switch
        {
            Serilog.Events.LogEventLevel.Debug => Microsoft.Extensions.Logging.LogLevel.Debug,
            Serilog.Events.LogEventLevel.Information => Microsoft.Extensions.Logging.LogLevel.Information,
            Serilog.Events.LogEventLevel.Warning => Microsoft.Extensions.Logging.LogLevel.Warning,
            Serilog.Events.LogEventLevel.Error => Microsoft.Extensions.Logging.LogLevel.Error,
            Serilog.Events.LogEventLevel.Fatal => Microsoft.Extensions.Logging.LogLevel.Critical,
            _ => Microsoft.Extensions.Logging.LogLevel.Information
        };
    }
    
    /// <summary>
    /// Configure les services et l'injection de dépendances.
    /// </summary>
    private void ConfigureServices()
    {
        // ConfigureSerilog runs first because AddSerilog below relies on the static Log.Logger
        // being configured. The level it returns is applied to Microsoft logging too, so both
        // filters agree.
        var services = new ServiceCollection();
        
        // ✅ Obtenir le niveau de log depuis Serilog (qui lit appsettings.json)
        var melLogLevel = ConfigureSerilog();
        
        // ====================================================================
        // LOGGING avec Serilog
        // ====================================================================
        
        services.AddLogging(builder =>
        {
            // With dispose set to true, disposing the service provider also closes and flushes the
            // Serilog logger.
            builder.AddSerilog(dispose: true);
            builder.SetMinimumLevel(melLogLevel);
        });
        
        // ====================================================================
        // CONFIGURATION
        // ====================================================================
        
        services.AddSingleton(_configuration!);
        
        // Charger AppSettings depuis appsettings.json
        var appSettings = new AppSettings();
        // Binding copies configuration values onto AppSettings properties by matching names. The
        // version is then overwritten from the assembly, so any App:Version key in the JSON has no
        // effect.
        _configuration!.Bind(appSettings);
        
        // ✅ Injecter la version dynamiquement (depuis AssemblyVersion)
        appSettings.App.Version = Jalrarix.Core.Constants.App.GetVersion();

        // ✅ API URL handled by Api:Environment in appsettings.json (Local/Production)

        services.AddSingleton(appSettings);
        
        // ====================================================================
        // DATABASE SERVICES
        // ====================================================================
        
        services.AddSingleton<IDatabaseService>(sp => 
        {
            // The factory form passes only the logger, so DatabaseService gets exactly this
            // dependency and no others from the container.
            var logger = sp.GetRequiredService<ILogger<Jalrarix.Services.Database.DatabaseService>>();
            return new Jalrarix.Services.Database.DatabaseService(logger);
        });
        services.AddSingleton<IMigrationService, Jalrarix.Services.Database.MigrationService>();
        
        // ====================================================================
        // SECURITY & AUTHENTICATION SERVICES
        // ====================================================================
        
        services.AddSingleton<ISecurityService, SecurityService>();
        services.AddSingleton<IJwtManager, JwtManager>();
        // Built through a factory that receives the logger factory instead of a logger, so the
        // factory decides which ISecureStorage implementation to use.
        services.AddSingleton<ISecureStorage>(sp => SecureStorageFactory.Create(
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILoggerFactory>()));
        services.AddSingleton<IRememberMeService, RememberMeService>();

        // ✅ Use the appsettings.json URL (which already includes protocol)
        services.AddSingleton<IAuthService>(sp =>
        {
            var settings = sp.GetRequiredService<AppSettings>();
            // Each HTTP-based service builds its own HttpClient with its own timeout: auth uses
            // Api.TimeoutSeconds, updates use Api.ConnectivityTimeoutSeconds and email a fixed 10
            // seconds. Because these are singletons, each client is created once on first resolve,
            // and a BaseUrl that is not an absolute URI makes that first resolve throw.
            var httpClient = new System.Net.Http.HttpClient
            {
                BaseAddress = new Uri(settings.Api.BaseUrl),
                Timeout = TimeSpan.FromSeconds(settings.Api.TimeoutSeconds)
            };
            return new AuthService(
                databaseService: sp.GetRequiredService<IDatabaseService>(),
                securityService: sp.GetRequiredService<ISecurityService>(),
                jwtManager: sp.GetRequiredService<IJwtManager>(),
                migrationService: sp.GetRequiredService<IMigrationService>(),
                secureStorage: sp.GetRequiredService<ISecureStorage>(),
                httpClient: httpClient,
                logger: sp.GetRequiredService<ILogger<AuthService>>()
            );
        });
        
        services.AddSingleton<IUpdateService>(sp =>
        {
            var settings = sp.GetRequiredService<AppSettings>();
            var httpClient = new System.Net.Http.HttpClient
            {
                BaseAddress = new Uri(settings.Api.BaseUrl),
                Timeout = TimeSpan.FromSeconds(settings.Api.ConnectivityTimeoutSeconds)
            };
            return new UpdateService(
                httpClient,
                sp.GetRequiredService<ILogger<UpdateService>>()
            );
        });
        
        // ====================================================================
        // DATA SERVICES
        // ====================================================================
        
        // Services Patients
        services.AddScoped<IPatientService, PatientService>();
        
        // Services relationnels du patient
        services.AddScoped<IRelationalService<Models.Domain.Fratrie>, FratrieService>();
        // Scoped services get one instance per scope created from the provider; when resolved
        // directly from the root provider, they live until the root is disposed.
        services.AddScoped<IRelationalService<Models.Domain.BilanAnterieur>, BilanAnterieurService>();
        services.AddScoped<IRelationalService<Models.Domain.SuiviAnterieur>, SuiviAnterieurService>();
        services.AddScoped<IRelationalService<Models.Domain.AntecedentMedical>, AntecedentMedicalService>();
        services.AddScoped<IRelationalService<Models.Domain.OutilScolaire>, OutilScolaireService>();
        
        // Services Custom Fields
        services.AddScoped<ICustomFieldService, CustomFieldService>();
        
        // Services Assessments/Bilans
        services.AddSingleton<IAssessmentService, AssessmentService>();

        // Services Test Results
        services.AddSingleton<ITestResultService, TestResultService>();
        
        // Services Export (Word, import/export des données)
        services.AddSingleton<IWordExportService, WordExportService>();
        services.AddSingleton<IImportExportService, ImportExportService>();

        // ⚙️ CONFIGURATION LICENCE QUESTPDF (OBLIGATOIRE)
        // QuestPDF est REQUIS pour la génération de factures PDF
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

        // Services Planning
        services.AddSingleton<IAppointmentService, AppointmentService>();
        // The QuestPDF license above is set while the container is still being built, before any
        // PDF-producing service can be resolved or used.
        services.AddSingleton<IPlanningSettingsService, PlanningSettingsService>();

        // Services Facturation (Factures patients PDF)
        services.AddSingleton<IFactureService, FactureService>();
        services.AddSingleton<IPractitionerSettingsService, PractitionerSettingsService>();
        services.AddSingleton<IPdfService, PdfService>();

        // Services Email (envoi factures par email)
        services.AddSingleton<IEmailService>(sp =>
        {
            var settings = sp.GetRequiredService<AppSettings>();
            var httpClient = new System.Net.Http.HttpClient
            {
                BaseAddress = new Uri(settings.Api.BaseUrl),
                Timeout = TimeSpan.FromSeconds(10)
            };
            return new EmailService(
                httpClient,
                sp.GetRequiredService<ILogger<EmailService>>()
            );
        });

        // Services IA Narratif - resolveurs dédiés
        services.AddSingleton<IPatientNarrativeService, PatientNarrativeService>();
        services.AddSingleton<IPractitionerNarrativeService, PractitionerNarrativeService>();

        // ====================================================================
        // BUSINESS SERVICES (Tests Calculators)
        // ====================================================================
        
        services.AddSingleton<BhkDSCalculator>();
        services.AddSingleton<EspargotCalculator>();
        services.AddSingleton<EvicCalculator>();
        services.AddSingleton<BarrageDesHCalculator>();
        services.AddSingleton<BeeryVisualCalculator>();
        
        // ====================================================================
        // VIEWMODELS
        // ====================================================================
        
        // ViewModels
        services.AddTransient<LoginViewModel>();
        // Transient registrations make every resolve return a new view model, so two windows never
        // share state through the container.
        services.AddTransient<MainWindowViewModel>();
        // The appointment and invoice services are fetched with GetService, so the dashboard
        // receives null for either one that is not registered, while the auth service and logger
        // are required.
        services.AddTransient<DashboardViewModel>(sp => new DashboardViewModel(
            authService: sp.GetRequiredService<IAuthService>(),
            logger: sp.GetRequiredService<ILogger<DashboardViewModel>>(),
            appointmentService: sp.GetService<IAppointmentService>(),
            factureService: sp.GetService<IFactureService>()
        ));
        services.AddTransient<PatientsViewModel>();
        services.AddTransient<PatientDetailViewModel>();
        services.AddTransient<BilansViewModel>();
        services.AddTransient<AssessmentDetailViewModel>();
        services.AddTransient<PlanningViewModel>();
        services.AddTransient<FacturationViewModel>();
        services.AddTransient<AppointmentEditViewModel>();
        services.AddTransient<SettingsViewModel>();
        
        // Windows (pour dependency injection)
        services.AddTransient<PatientDetailWindow>();
        // Windows are registered so that resolving them injects their constructor dependencies;
        // each resolve creates a new window.
        services.AddTransient<AppointmentEditWindow>();
        services.AddTransient<SettingsWindow>();
        services.AddTransient<AssessmentDetailWindow>();
        
        // Test Detail Windows (dependency injection)
        services.AddTransient<MCROTestWindow>();
        services.AddTransient<BhkTestWindow>();
        services.AddTransient<EspargotTestWindow>();
        services.AddTransient<EvicTestWindow>();
        services.AddTransient<BeeryVisualTestWindow>();
        
        // Services is assigned only after every registration, so GetService and the static helpers
        // throw or return nothing until this point.
        _serviceProvider = services.BuildServiceProvider();
        Services = _serviceProvider;
    }

    private void DisableAvaloniaDataAnnotationValidation()
    {
        // ToArray copies the matches first, because removing items from the collection while
        // enumerating it directly would throw.
        var dataValidationPluginsToRemove = BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();
        foreach (var plugin in dataValidationPluginsToRemove)
        {
            // Without this plugin, Avalonia bindings no longer evaluate DataAnnotations attributes
            // on their own.
            BindingPlugins.DataValidators.Remove(plugin);
        }
    }

    /// <summary>
    /// Gère l'arrêt propre de l'application.
    /// </summary>
    private void OnShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        try
        {
            var logger = Services?.GetService<ILogger<App>>();
            logger?.LogInformation("🛑 Application shutdown requested - disposing services");

            // Disposing the root provider disposes the singletons it created that implement
            // IDisposable, and through AddSerilog(dispose: true) it also closes the Serilog
            // logger. Shutdown is never cancelled here.
            _serviceProvider?.Dispose();

            logger?.LogInformation("✅ Services disposed successfully");
        }
        catch (Exception ex)
        {
            // Fallback : utiliser Serilog.Log static si logger pas disponible
            Serilog.Log.Error(ex, "Erreur lors de la fermeture de l'application");
        }
    }
    
    // ========================================================================
    // ACCÈS AUX SERVICES
    // ========================================================================
    
    /// <summary>
    /// Obtient la fenêtre principale de l'application.
    /// </summary>
    public Views.MainWindow? GetMainWindow()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The cast yields null while the LoginWindow or the startup error window is the main
            // window, not only when no window exists.
            return desktop.MainWindow as Views.MainWindow;
        }
        return null;
    }
    
    /// <summary>
    /// Obtient un service du conteneur d'injection de dépendances.
    /// </summary>
    public static T GetService<T>() where T : class
    {
        // Throws if called before ConfigureServices has finished; GetRequiredService then throws
        // in turn when T is not registered.
        if (Services == null)
        {
            throw new InvalidOperationException("ServiceProvider not initialized");
        }
        
        return Services.GetRequiredService<T>();
    }
    
    /// <summary>
    /// Obtient la fenêtre principale (méthode statique pour ViewModels).
    /// </summary>
    public static global::Jalrarix.Views.MainWindow? MainWindow
    {
        get
        {
            if (Avalonia.Application.Current is App app)
            {
                // Delegates to the instance method, so it is null under a non-desktop lifetime and
                // while the login window is in front.
                return app.GetMainWindow();
            }
            return null;
        }
    }
}
