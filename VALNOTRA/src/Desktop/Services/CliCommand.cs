/*
 * Turns command-line arguments into one command record holding a verb, an operand and an optional
 * result-file path, and formats an operation result as an "ok: …" or "error: …" line. Parse walks
 * the arguments once and has three outcomes: null when no verb flag appears, a None-verb record
 * with error set when the input is bad, or a filled record.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALNOTRA.Desktop.Services;

public sealed record CliCommand(CliVerb Verb, string Arg = "", string? ResultFile = null)
{
    public string Flag => Verb switch
    {
        CliVerb.LaunchSquad => "--launch-squad",
        CliVerb.CloseSquad  => "--close-squad",
        CliVerb.Relaunch    => "--relaunch",
        CliVerb.List        => "--list",
        CliVerb.Show        => "--show",
        _ => ""
    };

    /// <summary>
    /// Flags are matched case-insensitively, in either "--relaunch alpha" or "--relaunch=alpha"
    /// form. A verb whose operand is missing or blank returns its error at once. Two verbs, as in
    /// "--list --relaunch alpha", are rejected only after the whole list is read.
    /// </summary>
    public static CliCommand? Parse(IReadOnlyList<string> args, out string? error)
    {
        error = null;
        var  verb   = CliVerb.None;
        string arg  = "";
        string? file = null;
        int    found = 0;

        for (int i = 0; i < args.Count; i++)
        {
            string a = args[i] ?? "";
            string key = a;
            string inline = "";
            int eq = a.IndexOf('=');
            // The inline form needs '=' after the leading dashes, so "--relaunch=alpha" splits
            // into key "--relaunch" and value "alpha".
            bool hasInline = a.StartsWith("--", StringComparison.Ordinal) && eq > 2;
            if (hasInline) { key = a.Substring(0, eq); inline = a.Substring(eq + 1); }

            CliVerb v = key.ToLowerInvariant() switch
            {
                "--launch-squad" => CliVerb.LaunchSquad,
                "--close-squad"  => CliVerb.CloseSquad,
                "--relaunch"     => CliVerb.Relaunch,
                "--list"         => CliVerb.List,
                _ => CliVerb.None
            };

            if (key.Equals("--result-file", StringComparison.OrdinalIgnoreCase))
            {
                if (hasInline) file = inline;
                else if (i + 1 < args.Count) file = args[++i];
                continue;
            }
            if (v == CliVerb.None) continue;
            found++;
            verb = v;
            if (v == CliVerb.List) continue;                 // takes no operand
            if (hasInline) arg = inline;
            else if (i + 1 < args.Count && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) arg = args[++i];
            if (string.IsNullOrWhiteSpace(arg))
            {
                error = key.ToLowerInvariant() + " needs a name";
                return new CliCommand(CliVerb.None);
            }
        }
        if (found == 0) return null;
        if (found > 1)
        {
            error = "give one command at a time";
            return new CliCommand(CliVerb.None);
        }
        return new CliCommand(verb, arg.Trim(), file);
    }
    public static string Format(OpResult r) => (r.Ok ? "ok" : "error") + ": " + r.Text;
}
