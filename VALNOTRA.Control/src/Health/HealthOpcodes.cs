/*
 * Fixed labels that health reports carry: the writing side, the verdict scale and the run trigger.
 */
namespace VALNOTRA.Control.Health
{
    public static class HealthSide
    {
        public const string Payload = "payload";
        public const string Desktop = "desktop";
    }

    /// <summary>
    /// Declaration order is severity: HealthReport.Overall takes the maximum, so Failed outranks
    /// all.
    /// </summary>
    public enum HealthStatus
    {
        Ok,
        Healed,
        Degraded,
        Failed,
    }

    public static class HealthTrigger
    {
        public const string Startup = "startup";
        public const string BuildChanged = "build-changed";
        public const string Daily = "daily";
        public const string OnDemand = "on-demand";
    }
}
