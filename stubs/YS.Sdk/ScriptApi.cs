// Stand-in for the script runtime's API object (commands and events) that the game-side SDK
// gives the payload and its extension host.
using System.Collections.Concurrent;
using VALNOTRA.API.Commands;
using VALNOTRA.API.Events;

namespace VALNOTRA.API
{
    public sealed class ScriptApi
    {
        public ScriptCommands Commands { get; } = new();
        public ScriptEvents Events { get; } = new();
    }
}

namespace VALNOTRA.API.Commands
{
    /// <summary>The command table: a line's first word names the command, and the handler gets
    /// the words with the verb at index 0.</summary>
    public sealed class ScriptCommands
    {
        private readonly ConcurrentDictionary<string, Func<string[], int>> _byName = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>False when the name is already taken; the first handler stays.</summary>
        public bool AddCommand(string name, Func<string[], int> handler) =>
            !string.IsNullOrWhiteSpace(name) && handler != null && _byName.TryAdd(name.Trim(), handler);

        /// <summary>A handler with no result of its own: it answers 0.</summary>
        public bool AddCommand(string name, CommandTarget target) =>
            target != null && AddCommand(name, args => { target.Run(args); return 0; });

        /// <summary>The handler's result, or -1 when no command of that name exists.</summary>
        public int ExecuteCommand(string line)
        {
            var words = Split(line);
            // A leading '/' is the game console's slash form: "/ys" runs "ys".
            if (words.Length == 0 || !_byName.TryGetValue(words[0].TrimStart('/'), out var handler)) return -1;
            return handler(words);
        }

        // Words split on blanks; double quotes group a word with blanks in it.
        private static string[] Split(string line)
        {
            var words = new List<string>();
            var cur = new System.Text.StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in (line ?? "").Trim())
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (any) { words.Add(cur.ToString()); cur.Clear(); any = false; }
                    continue;
                }
                cur.Append(c); any = true;
            }
            if (any) words.Add(cur.ToString());
            return words.ToArray();
        }
    }
}

namespace VALNOTRA.API.Events
{
    /// <summary>The script event table: named events and the targets attached to them.</summary>
    public sealed class ScriptEvents
    {
        private readonly ConcurrentDictionary<string, List<Action<string, string[]>>> _targets = new(StringComparer.OrdinalIgnoreCase);

        public void RegisterEvent(string name) => _targets.TryAdd(name, new List<Action<string, string[]>>());

        /// <summary>False when the event was never registered.</summary>
        public bool AttachEventTarget(string name, Action<string, string[]> target)
        {
            if (!_targets.TryGetValue(name, out var list)) return false;
            lock (list) list.Add(target);
            return true;
        }

        public void Raise(string name, params string[] args)
        {
            if (!_targets.TryGetValue(name, out var list)) return;
            Action<string, string[]>[] targets;
            lock (list) targets = list.ToArray();
            foreach (var t in targets) t(name, args);
        }
    }
}
