using Jalrarix.Models.Domain;

namespace Jalrarix.Models.Api;

/// <summary>
/// Réponse de GET /sync/full
/// </summary>
public class SyncResponse
{
    public UserProfile? User { get; set; }
    public License? License { get; set; }
    public List<ActivatedTestDto> Tests { get; set; } = new();
}
