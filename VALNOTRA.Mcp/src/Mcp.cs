/*
 * Lets callers drive a running client through a control pipe named for its process id, read its
 * status replies as key/value maps, and screen exec commands for login, quit, exit and camp.
 * PipeControlTransport keeps no state between calls: each call builds a fresh ControlClient for
 * one pid, sends one request and returns the response. StatusParser turns reply fields into a
 * dictionary, either from key=value pairs or from a fixed positional layout. ExecGuard.Check
 * returns a refusal message for a denied command and null when every statement passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using VALNOTRA.Control;

namespace VALNOTRA.Mcp {
    public sealed record ClientStopResult(IReadOnlyList<int> Stopped, IReadOnlyList<int> Gone, IReadOnlyList<int> Refused);

    public sealed class ToolError : ModelContextProtocol.McpException {
        public ToolError(string message) : base(message) {
        }
    }

    public sealed class PipeControlTransport : IControlTransport {
        /// <summary>
        /// ConnectMs is the connect timeout for every call. ResponseMs is the reply wait for action
        /// calls. StatusResponseMs is the reply wait for status queries and also the margin added
        /// in UiJs.
        /// </summary>
        public const int ConnectMs = 3000;
        public const int ResponseMs = 30000;
        public const int StatusResponseMs = 10000;
        /// <summary>
        /// Allow-list for Mouse, checked before any pipe is opened. The match is exact and
        /// case-sensitive, so "Move" is rejected.
        /// </summary>
        public static readonly IReadOnlyCollection<string> MouseSubs = new[] {
            "move",
            "click",
            "down",
            "up",
            "drag",
            "release",
            "off"
        };
        /// <summary>
        /// Sets ExpectedServerPid to the same pid used to name the pipe, so each client is tied to
        /// the process it targets and not only to the pipe name.
        /// </summary>
        private static ControlClient For(int pid, int responseMs) {
            return new ControlClient(ControlPipe.ForPid(pid), responseMs) {
                ExpectedServerPid = pid
            };
        }
        public ControlResponse Status(int pid) {
            return For(pid, StatusResponseMs).Status(ConnectMs);
        }
        public ControlResponse Exec(int pid, string command) {
            return For(pid, ResponseMs).Exec(command, ConnectMs);
        }
        public ControlResponse Eval(int pid, string expression) {
            return For(pid, ResponseMs).Eval(expression, ConnectMs);
        }
        public ControlResponse MoveTo(int pid, float x, float y, float z) {
            return For(pid, ResponseMs).MoveTo(x, y, z, ConnectMs);
        }
        public ControlResponse MoveStop(int pid) {
            return For(pid, ResponseMs).StopMoveTo(ConnectMs);
        }
        public ControlResponse Press(int pid, string key, string mode) {
            bool allowed;
            // Only "tap", "hold" and "release" are sent. Any other mode, including null, fails
            // without connecting.
            if (mode == "tap" || mode == "hold" || mode == "release") {
                allowed = true;
            } else {
                allowed = false;
            }
            if (!allowed) {
                return ControlResponse.Fail("press mode not allowed");
            }
            return For(pid, ResponseMs).Send(new ControlRequest("PRESS", new[] {
                key,
                mode
            }), ConnectMs);
        }
        public ControlResponse InputStatus(int pid) {
            return For(pid, StatusResponseMs).Send(new ControlRequest("MB3", new[] {
                "status"
            }), ConnectMs);
        }
        public ControlResponse UiJs(int pid, string window, string script, int timeoutMs) {
            // The reply wait is the script timeout plus StatusResponseMs, so 5000 becomes 15000 ms
            // and the client waits longer than the script may run. The timeout is formatted with
            // the invariant culture, so the receiver gets plain digits.
            return For(pid, timeoutMs + StatusResponseMs).Send(new ControlRequest("UIJS", new[] {
                window,
                script,
                timeoutMs.ToString(System.Globalization.CultureInfo.InvariantCulture)
            }), ConnectMs);
        }
        public ControlResponse Mouse(int pid, string sub, params string[] args) {
            // Only sub is checked against the allow-list. Args are appended after it as given.
            if (!MouseSubs.Contains<string>(sub)) {
                return ControlResponse.Fail("mouse op not allowed");
            }
            return For(pid, ResponseMs).Send(new ControlRequest("QAMOUSE", new[] {
                sub
            }.Concat<string>(args).ToArray<string>()), ConnectMs);
        }
        public PipeControlTransport() {
        }
    }

    public static class StatusParser {
        /// <summary>
        /// Positional names for replies that have no schema field: field k is stored under
        /// Legacy[k].
        /// </summary>
        public static readonly string[] Legacy = new[] {
            "name",
            "zone",
            "health",
            "maxHealth",
            "power",
            "maxPower",
            "level",
            "actors",
            "fibers",
            "pulseMs",
            "frameToken",
            "pollSkips",
            "maxCbMs",
            "maxProgMs",
            "drawText0",
            "drawText1",
            "drawText2",
            "enrichMs",
            "enrichBrk",
            "actBrk",
            "lastWinMs",
            "winWalks",
            "winCacheHits",
            "preMe",
            "asstIn",
            "acq",
            "bodyBrk",
            "combatExtra",
            "guardBrk",
            "uiWalkBrk",
            "firstTick"
        };
        /// <summary>
        /// Changes the given dictionary in place and returns that same instance. Masking happens
        /// only when "vitals" is exactly "unknown" (case-sensitive). Keys that are absent are not
        /// added.
        /// </summary>
        public static Dictionary<string, string> MaskUnknownVitals(Dictionary<string, string> status) {
            string vitals;
            if (status.TryGetValue("vitals", out vitals) && string.Equals(vitals, "unknown", StringComparison.Ordinal)) {
                foreach (string key in new string[] {
                            "health",
                            "maxHealth",
                            "power",
                            "maxPower"
                        }) {
                    if (status.ContainsKey(key)) {
                        status[key] = "...";
                    }
                }
            }
            return status;
        }
        public static Dictionary<string, string> Parse(IReadOnlyList<string> fields) {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            int schemaAt = -1;
            // Finds the first field of the form schema=<digits>, such as "schema=3". Neither
            // "schema=" nor "schema=3b" qualifies, and a null field is treated as empty.
            for (int i = 0; i < fields.Count; i++) {
                string field = fields[i] ?? "";
                if (field.StartsWith("schema=", StringComparison.Ordinal) && field.Length > 7 && field.Substring(7).All(char.IsAsciiDigit)) {
                    schemaAt = i;
                    break;
                }
            }
            if (schemaAt >= 0) {
                // Reads pairs from the schema field onward, so the "schema" key itself is kept and
                // any earlier fields are ignored. Each field splits at its first '=': "a=b=c"
                // gives key "a" and value "b=c". A field with no '=' or with '=' first is skipped,
                // and a later duplicate key overwrites an earlier one.
                for (int j = schemaAt; j < fields.Count; j++) {
                    string pair = fields[j] ?? "";
                    int eq = pair.IndexOf('=');
                    if (eq > 0) {
                        result[pair.Substring(0, eq)] = pair.Substring(eq + 1);
                    }
                }
            } else {
                // Pairs names and fields up to the shorter of the two lengths. Extra fields are
                // dropped, missing ones are absent, and null values become "".
                for (int k = 0; k < Legacy.Length && k < fields.Count; k++) {
                    result[Legacy[k]] = fields[k] ?? "";
                }
            }
            return result;
        }
    }

    public static class ExecGuard {
        /// <summary>
        /// Compared against words after Norm, so "/QUIT" or "'camp'" still match.
        /// </summary>
        public static readonly IReadOnlyCollection<string> DeniedWords = new[] {
            "login",
            "login2",
            "quit",
            "exit",
            "camp"
        };
        /// <summary>
        /// Matches a ':' followed by an identifier when ':' comes after a word character, ']' or
        /// ')'. For example "obj:Quit()" or "t[1]:Camp" captures "Quit" or "Camp", which is then
        /// lowercased for the lookup.
        /// </summary>
        private static readonly Regex MethodCall = new Regex("[\\w\\]\\)]:([A-Za-z_]\\w*)", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        private static readonly IReadOnlyCollection<string> DeniedMethods = new[] {
            "camp",
            "camptodesktop",
            "exitclient",
            "login",
            "login2",
            "logout",
            "quit",
            "exit"
        };
        /// <summary>
        /// Words that forward the rest of the statement; AnyDenied checks every following word.
        /// </summary>
        private static readonly IReadOnlyCollection<string> Relays = new[] {
            "relay",
            "huanrelay",
            "all",
            "others",
            "uplink"
        };
        /// <summary>
        /// Words that wrap a command; the word after them is checked again as a command start.
        /// </summary>
        private static readonly IReadOnlyCollection<string> Unwrap = new[] {
            "eq2execute",
            "eq2ex"
        };
        /// <summary>
        /// Refused only when the next word is "camp" or "login".
        /// </summary>
        private static readonly IReadOnlyCollection<string> Lifecycle = new[] {
            "bradetro",
            "huanx",
            "huansession"
        };
        /// <summary>
        /// Words that save text for later use; any denied word after them refuses the statement.
        /// </summary>
        private static readonly IReadOnlyCollection<string> Stores = new[] {
            "bind",
            "initcommands",
            "huanlifecycle"
        };
        /// <summary>
        /// Nesting deeper than this is refused rather than followed.
        /// </summary>
        private const int MaxDepth = 16;
        public static string Check(string command) {
            string trimmed = (command ?? "").Trim();
            if (trimmed.Length == 0) {
                return "command is required";
            }
            // Statements are separated by ';', CR or LF, and each is checked on its own. The first
            // statement that is refused ends the check with the message.
            foreach (string statement in trimmed.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
                List<string> words = statement.Split(new[] {
                                ' ',
                                '\t'
                            }, StringSplitOptions.RemoveEmptyEntries).Select<string, string>(Norm).ToList<string>();
                // The word check starts at the first word. The method-call check runs on the raw
                // statement text, because Norm-split words would not expose "x:Quit".
                if (words.Count != 0 && (IsDenied(words, 0, 0) || CallsDeniedMethod(statement))) {
                    return "refused: exec never sends login, quit, exit or camp as a command (no login or close through this server)";
                }
            }
            return null;
        }
        /// <summary>
        /// Walks a chain of wrapper words from index at. Words that Norm emptied, such as a lone
        /// "/", are skipped. For example, "eq2ex relay quit" unwraps at depth 1, reaches "relay",
        /// and AnyDenied then finds "quit".
        /// </summary>
        private static bool IsDenied(List<string> w, int at, int depth) {
            if (depth > MaxDepth) {
                return true;
            }
            while (at < w.Count && w[at].Length == 0) {
                at++;
            }
            if (at >= w.Count) {
                return false;
            }
            string word = w[at];
            if (DeniedWords.Contains<string>(word)) {
                return true;
            }
            string next = ((at + 1 < w.Count) ? w[at + 1] : "");
            if (Relays.Contains<string>(word)) {
                return AnyDenied(w, at + 1);
            }
            if (Unwrap.Contains<string>(word)) {
                return IsDenied(w, at + 1, depth + 1);
            }
            // Both the next word and the one after it are checked as command starts, so
            // "timedcommand 5 quit" is refused through the second.
            if (word == "timedcommand") {
                return IsDenied(w, at + 1, depth + 1) || IsDenied(w, at + 2, depth + 1);
            }
            // Only the "!c" and "!ci" forms are searched, and only from the word after them.
            if (word == "oc") {
                return (next == "!c" || next == "!ci") && AnyDenied(w, at + 2);
            }
            if (Lifecycle.Contains<string>(word)) {
                return next == "camp" || next == "login";
            }
            return Stores.Contains<string>(word) && AnyDenied(w, at + 1);
        }
        /// <summary>
        /// Leading dashes are stripped and both word lists are checked, so "-quit" and "logout"
        /// each refuse.
        /// </summary>
        private static bool AnyDenied(List<string> w, int from) {
            for (int i = from; i < w.Count; i++) {
                string word = w[i].TrimStart(new[] { '-' });
                if (DeniedWords.Contains<string>(word) || DeniedMethods.Contains<string>(word)) {
                    return true;
                }
            }
            return false;
        }
        private static bool CallsDeniedMethod(string stmt) {
            foreach (Match match in MethodCall.Matches(stmt)) {
                if (DeniedMethods.Contains<string>(match.Groups[1].Value.ToLowerInvariant())) {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Strips quotes, slashes and backslashes from both ends and lowercases with the invariant
        /// culture: "\"/Camp\"" becomes "camp". An input made only of these characters becomes "".
        /// </summary>
        private static string Norm(string raw) {
            return raw.Trim(new[] {
                        '"',
                        '\'',
                        '/',
                        '\\'
                    }).ToLowerInvariant();
        }
    }
}
