using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.Diagnostics;

/// <summary>
/// Walks every page/state the way a user would (navigation + ViewModel state, no artificial content)
/// and saves a window capture per page. Gated behind YS_DESKTOP_SWEEP_DIR; the whole thing exits when
/// the walk is done. Captures each 90% of the ScrollView's height when the page scrolls (up to eight
/// pages), so content below the fold is verifiable too.
/// </summary>
internal static class SweepDriver
{
    public const string DirEnv = "YS_DESKTOP_SWEEP_DIR";
    static IntPtr _hwnd;
    static int _fails;

    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);
    [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr h);
    [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr h, IntPtr dc);
    [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int w, int h);
    [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr o);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr o);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] static extern int GetDIBits(IntPtr dc, IntPtr bmp, uint start, uint lines, byte[] bits, ref BITMAPINFO bi, uint usage);
    struct RECT { public int L, T, R, B; }
    struct BITMAPINFO { public int biSize, biWidth, biHeight; public short biPlanes, biBitCount; public int biCompression, biSizeImage, biXPels, biYPels, biClrUsed, biClrImportant; }

    public static bool Enabled => !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(DirEnv));
    static string Out => Environment.GetEnvironmentVariable(DirEnv)!;
    // Non-null only in the parent-relays-two-instances a/b mode; a single instance leaves both unset.
    static string? Sync => Environment.GetEnvironmentVariable("YS_LINK_SYNC");
    static bool ShortRun => Environment.GetEnvironmentVariable("YS_LINK_MODE") == "short";
    static string Me = "", Other = "";
    static string Tag => Environment.GetEnvironmentVariable("YS_SWEEP_TAG") ?? "run";
    static void Log(string m) { try { File.AppendAllText(Path.Combine(Out, "sweep-" + Tag + ".log"), DateTime.Now.ToString("HH:mm:ss.fff") + " " + m + Environment.NewLine); } catch { } }

    // Run the window off-screen at the configured capture size (YS_SWEEP_SIZE, default 1440x900).
    public static void Prepare(Window w)
    {
        var size = (Environment.GetEnvironmentVariable("YS_SWEEP_SIZE") ?? "1440x900").Split('x');
        w.X = -14000; w.Y = -14000;
        w.Width = double.Parse(size[0]); w.Height = double.Parse(size[1]);
    }

    // Three sample accounts x two characters, two squads, two layouts and the remote link's computer
    // name, so every screen (Sessions per-account cards, rosters, squad editor, Accounts, Linking,
    // Settings) renders data the way a real multi-account setup does instead of the empty state.
    public static void Seed()
    {
        Directory.CreateDirectory(Out);
        try { SeedCore(); }
        catch (Exception e) { Log("seed failed: " + e); }
    }

    static void SeedCore()
    {
        var classNames = new[] { "Guardian", "Templar", "Assassin", "Wizard", "Troubador", "Paladin" };
        var characterNames = new[] { "Sampletank", "Samplehealer", "Samplestab", "Samplemage", "Samplebard", "Samplepally" };

        // Memory-only stores: nothing seeded here persists past this process.
        var sampleAccounts = new VALNOTRA.Desktop.Services.AccountStore(null, true);
        for (var a = 0; a < 3; a++)
        {
            var acc = new VALNOTRA.Desktop.Models.Account
            {
                Name = "Sample Account " + (char)('A' + a),
                AccountName = "sample_login_" + (char)('a' + a),
                Password = "sample-password",
            };
            for (var i = 0; i < 2; i++)
                acc.Characters.Add(new VALNOTRA.Desktop.Models.Character
                {
                    Name = characterNames[a * 2 + i], Server = "Sample Server", Class = classNames[a * 2 + i],
                    Level = 120 + i * 10,
                    LastLaunchedUtc = DateTime.UtcNow.AddHours(-(a * 2 + i + 1)),
                });
            sampleAccounts.AddAccount(acc);
        }

        // A 6-member squad with a primary, and a duo: enough to show Followers & formation, the Primary
        // chip and the formation sliders on live cards without the editor looking artificial.
        var store = new VALNOTRA.Desktop.Services.TeamStore(null, true);
        var squad = new VALNOTRA.Desktop.Models.Team
        {
            Name = "Sample Raid Squad", LayoutName = "Sample primary large",
            PrimaryAccountName = "Sample Account A", PrimaryCharacterName = characterNames[0],
            FollowPrimary = true, FormGroup = true,
        };
        for (var a = 0; a < 3; a++)
            for (var i = 0; i < 2; i++)
                squad.Members.Add(new VALNOTRA.Desktop.Models.TeamMember { AccountName = "Sample Account " + (char)('A' + a), CharacterName = characterNames[a * 2 + i] });
        store.AddTeam(squad);
        var duo = new VALNOTRA.Desktop.Models.Team { Name = "Sample Duo", LayoutName = "Sample grid" };
        duo.Members.Add(new VALNOTRA.Desktop.Models.TeamMember { AccountName = "Sample Account A", CharacterName = characterNames[0] });
        duo.Members.Add(new VALNOTRA.Desktop.Models.TeamMember { AccountName = "Sample Account B", CharacterName = characterNames[2] });
        store.AddTeam(duo);

        // Layouts stay memory-only as well.
        var layouts = new VALNOTRA.Desktop.Services.LayoutStore(null, true);
        layouts.AddLayout(VALNOTRA.Desktop.ViewModels.LayoutPresetGenerator.PrimaryLarge(6, "Sample primary large"));
        layouts.AddLayout(VALNOTRA.Desktop.ViewModels.LayoutPresetGenerator.Grid(6, 1920, 1080, "Sample grid"));

        new VALNOTRA.Desktop.RemoteLink.RemoteLinkSettingsStore(null).Save(new VALNOTRA.Desktop.RemoteLink.RemoteLinkSettings { ComputerName = "Sample Computer" });
        Log("seeded");
    }

    public static void Start(Window window)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(4000); // let Shell + a page render once first
                await MainThread.InvokeOnMainThreadAsync(() => RunAsync(window));
            }
            catch (Exception e) { Log("FATAL " + e); }
            finally { Log("done"); Environment.Exit(0); }
        });
    }

    // The MAUI application's service provider, which the pages resolve their view models from.
    static IServiceProvider Sp => IPlatformApplication.Current!.Services;

    static async Task RunAsync(Window window)
    {
#if WINDOWS
        _hwnd = window.Handler?.PlatformView is Microsoft.UI.Xaml.Window nw ? WinRT.Interop.WindowNative.GetWindowHandle(nw) : IntPtr.Zero;
        if (_hwnd == IntPtr.Zero) { Log("no hwnd"); return; }

        GetWindowRect(_hwnd, out var rc);
        Log($"hwnd={_hwnd} rect={rc.L},{rc.T},{rc.R},{rc.B} ({rc.R - rc.L}x{rc.B - rc.T} px)");
#else
        // Off Windows there is no native window to capture: the walk runs and logs each stop.
        Log("no native window: shots are logged, not captured");
#endif

        var shell = Shell.Current; // App.CreateWindow has already run by the time this fires

        await Go("//Launch");
        await Task.Delay(1500);

        // YS_SWEEP_ONLY=onboarding/sessions/health runs just that part of the sweep.
        var only = Environment.GetEnvironmentVariable("YS_SWEEP_ONLY");
        // Two driven instances: the cross-instance remote-link suite.
        if (only is "link-host" or "link-ctrl") { await RemoteLive(only == "link-host"); return; }
        if (only == "onboarding") { await SetupGuide(); return; }
        if (only == "sessions") { await PopulatedSessions(); return; }
        if (only == "health") { await HealthViews(); return; }

        // First: the main pages, each captured down its full scroll.
        var plain = new[]
        {
            ("launch", "Launch"), ("sessions", "ControlCenter"), ("squads", "Squads"),
            ("characters", "Accounts"), ("layouts", "Layouts"),
            ("link", "Linking"), ("instance-controller", "InstanceController"), ("logs", "Logs"),
        };
        foreach (var (name, route) in plain)
        {
            await Go("//" + route);
            await Shot(name, scroll: true);
        }

        // Settings opens on its own page now (sidebar of sections), not under the Control Center flyout.
        await Go("//Settings");
        foreach (var s in new[] { "general", "remote", "pins", "hotkeys", "keymaps", "advanced" })
        {
            try { ((Shell.Current.CurrentPage as ContentPage)?.BindingContext as VALNOTRA.Desktop.ViewModels.SettingsViewModel)?.ShowSectionCommand.Execute(s); }
            catch (Exception e) { Log("settings section " + s + " failed: " + e.Message); }
            await Task.Delay(900);
            await Shot("settings-" + s, scroll: true);
        }
        await Go("//Launch");

        // Load the sample squad into the editor so it renders with real content rather than an empty shell.
        var sq = Sp.GetRequiredService<VALNOTRA.Desktop.ViewModels.SquadEditViewModel>();
        sq.Load("Sample Raid Squad");
        await Go("SquadEdit");
        await Shot("squad-editor", scroll: true);
        await Back();
        await Go("//Logs");
        // Prove the shared popup published: open it, grab it, close it.
        _ = Sp.GetRequiredService<VALNOTRA.Desktop.Services.ReportProblemLauncher>().ShowAsync(30, "");
        await Task.Delay(1500);
        await Shot("logs-report-popup", scroll: false);
        await PopModals();

        // Remote link popups + the link chip's states, driven with fake text. The private setters are
        // set via reflection so no real code/endpoint is ever used; PopModals() clears whatever was opened.
        var link = Sp.GetRequiredService<VALNOTRA.Desktop.ViewModels.RemoteLinkViewModel>();
        var svc = (VALNOTRA.Desktop.RemoteLink.RemoteLinkService)typeof(VALNOTRA.Desktop.ViewModels.RemoteLinkViewModel)
            .GetField("_service", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(link)!;
        await Go("//Launch");

        // Show a code popup: a live 8-character code, counting down from ten minutes.
        SetProp(svc, "Code", "ABCD2345");
        SetProp(svc, "CodeExpiresUtc", DateTime.UtcNow.AddMinutes(10));
        SetState(svc, VALNOTRA.Desktop.RemoteLink.RemoteLinkState.WaitingForCode);
        await Push(new VALNOTRA.Desktop.Pages.RemoteLinkPopupPage(link));
        await Task.Delay(1200);
        await Shot("remote-code-popup", scroll: false);
        await PopModals();

        // Allow / deny: the "who is asking" popup with a 10-minute countdown.
        SetState(svc, VALNOTRA.Desktop.RemoteLink.RemoteLinkState.Idle);
        await Push(new VALNOTRA.Desktop.Pages.RemoteLinkApprovalPage(link,
            new VALNOTRA.Desktop.RemoteLink.RemoteAskInfo("Sample Den PC", "203.0.113.24", "US", 12),
            CancellationToken.None, DateTime.UtcNow.AddSeconds(600)));
        await Task.Delay(1200);
        await Shot("remote-allow-deny-popup", scroll: false);
        await PopModals();

        // Connected on THIS computer: the banner on Launch and on Sessions. The state is put back to
        // Idle at the end.
        SetProp(svc, "PeerName", "Sample Den PC");
        SetProp(svc, "PeerIp", "203.0.113.24");
        SetProp(svc, "PeerCountry", "US");
        SetProp(svc, "ConnectedSinceUtc", DateTime.UtcNow.AddMinutes(-4));
        SetProp(svc, "LastCommand", "sample command");
        SetState(svc, VALNOTRA.Desktop.RemoteLink.RemoteLinkState.Connected);
        await Go("//Launch");
        await Task.Delay(800);
        await Shot("remote-active-banner-launch", false);
        await Go("//ControlCenter");
        await Task.Delay(800);
        await Shot("remote-active-banner-sessions", false);
        SetState(svc, VALNOTRA.Desktop.RemoteLink.RemoteLinkState.Idle);
        await Go("//Launch");

        // The link chip's badge states, captured on Launch.
        var launchVm = (Shell.Current.CurrentPage as ContentPage)?.BindingContext;
        foreach (var (name, relay, reach) in new[] { ("ready", true, true), ("local-only", true, false), ("not-ready", false, false) })
        {
            try { SetChip(launchVm!, relayHealthy: relay, reachable: reach); }
            catch (Exception e) { Log("chip " + name + " failed: " + e.Message); }
            await Task.Delay(700);
            await Shot("launch-chip-" + name, scroll: false);
        }

        await HealthViews();
        await SetupGuide();
        await PopulatedSessions();
    }

    // Publishes a clean and a problem health snapshot and captures Launch and the Settings advanced
    // section under each.
    static async Task HealthViews()
    {
        var hs = Sp.GetRequiredService<VALNOTRA.Desktop.Health.HealthService>();
        const VALNOTRA.Control.Health.HealthStatus ok = VALNOTRA.Control.Health.HealthStatus.Ok;
        const VALNOTRA.Control.Health.HealthStatus warn = VALNOTRA.Control.Health.HealthStatus.Degraded;
        const VALNOTRA.Control.Health.HealthStatus error = VALNOTRA.Control.Health.HealthStatus.Failed;
        string loc(string key) => VALNOTRA.Desktop.Localization.LocalizationResourceManager.Current[key];
        string text(string key, string en, params object[] a) => VALNOTRA.Desktop.Localization.LocFormat.Text(loc, key, en, a);
        VALNOTRA.Desktop.Health.ClientHealth[] clients(bool problems) =>
        [
            new VALNOTRA.Desktop.Health.ClientHealth(900001, "Sampletank", SampleReport("payload", 900001,
                ("offsets.build", ok, "offset build check OK: live client build 19419L == validatedAgainstBuild 19419L"),
                ("offsets.accessors", ok, "300 match, 0 drift, 0 not found, 0 ambiguous of 300"),
                ("config.files", ok, "eq2-offsets.json and accessor-signatures.json present (plain)"),
                ("control.pipe", ok, "listening on VALNOTRA.Control.900001"))),
            new VALNOTRA.Desktop.Health.ClientHealth(900002, "Samplehealer", SampleReport("payload", 900002,
                ("offsets.build", ok, "offset build check OK: live client build 19419L == validatedAgainstBuild 19419L"),
                ("offsets.accessors", ok, "300 match, 0 drift, 0 not found, 0 ambiguous of 300"),
                ("config.files", problems ? warn : ok, problems ? "missing: accessor-signatures.json" : "eq2-offsets.json and accessor-signatures.json present (plain)"),
                ("control.pipe", ok, "listening on VALNOTRA.Control.900002"))),
        ];
        var clean = new VALNOTRA.Desktop.Health.HealthSnapshot(DateTime.UtcNow, SampleReport("desktop", 0,
            ("setup.runtime", ok, text("Gate_FoundFmt", "{0} under '{1}' ({2}; hostfxr {3}).", "Microsoft.NETCore.App 10.0.0", @"C:\dotnet", text("Gate_SourceDefault", "default - no payload runtimeconfig found"), "10.0.0")),
            ("setup.game", ok, @"C:\Games\EverQuest2\EverQuest2.exe"),
            ("setup.payload", ok, text("Setup_PayloadOkFmt", "{0} - {1} bundle, {2} files, staged {3:yyyy-MM-dd HH:mm:ss}.", @"C:\GarteTro\payload", "Release", 12, DateTime.Now)),
            ("setup.offsets", ok, text("Setup_OffsetsDetailFmt", "{0} (validated against game build {1}{2}).", @"C:\GarteTro\payload\eq2-offsets.json", "19419L", "")),
            ("setup.accounts", ok, text("Setup_AccountsOkFmt", "{0} character(s), {1} name(s).", 6, 6)),
            ("addin.files", ok, text("Stale_UpToDateFmt", "Staged payload ({0:yyyy-MM-dd HH:mm:ss}) is up to date with the source build ({1:yyyy-MM-dd HH:mm:ss}, {2}).", DateTime.Now, DateTime.Now, "Release")),
            ("relay.hosting", ok, VALNOTRA.Desktop.Health.DesktopHealth.MapRelay(false, false, null, loc).Detail),
            ("settings.readable", ok, VALNOTRA.Desktop.Health.DesktopHealth.MapSettings(null, loc).Detail)), clients(false));
        var problemSnapshot = new VALNOTRA.Desktop.Health.HealthSnapshot(DateTime.UtcNow, SampleReport("desktop", 0,
            ("setup.runtime", ok, text("Gate_FoundFmt", "{0} under '{1}' ({2}; hostfxr {3}).", "Microsoft.NETCore.App 10.0.0", @"C:\dotnet", text("Gate_SourceDefault", "default - no payload runtimeconfig found"), "10.0.0")),
            ("setup.game", error, VALNOTRA.Desktop.Services.TeamLaunchValidator.GameExePreflight(@"C:\Games\EverQuest2\EverQuest2.exe", _ => false, loc) + " | next: " + text("Setup_FixGame", "Use 'Edit launch settings...' and point 'Game / loader executable' at EverQuest2.exe in your EverQuest II install folder.")),
            ("setup.payload", ok, text("Setup_PayloadOkFmt", "{0} - {1} bundle, {2} files, staged {3:yyyy-MM-dd HH:mm:ss}.", @"C:\GarteTro\payload", "Release", 12, DateTime.Now)),
            ("addin.files", warn, text("Stale_OlderFmt", "STALE PAYLOAD: staged {0} ({1:yyyy-MM-dd HH:mm:ss}) is OLDER than the source build ({2:yyyy-MM-dd HH:mm:ss}, {3}). Staged payload older than source - re-stage to avoid stale payload behavior.", "VALNOTRA.Payload.dll", DateTime.Now.AddHours(-5), DateTime.Now, "Release")),
            ("relay.hosting", ok, VALNOTRA.Desktop.Health.DesktopHealth.MapRelay(false, false, null, loc).Detail),
            ("settings.readable", ok, VALNOTRA.Desktop.Health.DesktopHealth.MapSettings(null, loc).Detail)), clients(true));

        // Both snapshots, each on Launch and on the Settings advanced section.
        foreach (var (tag, snap) in new[] { ("ok", clean), ("problems", problemSnapshot) })
        {
            hs.Publish(snap);
            await Task.Delay(900);
            await Go("//Launch"); await Task.Delay(800);
            await Shot("launch-health-" + tag, false);
            await Go("//Settings");
            try { ((Shell.Current.CurrentPage as ContentPage)?.BindingContext as VALNOTRA.Desktop.ViewModels.SettingsViewModel)?.ShowSectionCommand.Execute("advanced"); }
            catch (Exception e) { Log("health settings failed: " + e.Message); }
            await Task.Delay(900);
            await Shot("settings-health-" + tag, true);
            try { ((Shell.Current.CurrentPage as ContentPage)?.BindingContext as VALNOTRA.Desktop.ViewModels.SettingsViewModel)?.ShowSectionCommand.Execute("general"); }
            catch { }
        }
    }

    static VALNOTRA.Control.Health.HealthReport SampleReport(string side, int pid, params (string name, VALNOTRA.Control.Health.HealthStatus s, string d)[] checks)
    {
        var r = new VALNOTRA.Control.Health.HealthReport
        {
            Side = side, Pid = pid, GeneratedUtc = DateTime.UtcNow, LastFullUtc = DateTime.UtcNow,
            Full = true, GameBuild = "19419L", AddInBuild = "sample-build",
        };
        foreach (var (name, s, d) in checks) r.Checks.Add(new VALNOTRA.Control.Health.HealthCheckResult(name, s, d));
        return r;
    }

    // The Setup Guide: first step, the character step with a filled-in entry, then the squad step.
    static async Task SetupGuide()
    {
        await Go("//Onboarding");
        await Shot("setup-guide", scroll: true);
        var vm = Sp.GetRequiredService<VALNOTRA.Desktop.ViewModels.OnboardingViewModel>();
        vm.Go(1);
        vm.Characters?.AddCmd.Execute(null);
        if (vm.Characters is not null)
        {
            vm.Characters.EditName = "Samplehero";
            vm.Characters.EditServer = "Sample Server";
            vm.Characters.EditAccountName = "account 1";
        }
        await Task.Delay(700);
        await Shot("setup-guide-character", scroll: true);
        vm.Go(2);
        await Task.Delay(700);
        await Shot("setup-guide-squad", scroll: true);
        vm.Go(0);
    }

    // Sessions with a fake roster, then one card's More menu and the Tools popup.
    static async Task PopulatedSessions()
    {
        await Go("//ControlCenter");
        await FakeRoster();
        await Task.Delay(1500);
        await Shot("sessions-populated", scroll: true);
        var sv = Sp.GetRequiredService<VALNOTRA.Desktop.ViewModels.SessionsViewModel>();
        foreach (var card in sv.Groups.SelectMany(g => g.Cards).Take(1))
            card.MoreOpen = true;
        await Task.Delay(700);
        await Shot("sessions-card-more", scroll: true);
        sv.ToolsOpen = true;
        await Task.Delay(700);
        await Shot("sessions-tools-popup", scroll: true);
        sv.ToolsOpen = false;
    }

    // Switches the launch page's link chip between its badge states by setting the relay-health and
    // reachability fields it reads, then raising its change.
    static void SetChip(object vm, bool relayHealthy, bool reachable)
    {
        var t = vm.GetType();
        var cc = t.GetField("_cc",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(vm)!;
        cc.GetType().GetField("_relayHealthy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(cc, relayHealthy);
        var reach = t.GetField("_reach", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(vm);
        reach?.GetType().GetField("<Reachable>k__BackingField", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(reach, reachable);
        t.GetMethod("RaiseLinkChip", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(vm, null);
    }

    // Fake roster entries (five running sessions, one outside any squad) plus Sessions activity lines,
    // so the Sessions per-account view shows live cards instead of the empty state.
    static async Task FakeRoster()
    {
        try
        {
            var roster = Sp.GetRequiredService<VALNOTRA.Desktop.Services.SessionRoster>();
            var applyStatus = typeof(VALNOTRA.Desktop.Models.SessionStatus).GetMethod("ApplyStatus",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)!;
            var pid = 900001;
            var setup = new (string name, string account)[]
            {
                ("Sampletank", "Sample Account A"), ("Samplehealer", "Sample Account A"),
                ("Samplestab", "Sample Account B"), ("Samplemage", "Sample Account B"),
                ("Samplesolo", "Sample Account C"), // belongs to no squad: goes to the Other group
            };
            var i = 0;
            foreach (var (name, account) in setup)
            {
                var e = new VALNOTRA.Desktop.Services.RosterEntry(pid++);
                typeof(VALNOTRA.Desktop.Services.RosterEntry).GetProperty("Character", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)!.SetValue(e, name);
                typeof(VALNOTRA.Desktop.Services.RosterEntry).GetProperty("Server", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)!.SetValue(e, "Sample Server");
                typeof(VALNOTRA.Desktop.Services.RosterEntry).GetProperty("Account", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)!.SetValue(e, account);
                // Running, online, mid-zone: every field a normal session publishes, so the card renders
                // a real line of activity.
                applyStatus.Invoke(e.Status, new object[] { VALNOTRA.Desktop.Models.SessionState.InWorld, name, "Sample Zone",
                    900 - i * 150, 1000, 700 + i * 50, 1000, 120 + i, 12, DateTime.UtcNow });
                roster.Entries.Add(e);
                i++;
            }
            await Task.Delay(500);

            // Push a couple of launch lines into the page's activity feed, then show it.
            if (Shell.Current.CurrentPage is ContentPage page && page.BindingContext is VALNOTRA.Desktop.ViewModels.SessionsViewModel sv)
            {
                var feed = (VALNOTRA.Desktop.Services.SessionsActivityFeed)typeof(VALNOTRA.Desktop.ViewModels.SessionsViewModel)
                    .GetField("_feed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)!.GetValue(sv)!;
                feed.Launched("Sample Duo", TimeSpan.FromSeconds(18));
                feed.Launched("Sample Raid Squad", TimeSpan.FromSeconds(42));
                typeof(VALNOTRA.Desktop.ViewModels.SessionsViewModel).GetMethod("ShowFeed",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)!.Invoke(sv, null);
            }
            else Log("fake roster: Sessions view model not found");

            await Task.Delay(300);
        }
        catch (Exception e) { Log("fake roster failed: " + e); }
    }

    // Logs the first three Height=32 Buttons on the current page: their laid-out height and, on WinUI,
    // the native MinHeight/Height/Padding. Diagnostic only; called just before each capture.
    static void LogDenseButtons(string name)
    {
        try
        {
            int logged = 0;
            void Walk(IVisualTreeElement? node)
            {
                if (node is Button b && Math.Abs(b.HeightRequest - 32) < 0.1 && logged < 3)
                {
                    logged++;
#if WINDOWS
                    var winui = b.Handler?.PlatformView as Microsoft.UI.Xaml.Controls.Button;
                    string winInfo = winui is null ? "" :
                        $" winui MinHeight={winui.MinHeight} Height={winui.Height} ActualHeight={winui.ActualHeight:0.#} Padding={winui.Padding}";
#else
                    string winInfo = "";
#endif
                    Log($"dense button '{b.Text}' on {name}: Height={b.Height:0.#} HeightRequest={b.HeightRequest} MinimumHeightRequest={b.MinimumHeightRequest}{winInfo}");
                }
                foreach (var child in node?.GetVisualChildren() ?? Enumerable.Empty<IVisualTreeElement>()) Walk(child);
            }
            Walk(Shell.Current?.CurrentPage);
        }
        catch (Exception e) { Log("dense log failed: " + e.Message); }
    }

    // Capture the page; when it scrolls, roll its real scroll and capture each stop (up to eight).
    static async Task Shot(string name, bool scroll)
    {
        // Settle at the top: the scroll position carries across navigations, and a page that was
        // captured mid-scroll last time would otherwise open half-scrolled.
        if (scroll) { try { var top = FindScroll(Shell.Current.CurrentPage as ContentPage); if (top is not null) await Guard(top.ScrollToAsync(0, 0, false), "top", 1500); } catch { } }
        await Task.Delay(500);
        LogDenseButtons(name);
        Capture(name + (scroll ? "-p1" : ""));
        if (!scroll) return;

        try
        {
            var sv = FindScroll(Shell.Current.CurrentPage as ContentPage);
            if (sv is null) { Log("no scrollview for " + name); return; }
            var view = sv.Height;
            var total = sv.ContentSize.Height;
            Log($"scroll {name}: view={view:0} content={total:0}");
            for (int page = 2; page <= 8 && (page - 2) * view * .9 < total - view - 1; page++)
            {
                await Guard(sv.ScrollToAsync(0, Math.Min((page - 1) * view * .9, total - view), false), "scroll", 1500);
                await Task.Delay(500);
                Capture(name + "-p" + page);
            }
        }
        catch (Exception e) { Log("scroll failed for " + name + ": " + e.Message); }
    }

    // The page's own scroll is the widest one taller than 100.
    static ScrollView? FindScroll(Element? root)
    {
        var all = new List<ScrollView>();
        void Walk(Element? e)
        {
            if (e is null) return;
            if (e is ScrollView s) { all.Add(s); Walk(s.Content); return; }
            if (e is ContentPage cp) { Walk(cp.Content); return; }
            if (e is ContentView cv) { Walk(cv.Content); return; }
            if (e is Border b) { Walk(b.Content); return; }
            if (e is Layout l) foreach (var c in l.Children) Walk(c as Element);
        }
        Walk(root);
        return all.Where(x => x.Height > 100).OrderByDescending(x => x.Width).FirstOrDefault();
    }

    static void Capture(string name)
    {
        if (!OperatingSystem.IsWindows())
        {
            Log($"shot {name}: {Shell.Current?.CurrentPage?.GetType().Name} (not captured off Windows)");
            return;
        }
        try
        {
            GetWindowRect(_hwnd, out var rc);
            int w = rc.R - rc.L, h = rc.B - rc.T;
            IntPtr wdc = GetDC(IntPtr.Zero), mem = CreateCompatibleDC(wdc), bmp = CreateCompatibleBitmap(wdc, w, h);
            var old = SelectObject(mem, bmp);
            bool ok = PrintWindow(_hwnd, mem, 2);
            var bi = new BITMAPINFO { biSize = 40, biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
            var px = new byte[w * h * 4];
            GetDIBits(mem, bmp, 0, (uint)h, px, ref bi, 0);
            SelectObject(mem, old); DeleteObject(bmp); DeleteDC(mem); ReleaseDC(IntPtr.Zero, wdc);
            for (int i = 3; i < px.Length; i += 4) px[i] = 255;
            using var fs = File.Create(Path.Combine(Out, name + ".bmp"));
            using var bw = new BinaryWriter(fs);
            bw.Write((ushort)0x4D42); bw.Write(54 + px.Length); bw.Write(0); bw.Write(54);
            bw.Write(40); bw.Write(w); bw.Write(-h); bw.Write((short)1); bw.Write((short)32);
            bw.Write(0); bw.Write(px.Length); bw.Write(0); bw.Write(0); bw.Write(0); bw.Write(0);
            bw.Write(px);
            Log($"shot {name} {w}x{h} pw={ok}");
        }
        catch (Exception e) { Log("capture failed " + name + ": " + e.Message); }
    }

    // Waits for a task at most ms milliseconds, logging a timeout or fault instead of throwing.
    static async Task Guard(Task t, string what, int ms = 6000)
    {
        if (await Task.WhenAny(t, Task.Delay(ms)) != t) Log("timeout: " + what);
        else if (t.IsFaulted) Log("fault: " + what + ": " + t.Exception?.GetBaseException().Message);
    }

    static async Task Go(string route)
    {
        await Guard(Shell.Current.GoToAsync(route), "go " + route, 6000);
        await Task.Delay(1400);
    }
    static async Task Back()
    {
        await Guard(Shell.Current.GoToAsync(".."), "back", 6000);
        await Task.Delay(800);
    }
    static async Task Push(Page p)
    {
        await Guard(Shell.Current.CurrentPage.Navigation.PushModalAsync(p), "push modal", 6000);
    }
    static async Task PopModals()
    {
        var nav = Shell.Current.Navigation;
        while (nav.ModalStack.Count > 0)
        {
            await Guard(nav.PopModalAsync(), "pop modal", 6000);
            await Task.Delay(300);
        }
        await Task.Delay(500);
    }

    // Sets a private-set auto-property through its compiler-generated backing field.
    static void SetProp(object o, string prop, object? value)
    {
        o.GetType().GetField("<" + prop + ">k__BackingField", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .SetValue(o, value);
    }
    // Moves the service to a state through its private Set method.
    static void SetState(VALNOTRA.Desktop.RemoteLink.RemoteLinkService svc, VALNOTRA.Desktop.RemoteLink.RemoteLinkState s)
    {
        typeof(VALNOTRA.Desktop.RemoteLink.RemoteLinkService).GetMethod("Set", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(svc, new object[] { s });
    }

    /// <summary>Accepts the native confirm dialog by invoking its primary button.</summary>
    static bool AcceptNativeDialog()
    {
#if !WINDOWS
        return false; // no native dialogs off Windows
#else
        try
        {
            // Walk the open popups of the main window's xaml root, looking for a child exposing a
            // PrimaryButton (what ContentDialog renders).
            var mauiWindow = (VALNOTRA.Desktop.AppShell.HostApp == null
                ? null
                : VALNOTRA.Desktop.AppShell.HostApp.Windows.FirstOrDefault()) ??
                Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault();
            if (mauiWindow?.Handler?.PlatformView is not Microsoft.UI.Xaml.Window nativeWindow)
            {
                Log("accept dialog: no native window: " +
                    (Microsoft.Maui.Controls.Application.Current == null ? "Application.Current is null" :
                     Microsoft.Maui.Controls.Application.Current.Windows.Count + " maui window(s), handler " +
                     mauiWindow?.Handler?.GetType().Name + ", platformview " + mauiWindow?.Handler?.PlatformView?.GetType().Name));
                return false;
            }

            var root = nativeWindow.Content?.XamlRoot;
            if (root == null) return false;
            foreach (var popup in Microsoft.UI.Xaml.Media.VisualTreeHelper.GetOpenPopupsForXamlRoot(root))
            {
                if (popup.Child == null) continue;
                if (FindXaml(popup.Child, "PrimaryButton") is Microsoft.UI.Xaml.Controls.Button primaryButton &&
                    primaryButton.Visibility == Microsoft.UI.Xaml.Visibility.Visible)
                {
                    new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(primaryButton).Invoke();
                    return true;
                }
            }
        }
        catch (Exception ex) { Log("accept dialog failed: " + ex.Message); }
        return false;
#endif
    }

#if WINDOWS
    static Microsoft.UI.Xaml.DependencyObject? FindXaml(Microsoft.UI.Xaml.DependencyObject? root, string name)
    {
        if (root == null)
            return null;
        if (root is Microsoft.UI.Xaml.FrameworkElement fe && fe.Name == name)
            return root;
        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var found = FindXaml(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i), name);
            if (found != null)
                return found;
        }
        return null;
    }
#endif

    /// <summary>
    /// Drives the real app for one side of a two-instance remote-link run: typed entry boxes, allow
    /// popup, persistent banner, Disconnect from the banner / popup / chip, trusted reconnect with no
    /// popup, and removing a trusted computer under a connected link. The two sides meet through
    /// marker files in the YS_LINK_SYNC folder.
    /// </summary>
    static async Task RemoteLive(bool host)
    {
        Me = host ? "host" : "ctrl"; Other = host ? "ctrl" : "host";
        var vm = Sp.GetRequiredService<VALNOTRA.Desktop.ViewModels.RemoteLinkViewModel>();
        var svc = Sp.GetRequiredService<VALNOTRA.Desktop.RemoteLink.RemoteLinkService>();
        var ctl = Sp.GetRequiredService<VALNOTRA.Desktop.RemoteLink.RemoteLinkController>();
        var settings = Sp.GetRequiredService<VALNOTRA.Desktop.RemoteLink.RemoteLinkSettings>();

        // The approval path is whichever ApprovalHandler the view model registered at startup (one
        // popup) - hook it so the driver sees every approval request, popped or auto.
        int approvals = 0;
        var origAsk = vm.ApprovalHandler;
        vm.ApprovalHandler = (who, ct) => { approvals++; return origAsk(who, ct); };

        Log($"remote live: role={Me} name={settings.ComputerName} relay={settings.RelayUrl} lang={Environment.GetEnvironmentVariable("YS_LOCALE")} short={ShortRun}");
        try { await Script(host, vm, svc, ctl, () => approvals); }
        catch (Exception e) { _fails++; Log("EXCEPTION " + e); Signal("FAIL"); }
        Signal("end");
        await WaitFor("end", 40);
        Log("remote live finished, failures=" + _fails);
        if (_fails > 0) Signal("FAIL");
    }

    // Drops this side's marker file for the other side to wait on.
    static void Signal(string name)
    {
        try { File.WriteAllText(Path.Combine(Sync!, Me + "." + name), DateTime.UtcNow.ToString("o")); } catch { }
    }

    static async Task<bool> WaitFor(string name, int sec = 120)
    {
        var end = DateTime.UtcNow.AddSeconds(sec);
        while (DateTime.UtcNow < end)
        {
            if (File.Exists(Path.Combine(Sync!, Other + "." + name))) return true;
            if (File.Exists(Path.Combine(Sync!, Other + ".FAIL"))) { Log("other side failed, giving up on " + name); return false; }
            await Task.Delay(150);
        }
        Log("TIMEOUT waiting for " + Other + "." + name);
        return false;
    }

    static async Task<bool> Until(Func<bool> cond, int sec, string what)
    {
        var end = DateTime.UtcNow.AddSeconds(sec);
        while (DateTime.UtcNow < end) { try { if (cond()) return true; } catch { } await Task.Delay(100); }
        Log("TIMEOUT waiting for " + what);
        return false;
    }

    static void Check(string name, bool ok, string detail = "")
    {
        if (!ok) _fails++;
        Log("CHECK " + (ok ? "PASS" : "FAIL") + " " + name + (detail.Length > 0 ? " :: " + detail : ""));
    }

    // Depth-first walk of the visual tree under root.
    static IEnumerable<Element> Tree(Element? root)
    {
        if (root is null) yield break;
        yield return root;
        if (root is IVisualTreeElement vt)
            foreach (var c in vt.GetVisualChildren())
                if (c is Element e) foreach (var x in Tree(e)) yield return x;
    }
    static bool Shown(Element e)
    {
        for (Element? p = e; p is not null; p = p.Parent)
            if (p is VisualElement ve && !ve.IsVisible) return false;
        return true;
    }
    static Page? TopPage => Shell.Current?.CurrentPage;
    static int ModalCount => Shell.Current?.Navigation.ModalStack.Count ?? 0;
    static Button? FindButton(string text) =>
        Tree(TopPage).Concat(Tree(Shell.Current?.FlyoutContent as Element))
            .OfType<Button>().FirstOrDefault(b => b.Text == text && Shown(b) && b.IsEnabled);

    static async Task<bool> Click(string text, string what)
    {
        if (!await Until(() => FindButton(text) is not null, 15, "button " + what)) return false;
        ((IButtonController)FindButton(text)!).SendClicked();
        Log("clicked " + what);
        await Task.Delay(400);
        return true;
    }

    static T? Field<T>(object o, string name) where T : class =>
        o.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(o) as T;
    static string Loc(string key) => VALNOTRA.Desktop.Localization.LocalizationResourceManager.Current[key];

    // Waits for any open popups to close, logging what is left if they do not, then settles.
    static async Task SettleModals()
    {
        if (!await Until(() => ModalCount == 0, 12, "popups closed"))
            Log("modal stack left: " + string.Join(", ", Shell.Current!.Navigation.ModalStack.Select(m => m.GetType().Name)) + "; current=" + TopPage?.GetType().Name);
        await Task.Delay(500);
    }

    // The code popup is a real PushModalAsync page; open it the way the link chip does so the
    // screenshot and the entry boxes map to a real visual state.
    static async Task OpenCodePopup(VALNOTRA.Desktop.ViewModels.RemoteLinkViewModel vm)
    {
        MainThread.BeginInvokeOnMainThread(() => vm.RaisePopup?.Invoke());
        await Until(() => TopPage is VALNOTRA.Desktop.Pages.RemoteLinkPopupPage, 10, "code popup");
        await Task.Delay(900);
    }

    static async Task Script(bool host, VALNOTRA.Desktop.ViewModels.RemoteLinkViewModel vm,
        VALNOTRA.Desktop.RemoteLink.RemoteLinkService svc, VALNOTRA.Desktop.RemoteLink.RemoteLinkController ctl, Func<int> approvals)
    {
        int rounds = ShortRun ? 1 : 2;
        await Go("//Launch");
        await Task.Delay(1500);
        await Shot("00-" + Me + "-idle-launch", scroll: false);

        for (var r = 1; r <= rounds; r++)
        {
            var tag = "r" + r + "-";
            Log("---- round " + r + (r == 1 ? " (code, Trust this computer ticked)" : " (code again, no tick)"));

            if (host)
            {
                await OpenCodePopup(vm);
                if (!await Click(Loc("RemoteLink_GetCode"), "Show a code")) throw new Exception("no Show a code button");
                if (!await Until(() => vm.HasCode, 20, "code issued")) throw new Exception("no code issued by the staging relay");
                await Task.Delay(900);
                await Shot(tag + "01-host-code-popup", scroll: false);
                File.WriteAllText(Path.Combine(Sync!, "code.txt"), svc.Code);
                Signal(tag + "code");
            }
            else
            {
                if (!await WaitFor(tag + "code", 120)) throw new Exception("host never showed a code");
                var code = File.ReadAllText(Path.Combine(Sync!, "code.txt")).Trim();
                await OpenCodePopup(vm);
                var boxes = Tree(TopPage).OfType<Entry>().Where(e => e.WidthRequest == 44).ToList();
                Check(tag + "eight boxes on the popup", boxes.Count == LinkCode.Length, boxes.Count + " boxes");
                for (var i = 0; i < LinkCode.Length && i < boxes.Count; i++) { boxes[i].Text = code[i].ToString(); await Task.Delay(180); }
                await Task.Delay(600);
                Check(tag + "boxes hold the typed code", vm.Entry.Canonical == code, "entry=" + vm.Entry.Text);
                await Shot(tag + "01-ctrl-code-entered", scroll: false);
                if (!await Click(Loc("RemoteLink_Connect"), "Connect")) throw new Exception("no Connect button");
                // Connect goes through waiting for the host's Allow to Connected.
                await Until(() => ctl.State == VALNOTRA.Desktop.RemoteLink.RemoteControllerState.WaitingForApproval || ctl.State == VALNOTRA.Desktop.RemoteLink.RemoteControllerState.Connected, 20, "paired");
                await Task.Delay(700);
                await Shot(tag + "02-ctrl-waiting-for-allow", scroll: false);
                Signal(tag + "connecting");
            }

            if (host)
            {
                if (!await WaitFor(tag + "connecting", 120)) throw new Exception("controller never connected");
                if (!await Until(() => TopPage is VALNOTRA.Desktop.Pages.RemoteLinkApprovalPage, 30, "Allow popup")) throw new Exception("no Allow popup");
                await Task.Delay(1000);
                var page = (VALNOTRA.Desktop.Pages.RemoteLinkApprovalPage)TopPage!;
                var who = page.FindByName<Label>("WhoLabel")?.Text ?? "";
                Log("allow popup text: " + who);
                Check(tag + "Allow popup names computer, ip and country", System.Text.RegularExpressions.Regex.IsMatch(who, "Sample Laptop") && System.Text.RegularExpressions.Regex.IsMatch(who, @"\d+\.\d+\.\d+\.\d+|[0-9a-f:]{3,}"), who);
                await Shot(tag + "02-host-allow-popup", scroll: false);
                if (r == 1)
                {
                    // First pairing: tick Trust so the NEXT connect is trusted (no code, no popup).
                    var trust = page.FindByName<CheckBox>("TrustBox");
                    if (trust is not null) trust.IsChecked = true;
                    await Task.Delay(700);
                    await Shot(tag + "02-host-allow-popup-trust-ticked", scroll: false);
                }
                if (!await Click(Loc("RemoteLink_Allow"), "Allow")) throw new Exception("no Allow button");
            }

            if (host)
            {
                if (!await Until(() => svc.State == VALNOTRA.Desktop.RemoteLink.RemoteLinkState.Connected, 30, "host Connected")) throw new Exception("host not connected");
                Signal(tag + "connected");
            }
            else
            {
                if (!await Until(() => ctl.State == VALNOTRA.Desktop.RemoteLink.RemoteControllerState.Connected, 30, "ctrl Connected")) throw new Exception("controller not connected");
                // The peer's roster arrives right behind the connect.
                await Until(() => vm.RemoteSquads.Count > 0, 15, "remote roster");
                Signal(tag + "connected");
            }
            if (!await WaitFor(tag + "connected", 120)) throw new Exception("peer not connected");

            await SettleModals();
            await Go("//Launch");
            await Task.Delay(3500);
            if (host)
            {
                // The banner shows on the host, in the exact spoken format.
                var nav = Sp.GetRequiredService<VALNOTRA.Desktop.ViewModels.NavViewModel>();
                var notice = nav.All.FirstOrDefault(n => n.Kind == VALNOTRA.Desktop.ViewModels.NavNoticeKind.RemoteLink);
                // The drawer is only part of the Shell's tree while open; read the banner label inside it.
                var flyout = Shell.Current?.FlyoutContent as Element;
                var bannerShown = notice != null && Tree(flyout).OfType<Label>().Any(l => l.Text == notice.Text && Shown(l));
                var spoken = notice?.Spoken ?? "";
                Log("remote notice text on screen: " + spoken);
                Check(tag + "banner visible on host", bannerShown, "");
                if (Environment.GetEnvironmentVariable("YS_LOCALE") is null or "en")
                    Check(tag + "banner exact format", System.Text.RegularExpressions.Regex.IsMatch(
                        spoken, @"^Remote link is active\. Sample Laptop - .+ \(.+\)\. (No command yet\.|Last command: .+)$"), spoken);
                await Shot(tag + "03-host-banner-launch", scroll: false);
            }
            else
            {
                // No banner on the controller's own nav; the peer's squads and characters are listed.
                var nav = Sp.GetRequiredService<VALNOTRA.Desktop.ViewModels.NavViewModel>();
                var notice = nav.All.FirstOrDefault(n => n.Kind == VALNOTRA.Desktop.ViewModels.NavNoticeKind.RemoteLink);
                Log($"remote notice on the controller: {notice?.Spoken ?? "(none)"}; remote squads={vm.RemoteSquads.Count} characters={vm.RemoteCharacters.Count}");
                Check(tag + "no remote link notice on the controller", notice is null && vm.IsConnectedToRemote, notice?.Text ?? "");
                Check(tag + "Remote rows shown", vm.RemoteSquads.Count > 0 && vm.RemoteCharacters.Count > 0, $"{vm.RemoteSquads.Count} squads, {vm.RemoteCharacters.Count} characters");
                await Shot(tag + "03-ctrl-no-nav-notice-and-remote-rows", scroll: true);
            }
            Signal(tag + "shown3");
            if (!await WaitFor(tag + "shown3", 120)) throw new Exception("peer did not reach step 3");
            if (ShortRun) { await Disconnect(host, fromHost: true, vm, svc, ctl, tag); return; }

            // Round 2: the orchestrator attempts a third pairing while connected; this link stays up
            // and the controller shows the busy message.
            if (r == 2)
            {
                Signal(tag + "readyBusy");
                if (!await Until(() => File.Exists(Path.Combine(Sync!, "orch.busyDone")), 90, "orchestrator busy attempt"))
                    Log("orchestrator never reported the busy attempt");
                await Task.Delay(500);
                if (host)
                {
                    Check(tag + "host link untouched by the third attempt", svc.State == VALNOTRA.Desktop.RemoteLink.RemoteLinkState.Connected);
                    await Shot(tag + "05-host-after-busy-attempt", scroll: false);
                }
                else
                {
                    Check(tag + "controller link untouched by the third attempt", ctl.State == VALNOTRA.Desktop.RemoteLink.RemoteControllerState.Connected);
                    await OpenCodePopup(vm);
                    await (Task)typeof(VALNOTRA.Desktop.ViewModels.RemoteLinkViewModel)
                        .GetMethod("ShowCodeAsync", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.Invoke(vm, null)!;
                    await Task.Delay(900);
                    Check(tag + "busy message shown in the app", vm.HasError && vm.LastError == vm.ErrorText("RemoteLink_ErrBusy"), vm.LastError);
                    await Shot(tag + "05-ctrl-busy-message", scroll: false);
                    await PopModals();
                    vm.LastError = "";
                }
            }

            await Disconnect(host, fromHost: r == 1, vm, svc, ctl, tag); // round 1 via banner, round 2 via popup/chip
        }

        // Round 3: trusted reconnect from the Linking tab's Trusted list - no code, no popup.
        Log("---- trusted reconnect");
        if (host)
        {
            if (!await Until(() => svc.IsReachable, 60, "host reachable for trusted computers")) Log("host never became reachable");
            Signal("reachable");
        }
        else if (!await WaitFor("reachable", 90)) throw new Exception("host never reachable");
        int asked = approvals();
        if (!host)
        {
            await Go("//Settings");
            ((Shell.Current.CurrentPage as ContentPage)?.BindingContext as VALNOTRA.Desktop.ViewModels.SettingsViewModel)?
                .ShowSectionCommand.Execute("remote"); // the Linking section
            await Task.Delay(1500);
            Check("r3 trusted list shows the host", vm.TrustedRows.Any(t => t.CanConnect), string.Join(",", vm.TrustedRows.Select(t => t.Name)));
            await Shot("r3-01-ctrl-settings-trusted", scroll: true);
            if (!await Click(Loc("RemoteLinkSettings_Connect"), "Trusted > Connect")) throw new Exception("no trusted Connect button");
            if (!await Until(() => ctl.State == VALNOTRA.Desktop.RemoteLink.RemoteControllerState.Connected, 40, "trusted connect"))
            {
                Log("trusted connect error: " + vm.LastError);
                await Shot("r3-02-ctrl-trusted-failed", scroll: true);
                throw new Exception("trusted connect failed: " + vm.LastError);
            }
            Signal("trustedConnected");
        }
        else
        {
            if (!await WaitFor("trustedConnected", 90)) throw new Exception("controller did not reconnect");
            if (!await Until(() => svc.State == VALNOTRA.Desktop.RemoteLink.RemoteLinkState.Connected, 20, "host Connected (trusted)"))
                throw new Exception("host not connected after trusted reconnect");
            await Task.Delay(500);
        }
        await Go("//Launch");
        await Task.Delay(3000);
        if (host)
        {
            Check("r3 no Allow popup on the trusted reconnect", approvals() == asked && ModalCount == 0, $"approvals {asked}->{approvals()}, modals={ModalCount}");
            await Shot("r3-02-host-banner-only", scroll: false);
        }
        else
        {
            await Until(() => vm.RemoteSquads.Count > 0, 15, "remote roster");
            await Shot("r3-02-ctrl-launch", scroll: true);
        }
        Signal("shown5");
        if (!await WaitFor("shown5", 120)) throw new Exception("peer did not reach step 5");

        // Step 7: remove the trusted computer while connected - drops on BOTH sides at once.
        Log("---- remove trusted computer while connected");
        if (host)
        {
            await Go("//Settings");
            ((Shell.Current.CurrentPage as ContentPage)?.BindingContext as VALNOTRA.Desktop.ViewModels.SettingsViewModel)?
                .ShowSectionCommand.Execute("remote");
            await Task.Delay(1500);
            await Shot("r7-01-host-settings-trusted", scroll: true);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            if (!await Click(Loc("RemoteLinkSettings_Remove"), "Trusted > Remove")) throw new Exception("no Remove button");
            await Task.Delay(1200);
            await Shot("r7-02-host-remove-confirm", scroll: false);
            // The confirm is a native WinUI ContentDialog; accept it by invoking its primary button.
            bool accepted = AcceptNativeDialog();
            Log("native confirm accepted by the driver: " + accepted);
            if (!accepted) throw new Exception("could not accept the Remove confirm dialog");
            sw.Restart();
            bool hostDrop = await Until(() => svc.State == VALNOTRA.Desktop.RemoteLink.RemoteLinkState.Idle, 15, "host link dropped");
            Check("r7 link drops at once on the host", hostDrop, sw.ElapsedMilliseconds + " ms after Remove confirmed");
            Signal("removed");
            await Task.Delay(1500);
            await Shot("r7-03-host-after-remove", scroll: true);
        }
        else
        {
            if (!await WaitFor("removed", 60)) throw new Exception("host never removed");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            bool ctrlDrop = await Until(() => ctl.State == VALNOTRA.Desktop.RemoteLink.RemoteControllerState.Idle, 15, "controller dropped");
            Check("r7 link drops on the controller", ctrlDrop, sw.ElapsedMilliseconds + " ms after the host's Remove");
            Log("controller LastErrorKey after the drop: " + ctl.LastErrorKey);
            await Go("//Settings");
            ((Shell.Current.CurrentPage as ContentPage)?.BindingContext as VALNOTRA.Desktop.ViewModels.SettingsViewModel)?
                .ShowSectionCommand.Execute("remote");
            await Task.Delay(1500);
            // The controller is told plainly that it is no longer trusted.
            Check("r7 controller is told it is no longer trusted", vm.HasError && vm.LastError == vm.ErrorText("RemoteLink_ErrNotTrusted"), vm.LastError);
            await Shot("r7-03-ctrl-after-drop", scroll: true);
        }
        Signal("step7done");
        await WaitFor("step7done", 60); // keep both processes up until the partner is done too
    }

    static async Task Disconnect(bool host, bool fromHost, VALNOTRA.Desktop.ViewModels.RemoteLinkViewModel vm,
        VALNOTRA.Desktop.RemoteLink.RemoteLinkService svc, VALNOTRA.Desktop.RemoteLink.RemoteLinkController ctl, string tag)
    {
        Log("disconnect from the " + (fromHost ? "host banner" : "controller popup"));
        if (host == fromHost)
        {
            if (!host) await OpenCodePopup(vm); // controller side: the chip's Disconnect is in the popup
            await Click(Loc("Launch_Disconnect"), fromHost ? "banner Disconnect" : "chip Disconnect");
            if (!host) await PopModals(); // close the code popup back to the chip
        }
        bool idle = await Until(() => svc.State == VALNOTRA.Desktop.RemoteLink.RemoteLinkState.Idle && ctl.State == VALNOTRA.Desktop.RemoteLink.RemoteControllerState.Idle,
            30, Me + " idle");
        Check(tag + "04 " + Me + " idle after " + (fromHost ? "banner" : "chip") + " Disconnect", idle);
        await Task.Delay(1500);
        await Shot(tag + "04-" + Me + "-idle-after-disconnect", scroll: false);
        Signal("idle" + tag);
        await WaitFor("idle" + tag, 60);
    }
}
