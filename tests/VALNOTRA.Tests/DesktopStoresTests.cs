using System.IO.Compression;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Services;
using VALNOTRA.MultiBox.Config;
using VALNOTRA.MultiBox.Input;
using Xunit;

namespace VALNOTRA.Tests;

public sealed class DesktopStoresTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ys-stores-").FullName;
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }
    private string P(string name) => Path.Combine(_dir, name);

    private static Team Squad(string name, params (string A, string C)[] members)
    {
        var t = new Team { Name = name };
        foreach (var (a, c) in members) t.Members.Add(new TeamMember { AccountName = a, CharacterName = c });
        return t;
    }

    [Fact]
    public void TeamStore_RenamesReferencesAndPersists()
    {
        var store = new TeamStore(P("teams.json"));
        var raid = Squad("Raid", ("main", "Ayla"), ("MAIN", "Bea"), ("other", "Ayla"));
        raid.PrimaryAccountName = "main"; raid.PrimaryCharacterName = "Ayla";
        store.AddTeam(raid);
        store.AddTeam(Squad("Duo", ("main", "Ayla")));

        Assert.Equal(3, store.RenameCharacterReferences("Main", "ayla", "Cora"));   // 2 members + primary
        Assert.Equal(4, store.RenameAccountReferences("main", "alt"));              // 3 members + primary
        Assert.Equal(0, store.RenameAccountReferences("alt", "alt"));

        var back = new TeamStore(P("teams.json"));
        Assert.Equal(["alt/Cora", "alt/Bea", "other/Ayla"],
            back.FindTeam("raid")!.Members.Select(m => m.AccountName + "/" + m.CharacterName));
        Assert.Equal(("alt", "Cora"), (back.FindTeam("Raid")!.PrimaryAccountName, back.FindTeam("Raid")!.PrimaryCharacterName));
        Assert.Equal("Raid, Duo", AccountUsage.Describe(AccountUsage.TeamsUsing(back.Teams, "alt", null)));
    }

    [Fact]
    public void LinkConfig_KeyMapsRoundTrip()
    {
        var store = new LinkConfigStore(P("links.json"));
        Assert.True(store.AddKeyMap(new KeyMap("Heals")));
        Assert.False(store.AddKeyMap(new KeyMap("heals")));
        Assert.True(store.AddKeyMapAction("Heals", new KeyMapAction("Big")));
        store.AddKeystroke("Heals", "Big", new Keystroke(0x31, KeyModifiers.Ctrl, InputAction.Press));
        store.AddKeystroke("Heals", "Big", new Keystroke(0x32, KeyModifiers.None, InputAction.Down));
        store.AddKeystroke("Heals", "Big", new Keystroke(0x32, KeyModifiers.Shift | KeyModifiers.Ctrl, InputAction.Up));
        Assert.True(store.MoveKeystroke("Heals", "Big", 2, -1));
        Assert.False(store.MoveKeystroke("Heals", "Big", 0, -1));
        Assert.True(store.RenameKeyMapAction("Heals", "Big", "Large"));
        store.SetPoolSetting("spread", "3");
        store.SetBroadcastOptions(true, false, true, "Heals");

        var back = new LinkConfigStore(P("links.json"));
        var action = back.FindKeyMap("HEALS")!.FindAction("large")!;
        Assert.Equal([new Keystroke(0x31, KeyModifiers.Ctrl, InputAction.Press),
                      new Keystroke(0x32, KeyModifiers.Shift | KeyModifiers.Ctrl, InputAction.Up),
                      new Keystroke(0x32, KeyModifiers.None, InputAction.Down)], action.Keystrokes);
        Assert.Equal("3", back.GetPoolSetting("SPREAD"));
        Assert.Equal("Heals", back.Config.BroadcastKeyMapName);

        Assert.True(back.AddGroup(new LinkGroup("Raid") { KeyMapName = "Heals" }));
        Assert.True(back.RenameKeyMap("heals", "Cures"));
        back = new LinkConfigStore(P("links.json"));
        Assert.Equal(("Cures", "Cures"), (back.FindGroup("Raid")!.KeyMapName, back.Config.BroadcastKeyMapName));
        Assert.True(back.RemoveKeyMap("cures"));
        Assert.Empty(new LinkConfigStore(P("links.json")).KeyMaps);
    }

    [Fact]
    public void BindStore_ValidatesNormalisesAndPersists()
    {
        Assert.Null(BindValidation.Validate("toggle", "Ctrl+Shift+L", "yconsole toggle"));
        Assert.NotNull(BindValidation.Validate("two words", "ctrl+l", "x"));
        Assert.NotNull(BindValidation.Validate("a", "ctrl + l", "x"));
        Assert.NotNull(BindValidation.Validate("a", "ctrl+nokey", "x"));
        Assert.NotNull(BindValidation.Validate("a", "ctrl+l", "line1\nline2"));
        Assert.NotNull(BindValidation.Validate("a", "ctrl+l", " "));

        var store = new BindStore(P("binds.json"));
        Assert.True(store.Add(new HotkeyBind { Name = " log ", Combo = "Shift+Ctrl+L", Command = "eq2execute /log " }));
        Assert.False(store.Add(new HotkeyBind { Name = "LOG", Combo = "alt+f5", Command = "x" }));
        Assert.False(store.Add(new HotkeyBind { Name = "bad", Combo = "ctrl+", Command = "x" }));
        Assert.True(store.Add(new HotkeyBind { Name = "pause", Combo = "alt+f5", Command = "ys pause" }));
        Assert.False(store.Update("pause", new HotkeyBind { Name = "log", Combo = "alt+f5", Command = "x" }));
        Assert.True(store.SetEnabled("PAUSE", false));

        var back = new BindStore(P("binds.json"));
        var log = back.Find("log")!;
        Assert.Equal(("log", "ctrl+shift+l", "eq2execute /log", true), (log.Name, log.Combo, log.Command, log.Enabled));
        Assert.False(back.Find("pause")!.Enabled);
        var copy = log.Clone();
        copy.Command = "changed";
        Assert.Equal("eq2execute /log", back.Find("log")!.Command);
    }

    [Fact]
    public void OldBotImport_ParsesPlansAndApplies()
    {
        File.WriteAllText(P("MasterMode.xml"), """
            <Settings><Set Name="Raid">
              <Setting Name="Entry2">Bea:ThisUplink:sess2</Setting>
              <Setting Name="Entry1">Ayla:ThisUplink:sess1</Setting>
              <Setting Name="Entry3">Cora:OtherPC:sess3</Setting>
              <Setting Name="Entry4">Dax:ThisUplink:sess4</Setting>
              <Setting Name="Other">ignored</Setting>
            </Set></Settings>
            """);
        var profiles = OldBotLoginImport.ParseFile(P("MasterMode.xml"));
        var entry = profiles.Single().Entries[0];
        Assert.Equal(("ThisUplink", "sess1", "Ayla"), (entry.Uplink, entry.Session, entry.Character));

        var directory = new List<DirectoryAccount> { new("main", ["Ayla", "Bea"]), new("alt", ["bea"]) };
        var plan = OldBotLoginImport.Plan(profiles, directory, ["Duo"]);
        var team = plan.Teams.Single();
        Assert.Equal([("main", "Ayla"), ("main", "Bea"), ("", "Dax")], team.Members);
        Assert.Equal([("Bea", ImportNote.AmbiguousCharacter), ("Cora", ImportNote.OtherPc), ("Dax", ImportNote.UnknownCharacter)],
            team.Notes.Select(n => (n.Character, n.Note)).OrderBy(x => x.Character));

        var store = new TeamStore(P("teams.json"));
        Assert.Equal(new OldBotImportResult(1, 0, 0), OldBotLoginImport.Apply(plan, store, overwrite: false));
        Assert.Equal(new OldBotImportResult(0, 1, 0), OldBotLoginImport.Apply(plan, store, overwrite: false));
        Assert.Equal("main/Ayla", store.FindTeam("Raid")!.Members.Select(m => m.AccountName + "/" + m.CharacterName).First());
        Assert.Empty(OldBotLoginImport.ParseFile(P("missing.xml")));
    }

    [Fact]
    public void SettingsArchive_ScrubsPasswords_KeepsLocalOnes_AndRefusesZipSlip()
    {
        var data = Directory.CreateDirectory(P("data")).FullName;
        var accounts = new AccountStore(Path.Combine(data, "accounts.json"), true, new KeyFilePasswordProtector(P("k.key")));
        accounts.AddAccount(new Account { Name = "main", AccountName = "main", Password = "pw" });
        File.WriteAllText(Path.Combine(data, "remote-link.json"), "{}");
        File.WriteAllText(Path.Combine(data, "accounts.json.bak"), "{}");

        var zip = P("export.zip");
        Assert.Equal(1, SettingsArchive.Export(data, zip));
        using (var z = ZipFile.OpenRead(zip))
        {
            var json = new StreamReader(z.GetEntry("accounts.json")!.Open()).ReadToEnd();
            Assert.Contains("\"PasswordBlob\": \"\"", json);
            Assert.Contains("\"main\"", json);
        }

        // Import over a folder that holds the same account: its local blob survives.
        var target = Directory.CreateDirectory(P("target")).FullName;
        var local = new AccountStore(Path.Combine(target, "accounts.json"), true, new KeyFilePasswordProtector(P("k.key")));
        local.AddAccount(new Account { Name = "main", AccountName = "main", Password = "local-pw" });
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Update))
        using (var w = new StreamWriter(z.CreateEntry("../evil.json").Open())) w.Write("{\"a\":1}");

        Assert.Equal(new SettingsArchive.ImportResult(1, 1), SettingsArchive.Import(zip, target, DateTime.UtcNow));
        Assert.False(File.Exists(P("evil.json")));
        Assert.Equal("local-pw", new AccountStore(Path.Combine(target, "accounts.json"), true, new KeyFilePasswordProtector(P("k.key"))).FindAccount("main")!.Password);
        Assert.Single(Directory.GetFiles(target, "accounts.json.bak-import-*"));
    }
}
