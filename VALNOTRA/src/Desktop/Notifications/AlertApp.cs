/*
 * Areas an alert can come from, such as combat, crafting or the system.
 */
namespace VALNOTRA.Desktop.Notifications;

public enum AlertApp
{
    Combat = 0,
    Craft = 1,
    Harvest = 2,
    Instances = 3,
    Routes = 4,
    Squad = 5,
    System = 6,
}
