using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VALNOTRA.Desktop.Services;

/// <summary>What a second start does with the running copy's reply, and an optional log line.</summary>
public sealed record SecondStartOutcome(bool Defer, string? LogLine);

/// <summary>
/// The pure decisions behind single-instance start; no IO.
/// </summary>
public static class SingleInstance
{
    public const string OtherInstance = "other-instance";
    public const string VersionMismatch = "version-mismatch";
    public const string Busy = "busy";

    /// <summary>The key of the data folder an instance serves.</summary>
    public static string FolderKey(string dataDirOverride, string localAppData)
    {
        string folder = !string.IsNullOrEmpty(dataDirOverride)
            ? dataDirOverride
            : Path.Combine(localAppData ?? "", "GarteTro");
        try { folder = Path.GetFullPath(folder); } catch { /* fall back to the raw path */ }
        // Trimming trailing separators and lowercasing make "C:\Data\" and "c:\data" one key, so
        // two starts on the same folder agree however the path was typed.
        return folder.TrimEnd('\\', '/').ToLowerInvariant();
    }

    public static string BuildRequest(string version, string folderKey) =>
        Clean(version) + "|" + Clean(folderKey);

    /// <summary>
    /// The request and the check split on the first '|', so a '|' inside a value becomes '/'. Tabs
    /// and line breaks become spaces.
    /// </summary>
    private static string Clean(string s) =>
        (s ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Replace('|', '/');

    public static StartPlan Plan(bool isCliCommand, IReadOnlyList<string> args,
        string dataDirEnv, string sweepDirEnv, string allowSecondEnv)
    {
        if (isCliCommand) return StartPlan.CliCommand;
        // The order matters: a CLI command never asks the running app, even when an override is
        // set.
        if (allowSecondEnv == "1") return StartPlan.StartNormally;
        // A private folder is an isolated world with its own first window.
        if (!string.IsNullOrEmpty(dataDirEnv) || !string.IsNullOrEmpty(sweepDirEnv)) return StartPlan.StartNormally;
        if (args.Any(a => a.StartsWith("--veloapp", StringComparison.OrdinalIgnoreCase)))
            return StartPlan.StartNormally;
        return StartPlan.AskRunningApp;
    }

    /// <summary>What an instance must answer for a second start's hello; null means it is us, let it start.</summary>
    public static string? Check(string request, string myVersion, string myFolderKey)
    {
        int cut = (request ?? "").IndexOf('|');
        // With no '|', the whole request is the version and the folder is empty, so it matches
        // only an empty cleaned key.
        string version = cut < 0 ? (request ?? "") : request!.Substring(0, cut);
        string folder = cut < 0 ? "" : request!.Substring(cut + 1);
        // The folder is checked before the version: a copy serving another folder answers
        // OtherInstance whatever its version. Both sides are cleaned, so a key holding '|' still
        // matches.
        if (!string.Equals(folder, Clean(myFolderKey), StringComparison.Ordinal))
            return OtherInstance;
        if (!string.Equals(version, Clean(myVersion), StringComparison.Ordinal))
            return VersionMismatch + " " + myVersion;
        return null;
    }

    public static SecondStartOutcome Decide(string? reply, string myVersion)
    {
        if (reply == null) return new SecondStartOutcome(false, null); // no running copy: just start
        if (reply.StartsWith("ok:", StringComparison.Ordinal)) return new SecondStartOutcome(true, null);
        // The text after this prefix is the running copy's version, which Check appends.
        const string vm = "error: " + VersionMismatch + " ";
        if (reply.StartsWith(vm, StringComparison.Ordinal))
            return new SecondStartOutcome(false,
                $"[app] second start: a running copy of version {reply.Substring(vm.Length).Trim()} " +
                $"did not match {myVersion}; starting normally");
        if (reply.StartsWith("error: " + Busy, StringComparison.Ordinal))
            return new SecondStartOutcome(false,
                "[app] second start: the running copy did not show its window in time; starting normally");
        // A garbled reply: start normally without a log line.
        return new SecondStartOutcome(false, null);
    }
}
