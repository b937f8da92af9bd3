/*
 * Uploads a report zip plus a JSON metadata part as a multipart POST to the /v1/report path of the
 * resolved endpoint. UploadAsync merges the caller's fields with build, language, install and
 * hardware values from the report context, and turns the HTTP answer into an UploadOutcome with an
 * error key. The manual SendAsync path scrubs the user's description, derives a title from it and
 * uploads; on success it counts the send and adds a ledger entry. AutoReportService calls
 * UploadAsync and Clean directly, and text leaving the app passes through BundleScrubber via
 * Clean.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VALNOTRA.Desktop.Diagnostics.Usage;
using VALNOTRA.Desktop.Diagnostics.Bundle;

namespace VALNOTRA.Desktop.Diagnostics.Report;

/// <summary>Sends report bundles to the report endpoint as multipart form data.
/// Only a successful answer carrying a report code counts as sent.</summary>
public sealed class HttpReportSender : IReportSender
{
    private readonly HttpClient _http;
    private readonly Func<string> _baseUrl;
    private readonly Func<ReportContext> _context;
    private readonly Func<ScrubOptions> _scrub;
    private readonly SentLedger _ledger;
    private readonly Func<DateTime> _now;

    public HttpReportSender(HttpClient http, Func<string> baseUrl, Func<ReportContext> context,
                            Func<ScrubOptions> scrub, SentLedger ledger, Func<DateTime> now = null)
    { _http = http; _baseUrl = baseUrl; _context = context; _scrub = scrub; _ledger = ledger; _now = now ?? (() => DateTime.UtcNow); }

    public bool CanSend => true;

    public Task<ReportSendResult> SendAsync(string zipPath, string description, CancellationToken ct)
        => SendAsync(zipPath, description, false, ct);

    public async Task<ReportSendResult> SendAsync(string zipPath, string description, bool includeCharacterNames, CancellationToken ct)
    {
        // The note is scrubbed and cut to 2000 characters first, so the title comes from the
        // scrubbed text: its first non-blank line, trimmed and cut to 100 characters.
        var note = Clean(description, 2000, includeCharacterNames);
        var title = note.Split('\n', '\r').FirstOrDefault(l => l.Trim().Length > 0)?.Trim() ?? "";
        var r = await UploadAsync(zipPath, new Dictionary<string, object>
        {
            ["kind"] = "manual",
            ["note"] = note,
            ["title"] = title.Length > 100 ? title[..100] : title,
        }, ct);
        if (r.Ok)
        {
            // Manual entries carry no fingerprint or usage text, unlike automatic ones.
            VALNOTRA.Desktop.Diagnostics.Usage.UsageCounterStore.Default.Count("report.sent", 1);
            _ledger.Add(new SentEntry
            {
                TimeUtc = _now().ToString("o", System.Globalization.CultureInfo.InvariantCulture),
                Kind = "manual", Code = r.Code ?? "", Auto = false,
            });
            return new ReportSendResult(true, r.Code ?? "", r.Code, null);
        }
        // On failure the result carries the readable detail and the localization error key, with
        // no code.
        return new ReportSendResult(false, r.Detail, null, r.ErrorKey);
    }

    public string Clean(string text, int max, bool includeCharacterNames = false)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var opts = _scrub();
        // With includeCharacterNames, a fresh ScrubOptions is built that copies only IncludeChat,
        // UserName, KnownAccounts and KnownSecrets; every other option keeps whatever the new
        // object starts with.
        if (includeCharacterNames)
            opts = new ScrubOptions
            {
                IncludeChat = opts.IncludeChat,
                UserName = opts.UserName,
                KnownAccounts = opts.KnownAccounts,
                KnownSecrets = opts.KnownSecrets,
            };
        var s = BundleScrubber.Scrub(text, opts, new ScrubCounts());
        // Truncation happens after scrubbing, so max limits the scrubbed length.
        return s.Length > max ? s[..max] : s;
    }

    // a short lowercase error code of at most 40 characters, otherwise empty
    public static string RejectReason(string body)
    {
        // Bodies that are blank or longer than 4096 characters are not parsed.
        if (string.IsNullOrWhiteSpace(body) || body.Length > 4096) return "";
        string code;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("error", out var e) || e.ValueKind != JsonValueKind.String)
                return "";
            code = e.GetString() ?? "";
        }
        catch (JsonException) { return ""; }
        // Example: {"error":"rate-limited"} gives rate-limited, while {"error":"Bad Request"}
        // gives empty because of the uppercase letters and the space.
        return code.Length > 0 && code.Length <= 40 && code.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')
            ? code : "";
    }

    public async Task<UploadOutcome> UploadAsync(string zipPath, IDictionary<string, object> fields, CancellationToken ct)
    {
        try
        {
            var ctx = _context();
            var appBuild = ctx.AppBuild; var addinBuild = ctx.AddinBuild; var game = ctx.GameBuild;
            // When the record names a non-empty appBuild whose display form differs, ignoring
            // case, from the running build's, the report describes another build. In that case the
            // current context's game and add-in builds are blanked and appBuild becomes the
            // record's display form.
            if (fields.TryGetValue("appBuild", out var a) && a is string own && own.Length > 0
                && !string.Equals(ReportBuild.Display(own), ReportBuild.Display(ctx.AppBuild), StringComparison.OrdinalIgnoreCase))
            { game = ""; addinBuild = ""; appBuild = ReportBuild.Display(own); }
            // Context values overwrite caller fields with the same names. A caller's gameBuild
            // survives only when it is a non-empty string; otherwise the context's game build,
            // possibly blanked, is used.
            var meta = new Dictionary<string, object>(fields)
            {
                ["appBuild"] = appBuild, ["addinBuild"] = addinBuild, ["language"] = ctx.Language,
                ["installId"] = ctx.InstallId, ["mg"] = ctx.Mg, ["hw"] = ctx.Hw,
            };
            if (!(fields.TryGetValue("gameBuild", out var g)) || g is not string gs || gs.Length == 0)
                meta["gameBuild"] = game;
            // The zip stream is opened before the try so the finally block can dispose it after
            // the request, whatever happens.
            var fs = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            try
            {
                using var form = new MultipartFormDataContent();
                var metaPart = new StringContent(JsonSerializer.Serialize(meta), Encoding.UTF8);
                // The metadata part is named meta and is sent without a Content-Type header; the
                // bundle is sent as application/zip, named bundle, with file name report.zip.
                metaPart.Headers.ContentType = null;
                metaPart.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"meta\"" };
                form.Add(metaPart);
                var bundle = new StreamContent(fs);
                bundle.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
                bundle.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"bundle\"", FileName = "\"report.zip\"" };
                form.Add(bundle);
                using var req = new HttpRequestMessage(HttpMethod.Post, ReportEndpoint.Resolve(_baseUrl()) + "/v1/report") { Content = form };
                using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
                var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                // A success status counts only when the body is JSON with a non-blank code;
                // otherwise the outcome is Report_ErrOther.
                if (res.IsSuccessStatusCode)
                {
                    using var o = JsonDocument.Parse(text);
                    var cd = o.RootElement.TryGetProperty("code", out var c) ? c.GetString() : null;
                    return string.IsNullOrWhiteSpace(cd)
                        ? new UploadOutcome(false, null, "Report_ErrOther", "no report code in the answer")
                        : new UploadOutcome(true, cd, null, "");
                }
                // Statuses 429, 503 and 413 map to their own error keys and any other status
                // becomes Report_ErrOther. When the body gives a reason, the detail reads e.g.
                // 'HTTP 429 rate-limited'.
                var key = res.StatusCode == HttpStatusCode.TooManyRequests ? "Report_ErrLimit"
                    : res.StatusCode == HttpStatusCode.ServiceUnavailable ? "Report_ErrOff"
                    : res.StatusCode == HttpStatusCode.RequestEntityTooLarge ? "Report_ErrTooLarge"
                    : "Report_ErrOther";
                var rej = RejectReason(text);
                return new UploadOutcome(false, null, key,
                    "HTTP " + (int)res.StatusCode + (rej.Length > 0 ? " " + rej : ""));
            }
            finally { await fs.DisposeAsync().ConfigureAwait(false); }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // Cancellation by the caller is rethrown. A TaskCanceledException without a cancelled
            // token, such as an HttpClient timeout, is treated as a network error here, together
            // with HTTP and I/O failures.
            return new UploadOutcome(false, null, "Report_ErrNetwork", ex.GetType().Name);
        }
        catch (Exception ex)
        {
            // Anything else, including a non-JSON success body or a non-string code, becomes
            // Report_ErrOther with the exception type name as detail.
            return new UploadOutcome(false, null, "Report_ErrOther", ex.GetType().Name);
        }
    }
}
