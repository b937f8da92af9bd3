/*
 * Alert priority, rising from Normal through High to Urgent.
 */
namespace VALNOTRA.Desktop.Notifications;

public enum AlertPriority
{
    Normal = 0,
    High = 1,
    Urgent = 2,
}
