/*
 * Result of delivering a notification: sent, failed, or skipped.
 */
namespace VALNOTRA.Desktop.Notifications;

public enum DeliveryOutcome
{
    Sent = 0,
    Failed = 1,
    Skipped = 2,
}
