using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Diagnostics.Bundle;

/// <summary>"See what we are going to send" behind the report dialog: every file the bundle would
/// hold with its size and how much scrubbing was done, the note as the server will receive it, and
/// the exact scrubbed system info. Built from the same BundleReviewModel + BundleScrubber the real
/// bundle is made from, so what is on screen is what is shipped.</summary>
public sealed class ReportProblemViewModel : ObservableBase
{
    /// <summary>Text lookup for the report's strings; null uses the English defaults.</summary>
    readonly Func<string, string> _text;
    string T(string key, string english, params object[] args) => LocFormat.Text(_text, key, english, args);
    /// <summary>
    /// Always at least 1: the constructor raises 0 or a negative value to 1, so IncludedLine never
    /// reads "last 0 minutes".
    /// </summary>
    public int Minutes { get; }

    /// <summary>Fires when the report has been sent or the dialog is cancelled.</summary>
    public event EventHandler Closed;

    readonly BundleEnvironment _env;
    readonly IReportSender _sender;
    readonly string _saveDir;
    readonly IUiDispatcher _ui;
    readonly Action<string> _openFolder;
    /// <summary>Files the user added by hand (a minidump the watcher missed, a log): each becomes a
    /// row in the preview like the rest. Fixed for the life of the dialog.</summary>
    public IReadOnlyList<string> Attachments { get; }

    BundleReviewModel _model;
    bool _busy;
    bool _includeNames;
    bool _previewOpen;

    /// <summary>The last send failed; the file is already saved, so what is left is folder-or-retry.</summary>
    bool _sendFailed;
    public Cmd SaveCmd { get; }
    public Cmd SendCmd { get; }
    public Cmd OpenFolderCmd { get; }

    /// <summary>The failed-send view's cancel: backs out of the dialog. Nothing is lost, the file is
    /// already saved.</summary>
    public Cmd CloseCmd { get; }

    /// <summary>The card's footer "Cancel", the same command as <see cref="CloseCmd"/>.</summary>
    public Cmd CancelCmd { get; }
    public Cmd TryAgainCmd { get; }

    /// <summary>Captures every offered game window and adds the pictures to the report.</summary>
    public Cmd AttachScreenshotCmd { get; }

    /// <summary>Toggles the collapsible "what exactly gets sent" panel: on it, the note as it leaves
    /// and the scrubbed info block, so what went into the report is checkable by the user.</summary>
    public Cmd PreviewCmd { get; }

    /// <summary>Windows currently offered for pictures as (pid, char name), supplied by the UI.
    /// Null until set.</summary>
    public Func<IReadOnlyList<ValueTuple<int, string>>> ShotWindows { get; set; }

    /// <summary>Captures one client's window as image bytes, or null when it cannot be captured
    /// (minimized, gone).</summary>
    public Func<int, byte[]> CaptureShot { get; set; }

    /// <summary>Captured pictures, in the order they were taken.</summary>
    readonly List<ScreenshotInput> _shots = new();
    /// <summary>
    /// Both delegates are set by the UI after construction. Until both are, there is nothing to
    /// capture with.
    /// </summary>
    public bool CanAttachShot => ShotWindows != null && CaptureShot != null;

    /// <summary>The picture disclosure under the gallery, plain language: a screenshot is the game
    /// AS IT IS AT THAT MOMENT, so it shows whatever names and numbers were on screen.</summary>
    public string ShotNote => T("Report_ShotNote",
        "A picture cannot be scrubbed: it shows the game as it is on screen, so check it before you send.");
    public bool HasShots => _shots.Count > 0;
    public bool IncludeCharacterNames
    {
        get => _includeNames;
        // Names change what gets scrubbed, so the whole bundle is prepared again. The reload is
        // not awaited; IsLoading covers the gap.
        set { if (Set(ref _includeNames, value)) ReloadAsync(); }
    }
    public bool SendFailed
    {
        get => _sendFailed;
        // NotFailed is derived from this field, so its change is raised here too.
        private set { if (Set(ref _sendFailed, value)) Raise(nameof(NotFailed)); }
    }
    public bool NotFailed => !_sendFailed;
    public bool PreviewOpen
    {
        get => _previewOpen;
        private set
        {
            // PreviewText is only built while open, so toggling must make the view ask for it
            // again.
            if (Set(ref _previewOpen, value))
            {
                Raise(nameof(PreviewButtonText));
                Raise(nameof(PreviewText));
            }
        }
    }
    public string PreviewButtonText => _previewOpen ? T("Report_PreviewHide", "Hide what is sent") : T("Report_Preview", "See what is sent");

    /// <summary>The panel's content: the note exactly as it will leave (scrubbed), then the scrubbed
    /// info block verbatim. Empty while the panel is shut, so nothing is built it does not use.</summary>
    public string PreviewText
    {
        get
        {
            if (!_previewOpen || _model == null) return "";
            var sb = new System.Text.StringBuilder();
            // The fresh ScrubCounts is thrown away, so scrubbing the note here never adds to
            // ScrubCount. With names included, KnownCharacters is empty and names stay in the
            // note.
            var note = BundleScrubber.Scrub(_description ?? "", new ScrubOptions
            {
                UserName = _env.UserName,
                KnownAccounts = _env.KnownAccounts,
                KnownCharacters = _includeNames ? Array.Empty<string>() : _env.KnownCharacters,
            }, new ScrubCounts()).Trim();
            sb.AppendLine(T("Report_PreviewNote", "Your note"));
            sb.AppendLine(note.Length == 0 ? T("Report_PreviewNoNote", "(no note)") : note);
            sb.AppendLine();
            sb.AppendLine(T("Report_PreviewApp", "App {0}, {1}", _env.AppVersion, _env.OsSummary));
            // The ids line appears only when at least one id is non-empty. ShortId cuts each one:
            // a 32-character InstallId shows its first 8, and an empty one shows "-".
            if (_env.InstallId.Length > 0 || _env.Mg.Length > 0 || _env.Hw.Length > 0)
                sb.AppendLine(T("Report_PreviewIds", "Install {0}, machine {1} / {2}",
                    ShortId(_env.InstallId, 8), ShortId(_env.Mg, 12), ShortId(_env.Hw, 12)));
            sb.AppendLine();
            // Only ticked rows are listed, so an unticked file leaves no trace in the preview.
            foreach (var row in _model.Items.Where(i => i.Included))
            {
                var scrub = row.Scrubbed.Total > 0
                    ? "  " + T("Report_PreviewScrubFmt", "{0} scrubbed", row.Scrubbed.Total) : "";
                sb.AppendLine($"{row.EntryName}  {FormatSize(row.Size)}{scrub}");
                var t = row.Text;
                // A sample, not the file: at most the first three non-blank lines, each cut to 140
                // characters. Splitting on '\n' leaves the '\r' of CRLF files, hence the TrimEnd.
                if (t != null && t.Length > 0)
                    foreach (var line in t.Split('\n').Where(l => l.Trim().Length > 0).Take(3))
                        sb.AppendLine("    " + (line.Length > 140 ? line.Substring(0, 140) : line.TrimEnd('\r')));
            }
            // Drops the newline the last AppendLine left behind.
            return sb.ToString().TrimEnd();
        }
    }

    public bool CanSend => _sender.CanSend;
    public string SendReason => CanSend
        ? ""
        : T("Report_SendUnavailable", "Sending is not available in this build yet");

    public string Description
    {
        get => _description;
        // Null becomes "". The text is pushed into the model at once so a save carries it; before
        // the first load, LoadAsync copies it in.
        set { if (Set(ref _description, value ?? "") && _model != null) _model.Description = _description; }
    }
    string _description = "";

    public bool IsLoading
    {
        get => _loading;
        private set { if (Set(ref _loading, value)) { Raise(nameof(HasFiles)); Raise(nameof(IsEmpty)); } }
    }
    /// <summary>
    /// Starts true so the dialog shows loading, not "empty", until the first LoadAsync posts its
    /// result.
    /// </summary>
    bool _loading = true;
    /// <summary>
    /// Both are false while loading, so neither the list nor the empty message shows mid-load.
    /// </summary>
    public bool HasFiles => !_loading && _groups.Count > 0;
    public bool IsEmpty => !_loading && _groups.Count == 0;
    public IReadOnlyList<ReportGroup> Groups
    {
        get => _groups;
        private set { Set(ref _groups, value); Raise(nameof(HasFiles)); Raise(nameof(IsEmpty)); }
    }
    IReadOnlyList<ReportGroup> _groups = Array.Empty<ReportGroup>();

    public string IncludedLine => T("Report_IncludedFmt",
        "Included, from the last {0} minutes. Untick anything you do not want sent.", Minutes);
    public string ScrubLine => T("Report_ScrubLine",
        "Scrubbed before it leaves: login names, passwords, your Windows user name, e-mail and IP addresses. Chat is left out.");
    public string ScrubCount
    {
        get => _scrubCount;
        private set => Set(ref _scrubCount, value);
    }
    string _scrubCount = "";
    public string TotalLine => _model != null
        ? T("Report_TotalFmt", "{0} selected", FormatSize(_model.IncludedBytes))
        : "";
    public string Status
    {
        get => _status;
        private set { Set(ref _status, value); Raise(nameof(HasStatus)); }
    }
    string _status = "";
    public bool HasStatus => _status.Length > 0;
    public string SavedPath
    {
        get => _savedPath;
        private set { Set(ref _savedPath, value); Raise(nameof(HasSaved)); }
    }
    string _savedPath = "";
    public bool HasSaved => _savedPath.Length > 0;

    /// <summary>Entry names the user had unticked before a reload; they stay unticked.</summary>
    HashSet<string> _keepUnticked = new();

    /// <summary>
    /// Nothing is collected here. Until LoadAsync has run, _model is null, and save, send and
    /// screenshots stay disabled.
    /// </summary>
    public ReportProblemViewModel(BundleEnvironment env, IReportSender sender, string saveDir, int minutes,
        IUiDispatcher ui, Func<string, string> text = null, Action<string> openFolder = null,
        string initialDescription = "", IReadOnlyList<string> attachments = null)
    {
        _env = env;
        _sender = sender;
        _saveDir = saveDir;
        Minutes = Math.Max(1, minutes);
        _ui = ui;
        _text = text;
        _openFolder = openFolder;
        _description = initialDescription;
        Attachments = attachments ?? Array.Empty<string>();

        SaveCmd = new Cmd(async () => await SaveAsync(), () => !_busy && !_loading && _model != null);
        SendCmd = new Cmd(SendAsync, () => CanSend && !_busy && !_loading && _model != null);
        OpenFolderCmd = new Cmd(() =>
        {
            if (_savedPath.Length > 0) _openFolder?.Invoke(Path.GetDirectoryName(_savedPath));
        });
        CloseCmd = new Cmd(() => Closed?.Invoke(this, EventArgs.Empty));
        // The same instance, so both buttons always share one enabled state.
        CancelCmd = CloseCmd;
        // A separate Cmd with SendCmd's action and condition. Its CanExecute must be raised on its
        // own wherever SendCmd's is.
        TryAgainCmd = new Cmd(SendAsync, () => CanSend && !_busy && !_loading && _model != null);
        AttachScreenshotCmd = new Cmd(AttachScreenshots,
            () => !_busy && !_loading && ShotWindows != null && CaptureShot != null);
        PreviewCmd = new Cmd(() => PreviewOpen = !PreviewOpen);
    }

    /// <summary>Raised after a successful send with the wording decided here: title, body, log line.
    /// The UI shows it as a notification and logs it.</summary>
    public Action<string, string, string> Sent { get; set; }

    /// <summary>Counts started loads; only the most recent one may post its result.</summary>
    int _loadGen;

    public Task LoadAsync()
    {
        var gen = ++_loadGen;
        return Task.Run(() =>
        {
            BundleReviewModel model = null;
            // Stays empty unless Prepare throws. In that case model stays null and the message
            // goes to Status.
            string err = "";
            try
            {
                // Runs off the UI thread. _shots.ToList() copies the list, so a picture captured
                // meanwhile does not change the preparation under way.
                model = new DiagnosticsBundleBuilder(_env).Prepare(new BundleOptions
                {
                    LastMinutes = Minutes,
                    Description = _description,
                    Attachments = Attachments,
                    IncludeCharacterNames = _includeNames,
                    Screenshots = _shots.ToList(),
                });
            }
            catch (Exception ex) { err = ex.Message; }
            // Bound state is touched only inside this post, on the UI thread.
            _ui.Post(() =>
            {
                // A newer load has started since this one; its result supersedes this one.
                if (gen != _loadGen) return;
                // Assigned even when null. A failed reload drops the old model, so Save and Send
                // turn off.
                _model = model;
                if (model != null)
                {
                    // The note may have been edited while preparing. The current text wins over
                    // the one passed to Prepare.
                    model.Description = _description;
                    // What the user has already ticked off is remembered by entry name: a reload
                    // must not tick it back on.
                    foreach (var name in _keepUnticked) model.SetIncluded(name, false);
                    Groups = BuildGroups(model);
                    var counts = new ScrubCounts();
                    // Counts every row, ticked or not. Rows with 2 and 3 scrubbed give "5 items
                    // were scrubbed"; a total of 0 leaves the line empty.
                    foreach (var row in model.Items) counts.Merge(row.Scrubbed);
                    ScrubCount = counts.Total == 1
                        ? T("Report_ScrubCountOne", "1 item was scrubbed in this report.")
                        : counts.Total > 1
                        ? T("Report_ScrubCountFmt", "{0} items were scrubbed in this report.", counts.Total)
                        : "";
                    Raise(nameof(TotalLine));
                    Raise(nameof(PreviewText));
                    Raise(nameof(HasShots));
                }
                else Status = T("Report_LoadFailedFmt", "Could not collect the logs: {0}", err);
                // Cleared on failure too, so the loading state always ends.
                IsLoading = false;
                SaveCmd.RaiseCanExecuteChanged();
                SendCmd.RaiseCanExecuteChanged();
                TryAgainCmd.RaiseCanExecuteChanged();
                AttachScreenshotCmd.RaiseCanExecuteChanged();
            });
        });
    }

    /// <summary>Re-run the preparation after an option (name inclusion) changes. The ticks the user
    /// already has are carried over by entry name; only new candidates come in ticked.</summary>
    Task ReloadAsync()
    {
        // Read from the model that is about to be replaced. With no model yet, there is nothing to
        // keep.
        _keepUnticked = _model == null ? new HashSet<string>()
            : _model.Items.Where(i => !i.Included).Select(i => i.EntryName).ToHashSet();
        IsLoading = true;
        return LoadAsync();
    }

    /// <summary>Capture each offered window once. Null or empty answers (minimized, a window gone
    /// since listing it) are dropped; when nothing was captured the status says so.</summary>
    void AttachScreenshots()
    {
        // With no ShotWindows delegate there are no windows, which ends in the "could not be
        // captured" status.
        var wins = ShotWindows?.Invoke() ?? Array.Empty<ValueTuple<int, string>>();
        int added = 0;
        foreach (var w in wins)
        {
            byte[] png = null;
            // A capture that throws counts like a null answer, so one bad window does not stop the
            // rest.
            try { png = CaptureShot?.Invoke(w.Item1); } catch { }
            if (png != null && png.Length > 0)
            {
                // A blank name falls back to the pid: pid 4312 becomes "client-4312".
                _shots.Add(new ScreenshotInput(string.IsNullOrWhiteSpace(w.Item2) ? "client-" + w.Item1 : w.Item2, png));
                added++;
            }
        }
        if (added == 0)
        {
            Status = T("Report_ShotNone", "No game window could be captured. A minimized window cannot be photographed.");
            return;
        }
        // Each press appends. Earlier pictures stay in _shots, and the reload turns all of them
        // into rows.
        Status = "";
        ReloadAsync();
    }

    /// <summary>The preview as a human reads it: the app's own files, then every Payload client,
    /// then crash dumps, lag recordings, screenshots and attached files.</summary>
    IReadOnlyList<ReportGroup> BuildGroups(BundleReviewModel model)
    {
        // Groups appear in this fixed order. add skips empty kinds so no header sits over nothing,
        // and a group's box starts ticked only when all its files are.
        var groups = new List<ReportGroup>();
        void add(string label, List<BundleItem> items)
        {
            if (items.Count == 0) return;
            groups.Add(new ReportGroup(label, items.Count, items.Sum(i => i.Size),
                items.All(i => i.Included), items, OnGroupToggled));
        }
        add(T("Report_ThisApp", "This app"),
            model.Items.Where(i => i.Kind == BundleItemKind.Log && i.Pid == null).ToList());
        // One group per Payload client, ordered by pid ascending. The Pid != null filter makes
        // Value safe here.
        foreach (var client in model.Items.Where(i => i.Kind == BundleItemKind.Log && i.Pid != null)
            .GroupBy(i => i.Pid.Value).OrderBy(g => g.Key))
            add(ClientLabel(client.Key, client.ToList()), client.ToList());
        add(T("Report_Dumps", "Crash dumps"), model.Items.Where(i => i.Kind == BundleItemKind.Dump).ToList());
        add(T("Report_Lag", "Lag recordings"),
            model.Items.Where(i => i.Kind == BundleItemKind.LagRecording).ToList());
        add(T("Report_ShotGroup", "Screenshots"),
            model.Items.Where(i => i.Kind == BundleItemKind.Screenshot).ToList());
        add(T("Report_Attached", "Attached files"),
            model.Items.Where(i => i.Kind == BundleItemKind.Attachment).ToList());
        return groups;
    }

    /// <summary>When set and character names are not included, client groups are labelled without
    /// a name.</summary>
    public bool NamelessClientRows { get; set; }

    /// <summary>"Character logs (12 logs)" or "Name (12 logs)", not a bare PID where a name is known:
    /// the name comes from <see cref="ClientName"/> or from the same logs the bundle holds; with no
    /// name, the plain PID stays.</summary>
    string ClientLabel(int pid, List<BundleItem> items)
    {
        // Nameless labels: one log gives "Client (PID 4312)", more give "Character logs (3 logs)".
        if (NamelessClientRows && !_includeNames)
            return items.Count <= 1 ? T("Logs_ClientPidFmt", "Client (PID {0})", pid)
                : T("Report_CharLogsFmt", "Character logs ({0} logs)", items.Count);
        // ClientName is tried first, then the logs, then the bare PID. A named client with 3 logs
        // reads "Name (3 logs)".
        var name = ClientNameFromItems(items) ?? T("Logs_ClientPidFmt", "Client (PID {0})", pid);
        return items.Count <= 1 ? name : T("Report_LogsFmt", "{0} ({1} logs)", name, items.Count);
    }

    /// <summary>Name lookup for a client by PID, supplied by the UI; tried before the logs.</summary>
    public Func<int, string> ClientName { get; set; }

    string ClientNameFromItems(List<BundleItem> items)
    {
        // items is never empty and every row has a Pid, since it comes from a GroupBy group of
        // rows with Pid set.
        int pid = items[0].Pid.Value;
        try
        {
            // A lookup that throws counts as no name, and the logs are tried next.
            var name = ClientName?.Invoke(pid);
            if (!string.IsNullOrWhiteSpace(name)) return name;
        }
        catch { }
        // Only Payload log files, picked by path, are read for names, each as a Payload log with
        // its local write time.
        return Logs.LogPidNames.FromLogs(items
            .Where(i => i.SourcePath.Contains("VALNOTRA.Payload.", StringComparison.OrdinalIgnoreCase))
            .Select(i => new Logs.LogFile(i.SourcePath, Logs.LogKind.Payload, pid, i.LastWriteUtc.ToLocalTime())));
    }

    /// <summary>A group's checkbox flips every file in it; the group holds the model's own rows.</summary>
    void OnGroupToggled(ReportGroup g, bool on)
    {
        // A toggle before the first load has no rows to change.
        if (_model == null) return;
        foreach (var row in g.Items) _model.SetIncluded(row.EntryName, on);
        Raise(nameof(TotalLine));
        Raise(nameof(PreviewText));
    }

    /// <summary>Save the scrubbed bundle to disk and return its path, or null when there is nothing to
    /// save yet or saving failed. Kept separate from the send so a broken network or server still
    /// leaves the user with a file they can attach to a normal e-mail.</summary>
    public async Task<string> SaveAsync()
    {
        if (_model == null) return null;
        // Busy is set before any await, so a second click cannot start another save or send
        // meanwhile.
        _busy = true;
        SaveCmd.RaiseCanExecuteChanged();
        SendCmd.RaiseCanExecuteChanged();
        try
        {
            // Local time to the second, so two saves within the same second share one file name.
            var stamp = _env.UtcNow().ToLocalTime().ToString("yyyyMMdd-HHmmss");
            var path = Path.Combine(_saveDir, $"GarteTro-report-{stamp}.zip");
            // Copied so that a reload replacing _model mid-save still writes the model this save
            // began with.
            var model = _model;
            await Task.Run(() => model.SaveTo(path));
            // Set only on success; OpenFolderCmd reads it.
            SavedPath = path;
            Status = T("Report_SavedFmt", "Saved to {0}", path);
            return path;
        }
        catch (Exception ex)
        {
            Status = T("Report_SaveFailedFmt", "Could not save the report: {0}", ex.Message);
            return null;
        }
        finally
        {
            _busy = false;
            SaveCmd.RaiseCanExecuteChanged();
            SendCmd.RaiseCanExecuteChanged();
        }
    }

    async Task SendAsync()
    {
        // Without a working sender, the reason goes to Status instead of attempting anything.
        if (!CanSend)
        {
            Status = SendReason;
            return;
        }
        // A retry starts from a clean picture: the failed view must not stay up while this attempt
        // is in flight.
        SendFailed = false;
        // Always saved first, so the file exists even when the upload fails and the failure
        // message can point to it. A failed save returns here with its own error already in
        // Status.
        var path = await SaveAsync();
        if (path == null) return;
        // SaveAsync's finally cleared _busy, so it is set again for the upload.
        _busy = true;
        SaveCmd.RaiseCanExecuteChanged();
        SendCmd.RaiseCanExecuteChanged();
        ReportSendResult result;
        // CancellationToken.None means closing the dialog does not stop an upload already in
        // flight.
        try { result = await _sender.SendAsync(path, _description, _includeNames, System.Threading.CancellationToken.None); }
        // The exception's type name, since its message may be empty.
        catch (Exception ex) { result = new ReportSendResult(false, ex.GetType().Name, null, "Report_ErrOther"); }
        finally
        {
            _busy = false;
            SaveCmd.RaiseCanExecuteChanged();
            SendCmd.RaiseCanExecuteChanged();
            TryAgainCmd.RaiseCanExecuteChanged();
        }
        if (result.Ok)
        {
            // Show the report code when the server gave one: it is what the user quotes to us.
            if (string.IsNullOrEmpty(result.ReportCode))
                Status = result.Message;
            else
            {
                ReportCode = result.ReportCode;
                Status = T("Report_SentFmt", "Sent. Your report code is {0}. Quote it if you contact us.",
                    result.ReportCode);
            }
            var title = T("Report_SentTitle", "Report sent");
            // No code: the title alone, rather than an empty or invented line.
            var body = string.IsNullOrEmpty(result.ReportCode)
                ? title
                : T("Report_SentToastFmt", "Your report code is {0}. Quote it if you contact us.", result.ReportCode);
            var log = string.IsNullOrEmpty(result.ReportCode)
                ? title
                : T("Report_SentLineFmt", "Report sent, code {0}", result.ReportCode);
            // A failing handler must never fail the send itself: the report is already sent.
            try { Sent?.Invoke(title, body, log); } catch { }
            // Closed follows Sent and fires only on success. A failed send keeps the dialog on the
            // failed view.
            Closed?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            // A known ErrorKey is shown in the user's language. The sender's raw Message is used
            // only when no key came back.
            var why = result.ErrorKey != null ? T(result.ErrorKey, "an unexpected problem") : result.Message;
            SendFailed = true;
            Status = T("Report_SendFailedFmt",
                "Could not send the report: {0}. It is saved at {1}, so you can still send that file to us.",
                why, path);
        }
    }

    /// <summary>The report's public code as the server gave it back, for copying onto the clipboard:
    /// only sent reports carry one, and it is the one piece of text the user actually quotes to us
    /// afterwards.</summary>
    public string ReportCode
    {
        get => _reportCode;
        // _copyCodeCmd is created on the first read of CopyCodeCmd, hence the null check.
        private set { if (Set(ref _reportCode, value)) { Raise(nameof(HasCode)); _copyCodeCmd?.RaiseCanExecuteChanged(); } }
    }
    string _reportCode = "";
    /// <summary>Copies the report code through <see cref="CopyText"/>.</summary>
    public Cmd CopyCodeCmd => _copyCodeCmd ??= new Cmd(() =>
    {
        // There is nothing to copy until a successful send returns a code.
        if (_reportCode.Length == 0) return;
        // A clipboard that cannot be written (a busy clipboard, a remote session) must not kill the
        // report flow it is an afterthought of.
        try { _copyText?.Invoke(_reportCode); Status = T("Report_CodeCopied", "Report code copied."); }
        catch { }
    }, () => HasCode);
    Cmd _copyCodeCmd;
    public bool HasCode => _reportCode.Length > 0;
    Action<string> _copyText;
    /// <summary>
    /// Write-only and supplied by the UI; null until set.
    /// </summary>
    public Action<string> CopyText { set => _copyText = value; }

    /// <summary>The first n characters of an id for the preview, or "-" when it is empty.</summary>
    static string ShortId(string s, int n) => s.Length == 0 ? "-" : s.Length <= n ? s : s.Substring(0, n);

    /// Preview sizes (B/KB/MB), formatted with the invariant culture.
    public static string FormatSize(long bytes)
    {
        // 1023 gives "1023 B", 1500 gives "1 KB", 5000000 gives "4.8 MB". 1048575 stays in the KB
        // branch and shows "1024 KB".
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB";
        return (bytes / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
    }
}
