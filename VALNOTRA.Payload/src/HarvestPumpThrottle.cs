namespace VALNOTRA.Payload;

public static class HarvestPumpThrottle
{
    /// <summary>True at most once per interval (minimum 1 ms); advances nextPumpMs when it fires.</summary>
    public static bool ShouldPump(long nowMs, ref long nextPumpMs, long intervalMs)
    {
        long interval = intervalMs < 1 ? 1 : intervalMs;
        // A nextPumpMs of 0 means it has never fired, so the first call fires. With interval 100
        // and now=1000, next becomes 1100: 1050 is refused and 1100 fires.
        if (nextPumpMs != 0 && nowMs < nextPumpMs)
            return false;
        nextPumpMs = nowMs + interval;
        return true;
    }
}
