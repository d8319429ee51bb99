/*
 * Builds a plain-text practitioner header from the user that the auth service holds as signed in.
 * The header is the full name and then the e-mail, each included only when non-blank. When there
 * is no user, or neither field is set, a warning is logged and a fixed French placeholder is
 * returned, so the result is never empty.
 */
using Jalrarix.Services.Interfaces;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;

namespace Jalrarix.Services.Narrative;

public class PractitionerNarrativeService : IPractitionerNarrativeService
{
    private readonly IAuthService _authService;
    private readonly ILogger<PractitionerNarrativeService> _logger;

    public PractitionerNarrativeService(
        IAuthService authService,
        ILogger<PractitionerNarrativeService> logger)
    {
        _authService = authService;
        _logger = logger;
    }

    public string GeneratePractitionerHeader()
    {
        // ✅ Utiliser CurrentUser (déjà disponible)
        var user = _authService.CurrentUser;

        if (user == null)
        {
            _logger.LogWarning("⚠️ CurrentUser est null, en-tête praticien non disponible");
            return "Praticien non connecté";
        }

        var lines = new List<string>();

        // Nom complet
        if (!string.IsNullOrWhiteSpace(user.FullName))
        {
            lines.Add(user.FullName);
        }

        // Email
        if (!string.IsNullOrWhiteSpace(user.Email))
        {
            lines.Add(user.Email);
        }

        if (lines.Count == 0)
        {
            _logger.LogWarning("⚠️ Aucune information praticien disponible");
            return "Informations praticien non disponibles";
        }

        // With both fields set, the result is the name and the e-mail on two lines. With only one
        // field set, it is a single line with no trailing newline.
        return string.Join("\n", lines);
    }
}
