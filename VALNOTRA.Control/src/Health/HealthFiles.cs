using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace VALNOTRA.Control.Health
{
    /// <summary>
    /// On-disk layout for the health reports. The desktop reads these files,
    /// so this layout is kept in one place.
    /// </summary>
    public static class HealthFiles
    {
        public const string Prefix = "health.";
        public const string Suffix = ".json";

        /// <summary>
        /// Invariant digits keep the name parseable by TryGetPid, e.g. pid 4120 gives
        /// health.4120.json.
        /// </summary>
        public static string FileNameFor(int pid)
            => Prefix + pid.ToString(CultureInfo.InvariantCulture) + Suffix;

        /// <summary>Extracts the pid from <c>health.&lt;pid&gt;.json</c>; false for anything else.</summary>
        public static bool TryGetPid(string fileName, out int pid)
        {
            pid = 0;
            if (fileName == null
                || !fileName.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)
                || !fileName.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase))
                return false;
            var middle = fileName.Substring(Prefix.Length, fileName.Length - Prefix.Length - Suffix.Length);
            // Digits only, so health.-5.json or health.tmp.json is rejected. A number past
            // int.MaxValue fails TryParse.
            return middle.Length > 0 && middle.All(char.IsDigit) && int.TryParse(middle, out pid);
        }

        /// <summary>Overwrite this pid's report (temp + move). False on any failure — the report is an aid, never fatal.</summary>
        public static bool TryWrite(string dir, HealthReport report)
        {
            try
            {
                // An empty dir is a failed write, not the current directory.
                if (string.IsNullOrEmpty(dir)) return false;
                Directory.CreateDirectory(dir);

                var path = Path.Combine(dir, FileNameFor(report.Pid));
                // The temp name ends in .tmp, so TryGetPid and ReadAll never take a half-written
                // file.
                var temp = path + ".tmp";
                File.WriteAllText(temp, report.ToJson(), new System.Text.UTF8Encoding(false));
                // File.Move on .NET Standard 2.0 won't replace an existing file, so the old report
                // goes first. A reader can briefly find no file.
                if (File.Exists(path)) File.Delete(path);
                File.Move(temp, path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>One process's report; null when absent or unparseable.</summary>
        public static HealthReport TryReadPid(string dir, int pid)
        {
            try
            {
                var path = Path.Combine(dir ?? "", FileNameFor(pid));
                // A missing file, a parse failure and an IO error all give null.
                return File.Exists(path) && HealthReport.TryParse(ReadShared(path), out var r) ? r : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Every parseable report, with its path and file time, in stable pid
        /// order. Unparseable or unreadable files are skipped.
        /// </summary>
        public static List<(HealthReport Report, string Path, DateTime WriteUtc)> ReadAll(string dir)
        {
            var result = new List<(HealthReport Report, string Path, DateTime WriteUtc)>();
            try
            {
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return result;
                foreach (var file in Directory.GetFiles(dir, "health.*.json"))
                {
                    if (!TryGetPid(Path.GetFileName(file), out var pid)) continue;
                    try
                    {
                        var json = ReadShared(file);
                        if (!HealthReport.TryParse(json, out var r)) continue;
                        // The pid comes from the file name, overriding whatever the JSON holds.
                        r.Pid = pid;
                        // The file's last write time, which can differ from the report's
                        // GeneratedUtc.
                        result.Add((r, file, File.GetLastWriteTimeUtc(file)));
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            // This also runs after a failure partway through, so whatever was read still comes
            // back in pid order.
            return result.OrderBy(t => t.Report.Pid).ToList();
        }

        /// <summary>
        /// Shared read: the writer may still hold its handle open.
        /// </summary>
        private static string ReadShared(string path)
        {
            // Sharing ReadWrite and Delete lets the read go ahead while a writer holds the file,
            // or while it is replaced.
            using (var fs = new FileStream(
                path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (var sr = new StreamReader(fs, new System.Text.UTF8Encoding(false), true))
                return sr.ReadToEnd();
        }
    }
}
