/*
 * Email and password pair; both default to empty strings, not null.
 */
namespace Jalrarix.Models.Api;

public class LoginRequest
{
    public string Email { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
