using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Jalrarix.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Jalrarix.Views.Patients.Sections;

/// <summary>
/// Classe de base pour toutes les sections contextuelles du module patients
/// Fournit fonctionnalité de sauvegarde automatique au LostFocus
/// </summary>
public abstract class PatientSectionBase : UserControl
{
    private readonly ILogger _logger;

    /// <summary>
    /// Timestamp de la dernière sauvegarde automatique (partagé entre toutes les instances)
    /// </summary>
    private static DateTime? _lastAutoSaveTime = null;

    protected PatientSectionBase()
    {
        // App.Services must be built before any section is constructed.
        _logger = App.Services.GetRequiredService<ILogger<PatientSectionBase>>();
    }

    /// <summary>
    /// Sauvegarde automatique au LostFocus avec throttle de 5 minutes
    /// Appelé par toutes les sections contextuelles lorsqu'un champ perd le focus
    /// </summary>
    protected async Task HandleLostFocusAsync()
    {
        if (DataContext is PatientDetailViewModel viewModel)
        {
            // ✅ Vérifier si au moins 5 minutes se sont écoulées depuis la dernière sauvegarde
            var now = DateTime.Now;
            // The timestamp is static, so a save from any section delays all others. Null saves at
            // once; a focus loss three minutes after a save is skipped with 2.0 minutes left.
            if (_lastAutoSaveTime == null || (now - _lastAutoSaveTime.Value).TotalMinutes >= 5)
            {
                _logger.LogDebug("⏰ Auto-sauvegarde déclenchée (5+ minutes écoulées depuis dernière sauvegarde)");

                // Sauvegarder
                await viewModel.SaveCommand.ExecuteAsync(null);

                // Mettre à jour timestamp global
                _lastAutoSaveTime = now;

                _logger.LogDebug("✅ Timestamp auto-sauvegarde mis à jour: {Timestamp}", _lastAutoSaveTime);
            }
            else
            {
                var remainingMinutes = 5 - (now - _lastAutoSaveTime.Value).TotalMinutes;
                _logger.LogDebug("⏸️ Sauvegarde automatique ignorée (encore {Minutes:F1}min restantes)",
                    remainingMinutes);
            }
        }
    }

    /// <summary>
    /// Forcer la sauvegarde automatique au prochain LostFocus
    /// </summary>
    protected static void ResetAutoSaveTracking()
    {
        _lastAutoSaveTime = null;
    }
}
