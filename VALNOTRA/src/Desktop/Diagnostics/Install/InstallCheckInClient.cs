/*
 * Sends a once-a-day POST of install facts to the report endpoint and keeps the per-install state
 * that decides when it is due. InstallIdentity loads state from the store, fills in the install
 * id, first-start day and previous version, resets the daily client counter, and saves. Its
 * methods then share that state under one lock. InstallCheckInClient.Start runs CheckInOnceAsync
 * in the background after a delay. That method gets the identity, asks whether today is still due,
 * posts its JSON, and marks the day done only when the outcome allows it.
 */
using VALNOTRA.Desktop.Diagnostics.Report;

namespace VALNOTRA.Desktop.Diagnostics.Install;

// Outcome of one POST. RecordDone is true on success AND on 400 (structurally
// bad -- re-sending the same fields cannot succeed), and false on every
// transient failure so tomorrow's run retries.
public sealed record CheckInOutcome(
    bool Ok,
    int Status,
    bool RecordDone,
    string Detail);

// Daily install check-in, fire-and-forget.
public sealed class InstallCheckInClient
{
    /// <summary>
    /// Appended to the resolved base URL on every post.
    /// </summary>
    public const string CheckInPath = "/installs/checkin";

    private readonly HttpClient _http;
    /// <summary>
    /// These delegates are evaluated on each check-in rather than captured once, so a changed
    /// setting or base URL applies to the next call.
    /// </summary>
    private readonly Func<bool> _enabled;
    private readonly Func<string> _baseUrl;
    private readonly Func<InstallIdentity> _identity;
    private readonly Action<string>? _note;

    public InstallCheckInClient(
        HttpClient http,
        Func<bool> enabled,
        Func<string> baseUrl,
        Func<InstallIdentity> identity,
        Action<string>? note = null)
    {
        _http = http;
        _enabled = enabled;
        _baseUrl = baseUrl;
        _identity = identity;
        _note = note;
    }

    // Waits `delay` off the caller's thread, then checks in. Any failure is
    // logged and ignored.
    public void Start(TimeSpan delay)
    {
        // The task is discarded; the catch below keeps any failure from escaping unobserved, and
        // CancellationToken.None means the run cannot be cancelled.
        _ = Task.Run(async () =>
        {
            try
            {
                // A zero or negative delay skips the wait and checks in at once.
                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay).ConfigureAwait(false);
                await CheckInOnceAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                Note($"install check-in start failed: {exception.Message}");
            }
        });
    }

    public async Task<CheckInResult> CheckInOnceAsync(CancellationToken ct)
    {
        // Checked first, so the identity delegate is not called at all when check-ins are off.
        if (!_enabled())
        {
            return CheckInResult.Disabled;
        }

        InstallIdentity id;
        try
        {
            id = _identity();
        }
        catch (Exception exception)
        {
            Note($"install check-in identity failed: {exception.Message}");
            return CheckInResult.Error;
        }

        // Due means the stored LastCheckInDay differs from today's date string.
        if (!id.DueForCheckIn())
        {
            return CheckInResult.AlreadyToday;
        }

        var outcome = await PostAsync(id, ct).ConfigureAwait(false);
        // Transient failures leave the day unrecorded, so a later call on the same day is still
        // due and retries.
        if (outcome.RecordDone)
        {
            id.RecordCheckInDone();
        }

        // For example, a refused connection logs "install check-in: not sent (HTTP 0
        // HttpRequestException)".
        Note($"install check-in: {(outcome.Ok ? "sent" : "not sent")} (HTTP {outcome.Status}" +
             $"{(outcome.Detail.Length > 0 ? " " + outcome.Detail : "")})");
        // A 400 returns Failed even though the day was recorded.
        return outcome.Ok ? CheckInResult.Sent : CheckInResult.Failed;
    }

    public async Task<CheckInOutcome> PostAsync(InstallIdentity id, CancellationToken ct)
    {
        try
        {
            var url = ReportEndpoint.Resolve(_baseUrl()) + CheckInPath;
            using var content = new StringContent(id.CheckInJson(), System.Text.Encoding.UTF8, "application/json");
            using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            // The numeric code feeds both the log line and the 400 rule.
            var status = (int)resp.StatusCode;
            if (resp.IsSuccessStatusCode)
            {
                return new CheckInOutcome(true, status, RecordDone: true, Detail: "");
            }

            // 400: do not retry tomorrow with the same fields. anything else stays.
            return new CheckInOutcome(false, status, RecordDone: status == 400, Detail: "");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrown only when the caller's token fired; a TaskCanceledException without that
            // falls through to the clauses below.
            throw; // the caller asked to stop
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException)
        {
            // No response means status 0 and RecordDone false, and the exception's type name
            // becomes the detail.
            return new CheckInOutcome(false, 0, false, e.GetType().Name);
        }
        catch (Exception e)
        {
            return new CheckInOutcome(false, 0, false, e.GetType().Name);
        }
    }

    private void Note(string m)
    {
        // Exceptions from the note sink are swallowed, so logging cannot fail a check-in or the
        // background task.
        try { _note?.Invoke(m); } catch { }
    }
}

// Field assembly for the daily install POST.
public sealed class InstallIdentity
{
    private readonly InstallIdentityStore _store;
    private readonly Func<DateTime> _now;
    private readonly InstallIdentityState _state;
    /// <summary>
    /// Serializes reads, mutations and saves of _state across NoteClients, DueForCheckIn and
    /// RecordCheckInDone.
    /// </summary>
    private readonly object _gate = new();

    public InstallIdentity(
        InstallIdentityStore store,
        MachineFacts machine,
        AppFacts app,
        Func<DateTime>? now = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(app);

        _store = store;
        // The default clock is UTC, so every day string here is a UTC date.
        _now = now ?? (() => DateTime.UtcNow);
        var today = Today();

        // loadedNew is the store's own verdict that the state is new.
        var (state, loadedNew) = store.Load();

        // New = the store says so, or the identity is freshly minted here.
        var generated = false;
        if (string.IsNullOrWhiteSpace(state.InstallId))
        {
            // The "D" format gives the 36-character hyphenated form.
            state.InstallId = Guid.NewGuid().ToString("D");
            generated = true;
        }
        IdNew = loadedNew || generated;

        // FirstStart: set once, when still empty.
        if (string.IsNullOrWhiteSpace(state.FirstStart))
        {
            state.FirstStart = today;
        }

        // PrevVersion learned from the stored Version BEFORE it is overwritten.
        var runVersion = (app.Version ?? "").Trim();
        // Stored "1.2.0" with run "1.3.0" makes PrevVersion "1.2.0"; an unchanged version keeps
        // the earlier PrevVersion, and an empty run version leaves the stored Version as is.
        if (!string.IsNullOrWhiteSpace(state.Version) &&
            !string.Equals(state.Version, runVersion, StringComparison.Ordinal))
        {
            state.PrevVersion = state.Version;
        }
        if (runVersion.Length > 0)
        {
            state.Version = runVersion;
        }

        // Counter day rule: day roll zeroes before the first note.
        if (!string.Equals(state.ClientsDay, today, StringComparison.Ordinal))
        {
            state.ClientsDay = today;
            state.ClientsMax = 0;
        }

        // Snapshot of the stable fields, for the property surface (logs/UI).
        InstallId = state.InstallId;
        FirstStart = state.FirstStart;
        // Whitespace becomes null, which serializes as JSON null.
        PrevVersion = string.IsNullOrWhiteSpace(state.PrevVersion) ? null : state.PrevVersion;

        Mg = MachineHash.MgHash(machine.MachineGuid);
        Hw = MachineHash.HwHash(machine.SystemUuid);
        Version = runVersion;
        Channel = NormalizeChannel(app.Channel);
        Os = (machine.Os ?? "").Trim();
        WinBuild = machine.WinBuild;
        Arch = NormalizeArch(machine.Arch);
        Locale = NormalizeLocale(app.Locale);
        InstallKind = NormalizeKind(app.InstallKind);
        Vm = machine.Vm;

        _state = state;
        // Starts from today's stored maximum, which is 0 after a day roll.
        Clients = state.ClientsMax;

        // Persist last.
        store.Save(state);
    }

    public string InstallId { get; }
    public bool IdNew { get; }
    public string Mg { get; }
    public string Hw { get; }
    public string Version { get; }
    public string Channel { get; }
    public string Os { get; }
    public int WinBuild { get; }
    public string Arch { get; }
    public string Locale { get; }
    public string InstallKind { get; }
    public string FirstStart { get; }
    public string? PrevVersion { get; }
    public bool Vm { get; }

    /// <summary>
    /// Updated only by NoteClients; CheckInFields reads it when the JSON is built.
    /// </summary>
    public int Clients { get; private set; }

    public string InstallIdShort => Short(InstallId, 8);
    public string MgShort => Short(Mg, 12);
    public string HwShort => Short(Hw, 12);

    /// <summary>
    /// Prefix only, such as the first 8 of a 36-character id; shorter strings come back whole.
    /// </summary>
    private static string Short(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>
    /// The fixed invariant format is what makes the ordinal day comparisons below valid.
    /// </summary>
    private string Today() => _now().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    // The highest client count seen today, saved with the daily check-in.
    public void NoteClients(int count)
    {
        // Negative counts are clamped to 0.
        if (count < 0)
        {
            count = 0;
        }

        var today = Today();
        lock (_gate)
        {
            // Repeats the day roll because the object can outlive midnight.
            if (!string.Equals(_state.ClientsDay, today, StringComparison.Ordinal))
            {
                _state.ClientsDay = today;
                _state.ClientsMax = 0;
            }

            // Only a new maximum writes the store. With a max of 3, noting 2 keeps 3 unsaved, and
            // noting 5 saves 5.
            if (count <= _state.ClientsMax)
            {
                Clients = _state.ClientsMax;
                return;
            }

            _state.ClientsMax = count;
            Clients = count;
            _store.Save(_state);
        }
    }

    public bool DueForCheckIn()
    {
        var today = Today();
        lock (_gate)
        {
            return !string.Equals(_state.LastCheckInDay, today, StringComparison.Ordinal);
        }
    }

    public void RecordCheckInDone()
    {
        var today = Today();
        lock (_gate)
        {
            // A second call on the same day returns without saving again.
            if (string.Equals(_state.LastCheckInDay, today, StringComparison.Ordinal))
            {
                return;
            }
            _state.LastCheckInDay = today;
            _store.Save(_state);
        }
    }

    /// <summary>
    /// A fresh dictionary per call, so Clients is read as of that moment; the keys become the JSON
    /// property names.
    /// </summary>
    public IReadOnlyDictionary<string, object?> CheckInFields() =>
        new Dictionary<string, object?>
        {
            ["installId"] = InstallId,
            ["idNew"] = IdNew,
            ["mg"] = Mg,
            ["hw"] = Hw,
            ["version"] = Version,
            ["channel"] = Channel,
            ["os"] = Os,
            ["winBuild"] = WinBuild,
            ["arch"] = Arch,
            ["locale"] = Locale,
            ["installKind"] = InstallKind,
            ["firstStart"] = FirstStart,
            ["prevVersion"] = PrevVersion,
            ["vm"] = Vm,
            ["clients"] = Clients,
        };

    /// <summary>
    /// Values are typed object, so they serialize by their runtime type: bool, int, string or null.
    /// </summary>
    public string CheckInJson() => System.Text.Json.JsonSerializer.Serialize(CheckInFields());

    internal static string NormalizeChannel(string? channel) =>
        string.Equals((channel ?? "").Trim(), "beta", StringComparison.OrdinalIgnoreCase) ? "beta" : "release";

    internal static string NormalizeArch(string? arch)
    {
        var a = (arch ?? "").Trim().ToLowerInvariant();
        // "ARM" and "arm64" map to "arm64"; every other value, "x86" included, maps to "x64".
        return a is "arm64" or "arm" ? "arm64" : "x64";
    }

    internal static string NormalizeLocale(string? locale) =>
        (locale ?? "").Trim().StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-Hans" : "en";

    internal static string NormalizeKind(string? kind)
    {
        var k = (kind ?? "").Trim().ToLowerInvariant();
        // An unknown or empty kind falls back to "setup".
        return k is "setup" or "portable" or "dev" ? k : "setup";
    }
}
