using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VALNOTRA.Detection;
using VALNOTRA.Control;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// The outcome of an update check: whether the update may be applied now, the game
/// clients still running, the payload files in use, and the message to show.
/// </summary>
public sealed record UpdateApplyVerdict(
    bool Allowed,
    IReadOnlyList<GameProcess> RunningClients,
    IReadOnlyList<string> LockedFiles,
    string Message);

/// <summary>
/// Decides whether a portable update may overwrite the deployment RIGHT NOW: only when
/// no game client runs and no payload file is held open by another process.
/// </summary>
public sealed class UpdateApplyGuard
{
    readonly IGameProcessControl _procs;
    readonly Func<IEnumerable<string>> _payloadFiles;
    readonly Func<string, bool> _isFileLocked;
    // Optional localization lookup; without it the English defaults are used.
    readonly Func<string, string>? _text;
    const string DefaultRefusal =
        "Update not applied: {0}. The running clients hold the payload DLL that the update replaces. " +
        "Close them (Control Center, Close all) and apply again.";
    readonly string _refusalKey;
    readonly string _refusalEnglish;

    /// <param name="procs">Process enumerator/terminator. Tests substitute a fake.</param>
    /// <param name="payloadFiles">Full paths of the active deployment's payload files.</param>
    /// <param name="isFileLocked">Lock probe; default opens the file exclusively.</param>
    public UpdateApplyGuard(IGameProcessControl procs, Func<IEnumerable<string>> payloadFiles,
        Func<string, bool>? isFileLocked = null, Func<string, string>? text = null,
        string refusalKey = "Update_NotAppliedFmt",
        string? refusalEnglish = null)
    {
        _text = text; _refusalKey = refusalKey; _refusalEnglish = refusalEnglish ?? DefaultRefusal;
        _procs = procs ?? throw new ArgumentNullException(nameof(procs));
        _payloadFiles = payloadFiles ?? throw new ArgumentNullException(nameof(payloadFiles));
        _isFileLocked = isFileLocked ?? IsFileLocked;
    }

    public UpdateApplyVerdict Evaluate()
    {
        IReadOnlyList<GameProcess> running;
        // If the client lookup throws, the update is refused, so an unknown process state never
        // counts as "none running".
        try { running = MarkedClients.Find(_procs); }
        catch (Exception ex)
        {
            return new UpdateApplyVerdict(false, Array.Empty<GameProcess>(), Array.Empty<string>(),
                VALNOTRA.Desktop.Localization.LocFormat.Text(_text, "Update_CheckFailedFmt", "Update not applied: could not check for running game clients ({0}). Try again.", ex.Message));
        }

        var locked = new List<string>();
        IEnumerable<string> payload;
        try { payload = _payloadFiles() ?? Array.Empty<string>(); }
        catch { payload = Array.Empty<string>(); }
        // Blank entries are dropped and paths are trimmed and made absolute. Duplicates that
        // differ only in case or relative form, such as "a.dll" and "./A.DLL" in the same folder,
        // are probed once.
        foreach (var p in payload.Where(p => !string.IsNullOrWhiteSpace(p))
                                 .Select(p => SafeFullPath(p)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            bool isLocked;
            // A payload file that does not exist is never counted as locked.
            try { isLocked = File.Exists(p) && _isFileLocked(p); } catch { isLocked = false; }
            if (isLocked) locked.Add(p);
        }

        // Applying is allowed only when both lists are empty.
        if (running.Count == 0 && locked.Count == 0)
            return new UpdateApplyVerdict(true, running, locked,
                VALNOTRA.Desktop.Localization.LocFormat.Text(_text, "Update_CanApply", "No game client holds the payload; the update can be applied.", Array.Empty<object>()));

        return new UpdateApplyVerdict(false, running, locked, Describe(running, locked));
    }

    /// <summary>True when the file is held open by another process that denies our exclusive open (client alive).</summary>
    public static bool IsFileLocked(string path)
    {
        try
        {
            // An exclusive read-write open succeeds only when no other handle is open on the file.
            // The using block releases it at once, so the probe holds nothing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (IOException) { return true; }
    }

    string Describe(IReadOnlyList<GameProcess> running, IReadOnlyList<string> locked)
    {
        var parts = new List<string>();
        if (running.Count > 0)
        {
            var who = running.Select(p =>
            {
                var (server, character) = MarkedClients.ParseMarker(p.WindowTitle);
                // An empty character marks a pre-login client. Otherwise character "X" with empty server shows
                // "X", and with server "Y" it shows "X @ Y".
                var spot = character.Length == 0
                    ? VALNOTRA.Desktop.Localization.LocFormat.Text(_text, "Update_PreLoginClient", "pre-login client", Array.Empty<object>())
                    : (server.Length == 0 ? character : character + " @ " + server);
                return VALNOTRA.Desktop.Localization.LocFormat.Text(_text, "Update_ClientPidFmt", "{0} (pid {1})", spot, p.Pid);
            });
            parts.Add(VALNOTRA.Desktop.Localization.LocFormat.Text(_text, "Update_ClientsRunningFmt", "{0} GarteTro game client(s) still running: {1}", running.Count, string.Join(VALNOTRA.Desktop.Localization.LocFormat.Text(_text, "Health_BadgeSeparator", ", ", Array.Empty<object>()), who)));
        }
        if (locked.Count > 0)
            parts.Add(VALNOTRA.Desktop.Localization.LocFormat.Text(_text, "Update_FilesInUseFmt", "payload file(s) in use: {0}", string.Join(VALNOTRA.Desktop.Localization.LocFormat.Text(_text, "Health_BadgeSeparator", ", ", Array.Empty<object>()), locked.Select(Path.GetFileName))));
        // The client and file parts are joined with the list separator and passed as {0} of the
        // refusal format.
        return VALNOTRA.Desktop.Localization.LocFormat.Text(_text, _refusalKey, _refusalEnglish, string.Join(VALNOTRA.Desktop.Localization.LocFormat.Text(_text, "Common_ListSeparator", "; ", Array.Empty<object>()), parts));
    }

    /// <summary>
    /// A path GetFullPath rejects keeps its trimmed form instead of aborting the whole check.
    /// </summary>
    static string SafeFullPath(string p) { try { return Path.GetFullPath(p.Trim()); } catch { return p.Trim(); } }
}
