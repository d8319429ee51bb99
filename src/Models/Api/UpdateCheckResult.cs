/*
 * Outcome of an update check; LatestVersion and ErrorMessage may each be null.
 */
namespace Jalrarix.Models.Api;

public class UpdateCheckResult
{
    public bool IsUpdateAvailable { get; set; }
    public AppVersionDto? LatestVersion { get; set; }
    public string? ErrorMessage { get; set; }
}
