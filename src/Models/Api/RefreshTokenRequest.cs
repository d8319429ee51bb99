/*
 * Carries one refresh token string, empty by default rather than null.
 */
namespace Jalrarix.Models.Api;

public class RefreshTokenRequest
{
    public string RefreshToken { get; set; } = string.Empty;
}
