/*
 * Version text plus a prerelease flag; Version defaults to empty.
 */
namespace Jalrarix.Models.Api;

public class AppVersionDto
{
    public string Version { get; set; } = string.Empty;
    public bool IsPrerelease { get; set; }
}
