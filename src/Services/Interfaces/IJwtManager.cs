using Jalrarix.Models.Api;

namespace Jalrarix.Services.Interfaces
{
    /// <summary>
    /// Lecture des claims du JWT (implémenté par JwtManager)
    /// </summary>
    public interface IJwtManager
    {
        JwtClaims ExtractClaims(string token);
        bool IsTokenExpired(JwtClaims claims);
        bool IsLicenseValid(JwtClaims claims);
    }
}
