/*
 * Notification services an alert sender can target: Pushover, Ntfy or Discord.
 */
namespace VALNOTRA.Desktop.Notifications;

public enum NotifyService
{
    Pushover = 0,
    Ntfy = 1,
    Discord = 2,
}
