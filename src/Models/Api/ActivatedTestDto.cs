/*
 * Describes one test entry as carried in SyncResponse.Tests; PurchaseDate may be null.
 */
namespace Jalrarix.Models.Api;

public class ActivatedTestDto
{
    public string TestCode { get; set; } = string.Empty;
    public string TestName { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public DateTime? PurchaseDate { get; set; }
}
