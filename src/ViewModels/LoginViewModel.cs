/*
 * Drives the login form. It pre-fills the remembered e-mail at construction and sends the trimmed
 * e-mail and the password to IAuthService. A refusal becomes a French message in ErrorMessage; a
 * success stores the remember-me choice, clears the password and raises LoginSucceeded. IsBusy
 * blocks a second submission while one is running and is reset whatever the outcome.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;

namespace Jalrarix.ViewModels;

/// <summary>
/// Écran de connexion : e-mail, mot de passe, "Se souvenir de moi".
/// </summary>
public partial class LoginViewModel : ViewModelBase
{
    private readonly IAuthService _authService;
    private readonly IRememberMeService _rememberMeService;
    private readonly ILogger<LoginViewModel> _logger;

    /// <summary>
    /// Bound to the form; the generated Email property is trimmed at login and may be filled in by
    /// LoadRememberMeAsync.
    /// </summary>
    [ObservableProperty]
    private string _email = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    [ObservableProperty]
    private bool _rememberMe;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Levé après une connexion réussie (LoginWindow se ferme alors).
    /// </summary>
    public event EventHandler? LoginSucceeded;

    public LoginViewModel(IAuthService authService, IRememberMeService rememberMeService, ILogger<LoginViewModel> logger)
    {
        _authService = authService;
        _rememberMeService = rememberMeService;
        _logger = logger;

        // Started without awaiting so the constructor stays synchronous; the method catches its
        // own errors, so the discarded task cannot fault unnoticed.
        _ = LoadRememberMeAsync();
    }

    /// <summary>
    /// Pré-remplit l'e-mail mémorisé et la case "Se souvenir de moi".
    /// </summary>
    private async Task LoadRememberMeAsync()
    {
        try
        {
            RememberMe = await _rememberMeService.GetPreferenceAsync();
            var email = await _rememberMeService.GetRememberedEmailAsync();
            // The stored e-mail only fills an empty field, so text the user typed before the load
            // finished is kept.
            if (!string.IsNullOrEmpty(email) && string.IsNullOrEmpty(Email))
            {
                Email = email;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "⚠️ RememberMe: lecture des préférences impossible");
        }
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        // Ignores repeated commands, for example a double click, while a login is still running.
        if (IsBusy) return;

        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Only the e-mail is trimmed; the password is sent exactly as typed.
            var email = Email.Trim();
            var response = await _authService.LoginAsync(email, Password);

            if (!response.IsSuccess)
            {
                _logger.LogWarning("❌ Connexion refusée : {FailureReason}", response.FailureReason);
                ErrorMessage = GetErrorMessage(response.FailureReason);
                return;
            }

            // Runs only after a successful login; when RememberMe is unchecked, only the
            // preference is written and no e-mail is saved here.
            try
            {
                await _rememberMeService.SavePreferenceAsync(RememberMe);
                if (RememberMe)
                {
                    await _rememberMeService.SaveAsync(email);
                }
            }
            catch (Exception ex)
            {
                // La connexion reste valide même si le stockage sécurisé refuse l'écriture
                _logger.LogWarning(ex, "⚠️ RememberMe: sauvegarde impossible");
            }

            // Cleared before LoginSucceeded is raised, so the password does not stay in the view
            // model after the login window closes.
            Password = string.Empty;
            _logger.LogInformation("✅ Connexion réussie pour {Email} (offline={IsOffline})", email, response.IsOfflineLogin);
            LoginSucceeded?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Erreur inattendue lors de la connexion");
            // Any exception from the auth call or the later steps shows the generic
            // UnexpectedError message instead of the exception text.
            ErrorMessage = GetErrorMessage("UnexpectedError");
        }
        finally
        {
            // Also runs after the early return on a refused login, so the form is never left busy.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Message affiché pour chaque FailureReason produit par AuthService.
    /// </summary>
    private static string GetErrorMessage(string? failureReason) => failureReason switch
    {
        "InvalidEmail" => "Adresse e-mail invalide.",
        "InvalidPassword" => "Le mot de passe doit contenir au moins 8 caractères.",
        "TooManyAttempts" => "Trop de tentatives. Patientez quelques secondes avant de réessayer.",
        "InvalidCredentials" => "E-mail ou mot de passe incorrect.",
        "AccountSuspended" => "Ce compte est suspendu.",
        "InvalidResponse" => "Réponse du serveur invalide. Réessayez plus tard.",
        "SyncFailed" => "Impossible de récupérer les données du compte. Réessayez plus tard.",
        "InvalidServerResponse" => "Réponse du serveur incomplète (profil utilisateur absent).",
        "NoLicense" => "Aucune licence n'est associée à ce compte.",
        "LicenseInactive" => "La licence de ce compte est inactive.",
        "LicenseExpired" => "La licence de ce compte a expiré.",
        "NetworkError" => "Serveur injoignable, et aucune session hors ligne n'est disponible pour ce compte.",
        "UnexpectedError" => "Une erreur inattendue est survenue. Réessayez.",
        null or "" => "Connexion impossible.",
        _ => $"Connexion refusée ({failureReason})."
    };
}
