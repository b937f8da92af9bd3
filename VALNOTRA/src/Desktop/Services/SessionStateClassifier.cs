/*
 * Maps a session's process state and last status reply to a SessionState, checking from the most
 * basic failure to the richest in-world detail. Status fields that are missing or not numeric
 * count as zero.
 */
using VALNOTRA.Control;
using VALNOTRA.Desktop.Models;

namespace VALNOTRA.Desktop.Services;

public static class SessionStateClassifier
{
    /// <summary>Classifies a session from whether its process runs and its last status reply.</summary>
    public static SessionState Classify(bool processRunning, ControlResponse? status)
    {
        if (!processRunning) return SessionState.Dead;
        if (status is null || !status.Ok) return SessionState.Disconnected;
        if (status.Field(6) is null) return SessionState.Stale;
        if ((status.Field(0) ?? "").Length == 0) return SessionState.Connected;
        var scene = ParseInt(status.Field(6));
        var instance = ParseInt(status.Field(2));
        var peers = ParseInt(status.Field(7));
        // For example, scene 3, peers 0 and instance 2 give Populated, while scene 3, peers 0 and
        // instance 1 give InWorld.
        return scene > 0 && (peers > 0 || instance > 1) ? SessionState.Populated : SessionState.InWorld;
    }

    private static int ParseInt(string? s) => int.TryParse(s, out var v) ? v : 0;
}
