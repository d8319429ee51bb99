/*
 * Carries no data; its type alone is the notification.
 */
namespace Jalrarix.ViewModels.Messages;

public sealed class PlanningSettingsChangedMessage
{
    public PlanningSettingsChangedMessage()
    {
    }
}
