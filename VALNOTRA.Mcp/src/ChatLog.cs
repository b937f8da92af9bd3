namespace VALNOTRA.Mcp;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

/// <summary>
/// The EQ2 client's chat log: <c>logs/&lt;server&gt;/eq2log_&lt;character&gt;.txt</c> next to the
/// executable.
/// </summary>
public static class ChatLog
{
    /// <summary>Resolves the marked client's chat-log file under its install folder. Fails
    /// explicitly when the character is unknown or logging was never switched on with /log.</summary>
    public static string PathFor(MarkedClient c, IWindowFacts facts)
    {
        // An empty character name means the client is not in world yet, so the process is not
        // queried at all.
        if (c.Character.Length == 0)
        {
            throw new ToolError("client is not in world yet (no character in its marker)");
        }

        var image = facts.ImagePath(c.Pid);
        if (string.IsNullOrEmpty(image))
        {
            throw new ToolError("could not resolve the client's install folder");
        }

        var root = Path.Combine(Path.GetDirectoryName(image)!, "logs");
        var file = "eq2log_" + c.Character + ".txt";
        // The marker's server folder is tried first. The scan below runs only when that folder is
        // unnamed or has no file for this character.
        if (c.Server.Length > 0)
        {
            var direct = Path.Combine(root, c.Server, file);
            if (File.Exists(direct))
            {
                return direct;
            }
        }

        // Otherwise the newest file of that name under any server folder.
        var newest = Directory.Exists(root)
            ? Directory.GetDirectories(root)
                .Select(d => Path.Combine(d, file))
                .Where(File.Exists)
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault()
            : null;
        // This is reached when there is no logs folder or no server folder holds the file.
        return newest ?? throw new ToolError("no EQ2 chat log for this character: turn on in-game logging with /log");
    }

    /// <summary>Matches the "(clock)[ date]" stamp opening a chat-log line.</summary>
    private static readonly Regex Header = new(@"^\((\d+)\)\[[^\]]*\]\s?(.*)$", RegexOptions.Compiled, TimeSpan.FromSeconds(1));

    /// <summary>Flattens the client's <c>\a type:params\/a</c> markup (links, URLs) to its
    /// params.</summary>
    private static readonly Regex Markup = new(@"\\a[^:]*:([^\\]*?)\\/a", RegexOptions.Compiled, TimeSpan.FromSeconds(1));

    /// <summary>Splits the clock stamp off a raw log line (<see cref="ChatLine.Time" />) and
    /// flattens the markup in the message.</summary>
    public static ChatLine Parse(string raw)
    {
        var m = Header.Match(raw);
        var time = 0L;
        // A line without the stamp keeps clock 0 and its whole raw text.
        var text = raw;
        if (m.Success)
        {
            // A stamp too long for a long fails to parse, and out leaves time at 0.
            long.TryParse(m.Groups[1].Value, out time);
            text = m.Groups[2].Value;
        }

        // For "(123)[x] hi \aPC:Bob\/a" the result is Time 123 and Text "hi Bob". Markup without a
        // closing \/a stays as written.
        return new ChatLine(time, Markup.Replace(text, "$1"));
    }
}

/// <summary>
/// Waits that read the client's chat log.
/// </summary>
public static class LineWait
{
    /// <summary>
    /// One probe for a fresh matching line: the new lines from the source, turned into display
    /// text, are tested against the regex; the first match (cut to 500 chars) is returned, or null.
    /// </summary>
    public static Func<string?> Probe(ILineSource src, Regex rx, Func<string, string> text)
    {
        return () =>
        {
            // ReadNew moves the cursor, so each line is tested once across probes. Lines after a
            // match in the same batch are consumed unseen.
            foreach (var line in src.ReadNew())
            {
                var display = text(line);
                try
                {
                    if (rx.IsMatch(display))
                    {
                        return display.Length > 500 ? display[..500] : display;
                    }
                }
                catch (RegexMatchTimeoutException)
                {
                    // A hung backtracker must not stall the call: the line is skipped.
                }
            }

            return null;
        };
    }

    /// <summary>The timeout detail; names what the line source watched when there is one.</summary>
    public static string TimeoutText(ILineSource? src)
    {
        if (src != null)
        {
            return "timeout (" + src.Describe() + ", none matched)";
        }

        return "timeout";
    }
}

/// <summary>
/// Follows the client's log file: <see cref="ReadNew"/> returns the complete lines appended since
/// the last call. The cursor starts at the current file length, so earlier lines are skipped.
/// </summary>
public sealed class FileFollower : ILineSource
{
    private readonly string _path;

    private long _pos;

    private string _partial = "";

    /// <summary>The followed file path (for the call-end detail).</summary>
    public string Path => _path;

    /// <summary>Complete lines returned by <see cref="ReadNew"/> over the follower's life.</summary>
    public int LinesSeen { get; private set; }

    /// <summary>The newest complete line observed (for the call-end detail).</summary>
    public string LastLine { get; private set; } = "";

    /// <summary>Byte offset the cursor started at (for the call-end detail).</summary>
    public long StartOffset { get; }

    /// <summary>Characters of a trailing line still awaiting its newline.</summary>
    public int UnterminatedChars => _partial.Length;

    /// <inheritdoc />
    public string Describe()
    {
        return "watched " + _path + " from offset " + StartOffset + ", " + LinesSeen + " new lines read"
            + (LastLine.Length > 0 ? ", last: \"" + (LastLine.Length > 120 ? LastLine[..120] : LastLine) + "\"" : "")
            + (_partial.Length > 0 ? ", " + _partial.Length + " chars unterminated" : "");
    }

    /// <param name="path">The client's chat log (<see cref="ChatLog.PathFor"/>).</param>
    public FileFollower(string path)
    {
        _path = path;
        // A missing file starts the cursor at 0, so a log created later is read from its
        // beginning.
        _pos = File.Exists(path) ? new FileInfo(path).Length : 0;
        StartOffset = _pos;
    }

    /// <summary>Complete lines appended since the last call; a file shorter than the cursor
    /// resets the cursor; the trailing partial chunk is held for the next call.</summary>
    public IReadOnlyList<string> ReadNew()
    {
        if (!File.Exists(_path))
        {
            return Array.Empty<string>();
        }

        // Sharing write and delete lets the client keep appending to, or replace, the file while
        // it is read.
        using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // A file shorter than the cursor was truncated or replaced, so reading restarts at its
        // beginning.
        if (fs.Length < _pos)
        {
            _pos = 0;
        }

        if (fs.Length == _pos)
        {
            return Array.Empty<string>();
        }

        fs.Seek(_pos, SeekOrigin.Begin);
        // At most 4 MiB is read per call. For example, 10 MiB appended takes three calls to drain.
        var buffer = new byte[Math.Min(fs.Length - _pos, 4 * 1024 * 1024)];
        var n = fs.Read(buffer);
        _pos += n;

        var chunk = _partial + System.Text.Encoding.UTF8.GetString(buffer, 0, n);
        var parts = chunk.Split('\n');
        // The last piece has no newline yet. For "a\nb\nc" the lines are a and b, and "c" waits. A
        // chunk ending in '\n' holds "".
        _partial = parts[^1];

        // Trimming '\r' handles CRLF endings. Blank lines are dropped and not counted in
        // LinesSeen.
        var lines = parts[..^1].Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).ToList();
        LinesSeen += lines.Count;
        if (lines.Count > 0)
        {
            LastLine = lines[^1];
        }

        return lines;
    }
}
