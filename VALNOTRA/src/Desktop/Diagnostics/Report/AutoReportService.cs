/*
 * Runs a background loop that periodically scans a crash directory for crash-*.json records and
 * uploads the qualifying ones as diagnostics bundles through HttpReportSender. Each scan walks the
 * files in name order and consults SentLedger to skip files already handled, fingerprints already
 * sent today and fingerprints that have failed three times today. A file is marked handled once it
 * is sent or once it can never qualify. A send builds a temporary zip with
 * DiagnosticsBundleBuilder, adds metadata fields, uploads it and records the success or failure in
 * the ledger. Scans never overlap: a scan that finds another one running returns at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using VALNOTRA.Desktop.Diagnostics.Bundle;
using VALNOTRA.Desktop.Diagnostics.Usage;
using VALNOTRA.Bradetro.Diagnostics;

namespace VALNOTRA.Desktop.Diagnostics.Report;

/// <summary>Automatic reports: scans crash-*.json records, skips old, handled and
/// payload-caught ones, sends at most once per fingerprint a day and gives up
/// after three failed tries a day.</summary>
public sealed class AutoReportService : IDisposable
{
    /// <summary>
    /// Once the ledger counts this many failures for a fingerprint today, that fingerprint's
    /// records are skipped without being marked handled.
    /// </summary>
    public const int MaxFailedTriesPerDay = 3;
    /// <summary>
    /// Maximum record age; older records are marked handled and are not sent.
    /// </summary>
    private static readonly TimeSpan Fresh = TimeSpan.FromHours(24);
    /// <summary>
    /// A field name must start with a letter or underscore and be 1 to 96 characters of letters,
    /// digits, underscores or dots.
    /// </summary>
    private static readonly Regex FieldRx = new("^[A-Za-z_][A-Za-z0-9_.]{0,95}$");
    /// <summary>
    /// A hex value is 0x followed by one to eight hex digits, e.g. 0x1F.
    /// </summary>
    private static readonly Regex HexRx = new("^0x[0-9A-Fa-f]{1,8}$");

    private readonly Func<bool> _enabled;
    private readonly Func<string> _crashDir;
    private readonly Func<BundleEnvironment> _env;
    private readonly HttpReportSender _sender;
    private readonly SentLedger _ledger;
    private readonly Func<DateTime> _now;
    private readonly Action<string> _note;
    private CancellationTokenSource _cts;
    /// <summary>
    /// Admits one scan at a time; ScanOnceAsync waits on it with a zero timeout, so an overlapping
    /// call returns 0 instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);
    private readonly string _tempDir;

    public AutoReportService(Func<bool> enabled, Func<string> crashDir, Func<BundleEnvironment> env,
                             HttpReportSender sender, SentLedger ledger,
                             Func<DateTime> now = null, Action<string> note = null, string tempDir = null)
    {
        _enabled = enabled; _crashDir = crashDir; _env = env; _sender = sender; _ledger = ledger;
        // The clock and the note sink can be injected; the default clock is UTC.
        _now = now ?? (() => DateTime.UtcNow); _note = note;
        _tempDir = tempDir ?? Path.Combine(Path.GetTempPath(), "GarteTro-report");
    }

    public void Start(TimeSpan firstDelay, TimeSpan interval)
    {
        // A second Start is ignored. Dispose cancels but keeps the source, so Start after Dispose
        // does not restart the loop.
        if (_cts != null) return;
        var cts = _cts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            // Cancellation ends the loop quietly; any other exception stops it for good and is
            // only reported through the note sink.
            try
            {
                // The first scan runs after firstDelay; each later scan starts interval after the
                // previous one finishes, so scans never stack up.
                await Task.Delay(firstDelay, cts.Token).ConfigureAwait(false);
                while (!cts.IsCancellationRequested) { await ScanOnceAsync(cts.Token).ConfigureAwait(false); await Task.Delay(interval, cts.Token).ConfigureAwait(false); }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex) { Note("auto report loop stopped: " + ex.Message); }
        });
    }

    /// <summary>
    /// Cancels the loop; exceptions from cancelling are swallowed so disposal cannot fail.
    /// </summary>
    public void Dispose() { try { _cts?.Cancel(); } catch { } }
    /// <summary>
    /// Swallows failures of the note callback so logging can never break a scan or a send.
    /// </summary>
    private void Note(string m) { try { _note?.Invoke(m); } catch { } }

    /// <summary>Goes through the crash records once and sends those that qualify.
    /// Returns the number sent.</summary>
    public async Task<int> ScanOnceAsync(CancellationToken ct)
    {
        // The enabled check runs here and again before each file, so turning the feature off stops
        // a scan between files.
        if (!_enabled()) return 0;
        if (!await _one.WaitAsync(0, ct).ConfigureAwait(false)) return 0;
        var sent = 0;
        try
        {
            var dir = _crashDir();
            // This return still passes through finally, which releases the semaphore.
            if (!Directory.Exists(dir)) return 0;
            // Case-insensitive name order gives the same processing order on every scan.
            var files = Directory.GetFiles(dir, "crash-*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var file in files)
            {
                if (ct.IsCancellationRequested || !_enabled()) break;
                var name = Path.GetFileName(file);
                if (_ledger.IsHandled(name)) continue;
                YsCrashRecord rec;
                // A file that cannot be read or parsed is marked handled so it is not retried on
                // every scan.
                try { rec = YsCrashStore.Deserialize(File.ReadAllText(file)); }
                catch { _ledger.MarkHandled(name); continue; }
                if (rec == null || string.IsNullOrEmpty(rec.Fingerprint)) { _ledger.MarkHandled(name); continue; }
                var now = _now();
                // When TimeUtc does not parse, the file's last write time is used as the record
                // time. Example: a record 25 hours old has an age above Fresh, so it is marked
                // handled.
                if (!DateTime.TryParse(rec.TimeUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var recTime))
                    recTime = File.GetLastWriteTimeUtc(file);
                if (now - recTime.ToUniversalTime() > Fresh)
                {
                    _ledger.MarkHandled(name); continue;
                }
                // Payload-caught records and fingerprints already sent today are marked handled. A
                // fingerprint at the failure limit is only skipped, so its file stays eligible
                // while it is still fresh.
                if (rec.Kind == "payload-caught") { _ledger.MarkHandled(name); continue; }
                if (_ledger.SentToday(rec.Fingerprint, now)) { _ledger.MarkHandled(name); continue; }
                if (_ledger.FailedToday(rec.Fingerprint, now) >= MaxFailedTriesPerDay) continue;
                var recUtc = recTime.ToUniversalTime();
                var ok = await SendOneAsync(rec, recUtc, ct).ConfigureAwait(false);
                // Only a successful send marks the file handled; a failed one is tried again on
                // later scans until the failure limit or the age limit stops it.
                if (ok) { sent++; _ledger.MarkHandled(name); }
            }
            return sent;
        }
        catch (OperationCanceledException) { return sent; }
        catch (Exception ex) { Note("auto report scan failed: " + ex.Message); return sent; }
        finally { _one.Release(); }
    }

    /// <summary>
    /// Builds the health sub-object. The 'health:' prefix (7 characters) is stripped from
    /// ExceptionType to give id and from Source to give side, and side is empty when Source lacks
    /// the prefix. Result is 'healed' only for kind health-healed, otherwise 'failed'.
    /// </summary>
    internal Dictionary<string, object> HealthFields(YsCrashRecord rec)
    {
        var id = rec.ExceptionType.StartsWith("health:", StringComparison.Ordinal) ? rec.ExceptionType.Substring(7) : rec.ExceptionType;
        var src = rec.Source ?? "";
        var side = src.StartsWith("health:", StringComparison.Ordinal) ? src.Substring(7) : "";
        var h = new Dictionary<string, object>
        {
            ["id"] = id, ["side"] = side,
            ["detail"] = _sender.Clean(rec.Message, 300),
        };
        h["result"] = rec.Kind == "health-healed" ? "healed" : "failed";
        var healed = HealedValues(rec);
        // The healed list is left out entirely when no entry passes the filter.
        if (healed.Count > 0) h["healed"] = healed;
        return h;
    }

    /// <summary>Healed values with a plain field name and hex old/new values, at most 20.</summary>
    internal static List<Dictionary<string, string>> HealedValues(YsCrashRecord rec) =>
        (rec.Healed ?? System.Array.Empty<YsHealedValue>())
            .Where(h => h != null && FieldRx.IsMatch(h.Field ?? "") && HexRx.IsMatch(h.Old ?? "")
                        && (h.New == "" || HexRx.IsMatch(h.New ?? "")))
            .Take(20)
            .Select(h => new Dictionary<string, string> { ["field"] = h.Field, ["old"] = h.Old, ["new"] = h.New })
            .ToList();

    /// <summary>
    /// Sets the bundle's log window to the record's age in minutes plus 30, clamped to 60..1500. A
    /// record 10 minutes old gives 40, raised to 60; one 5 hours old gives 330; one 24 hours old
    /// gives 1470.
    /// </summary>
    private int WindowMinutes(DateTime recordUtc)
        => (int)Math.Clamp((_now() - recordUtc).TotalMinutes + 30, 60, 1500);

    private async Task<bool> SendOneAsync(YsCrashRecord rec, DateTime recordUtc, CancellationToken ct)
    {
        // Each send gets a unique zip name in the temp directory; the finally block deletes the
        // file whether the upload succeeds, fails or is cancelled.
        var zip = Path.Combine(_tempDir, "auto-" + Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            var env = _env();
            var usageSent = "";
            // Building and saving the bundle run on the thread pool; usageSent captures the
            // scrubbed usage text that was actually included, for the ledger entry.
            await Task.Run(() =>
            {
                var builder = new DiagnosticsBundleBuilder(env);
                var model = builder.Prepare(new BundleOptions
                {
                    LastMinutes = WindowMinutes(recordUtc),
                    IncludeDumps = false, IncludeUsage = true, Description = "",
                });
                usageSent = model.Items.FirstOrDefault(i => i.Kind == BundleItemKind.Usage && i.Included)?.ScrubbedText ?? "";
                model.SaveTo(zip);
            }, ct).ConfigureAwait(false);
            var isHealth = rec.Kind is "health-failed" or "health-healed";

            // A crash title appends ' in ' and the first stack frame to the exception type, while
            // a health title is the check id as recorded. Either title is scrubbed and cut to 100
            // characters.
            var title = isHealth ? rec.ExceptionType
                : rec.ExceptionType + (rec.Frames is { Length: > 0 } ? " in " + rec.Frames[0] : "");
            var fields = new Dictionary<string, object>
            {
                ["kind"] = isHealth ? "health" : "crash",
                ["fingerprint"] = rec.Fingerprint,
                ["title"] = _sender.Clean(title, 100),
            };
            if (isHealth) fields["health"] = HealthFields(rec);
            if (isHealth && !string.IsNullOrEmpty(rec.GameBuild)) fields["gameBuild"] = rec.GameBuild;
            // appBuild is sent only for records that ReportBuild identifies as desktop-written;
            // UploadAsync then compares it with the running build.
            if (ReportBuild.IsDesktopWritten(rec) && !string.IsNullOrWhiteSpace(rec.Version))
                fields["appBuild"] = rec.Version;

            var outcome = await _sender.UploadAsync(zip, fields, ct).ConfigureAwait(false);
            if (outcome.Ok)
            {
                _ledger.Add(new SentEntry { TimeUtc = _now().ToString("o", CultureInfo.InvariantCulture), Kind = isHealth ? "health" : "crash", Code = outcome.Code ?? "", Fingerprint = rec.Fingerprint, Auto = true, Usage = usageSent });
                Note("auto report sent: " + rec.Fingerprint + " code " + outcome.Code);
                return true;
            }
            // A rejected upload bumps the 'report' error counter and records a failure for the
            // fingerprint, which the scan's limit check counts.
            VALNOTRA.Desktop.Diagnostics.Usage.UsageCounterStore.Default.Error("report");
            _ledger.NoteFailure(rec.Fingerprint, _now());
            Note("auto report not sent (" + outcome.ErrorKey + " " + outcome.Detail + "): " + rec.Fingerprint);
            return false;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Exceptions other than cancellation also count as a failed try. Cancellation is
            // rethrown without recording a failure, so the scan ends and returns its count.
            _ledger.NoteFailure(rec.Fingerprint, _now());
            Note("auto report failed: " + ex.GetType().Name + " " + ex.Message);
            return false;
        }
        finally { try { File.Delete(zip); } catch { } }
    }
}
