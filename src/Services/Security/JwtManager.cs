using Microsoft.Extensions.Logging;
using System.IdentityModel.Tokens.Jwt;
using Microsoft.IdentityModel.Tokens;
using Jalrarix.Models.Api;
using Jalrarix.Services.Interfaces;

namespace Jalrarix.Services.Security;

/// <summary>
/// Gestionnaire de JWT pour l'extraction des claims et validation locale
/// Signature vérifiée côté serveur API uniquement
/// Client utilise le JWT en "passthrough" sans validation cryptographique
/// </summary>
public class JwtManager : IJwtManager
{
    private readonly ILogger<JwtManager> _logger;
    private readonly JwtSecurityTokenHandler _tokenHandler;

    // Validation des paramètres côté CLIENT (sans signingKey - on ne vérifie pas la signature)
    // La signature sera vérifiée côté API
    private static readonly TokenValidationParameters _validationParameters = new()
    {
        ValidateIssuerSigningKey = false,  // Pas de validation signature côté client
        SignatureValidator = (token, parameters) => new JwtSecurityToken(token),  // Accept any signature - validation faite côté serveur
        ValidateIssuer = true,
        ValidIssuer = "ErgoAPI",
        ValidateAudience = true,
        ValidAudience = "ErgoClient",
        ValidateLifetime = false,  // On vérifie manuellement pour chaque cas
        RequireExpirationTime = true
    };

    public JwtManager(ILogger<JwtManager> logger)
    {
        _logger = logger;
        _tokenHandler = new JwtSecurityTokenHandler();
    }

    /// <summary>
    /// Extrait les claims d'un token JWT
    /// </summary>
    public JwtClaims ExtractClaims(string token)
    {
        // A blank token is rejected here, outside the try block, so callers get an
        // ArgumentException rather than the InvalidOperationException used for every other
        // failure.
        if (string.IsNullOrWhiteSpace(token))
            throw new ArgumentException("Le token ne peut pas être vide", nameof(token));

        try
        {
            // Valide et décode le token
            var principal = _tokenHandler.ValidateToken(token, _validationParameters, out var validatedToken);
            // The cast holds because the handler is a JwtSecurityTokenHandler and the custom
            // SignatureValidator returns a JwtSecurityToken.
            var jwtToken = (JwtSecurityToken)validatedToken;

            // Parsing failures from the claims (missing "sub", a non-GUID subject, an unknown
            // license name, an unparsable date) reach the generic catch below and come out as
            // "Token JWT invalide".
            var claims = ExtractClaimsFromJwtToken(jwtToken);

            _logger.LogInformation(
                "Claims JWT extraits : UserId={UserId}, License={LicenseType}, Tests={TestCount}",
                claims.UserId, claims.LicenseType, claims.ActivatedTests.Length);

            return claims;
        }
        catch (SecurityTokenInvalidIssuerException issuerEx)
        {
            _logger.LogError(issuerEx, "❌ Issuer JWT invalide - token d'une source inconnue");
            // The inner exception is kept so the original issuer error stays visible to callers
            // and in logs.
            throw new InvalidOperationException("Token JWT invalide (issuer)", issuerEx);
        }
        catch (SecurityTokenInvalidAudienceException audienceEx)
        {
            _logger.LogError(audienceEx, "❌ Audience JWT invalide");
            throw new InvalidOperationException("Token JWT invalide (audience)", audienceEx);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Erreur lors de l'extraction des claims du JWT");
            throw new InvalidOperationException("Token JWT invalide", ex);
        }
    }

    /// <summary>
    /// Vérifie si le token est encore valide temporellement (expiration normale)
    /// </summary>
    public bool IsTokenExpired(JwtClaims claims)
    {
        // The comparison is strict, so at exactly ExpiresAt the token still counts as not expired.
        // ExpiresAt comes from ValidTo, which is in UTC.
        return DateTime.UtcNow > claims.ExpiresAt;
    }

    /// <summary>
    /// Vérifie si la licence est valide pour accès en ligne normal
    /// </summary>
    public bool IsLicenseValid(JwtClaims claims)
    {
        // The license stays usable for 7 days past its end date. For example, an end date at
        // midnight on the 10th remains valid until midnight on the 17th, inclusive. A missing end
        // date (DateTime.MinValue) always yields false.
        var gracePeriodEnd = claims.LicenseEndDate.AddDays(7);
        // LicenseEndDate is compared with UtcNow without any conversion of its Kind.
        var isValid = DateTime.UtcNow <= gracePeriodEnd;

        if (!isValid)
        {
            _logger.LogWarning(
                "Licence expirée : EndDate={EndDate}, GracePeriodEnd={GracePeriodEnd}, Now={Now}",
                claims.LicenseEndDate, gracePeriodEnd, DateTime.UtcNow);
        }

        return isValid;
    }

    /// <summary>
    /// Only "sub" is mandatory. The other claims fall back to an empty string, Trial,
    /// DateTime.MinValue or an empty array. Enum.Parse is case-sensitive and throws on unknown
    /// names, and DateTime.Parse follows the current culture.
    /// </summary>
    private JwtClaims ExtractClaimsFromJwtToken(JwtSecurityToken jwtToken)
    {
        // Extraction des claims
        var userIdClaim = GetClaimValue(jwtToken.Claims, "sub");
        // JwtSecurityToken.Claims exposes payload claim names unmapped, which is why short names
        // such as "sub" and "email" match.
        var emailClaim = TryGetClaimValue(jwtToken.Claims, "email") ?? string.Empty;
        var roleClaim = TryGetClaimValue(jwtToken.Claims, "role") ?? string.Empty;
        var licenseTypeClaim = TryGetClaimValue(jwtToken.Claims, "license_type");
        var licenseEndDateClaim = TryGetClaimValue(jwtToken.Claims, "license_end_date");
        var testsClaim = TryGetClaimValue(jwtToken.Claims, "tests");

        return new JwtClaims
        {
            UserId = Guid.Parse(userIdClaim),
            Email = emailClaim,
            Role = roleClaim,
            LicenseType = !string.IsNullOrWhiteSpace(licenseTypeClaim)
                ? Enum.Parse<Jalrarix.Core.LicenseType>(licenseTypeClaim)
                : Jalrarix.Core.LicenseType.Trial,
            LicenseEndDate = !string.IsNullOrWhiteSpace(licenseEndDateClaim)
                ? DateTime.Parse(licenseEndDateClaim)
                : DateTime.MinValue,
            ActivatedTests = !string.IsNullOrWhiteSpace(testsClaim)
                ? testsClaim.Split(',', StringSplitOptions.RemoveEmptyEntries)
                : Array.Empty<string>(),
            ExpiresAt = jwtToken.ValidTo
        };
    }

    private string GetClaimValue(System.Collections.Generic.IEnumerable<System.Security.Claims.Claim> claims, string claimType)
    {
        // If a claim type appears more than once, the first occurrence wins.
        var claim = claims.FirstOrDefault(c => c.Type == claimType);
        if (claim == null)
            throw new InvalidOperationException($"Claim '{claimType}' introuvable dans le token");
        return claim.Value;
    }

    private string? TryGetClaimValue(System.Collections.Generic.IEnumerable<System.Security.Claims.Claim> claims, string claimType)
    {
        var claim = claims.FirstOrDefault(c => c.Type == claimType);
        return claim?.Value;
    }
}
