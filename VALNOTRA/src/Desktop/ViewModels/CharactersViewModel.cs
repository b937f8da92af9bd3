/*
 * Shows every character of every stored account as filterable rows, with a separate editor panel
 * for adding, editing and deleting them, and launches one character at a time. Rebuild is the
 * central refresh: it runs after construction, Activate, a filter change, save, delete and launch,
 * reconciles Rows in place and reselects the edited row by account and character reference. The
 * editor state is IsEditing plus IsNew, the Edit fields and a baseline snapshot that IsDirty
 * compares against, so selecting, adding and cancelling ask before discarding changes. Saves keep
 * squad references in TeamStore in step with renamed characters and accounts, and undo the
 * in-memory changes if writing fails.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.Localization;
using System;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// 「キャラ一覧」タブ — 登録済みの全キャラ + 検索 + 追加/編集/削除 + 起動。
///
/// ・右は一覧の選択とは別に持つ編集パネル。一覧から選んでも「キャラ追加」でも開く。
/// ・フィルタはキャラ名・アカウント名・詳細・スカッド名の部分一致（大小無視）。
/// </summary>
public sealed class CharactersViewModel : ObservableBase
{
    private readonly AccountStore _store;
    private readonly IDialogService _dialogs;
    private readonly TeamStore? _teams;
    /// <summary>
    /// Launch delegate; while it is null, LaunchAsync returns without doing anything.
    /// </summary>
    private readonly Func<Team, Task<TeamLaunchReport>>? _launch;
    private readonly Func<string, string>? _text;
    private readonly Func<DateTime> _utcNow;
    /// <summary>
    /// External busy check; when it returns true, LaunchAsync shows a warning instead of launching.
    /// </summary>
    private readonly Func<bool>? _isBusy;
    /// <summary>
    /// True only while this view model's own launch is awaited; it blocks re-entry and disables
    /// LaunchCmd.
    /// </summary>
    private bool _launching;
    private CharacterListRow? _current;

    public CharactersViewModel(AccountStore store, IDialogService dialogs, TeamStore? teams = null,
        Func<Team, Task<TeamLaunchReport>>? launch = null, Func<string, string>? text = null,
        Func<DateTime>? utcNow = null, Func<bool>? isBusy = null)
    {
        _store = store;
        _dialogs = dialogs;
        _teams = teams;
        _launch = launch;
        _text = text;
        // Defaults to the real clock; the delegate is used for the last-launched text and for
        // MarkLaunched.
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        _isBusy = isBusy;
        AddCmd = new Cmd(BeginAddAsync, null);
        // These can-execute checks read IsEditing and IsNew, whose setters call RefreshCmds, so
        // the buttons follow the panel state.
        SaveCmd = new Cmd(SaveAsync, () => IsEditing);
        DeleteCmd = new Cmd(DeleteAsync, () => IsEditing && !IsNew);
        CancelCmd = new Cmd(CancelAsync, () => IsEditing);
        // Launching needs a row that has a character, and no launch of this view model already
        // running.
        LaunchCmd = new Cmd(async p => { if (p is CharacterListRow c) await LaunchAsync(c); },
            p => p is CharacterListRow d && d.HasCharacter && !_launching);
        // Row clicks go through the unsaved-changes guard rather than straight to Select.
        SelectCmd = new Cmd(async p => { if (p is CharacterListRow e) await SelectGuardedAsync(e); }, null);
        // Fills Rows and KnownServers before the view first binds.
        Rebuild();
    }

    private string T(string key, string english, params object[] args) => LocFormat.Text(_text, key, english, args);

    /// <summary>一覧の行。CollectionSync で差分更新する。</summary>
    public ObservableCollection<CharacterListRow> Rows { get; } = new();

    public bool HasRows => Rows.Count > 0;
    /// <summary>
    /// Computed from the store and Rows rather than stored, so Rebuild raises them by name at its
    /// end.
    /// </summary>
    public bool HasNoCharacters => _store.Accounts.Count == 0;
    /// <summary>
    /// True only when accounts exist but the filter hides every row.
    /// </summary>
    public bool HasNoMatches => _store.Accounts.Count > 0 && Rows.Count == 0;
    public bool HasAny => _store.Accounts.Count > 0;

    private string _filter = "";
    /// <summary>
    /// Null becomes empty, and Rebuild runs only when Set reports a real change.
    /// </summary>
    public string Filter { get => _filter; set { if (Set(ref _filter, value ?? "")) Rebuild(); } }

    public Cmd AddCmd { get; }
    public Cmd SaveCmd { get; }
    public Cmd DeleteCmd { get; }
    public Cmd CancelCmd { get; }
    public Cmd LaunchCmd { get; }
    public Cmd SelectCmd { get; }

    public void Activate() => Rebuild();

    /// <summary>
    /// Closes the panel without asking about unsaved edits; clearing Filter rebuilds only if a
    /// filter was set.
    /// </summary>
    public void ResetForNextOpen()
    {
        CloseEditor();
        EditName = "";
        EditServer = "";
        EditAccountName = "";
        Status = "";
        Filter = "";
    }

    /// <summary>
    /// Falls back to the store key when the sign-in name is blank, e.g. key "main (2)" with
    /// AccountName "" gives "main (2)".
    /// </summary>
    private string AccountTextOf(Account a) => string.IsNullOrWhiteSpace(a.AccountName) ? a.Name : a.AccountName;

    /// <summary>職業・レベル・server を「, 」でつないだ詳細の文。</summary>
    public string DetailOf(Character c)
    {
        var parts = new List<string>();
        var cls = (c.Class ?? "").Trim();
        // Class "Mage" with level 40 gives "Mage 40"; a blank class with level 40 gives the
        // localized "Level 40"; adding server " EU " yields "Mage 40, EU".
        if (cls.Length > 0) parts.Add(c.Level is { } lv ? cls + " " + lv.ToString(CultureInfo.InvariantCulture) : cls);
        else if (c.Level is { } level) parts.Add(T("Chars_LevelFmt", "Level {0}", level));
        if (!string.IsNullOrWhiteSpace(c.Server)) parts.Add(c.Server.Trim());
        return string.Join(", ", parts);
    }

    /// <summary>このキャラが入っているスカッド名の一覧（主力なら印を付ける）。</summary>
    public string SquadsOf(Account a, Character c)
    {
        // Without a TeamStore the squad text is empty, so the filter can never match on squads.
        if (_teams is null) return "";
        var primary = T("Chars_PrimaryMark", "primary");
        var names = new List<string>();
        foreach (var team in _teams.Teams)
        {
            // Only the first matching member of each team counts, so a team name appears once even
            // if it lists the character twice.
            var member = team.Members.FirstOrDefault(x => AccountUsage.Matches(x, a.Name, c.Name));
            if (member is not null) names.Add(team.IsEffectivePrimary(member) ? team.Name + " (" + primary + ")" : team.Name);
        }
        return string.Join(", ", names);
    }

    private void Rebuild()
    {
        // The current row is taken before reconciling, because reconciling may replace row objects
        // and the selection has to be found again by reference.
        var keep = Current;
        // Runs first so the server suggestions reflect the store before rows are built.
        RebuildKnownServers();
        var filter = Filter.Trim();
        var rows = new List<CharacterListRow>();
        foreach (var a in _store.Accounts)
        {
            if (a.Characters.Count == 0)
            {
                // An account without characters still gets one row, with a null Character, a
                // localized placeholder name and empty detail and squad text.
                var row = new CharacterListRow(a, null, T("Chars_NoCharacterYet", "(no character yet)"), "", AccountTextOf(a), "");
                if (Matches(row, filter)) rows.Add(row);
            }
            else
            {
                foreach (var ch in a.Characters)
                {
                    var row = new CharacterListRow(a, ch, ch.Name, DetailOf(ch), AccountTextOf(a), SquadsOf(a, ch));
                    if (Matches(row, filter)) rows.Add(row);
                }
            }
        }
        // Rows is updated in place from the new list, treating rows as the same when SameAs says
        // so.
        CollectionSync.Reconcile(Rows, rows, (o, n) => o.SameAs(n));
        if (keep is not null)
        {
            // If no row still holds the same account and character, for example because the filter
            // hides it, Current is left as it was.
            var again = Rows.FirstOrDefault(r => ReferenceEquals(r.Account, keep.Account) && ReferenceEquals(r.Character, keep.Character));
            if (again is not null)
            {
                again.IsSelected = true;
                Current = again;
            }
        }
        Raise("HasRows");
        Raise("HasNoCharacters");
        Raise("HasNoMatches");
        Raise("HasAny");
    }

    /// <summary>
    /// An empty filter keeps every row; otherwise any of name, account text, detail or squad text
    /// must contain the trimmed filter, ignoring case.
    /// </summary>
    private static bool Matches(CharacterListRow r, string f) =>
        f.Length == 0
        || r.Name.Contains(f, StringComparison.OrdinalIgnoreCase)
        || r.AccountText.Contains(f, StringComparison.OrdinalIgnoreCase)
        || r.Detail.Contains(f, StringComparison.OrdinalIgnoreCase)
        || r.SquadsText.Contains(f, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Closed is both false, adding is both true, and editing an existing row is IsEditing true
    /// with IsNew false.
    /// </summary>
    private bool _isEditing;
    private bool _isNew;

    /// <summary>編集パネルの対象行（新規追加中は null）。</summary>
    public CharacterListRow? Current { get => _current; private set => _current = value; }

    /// <summary>編集中（パネルが開いている）= 「キャラ追加」か行選択のどちらか。</summary>
    public bool IsEditing { get => _isEditing; private set { if (Set(ref _isEditing, value)) { Raise("IsNotEditing"); Raise("IsExisting"); RefreshCmds(); } } }

    /// <summary>未編集。XAML の可視性バインド用。</summary>
    public bool IsNotEditing => !_isEditing;

    /// <summary>新規追加モード。</summary>
    public bool IsNew { get => _isNew; private set { if (Set(ref _isNew, value)) { Raise("IsExisting"); RefreshCmds(); } } }

    /// <summary>一覧から選んだ登録済みキャラを編集中。</summary>
    public bool IsExisting => _isEditing && !_isNew;

    private string _editName = "";
    /// <summary>キャラ名（必須）。</summary>
    public string EditName { get => _editName; set => Set(ref _editName, value ?? ""); }

    private string _editServer = "";
    /// <summary>server。候補は <see cref="KnownServers"/> と <see cref="SelectedKnownServer"/> で出し、
    /// この欄は任意入力のまま。</summary>
    public string EditServer
    {
        get => _editServer;
        // Typing in the server box re-evaluates which suggestion is shown as selected.
        set { if (Set(ref _editServer, value ?? "")) Raise("SelectedKnownServer"); }
    }

    /// <summary>登録済みキャラが使う server の候補（重複排除・大小無視・名前順）。</summary>
    public ObservableCollection<string> KnownServers { get; } = new();

    /// <summary>候補のうち <see cref="EditServer"/> に一致するもの（なければ null）。選ぶと
    /// <see cref="EditServer"/> に入る。</summary>
    public string? SelectedKnownServer
    {
        // Matches the trimmed text ignoring case, so typing "eu " selects a suggestion spelled
        // "EU".
        get => KnownServers.FirstOrDefault(s => string.Equals(s, EditServer.Trim(), StringComparison.OrdinalIgnoreCase));
        // Null, as when the selector is cleared, and identical text are ignored; picking "EU"
        // while "eu" is typed replaces the text with "EU".
        set { if (value is not null && !string.Equals(value, EditServer, StringComparison.Ordinal)) EditServer = value; }
    }

    private void RebuildKnownServers()
    {
        // Distinct with a case-insensitive comparer keeps the first spelling met, then the list is
        // sorted ignoring case.
        var servers = _store.Accounts
            .SelectMany(a => a.Characters)
            .Select(c => (c.Server ?? "").Trim())
            .Where(s => s.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)   // 順序は初出順でなく安定するよう明示する
            .ToList();
        // Compares with ordinal equality, so a change in spelling case still rebuilds the list.
        if (servers.SequenceEqual(KnownServers)) return;          // 通知を出さずに済む
        KnownServers.Clear();
        foreach (var s in servers) KnownServers.Add(s);
        // The list changed under the selector, so its matched item is raised again.
        Raise("SelectedKnownServer");
    }

    private string _editAccountName = "";
    /// <summary>アカウント名（必須）。</summary>
    public string EditAccountName { get => _editAccountName; set => Set(ref _editAccountName, value ?? ""); }

    /// <summary>
    /// Never filled from the store; any non-empty value counts as an edit and is written on save.
    /// </summary>
    private string _editPassword = "";
    /// <summary>平文パスワード（入力用。保存済み値は表示しない）。</summary>
    public string EditPassword { get => _editPassword; set => Set(ref _editPassword, value ?? ""); }

    private string _passwordState = "";
    /// <summary>「保存済み」「なし」「読めない」を文で出す。</summary>
    public string PasswordState { get => _passwordState; private set => Set(ref _passwordState, value); }

    private string _lastLaunchedText = "";
    /// <summary>最終起動の文。</summary>
    public string LastLaunchedText { get => _lastLaunchedText; private set => Set(ref _lastLaunchedText, value); }

    private string _otherCharsText = "";
    /// <summary>同じアカウントの他のキャラを文で並べる。</summary>
    public string OtherCharactersText { get => _otherCharsText; private set => Set(ref _otherCharsText, value); }

    private string _status = "";
    /// <summary>検証・保存結果の文。</summary>
    public string Status { get => _status; private set => Set(ref _status, value); }

    /// <summary>
    /// Snapshot of the edit fields taken when the panel is opened; the password is not part of it
    /// because it always starts empty.
    /// </summary>
    private string _baseName = "";
    private string _baseServer = "";
    private string _baseAccount = "";

    private void MarkBaseline()
    {
        _baseName = EditName;
        _baseServer = EditServer;
        _baseAccount = EditAccountName;
    }

    /// <summary>基準から外れているか、パスワードが入力されている = 未保存の編集がある。</summary>
    public bool IsDirty => IsEditing
        && (EditName != _baseName || EditServer != _baseServer
            || EditAccountName != _baseAccount || EditPassword.Length > 0);

    private async Task<bool> ConfirmDiscardAsync()
    {
        // Nothing changed, so no question is shown and the caller may proceed.
        if (!IsDirty) return true;
        return await SharedQuestions.ConfirmDiscardAsync(
            _dialogs, (k, e) => T(k, e), T("Chars_DiscardMsg", "Your unsaved changes to this character will be lost."));
    }

    /// <summary>一覧から行を選ぶ。未保存の確認を挟み、同じ行のときは触れない。</summary>
    private async Task SelectGuardedAsync(CharacterListRow r)
    {
        // Clicking the row already being edited does nothing; in add mode any row click still goes
        // through the discard check.
        if (IsEditing && !IsNew && ReferenceEquals(r, Current)) return;
        if (!await ConfirmDiscardAsync()) return;
        Select(r);
    }

    private void RefreshCmds()
    {
        SaveCmd.RaiseCanExecuteChanged();
        DeleteCmd.RaiseCanExecuteChanged();
        CancelCmd.RaiseCanExecuteChanged();
    }

    /// <summary>既存キャラの内容を編集モデルに写し、同じアカウントの他のキャラを文で案内する。
    /// パスワードは保存済みの値を入力欄に出さない。</summary>
    private void Select(CharacterListRow r)
    {
        // Marks exactly the chosen row as selected and clears the others.
        foreach (var row in Rows) row.IsSelected = ReferenceEquals(row, r);
        Current = r;
        IsNew = false;
        IsEditing = true;
        Status = "";
        EditName = r.Character?.Name ?? "";
        EditServer = r.Character?.Server ?? "";
        EditAccountName = AccountTextOf(r.Account);
        // The stored password is never shown; only PasswordState describes it.
        EditPassword = "";
        PasswordState = PasswordStateOf(r.Account);
        LastLaunchedText = LastLaunchedOf(r.Character);
        // Excludes the edited character by reference; a placeholder row has a null Character and
        // an account with no characters, so the list is empty.
        var others = r.Account.Characters.Where(c => !ReferenceEquals(c, r.Character)).Select(c => c.Name).ToList();
        // Taken after the fields are loaded so a freshly opened panel is not dirty.
        MarkBaseline();
        OtherCharactersText = others.Count == 0 ? T("Chars_OthersNone", "Other characters on this account: none.")
            : T("Chars_OthersFmt", "Other characters on this account: {0}.", string.Join(", ", others));
    }

    /// <summary>
    /// "Unreadable" applies only when decryption failed and no password value is held; otherwise
    /// the text depends only on whether Password is empty.
    /// </summary>
    private string PasswordStateOf(Account a) => a.PasswordDecryptFailed && string.IsNullOrEmpty(a.Password)
        ? T("Chars_PasswordUnreadable", "The saved password could not be read on this computer. Enter it again.")
        : string.IsNullOrEmpty(a.Password) ? T("Chars_PasswordNone", "No password saved.")
        : T("Chars_PasswordSaved", "Password saved.");

    /// <summary>最終起動の文。今日なら時刻だけ、それ以外は日付と時刻を出す。</summary>
    private string LastLaunchedOf(Character? c)
    {
        // Covers both a placeholder row without a character and a character never launched.
        if (c?.LastLaunchedUtc is not { } u) return T("Chars_NeverLaunched", "Not launched yet.");
        // The stored value is treated as UTC whatever its Kind before converting to local time.
        var local = DateTime.SpecifyKind(u, DateTimeKind.Utc).ToLocalTime();
        // Compares local calendar dates using the injected clock, e.g. a launch at 09:15 today
        // gives "Last launched today, 09:15.".
        return local.Date == _utcNow().ToLocalTime().Date
            ? T("Chars_LastToday", "Last launched today, {0}.", local.ToString("HH:mm", CultureInfo.InvariantCulture))
            : T("Chars_LastOn", "Last launched {0}.", local.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
    }

    /// <summary>未保存の確認を済ませてから新規モードで開く。</summary>
    private async Task BeginAddAsync()
    {
        if (!await ConfirmDiscardAsync()) return;
        foreach (var row in Rows) row.IsSelected = false;
        Current = null;
        IsNew = true;
        IsEditing = true;
        Status = "";
        EditName = "";
        EditServer = "";
        EditAccountName = "";
        EditPassword = "";
        // A new entry has no stored password yet.
        PasswordState = T("Chars_PasswordNone", "No password saved.");
        LastLaunchedText = "";
        OtherCharactersText = "";
        // Baseline of empty fields, so typing anything makes the panel dirty.
        MarkBaseline();
    }

    /// <summary>閉じる（取消）。</summary>
    private async Task CancelAsync()
    {
        if (!await ConfirmDiscardAsync()) return;
        CloseEditor();
    }

    /// <summary>
    /// Does not ask and does not clear name, server or account; those stay until the next Select or
    /// add.
    /// </summary>
    private void CloseEditor()
    {
        foreach (var row in Rows) row.IsSelected = false;
        Current = null;
        IsNew = false;
        IsEditing = false;
        EditPassword = "";
        Status = "";
    }

    /// <summary>保存。検証（空欄・アカウント名衝突・同名キャラ）→ 新規/更新の分岐 → 永続化。
    /// 永続化に失敗したら変更を元に戻し、理由を出す。</summary>
    private async Task SaveAsync()
    {
        // The trimmed values are what get compared and stored.
        var name = EditName.Trim();
        var server = EditServer.Trim();
        var account = EditAccountName.Trim();
        var title = T("Chars_SaveTitle", "Save character");

        // Validation stops at the first missing field and reports only through Status.
        if (name.Length == 0) { Status = T("Chars_NeedName", "Enter the character name."); return; }
        if (account.Length == 0) { Status = T("Chars_NeedAccount", "Enter the account name."); return; }

        if (IsNew)
        {
            // In add mode a matching sign-in name means the character is attached to that existing
            // account instead of a new one.
            var target = _store.FindByAccountName(account);
            // Duplicate character names are checked ignoring case within the target account.
            if (target is not null && target.Characters.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                Status = T("Chars_CharExists", "That character already exists on this account.");
                return;
            }
            if (target is null)
            {
                // 登録名が既にあれば番号を付けて衝突を避ける
                var storeKey = account;
                // Finds a free store key: for "alice" with keys "alice" and "alice (2)" taken, it
                // tries "alice", then "alice (2)", and settles on "alice (3)".
                for (var i = 2; _store.FindAccount(storeKey) is not null; i++) storeKey = $"{account} ({i.ToString(CultureInfo.InvariantCulture)})";
                // The store key may differ from the sign-in name, which stays as typed.
                target = new Account { Name = storeKey, AccountName = account, Password = EditPassword };
                if (!_store.AddAccount(target))
                {
                    await _dialogs.AlertAsync(title, T("Accounts_AddFailed", "Add failed."), AlertLevel.Error);
                    return;
                }
            }
            else if (EditPassword.Length > 0) target.Password = EditPassword;
            if (!_store.AddCharacter(target.Name, new Character { Name = name, Server = server }))
            {
                await _dialogs.AlertAsync(title, T("Accounts_AddFailed", "Add failed."), AlertLevel.Error);
                return;
            }
            // Clears the typed password, rebuilds and selects the new row by account reference and
            // exact name.
            EditPassword = "";
            Rebuild();
            var added = Rows.FirstOrDefault(r => ReferenceEquals(r.Account, target) && string.Equals(r.Name, name, StringComparison.Ordinal));
            if (added is not null) Select(added);
            // Set after Select, because Select clears Status.
            Status = T("Chars_AddedFmt", "Added '{0}'.", name);
            return;
        }

        var cur = Current;
        // Edit mode needs the row being edited; without one nothing is saved.
        if (cur is null) return;
        var acct = cur.Account;
        var signInOwner = _store.FindByAccountName(account);
        // A sign-in name may belong to only one account.
        if (signInOwner is not null && !ReferenceEquals(signInOwner, acct))
        {
            Status = T("Chars_AccountTaken", "Another account already has that account name.");
            return;
        }
        var ch = cur.Character;
        // Excludes the edited character itself, so a case-only rename such as "bob" to "Bob" is
        // allowed.
        if (ch is not null
            && acct.Characters.Any(c => !ReferenceEquals(c, ch) && string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            Status = T("Chars_CharExists", "That character already exists on this account.");
            return;
        }

        // Captured before any change, for renaming squad references and for rolling back.
        var sourceAccountKey = acct.Name;
        var sourceAccountText = AccountTextOf(acct);
        var teamsUpdated = 0;

        // Ordinal, so a case-only change of the sign-in name also counts as a change.
        var accountChanged = !string.Equals(account, sourceAccountText, StringComparison.Ordinal);
        if (accountChanged)
        {
            var others = acct.Characters.Where(c => !ReferenceEquals(c, ch)).Select(c => c.Name).ToList();
            // Asks only when other characters share the account, since changing the sign-in name
            // affects all of them.
            if (others.Count > 0 && !await _dialogs.ConfirmAsync(
                T("Chars_RenameLoginTitleQ", "Change the sign-in for the whole account?"),
                T("Chars_RenameLoginFmt", "Changing the account name changes the sign-in for every character on this account too: {0}. Continue?", string.Join(", ", others)),
                T("Chars_RenameLoginAccept", "Change sign-in"),
                T("Common_Cancel", "Cancel"),
                ConfirmKind.FarReaching)) return;
        }

        // Rollback snapshot; the two flags record which renames actually happened so only those
        // are undone.
        var rollbackPassword = acct.Password;
        var rollbackLogIn = acct.AccountName;
        var rollbackCharName = ch?.Name;
        var rollbackCharServer = ch?.Server;
        var accountRenamed = false;
        var charRenamed = false;
        try
        {
            if (ch is not null)
            {
                ch.Name = name; ch.Server = server;
                // Squad references are renamed using the old account key and old character name;
                // the returned count feeds the status text.
                teamsUpdated += _teams?.RenameCharacterReferences(sourceAccountKey, rollbackCharName!, name) ?? 0;
                charRenamed = true;
            }
            else if (!_store.AddCharacter(acct.Name, new Character { Name = name, Server = server }))
            {
                // Placeholder row case: the character is added to the existing account, and a
                // failure returns before the account is touched.
                await _dialogs.AlertAsync(title, T("Accounts_AddFailed", "Add failed."), AlertLevel.Error);
                return;
            }
            if (accountChanged)
            {
                acct.AccountName = account;
                // The store key follows the sign-in name only if it equalled the old sign-in name
                // ignoring case, actually differs, and the new name is not already a key; key
                // "alice" becomes "bob", while "alice (2)" stays.
                if (string.Equals(sourceAccountKey, sourceAccountText, StringComparison.OrdinalIgnoreCase) && !string.Equals(sourceAccountKey, account, StringComparison.Ordinal) && _store.FindAccount(account) is null)
                {
                    acct.Name = account;
                    accountRenamed = true;
                    teamsUpdated += _teams?.RenameAccountReferences(sourceAccountKey, account) ?? 0;
                }
            }
            // The stored password is replaced only when one was typed.
            if (EditPassword.Length > 0) acct.Password = EditPassword;
            // Written last, so an exception from it or from any earlier step leads to the rollback
            // below.
            _store.Save();
        }
        catch (Exception e)
        {
            try
            {
                // Undoes the account rename and its squad references first, then restores sign-in
                // name, password and the character.
                if (accountRenamed) { acct.Name = sourceAccountKey; _teams?.RenameAccountReferences(account, sourceAccountKey); }
                acct.AccountName = rollbackLogIn; acct.Password = rollbackPassword;
                if (charRenamed && ch is not null)
                {
                    ch.Name = rollbackCharName!; ch.Server = rollbackCharServer ?? "";
                    // Squad references are renamed back from the new character name to the old one
                    // under the old account key.
                    _teams?.RenameCharacterReferences(sourceAccountKey, name, rollbackCharName!);
                }
            }
            catch
            {
            }
            // Errors during rollback are swallowed, so the message shown is always the one from
            // the failed save.
            Status = T("Chars_SaveFailedFmt", "Could not save: {0} Nothing was changed.", e.Message);
            await _dialogs.AlertAsync(title, Status, AlertLevel.Error);
            return;
        }

        EditPassword = "";
        // Null for a placeholder row, in which case the saved row is found again by exact name
        // instead.
        var charRef = cur.Character;
        Rebuild();
        var again = Rows.FirstOrDefault(r => ReferenceEquals(r.Account, acct)
            && (charRef is not null ? ReferenceEquals(r.Character, charRef) : string.Equals(r.Name, name, StringComparison.Ordinal)));
        if (again is not null) Select(again);
        // Set after Select, which clears Status; the squad count is mentioned only when some
        // references were renamed.
        Status = teamsUpdated > 0 ? T("Chars_SavedMovedFmt", "Saved '{0}'. Updated {1} squad member(s).", name, teamsUpdated) : T("Chars_SavedFmt", "Saved '{0}'.", name);
    }

    private async Task DeleteAsync()
    {
        var cur = Current;
        if (cur is null) return;
        var a = cur.Account;
        var c = cur.Character;
        // With a null character the lookup covers the whole account.
        var teamsUsingChar = _teams is null ? new System.Collections.Generic.List<TeamAccountUsage>()
            : AccountUsage.TeamsUsing(_teams.Teams, a.Name, c?.Name);
        // Deleting the only character, or a placeholder row, removes the whole account including
        // its stored password.
        var lastChar = c is null || a.Characters.Count <= 1;
        var label = c?.Name ?? AccountTextOf(a);
        var warnings = new System.Collections.Generic.List<string>();
        if (lastChar) warnings.Add(T("Chars_DeleteAccountToo", "It is the only character on this account, so the account name and its saved password are removed too."));
        if (teamsUsingChar.Count > 0) warnings.Add(T("Chars_DeleteUsedByFmt", "Squads that launch it will show it as missing until fixed: {0}", AccountUsage.Describe(teamsUsingChar)));
        // Warnings are separated by a blank line; with none the confirmation has an empty message.
        var message = string.Join("\n\n", warnings);
        var title = T("Chars_DeleteTitle", "Delete character");
        if (!await _dialogs.ConfirmAsync(
            T("Chars_DeleteTitleQ", "Delete the character '{0}'?", label), message,
            T("Chars_DeleteAccept", "Delete character"), T("Common_Cancel", "Cancel"), ConfirmKind.FarReaching)) return;
        var removed = lastChar ? _store.RemoveAccount(a.Name) : _store.RemoveCharacter(a.Name, c!.Name);
        if (!removed)
        {
            await _dialogs.AlertAsync(title, T("Accounts_RemoveFailed", "Remove failed."), AlertLevel.Error);
            return;
        }
        // The editor is closed before rebuilding so that Rebuild has no Current row to restore.
        CloseEditor();
        Rebuild();
    }

    private async Task LaunchAsync(CharacterListRow row)
    {
        if (_launch is null || row.Character is null || _launching) return;
        var title = T("Chars_LaunchTitle", "Launch character");
        // 起動中のものがあれば重ねて動かさない
        if (_isBusy?.Invoke() == true)
        {
            // Another launch reported by the busy check blocks this one with a warning and no
            // state change.
            await _dialogs.AlertAsync(title,
                T("Chars_LaunchBusy", "Another launch is already running. Wait for it to finish, then try again."),
                AlertLevel.Warning);
            return;
        }
        var shown = row.Character.Name;
        var team = new Team { Name = shown };
        // Launches through the team path with a one-member team named after the character, using
        // the store key as the account name.
        team.Members.Add(new TeamMember { AccountName = row.Account.Name, CharacterName = shown });
        _launching = true;
        // Disables the launch button for the duration; the finally block re-enables it even if the
        // launch throws, in which case the exception propagates and the rest is skipped.
        LaunchCmd.RaiseCanExecuteChanged();
        TeamLaunchReport report;
        try { report = await _launch(team); }
        finally { _launching = false; LaunchCmd.RaiseCanExecuteChanged(); }
        // 最終起動の時刻は起動が完了したときだけ残す
        if (report is { FatalError: null, Failed: 0, Kind: LaunchReportKind.Run })
            _store.MarkLaunched(row.Account.Name, shown, _utcNow());
        else if (report is not null && (report.FatalError is not null || report.Failed > 0 || report.Kind == LaunchReportKind.Aborted))
        {
            // Other report kinds with no error and no failures show nothing; Trim drops the
            // trailing space when there is no fatal error text.
            await _dialogs.AlertAsync(title, T("Chars_LaunchFailedFmt", "'{0}' did not launch. {1}", shown, report.FatalError ?? "").Trim(), AlertLevel.Error);
        }
        Rebuild();
        // Only an open editor for an existing row is updated, and it shows the last launch of the
        // current row's character, which may not be the one launched.
        if (IsExisting)
        {
            // 起動結果を編集パネルの最終起動の文にも反映する
            if (Current?.Character is { } ch) LastLaunchedText = LastLaunchedOf(ch);
        }
    }
}
