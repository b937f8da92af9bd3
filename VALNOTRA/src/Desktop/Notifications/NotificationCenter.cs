using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VALNOTRA.Desktop.Notifications;

/// <summary>Fixes the priority and the routing of every notification Bradetro sends. Changing a priority is an edit to this file.</summary>
public static class AlertRegistry
{
    private const AlertPriority N = AlertPriority.Normal, H = AlertPriority.High, U = AlertPriority.Urgent;

    public static IReadOnlyList<AlertDefinition> All { get; } = new[]
    {
        // Huàn Combat.
        new AlertDefinition("bradetro.combat.tell_stranger", AlertApp.Combat, true, AlertPriority.High, true, "", "Tell from a stranger",
            "A /tell from anyone who is not one of your characters."),
        new AlertDefinition("bradetro.combat.tell_own", AlertApp.Combat, false, AlertPriority.Normal, true, "", "Tell from your characters",
            "A /tell from one of your own characters."),
        new AlertDefinition("bradetro.combat.loot_window_open", AlertApp.Combat, true, AlertPriority.Normal, true, "", "Loot window left open",
            "A loot window has stayed open for a minute."),
        new AlertDefinition("bradetro.combat.smartloot_took", AlertApp.Combat, false, AlertPriority.Normal, true, "", "SmartLoot took an item",
            "SmartLoot took an item from your list for this character."),
        new AlertDefinition("bradetro.manual", AlertApp.Combat, true, AlertPriority.Normal, true, "", "Message from a script",
            "A script or the huanpushover command sent a message."),

        // Huàn Harvest. Attacked, stuck, died and a full bag all say Harvest
        // stopped; a stop rule firing is a plain notification.
        new AlertDefinition("bradetro.harvest.rare", AlertApp.Harvest, true, AlertPriority.Normal, true, "", "Rare found",
            "Harvest picked up a rare."),
        new AlertDefinition("bradetro.harvest.bags_full", AlertApp.Harvest, true, AlertPriority.High, true, "", "Bags full, Harvest stopped",
            "Free bag slots dropped below your limit and Harvest stopped."),
        new AlertDefinition("bradetro.harvest.attacked", AlertApp.Harvest, true, AlertPriority.High, true, "", "Attacked while harvesting",
            "Something attacked you and the rule is Stop and alert me."),
        new AlertDefinition("bradetro.harvest.stuck", AlertApp.Harvest, true, AlertPriority.High, true, "", "Stuck, Harvest stopped",
            "Five nodes skipped in a row, or 30 seconds without moving."),
        new AlertDefinition("bradetro.harvest.stop_rule", AlertApp.Harvest, true, AlertPriority.Normal, true, "", "A stop rule stopped Harvest",
            "Time is up, or another stop rule stopped or paused Harvest."),
        new AlertDefinition("bradetro.harvest.died", AlertApp.Harvest, true, AlertPriority.Urgent, true, "", "Died while harvesting",
            "Your character died while Harvest was running."),
        new AlertDefinition("bradetro.harvest.player_near", AlertApp.Harvest, false, AlertPriority.Normal, true, "", "Player near",
            "Another player came near while harvesting."),

        // Huàn Instances. An attempt that wiped is a warning; a run that gave up is
        // urgent - nothing more will happen unless someone acts.
        new AlertDefinition("bradetro.instances.wipe", AlertApp.Instances, true, AlertPriority.High, true, "", "Group wiped",
            "The group wiped during a run; recovery starts."),
        new AlertDefinition("bradetro.instances.gave_up", AlertApp.Instances, true, AlertPriority.Urgent, true, "", "Run stopped after wipes",
            "The run gave up after its wipe attempts."),

        // Huàn Routes.
        new AlertDefinition("bradetro.routes.stuck", AlertApp.Routes, true, AlertPriority.High, true, "", "Stuck while following",
            "Follow stopped moving and the stuck rule fired."),
        new AlertDefinition("bradetro.routes.attacked", AlertApp.Routes, true, AlertPriority.High, true, "", "Attacked while following",
            "Something attacked you and the When attacked rule stopped following."),
        new AlertDefinition("bradetro.routes.time_up", AlertApp.Routes, true, AlertPriority.Normal, true, "", "Follow time limit reached",
            "Following stopped because the time limit was reached."),

        // Huàn Squad. A follower falling behind is a plain notification - the group
        // leader may be standing in town - so it is normal priority. Running out of
        // breath under water is urgent: a character drowns.
        new AlertDefinition("bradetro.squad.follower_behind", AlertApp.Squad, false, AlertPriority.Normal, true, "", "A follower fell behind",
            "A group member is far away, in another zone, dead or out of sight while you lead."),
        new AlertDefinition("bradetro.squad.low_breath", AlertApp.Squad, true, AlertPriority.Urgent, true, "", "Low breath",
            "A character is running out of breath under water."),

        // Huàn Craft. Finishing is a plain heads-up; anything that stops a queue, a
        // writ run or a single craft means work would otherwise sit unnoticed, so
        // those are warnings.
        new AlertDefinition("bradetro.craft.run_finished", AlertApp.Craft, false, AlertPriority.Normal, true, "", "Craft run finished",
            "The craft queue or the writ run finished."),
        new AlertDefinition("bradetro.craft.run_stopped", AlertApp.Craft, true, AlertPriority.High, true, "", "Craft run stopped",
            "A writ run stopped on an error, or the queue was stopped after a failure."),
        new AlertDefinition("bradetro.craft.out_of_materials", AlertApp.Craft, true, AlertPriority.High, true, "", "Out of fuel or materials",
            "A recipe is short of materials or fuel and the run stopped or skipped it."),
        new AlertDefinition("bradetro.craft.event_failed", AlertApp.Craft, true, AlertPriority.Normal, true, "", "A craft failed",
            "A craft never started, stalled or could not be read, and the job was dropped."),
        new AlertDefinition("bradetro.craft.bags_full", AlertApp.Craft, true, AlertPriority.High, true, "", "Bags full while crafting",
            "Your free bag slots ran out while Craft was running."),
        new AlertDefinition("bradetro.craft.attacked", AlertApp.Craft, true, AlertPriority.High, true, "", "Attacked while crafting",
            "Something attacked you and the When attacked rule stopped the run."),
        new AlertDefinition("bradetro.craft.died", AlertApp.Craft, true, AlertPriority.Urgent, true, "", "Died while crafting",
            "Your character died while Craft was running and the run stopped."),

        // Desktop and system. A client going away is the high one; a client that
        // stopped answering may just be loading, so it is a plain notification.
        new AlertDefinition("system.client_lost", AlertApp.System, true, AlertPriority.High, true, "", "Client lost",
            "A client exited or crashed."),
        new AlertDefinition("system.client_not_responding", AlertApp.System, true, AlertPriority.Normal, true, "", "Client not responding",
            "A client stopped answering the Desktop."),
        new AlertDefinition("system.client_relaunched", AlertApp.System, false, AlertPriority.Normal, true, "", "Client relaunched",
            "Auto relaunch started a lost client again."),
        new AlertDefinition("system.relaunch_failed", AlertApp.System, true, AlertPriority.High, true, "", "Relaunch failed",
            "Auto relaunch could not start a lost client."),
        new AlertDefinition("system.update_available", AlertApp.System, false, AlertPriority.Normal, true, "", "Update available",
            "A new GarteTro version is ready to install."),
        new AlertDefinition("system.remote_pair_request", AlertApp.System, true, AlertPriority.High, true, "", "Remote link asks to pair",
            "A computer asks to connect over Remote link."),
        new AlertDefinition("system.remote_bundle_taken", AlertApp.System, true, AlertPriority.Normal, true, "", "Computer took a diagnostics bundle",
            "A trusted computer took a diagnostics bundle over Remote link."),
    };

    /// <summary>
    /// ToDictionary throws on a repeated Id, and it runs while the class is initialised, so two
    /// entries with the same Id make every use of AlertRegistry fail. Ids are matched by ordinal
    /// comparison, so case matters.
    /// </summary>
    private static readonly Dictionary<string, AlertDefinition> ById =
        All.ToDictionary(a => a.Id, StringComparer.Ordinal);

    /// <summary>
    /// A null or unknown id gives null.
    /// </summary>
    public static AlertDefinition? Find(string? id) => id is not null && ById.TryGetValue(id, out var a) ? a : null;

    /// <summary>
    /// The key is built from the enum member name, so renaming a member changes the key.
    /// </summary>
    public static string AppKey(AlertApp app) => "Notify_App_" + app;
    /// <summary>
    /// System, and any app not listed here, falls through to the default.
    /// </summary>
    public static string AppEn(AlertApp app) => app switch
    {
        AlertApp.Combat => "Huàn Combat",
        AlertApp.Craft => "Huàn Craft",
        AlertApp.Harvest => "Huàn Harvest",
        AlertApp.Instances => "Huàn Instances",
        AlertApp.Routes => "Huàn Routes",
        AlertApp.Squad => "Huàn Squad",
        _ => "Desktop and system",
    };
}

/// <summary>Shared helpers for the three senders' error translation.</summary>
internal static class SenderCommon
{
    /// <summary>
    /// Null or empty gives "". The cut counts UTF-16 characters, so Cap("abcdef", 4) is "abcd".
    /// </summary>
    public static string Cap(string? s, int max) => string.IsNullOrEmpty(s) ? "" : s.Length <= max ? s : s[..max];

    public static string Status(HttpResponseMessage r) => "HTTP " + ((int)r.StatusCode).ToString(CultureInfo.InvariantCulture)
        + (string.IsNullOrEmpty(r.ReasonPhrase) ? "" : " " + r.ReasonPhrase);

    public static TimeSpan? RetryAfter(HttpResponseMessage r)
    {
        var h = r.Headers.RetryAfter;
        if (h?.Delta is { } d) return d;
        // A Retry-After date already in the past becomes a zero wait, never a negative one. The
        // delta form wins when both forms are present.
        if (h?.Date is { } at) { var w = at - DateTimeOffset.UtcNow; return w > TimeSpan.Zero ? w : TimeSpan.Zero; }
        // No Retry-After header at all leaves the wait to the caller.
        return null;
    }

    /// <summary>A response the three senders share: 2xx is delivered, 429 and 5xx may recover, everything else waits for a person.</summary>
    public static SendAttempt Classify(HttpResponseMessage r, string? extra = null)
    {
        if (r.IsSuccessStatusCode) return SendAttempt.Success("sent");
        var code = (int)r.StatusCode;
        var why = Status(r) + (string.IsNullOrEmpty(extra) ? "" : ": " + extra);
        // 429 and every 5xx are temporary; any other non-2xx status, including 3xx and 4xx, is
        // permanent. For example, a 503 with extra "x" gives "HTTP 503 Service Unavailable: x".
        return code == 429 || code >= 500 ? SendAttempt.Temporary(why, RetryAfter(r)) : SendAttempt.Permanent(why);
    }

    /// <summary>
    /// With a character the line reads "Name: Title"; without one it is just the title.
    /// </summary>
    public static string Line(AlertMessage m) => string.IsNullOrEmpty(m.Character) ? m.Title : m.Character + ": " + m.Title;
}

/// <summary>Delivers through the Pushover Messages API. The application token travels in the request body over HTTPS, so it never appears in a URL.</summary>
public sealed class PushoverSender : IAlertSender
{
    public const string Endpoint = "https://api.pushover.net/1/messages.json";

    /// <summary>Wait a minute between retries of an urgent message and give up after an hour.</summary>
    public const int UrgentRetrySeconds = 60;
    public const int UrgentExpireSeconds = 3600;

    private readonly HttpClient _http;

    public PushoverSender(HttpClient http) => _http = http;

    public NotifyService Service => NotifyService.Pushover;

    /// <summary>
    /// Normal maps to 0, High to 1 and Urgent to 2; any other value is sent as 0.
    /// </summary>
    public static int MapPriority(AlertPriority p) => p switch { AlertPriority.High => 1, AlertPriority.Urgent => 2, _ => 0 };

    /// <summary>The form that is posted. Public and synchronous so the tests can inspect it without a network call.</summary>
    public static List<KeyValuePair<string, string>> Form(AlertMessage m, PushoverConfig c)
    {
        // Token and user key are trimmed. A blank body falls back to the title so the message
        // field is never empty. Message is capped at 1024 characters and title at 250.
        var form = new List<KeyValuePair<string, string>>
        {
            new("token", c.AppToken.Trim()),
            new("user", c.UserKey.Trim()),
            new("message", SenderCommon.Cap(string.IsNullOrWhiteSpace(m.Body) ? m.Title : m.Body, 1024)),
            new("title", SenderCommon.Cap(SenderCommon.Line(m), 250)),
            new("priority", MapPriority(m.Priority).ToString(CultureInfo.InvariantCulture)),
        };
        // Only Urgent adds retry and expire, which Pushover requires for priority 2.
        if (m.Priority == AlertPriority.Urgent)
        {
            form.Add(new("retry", UrgentRetrySeconds.ToString(CultureInfo.InvariantCulture)));
            form.Add(new("expire", UrgentExpireSeconds.ToString(CultureInfo.InvariantCulture)));
        }
        return form;
    }

    public async Task<SendAttempt> SendAsync(AlertMessage message, NotificationSettings settings, CancellationToken ct)
    {
        var c = settings.Pushover;
        // An unconfigured sender fails permanently without touching the network.
        if (!c.IsConfigured) return SendAttempt.Permanent("not set up");

        using var content = new FormUrlEncodedContent(Form(message, c));
        using var resp = await _http.PostAsync(Endpoint, content, ct).ConfigureAwait(false);

        string? why = null;
        if (!resp.IsSuccessStatusCode)
        {
            try
            {
                // At most three non-empty error strings are kept, joined with "; ". A body that is
                // not JSON, or has no errors array, leaves why null, and only the status is
                // reported.
                if (JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false))?["errors"] is JsonArray arr)
                    why = string.Join("; ", arr.Select(e => e?.ToString() ?? "").Where(e => e.Length > 0).Take(3));
            }
            catch
            {
            }
        }

        // 429 means the monthly message quota was reached, not a transient burst, so it
        // waits for the person. Everything else from Pushover is classed the usual way.
        if (resp.StatusCode == HttpStatusCode.TooManyRequests)
            return SendAttempt.Permanent(SenderCommon.Status(resp) + ": monthly message limit reached");
        return SenderCommon.Classify(resp, SenderCommon.Cap(why, 200));
    }
}

/// <summary>Delivers to an Ntfy server by a JSON publish to the configured base address. The topic is a credential and never appears in a recorded failure.</summary>
public sealed class NtfySender : IAlertSender
{
    private static readonly Regex TopicRx = new("^[-_A-Za-z0-9]{1,64}$", RegexOptions.CultureInvariant);

    private readonly HttpClient _http;

    public NtfySender(HttpClient http) => _http = http;

    public NotifyService Service => NotifyService.Ntfy;

    /// <summary>
    /// Normal maps to 3, High to 4 and Urgent to 5 on Ntfy's 1 to 5 scale.
    /// </summary>
    public static int MapPriority(AlertPriority p) => p switch { AlertPriority.High => 4, AlertPriority.Urgent => 5, _ => 3 };

    /// <summary>
    /// Validation uses the trimmed topic, and Payload trims it again, so " abc " passes and is sent
    /// as "abc".
    /// </summary>
    public static bool IsValidTopic(string? t) => !string.IsNullOrEmpty(t) && TopicRx.IsMatch(t.Trim());

    /// <summary>Resolves the server address with a trailing slash, or returns false when it is not an absolute http(s) address.</summary>
    public static bool TryServerUri(string? server, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(server)) return false;
        var t = server.Trim().TrimEnd('/') + "/";
        // Only http and https are accepted; a relative address or any other scheme returns false.
        if (!Uri.TryCreate(t, UriKind.Absolute, out var u)
            || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp)) return false;
        uri = u;
        return true;
    }

    /// <summary>Generates a long random topic. Topics are read and written without an account, so length is the only thing keeping a guess out.</summary>
    public static string GenerateTopic()
    {
        const string Alphabet = "abcdefghijklmnopqrstuvwxyz0123456789";
        var sb = new StringBuilder("ys-");
        // Twenty characters from 36 give about 103 bits of randomness. With the prefix the result
        // is 23 characters and still matches TopicRx.
        for (var i = 0; i < 20; i++) sb.Append(Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]);
        return sb.ToString();
    }

    /// <summary>The JSON body posted to the configured base address. Public and synchronous so the tests can inspect it without a network call.</summary>
    public static string Payload(AlertMessage m, string topic)
    {
        var body = new JsonObject
        {
            ["topic"] = topic.Trim(),
            ["title"] = SenderCommon.Cap(SenderCommon.Line(m), 250),
            ["message"] = SenderCommon.Cap(string.IsNullOrWhiteSpace(m.Body) ? m.Title : m.Body, 3500),
            ["priority"] = MapPriority(m.Priority),
        };
        var tags = new JsonArray();
        // Null tags and blank tags are skipped, and the tags key is left out when none remain.
        foreach (var t in m.Tags ?? Array.Empty<string>()) if (!string.IsNullOrWhiteSpace(t)) tags.Add(t);
        if (tags.Count > 0) body["tags"] = tags;
        return body.ToJsonString();
    }

    public async Task<SendAttempt> SendAsync(AlertMessage message, NotificationSettings settings, CancellationToken ct)
    {
        var c = settings.Ntfy;
        // The server is checked before the topic. Neither failure text includes the topic.
        if (!TryServerUri(c.Server, out var uri)) return SendAttempt.Permanent("server address is not valid");
        if (!IsValidTopic(c.Topic)) return SendAttempt.Permanent("topic is not valid");

        // uri is non-null here because TryServerUri returned true.
        using var req = new HttpRequestMessage(HttpMethod.Post, uri!)
        {
            // JSON publish to the configured base; the topic travels in the body.
            Content = new StringContent(Payload(message, c.Topic), Encoding.UTF8, "application/json"),
        };
        // The Authorization header is sent only when an access token is set.
        if (!string.IsNullOrWhiteSpace(c.AccessToken))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", c.AccessToken.Trim());

        using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        // 401 and 403 get a hint about the access token. The topic itself is never put in the
        // detail.
        var detail = resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            ? "the topic is protected; check the access token" : null;
        return SenderCommon.Classify(resp, detail);
    }
}

/// <summary>Posts to a Discord webhook. Every payload carries allowed_mentions.parse = [] - a message that reached Discord by way of Bradetro must not be able to ping @everyone.</summary>
public sealed class DiscordSender : IAlertSender
{
    // Covers the discord.com and discordapp.com hosts, the ptb and canary
    // subdomains, and both trailing slash forms. Anything else is rejected before
    // an HTTP client is touched.
    private static readonly Regex WebhookRx = new(
        @"^https://(?:(?:ptb|canary)\.)?discord(?:app)?\.com/api(?:/v\d+)?/webhooks/(\d+)/([A-Za-z0-9_\-]+)/?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private readonly HttpClient _http;

    public DiscordSender(HttpClient http) => _http = http;

    public NotifyService Service => NotifyService.Discord;

    public static bool IsWebhookUrl(string? url) => !string.IsNullOrWhiteSpace(url) && WebhookRx.IsMatch(url.Trim());

    /// <summary>Extracts the webhook token, the secret part of the webhook URL.</summary>
    public static bool TryWebhookToken(string? url, out string token)
    {
        token = "";
        if (string.IsNullOrWhiteSpace(url)) return false;
        var m = WebhookRx.Match(url.Trim());
        if (!m.Success) return false;
        // Group 1 is the numeric webhook id; group 2 is the token.
        token = m.Groups[2].Value;
        return true;
    }

    public static string Prefix(AlertPriority p) => p switch { AlertPriority.High => "[HIGH] ", AlertPriority.Urgent => "[URGENT] ", _ => "" };

    /// <summary>The JSON body posted to the webhook. Public and synchronous so the tests can inspect it without a network call.</summary>
    public static string Payload(AlertMessage m)
    {
        // The text is capped at Discord's 2000-character content limit.
        // The second line is only added when there is a body.
        var text = Prefix(m.Priority) + "**" + SenderCommon.Line(m) + "**";
        if (!string.IsNullOrWhiteSpace(m.Body)) text += "\n" + m.Body;
        var body = new JsonObject
        {
            ["content"] = SenderCommon.Cap(text, 2000),
            ["allowed_mentions"] = new JsonObject { ["parse"] = new JsonArray() },
        };
        return body.ToJsonString();
    }

    public async Task<SendAttempt> SendAsync(AlertMessage message, NotificationSettings settings, CancellationToken ct)
    {
        var c = settings.Discord;
        // The URL must match WebhookRx before any request is made, and the trimmed URL is what
        // gets posted.
        if (!IsWebhookUrl(c.WebhookUrl)) return SendAttempt.Permanent("webhook URL is not valid");

        using var content = new StringContent(Payload(message), Encoding.UTF8, "application/json");
        using var resp = await _http.PostAsync(c.WebhookUrl.Trim(), content, ct).ConfigureAwait(false);

        // On a 429 without a Retry-After header, the wait is read from the body's
        // retry_after; a body that fails to parse leaves it unset.
        var attempt = SenderCommon.Classify(resp, null);
        if (resp.StatusCode == HttpStatusCode.TooManyRequests && attempt.RetryAfter is null)
        {
            try
            {
                // retry_after is read in seconds and may be fractional, so 1.5 becomes 1.5 s. A
                // negative value is ignored, and a non-numeric value throws and is caught, leaving
                // the wait unset.
                if (JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false))?["retry_after"]?.GetValue<double>() is { } s && s >= 0)
                    attempt = attempt with { RetryAfter = TimeSpan.FromSeconds(s) };
            }
            catch
            {
            }
        }
        return attempt;
    }
}

/// <summary>One notification as it was raised, whatever became of it afterwards.</summary>
public sealed class NotificationHistoryEntry
{
    /// <summary>
    /// Each new instance gets a fresh 32-hex-digit id. Loading from disk replaces it with the
    /// stored one.
    /// </summary>
    public string EntryId { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime AtUtc { get; set; }
    public string AlertId { get; set; } = "";
    public AlertApp App { get; set; }
    public AlertPriority Priority { get; set; }
    public string Character { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";

    /// <summary>What each service did. Empty when the notification was suppressed before any send was attempted.</summary>
    public List<DeliveryResult> Results { get; set; } = new();

    /// <summary>Why nothing was sent, or null when it was not suppressed.</summary>
    public string? Suppressed { get; set; }

    /// <summary>The notification this one repeated, or null when it was new.</summary>
    public string? RepeatOf { get; set; }

    /// <summary>True when at least one channel failed to deliver it.</summary>
    [JsonIgnore]
    public bool AnyFailed => Results.Any(r => r.Outcome == DeliveryOutcome.Failed);

    /// <summary>Marked read once the user has seen it.</summary>
    public bool Read { get; set; }

    /// <summary>The alerts that always count as errors, whatever their priority.</summary>
    public static readonly IReadOnlySet<string> ErrorAlertIds = new HashSet<string>(StringComparer.Ordinal)
    {
        "system.client_lost", "system.relaunch_failed",
    };

    /// <summary>True when this unread, unsuppressed entry warrants the red count: an Urgent notification, an error-kind alert, or one a channel failed to deliver.</summary>
    [JsonIgnore]
    public bool NeedsAttention => !Read && Suppressed is null
        && (Priority == AlertPriority.Urgent || ErrorAlertIds.Contains(AlertId) || AnyFailed);
}

/// <summary>Holds recent notifications on disk so the history survives a restart. Bounded by both count and age.</summary>
public sealed class NotificationHistoryStore
{
    /// <summary>The hard cap on the number of entries kept.</summary>
    public const int MaxEntries = 500;

    /// <summary>Entries older than this are dropped.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(30);

    /// <summary>
    /// Enums are stored by name. Renaming an AlertApp or AlertPriority member makes an older file
    /// fail to parse, and Load then sets that file aside.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly List<NotificationHistoryEntry> _entries = new();
    private readonly object _gate = new();
    private readonly string? _path;
    private readonly Func<DateTime> _clock;
    private bool _saveBlocked;

    public static string DefaultPath => Services.DesktopPaths.DataFile("notification-history.json");

    /// <summary>Redacts a line before it is retained. Settable after construction.</summary>
    public Func<string, string> Scrub { get; set; } = s => s;

    public NotificationHistoryStore(string? path, Func<DateTime>? clock = null)
    {
        _path = path;
        _clock = clock ?? (() => DateTime.UtcNow);
        // Load runs inside the constructor, before Scrub can be assigned, so entries read from
        // disk keep their text exactly as it was saved.
        Load();
    }

    /// <summary>Raised after the contents change - an entry is added, marked read, or the history is cleared.</summary>
    public event Action? Changed;

    public IReadOnlyList<NotificationHistoryEntry> Entries
    {
        // This returns a copy of the list, but the entries are the same objects the store holds.
        get { lock (_gate) return _entries.ToList(); }
    }

    /// <summary>Scrubs the entry, keeps it newest first and saves the history.</summary>
    public void Add(NotificationHistoryEntry e)
    {
        // Scrubbing runs on the caller's thread before the lock is taken, so a slow scrub never
        // blocks readers. A null text field is stored as empty.
        e.Title = Scrub(e.Title ?? "");
        e.Body = Scrub(e.Body ?? "");
        e.Character = Scrub(e.Character ?? "");
        if (e.Suppressed is not null) e.Suppressed = Scrub(e.Suppressed);
        e.Results = e.Results.Select(r => r with { Detail = Scrub(r.Detail ?? "") }).ToList();

        lock (_gate)
        {
            // Inserting at the front keeps the list newest first by arrival order, not by AtUtc.
            // Trim and Save run under the same lock, so the file never holds a half-updated list.
            _entries.Insert(0, e);
            Trim();
            Save();
        }
        // Events are raised after the lock is released, so handlers run without holding _gate.
        RaiseChanged();
    }

    /// <summary>The entry a notification was recorded as, for marking it read.</summary>
    public NotificationHistoryEntry? Find(string entryId)
    {
        lock (_gate) return _entries.FirstOrDefault(x => x.EntryId == entryId);
    }

    /// <summary>How many entries are unread and need attention - what the navigation badge shows.</summary>
    public int AttentionCount
    {
        get { lock (_gate) return _entries.Count(x => x.NeedsAttention); }
    }

    /// <summary>The text the navigation badge shows; empty hides it entirely.</summary>
    public static string Badge(int count) => count <= 0 ? "" : count <= 9 ? count.ToString(CultureInfo.InvariantCulture) : "9+";

    /// <summary>Raised with the new count whenever the contents change, from whichever thread recorded the change.</summary>
    public event Action<int>? AttentionChanged;

    public void MarkAllRead()
    {
        var changed = false;
        lock (_gate)
        {
            foreach (var e in _entries)
            {
                if (e.Read) continue;
                e.Read = true;
                changed = true;
            }
            // The file is written and events are raised only when at least one entry changed
            // state.
            if (changed) Save();
        }
        if (changed) RaiseChanged();
    }

    private void RaiseChanged()
    {
        // Each handler is guarded on its own, so a throwing Changed handler does not stop
        // AttentionChanged. The count is read again here and takes the lock a second time.
        try { Changed?.Invoke(); } catch { }
        try { AttentionChanged?.Invoke(AttentionCount); } catch { }
    }

    public void Clear()
    {
        // Clear always saves and raises the events, even when the history was already empty.
        lock (_gate) { _entries.Clear(); Save(); }
        RaiseChanged();
    }

    private void Trim()
    {
        // Age is trimmed before count. The cutoff is the injected clock minus 30 days, so a clock
        // reading 31 May gives a cutoff of 1 May, and AtUtc must be UTC for that comparison to
        // hold.
        var cutoff = _clock() - MaxAge;
        _entries.RemoveAll(x => x.AtUtc < cutoff);
        // This drops the tail, which is the oldest only because the list is kept newest first.
        // With 503 entries it removes indices 500 to 502.
        if (_entries.Count > MaxEntries) _entries.RemoveRange(MaxEntries, _entries.Count - MaxEntries);
    }

    private void Load()
    {
        // A null path keeps the history in memory only. Nothing is ever read or written.
        if (_path is null) return;
        try
        {
            if (!File.Exists(_path)) return;
            var entries = JsonSerializer.Deserialize<List<NotificationHistoryEntry>>(File.ReadAllText(_path), Json);
            if (entries is not null)
            {
                // Entries are re-sorted on load, so the newest-first rule that Trim relies on
                // holds whatever order the file had. A file that holds JSON null adds nothing.
                lock (_gate) { _entries.AddRange(entries.OrderByDescending(x => x.AtUtc)); Trim(); }
            }
        }
        catch (Exception e)
        {
            // A history that will not parse must not be silently replaced by the
            // first save - the file is what it is, and what was in it may matter.
            _saveBlocked = !Services.StoreFile.SetAside(_path, e);
        }
    }

    private void Save()
    {
        if (_path is null || _saveBlocked) return;
        // A failed write is ignored. The in-memory history stays as it is and is written again on
        // the next change. Callers hold _gate, so serialisation sees a stable list.
        try { Services.StoreFile.WriteAtomic(_path, JsonSerializer.Serialize(_entries, Json)); }
        catch { }
    }
}
