/*
 * Alert categories, numbered implicitly from 0 in declaration order.
 */
namespace CYVITIX.Services.Messaging.Integration;

public enum SystemAlertType
{
    SystemFailed,
    AiCredits,
    SyncIssue,
    PlatformIssue
}
