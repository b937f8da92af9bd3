/*
 * Keeps the link configuration (session groups, key maps with their actions and keystrokes, pool
 * settings, and the broadcast, leader and fleet-relay options) in one LinkConfig and mirrors it to
 * a JSON file. Load rebuilds Config from the file through private DTO classes. Each mutator edits
 * the live model and then calls Save, which serializes through ToDto and writes with
 * StoreFile.WriteAtomic. Name lookups ignore case, and the Find methods return live objects, so
 * callers that edit those directly persist with UpdateGroup or UpdateKeyMap. Mutators return false
 * without writing when the target is missing or the new value is blank or clashes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.MultiBox.Config;
using VALNOTRA.MultiBox.Input;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Load replaces Config with a new instance, so references taken from Config, Groups or KeyMaps
/// before a Load point at the discarded model.
/// </summary>
public sealed class LinkConfigStore
{
    private readonly string _path;
    /// <summary>
    /// Load sets this when the file could not be read and StoreFile.SetAside returned false. While
    /// it is true, Save returns without writing. Load clears it first, so a later successful Load
    /// re-enables saving.
    /// </summary>
    private bool _saveBlocked;
    public static string DefaultPath { get; } = DesktopPaths.DataFile("links.json");

    public LinkConfigStore(string? path = null, bool autoLoad = true)
    {
        // A null, empty or whitespace path falls back to DefaultPath.
        _path = string.IsNullOrWhiteSpace(path) ? DefaultPath : path!;
        Config = new LinkConfig();
        // With autoLoad false the file is not read and Config keeps the LinkConfig defaults, but
        // the YS_FLEET_RELAY override is still applied, so both construction paths treat fleet
        // relay the same way.
        if (autoLoad) Load(); else ApplyEnvDefault();
    }

    public string Path => _path;
    public LinkConfig Config { get; private set; }
    /// <summary>
    /// Groups and KeyMaps read through Config on each access, so they follow the instance that Load
    /// installs.
    /// </summary>
    public IReadOnlyList<LinkGroup> Groups => Config.Groups;
    public IReadOnlyList<KeyMap> KeyMaps => Config.KeyMaps;

    private void ApplyEnvDefault()
    {
        // Only the exact value "1" turns fleet relay on. Any other value, or no variable, leaves
        // the loaded or default setting as it is, and this method never turns fleet relay off.
        if (Environment.GetEnvironmentVariable("YS_FLEET_RELAY") == "1")
            Config.FleetRelayEnabled = true;
    }

    /// <summary>
    /// Returns the first group in list order whose name equals the argument, ignoring case, or
    /// null.
    /// </summary>
    public LinkGroup? FindGroup(string name)
        => Config.Groups.FirstOrDefault(g =>
            string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));

    public bool AddGroup(LinkGroup group)
    {
        ArgumentNullException.ThrowIfNull(group);
        // A blank name throws, while a duplicate name (checked next) only returns false; neither
        // path adds or saves.
        if (string.IsNullOrWhiteSpace(group.Name))
            throw new ArgumentException("group name is required", nameof(group));
        if (FindGroup(group.Name) is not null) return false;
        Config.Groups.Add(group);
        Save();
        return true;
    }

    public bool RemoveGroup(string name)
    {
        var g = FindGroup(name);
        if (g is null) return false;
        Config.Groups.Remove(g);
        Save();
        return true;
    }

    public bool RenameGroup(string oldName, string newName)
    {
        var g = FindGroup(oldName);
        if (g is null || string.IsNullOrWhiteSpace(newName)) return false;
        var clash = FindGroup(newName);
        // A clash with the same group is allowed, so a case-only rename passes: renaming "alpha"
        // to "Alpha" finds g itself as the clash.
        if (clash is not null && !ReferenceEquals(clash, g)) return false;
        // The new name is stored trimmed.
        g.Group.Name = newName.Trim();
        Save();
        return true;
    }

    public bool AddMember(string group, string session)
    {
        var g = FindGroup(group);
        if (g is null || string.IsNullOrWhiteSpace(session)) return false;
        // The duplicate check ignores case, so adding "alt1" is refused when "ALT1" is already a
        // member.
        if (g.Group.Members.Any(m => string.Equals(m, session, StringComparison.OrdinalIgnoreCase)))
            return false;
        g.Group.Members.Add(session.Trim());
        Save();
        return true;
    }

    public bool RemoveMember(string group, string session)
    {
        var g = FindGroup(group);
        if (g is null) return false;
        // FindIndex followed by RemoveAt removes only the first case-insensitive match.
        int i = g.Group.Members.FindIndex(
            m => string.Equals(m, session, StringComparison.OrdinalIgnoreCase));
        if (i < 0) return false;
        g.Group.Members.RemoveAt(i);
        Save();
        return true;
    }

    /// <summary>
    /// Persist an in-place edit to a group (Kinds / To / ExcludeLeader / KeyMapName).
    /// Callers mutate the LinkGroup they looked up; this just writes it.
    /// </summary>
    public bool UpdateGroup(LinkGroup group)
    {
        if (!Config.Groups.Contains(group)) return false;
        Save();
        return true;
    }

    public KeyMap? FindKeyMap(string name)
        => Config.KeyMaps.FirstOrDefault(k =>
            string.Equals(k.Name, name, StringComparison.OrdinalIgnoreCase));

    public bool AddKeyMap(KeyMap map)
    {
        ArgumentNullException.ThrowIfNull(map);
        if (string.IsNullOrWhiteSpace(map.Name))
            throw new ArgumentException("key map name is required", nameof(map));
        // Key map names follow the same rule as group names: a blank name throws, and a duplicate
        // returns false without saving.
        if (FindKeyMap(map.Name) is not null) return false;
        Config.KeyMaps.Add(map);
        Save();
        return true;
    }

    public bool RemoveKeyMap(string name)
    {
        var k = FindKeyMap(name);
        if (k is null) return false;
        Config.KeyMaps.Remove(k);
        // 清除各组对该映射的引用。
        foreach (var g in Config.Groups)
            if (string.Equals(g.KeyMapName, name, StringComparison.OrdinalIgnoreCase))
                g.KeyMapName = null;
        Save();
        return true;
    }

    public bool AddKeyMapAction(string map, KeyMapAction action)
    {
        var k = FindKeyMap(map);
        // A null action returns false instead of throwing.
        if (k is null || action is null) return false;
        k.Actions.Add(action);
        Save();
        return true;
    }

    public bool RemoveKeyMapAction(string map, string action)
    {
        var k = FindKeyMap(map);
        // The null-conditional call lets the single test on the next line cover both a missing map
        // and a missing action.
        var a = k?.FindAction(action);
        if (k is null || a is null) return false;
        k.Actions.Remove(a);
        Save();
        return true;
    }

    public bool RenameKeyMap(string oldName, string newName)
    {
        var k = FindKeyMap(oldName);
        if (k is null || string.IsNullOrWhiteSpace(newName)) return false;
        var clash = FindKeyMap(newName);
        if (clash is not null && !ReferenceEquals(clash, k)) return false;
        // Every reference is rewritten before k.Name changes, because the group loop and the
        // broadcast check both match on oldName. A case-only rename therefore still updates every
        // group and the broadcast setting that point at this map.
        foreach (var g in Config.Groups)
            if (string.Equals(g.KeyMapName, oldName, StringComparison.OrdinalIgnoreCase))
                g.KeyMapName = newName.Trim();
        if (string.Equals(Config.BroadcastKeyMapName, oldName, StringComparison.OrdinalIgnoreCase))
            Config.BroadcastKeyMapName = newName.Trim();
        k.Name = newName.Trim();
        Save();
        return true;
    }

    /// <summary>
    /// Persist an in-place edit to a key map (e.g. Name). The caller mutates
    /// the KeyMap it looked up (FindKeyMap returns a live reference); this
    /// just writes it. Mirrors UpdateGroup.
    /// </summary>
    public bool UpdateKeyMap(KeyMap map)
    {
        if (!Config.KeyMaps.Contains(map)) return false;
        Save();
        return true;
    }

    // Actions / keystrokes. Each call re-finds the action via FindAction().
    public bool RenameKeyMapAction(string map, string oldAction, string newAction)
    {
        var k = FindKeyMap(map);
        var a = k?.FindAction(oldAction);
        // When a is non-null, k is non-null as well, since a came from k.
        if (a is null || string.IsNullOrWhiteSpace(newAction)) return false;
        var clash = k?.FindAction(newAction);
        if (clash is not null && !ReferenceEquals(clash, a)) return false; // dup action name
        a.Name = newAction.Trim();
        Save();
        return true;
    }

    public bool AddKeystroke(string map, string action, Keystroke keystroke)
    {
        var a = FindKeyMap(map)?.FindAction(action);
        if (a is null || keystroke is null) return false;
        a.Keystrokes.Add(keystroke);   // duplicates allowed — macros may repeat a key
        Save();
        return true;
    }

    public bool RemoveKeystroke(string map, string action, int index)
    {
        var a = FindKeyMap(map)?.FindAction(action);
        // The index must address an existing keystroke; an out-of-range index returns false and
        // writes nothing.
        if (a is null || index < 0 || index >= a.Keystrokes.Count) return false;
        a.Keystrokes.RemoveAt(index);
        Save();
        return true;
    }

    public bool MoveKeystroke(string map, string action, int index, int offset)
    {
        var a = FindKeyMap(map)?.FindAction(action);
        if (a is null || index < 0 || index >= a.Keystrokes.Count) return false;
        // Example: keystrokes [A, B, C] with index 2 and offset -1 give j = 1. RemoveAt(2) leaves
        // [A, B], and Insert(1, C) yields [A, C, B].
        int j = index + offset;            // offset = -1 (up) / +1 (down)
        // j is checked against the count before removal. After RemoveAt the list is one shorter,
        // so Insert at any j up to Count-1 still falls within range.
        if (j < 0 || j >= a.Keystrokes.Count) return false; // off the end → no-op
        var k = a.Keystrokes[index];
        a.Keystrokes.RemoveAt(index);
        a.Keystrokes.Insert(j, k);
        Save();
        return true;
    }

    public bool ClearKeystrokes(string map, string action)
    {
        var a = FindKeyMap(map)?.FindAction(action);
        // An empty list returns false, so clearing nothing does not write the file.
        if (a is null || a.Keystrokes.Count == 0) return false;
        a.Keystrokes.Clear();
        Save();
        return true;
    }

    // 池参数（Name 不区分大小写）
    public string? GetPoolSetting(string name)
        => Config.PoolSettings
            .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
            ?.Value;

    /// <summary>写入/替换池参数；名称为空白时什么也不做。</summary>
    public void SetPoolSetting(string name, string value)
    {
        // The name is stored as given, without trimming.
        if (string.IsNullOrWhiteSpace(name)) return;
        var existing = Config.PoolSettings.FirstOrDefault(
            x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        // An update keeps the existing entry's casing: setting "Size" when "size" exists only
        // replaces the value.
        if (existing is null)
            Config.PoolSettings.Add(new ActionTargetPoolSetting(name, value));
        else
            existing.Value = value;
        Save();
    }

    /// <summary>按名称忽略大小写删除池参数；删除了返回 true，没有则 false。</summary>
    public bool RemovePoolSetting(string name)
    {
        // RemoveAll drops every case-insensitive match, including duplicates that came from the
        // file. Save runs only when something was removed.
        int n = Config.PoolSettings.RemoveAll(
            x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (n > 0) Save();
        return n > 0;
    }

    public void SetBroadcast(bool enabled)
    {
        Config.BroadcastEnabled = enabled;
        Save();
    }

    /// <summary>队长会话名；null 或空白则清除。</summary>
    public void SetLeader(string? leader)
    {
        // The leader name is stored trimmed, and blank input stores null.
        Config.Leader = string.IsNullOrWhiteSpace(leader) ? null : leader.Trim();
        Save();
    }

    /// <summary>
    /// Fleet mode (input relay) on/off; a non-blank pipe name replaces the
    /// configured one. Persisted.
    /// </summary>
    public void SetFleetRelay(bool enabled, string? pipeName = null)
    {
        Config.FleetRelayEnabled = enabled;
        // A blank or omitted pipe name keeps the current name, so SetFleetRelay(false) leaves the
        // pipe name unchanged.
        if (!string.IsNullOrWhiteSpace(pipeName)) Config.FleetRelayPipeName = pipeName.Trim();
        Save();
    }

    public void SetBroadcastOptions(bool keys, bool clicks, bool everyone, string? keyMapName)
    {
        Config.BroadcastKeys = keys;
        Config.BroadcastClicks = clicks;
        Config.BroadcastToEveryone = everyone;
        // Blank input stores null, which means no key map is applied.
        Config.BroadcastKeyMapName = string.IsNullOrWhiteSpace(keyMapName) ? null : keyMapName!.Trim();
        // The options are pushed onto every group and overwrite any per-group Kinds, ExcludeLeader
        // and KeyMapName edits.
        foreach (var g in Config.Groups)
        {
            // Commands is always included. Example: keys true and clicks false give Keystrokes |
            // Commands, and both false give Commands alone.
            g.Kinds = (keys ? BroadcastKinds.Keystrokes : BroadcastKinds.None)
                    | (clicks ? BroadcastKinds.Clicks : BroadcastKinds.None)
                    | BroadcastKinds.Commands;
            // Broadcasting to everyone means the leader is not excluded, so the flag is stored
            // inverted.
            g.ExcludeLeader = !everyone;
            g.KeyMapName = Config.BroadcastKeyMapName;
        }
        Save();
    }

    /// <summary>Toggle pause hotkey (empty disables). Global, persisted.</summary>
    public void SetPauseKey(string? combo)
    {
        // A blank combo is stored as "" rather than null. FromDto treats a null pause key as
        // absent and keeps the model default, whereas "" survives a save-and-load round trip.
        Config.BroadcastPauseKey = string.IsNullOrWhiteSpace(combo) ? "" : combo.Trim();
        Save();
    }

    /// <summary>Runtime pause (not persisted; use SetBroadcast to turn off entirely).</summary>
    public void SetBroadcastPaused(bool paused) => Config.BroadcastPaused = paused;

    public void Load()
    {
        // Resetting Config and clearing the block first means a missing file yields defaults with
        // saving allowed.
        Config = new LinkConfig();
        _saveBlocked = false;
        try
        {
            if (File.Exists(_path))
            {
                // A file containing the JSON literal null deserializes to null, which leaves the
                // fresh defaults in place.
                var dto = JsonSerializer.Deserialize<StoreDto>(File.ReadAllText(_path), JsonOpts);
                if (dto is not null) FromDto(dto, Config);
            }
        }
        catch (Exception ex)
        {
            // Config is reset again because FromDto may have partly filled the first instance
            // before throwing.
            Config = new LinkConfig();
            // When SetAside returns true, saving stays enabled and the next Save writes the
            // current settings to _path. When it returns false, saving is blocked so the
            // unreadable file stays as it is.
            _saveBlocked = !StoreFile.SetAside(_path, ex); // preserve; don't overwrite
        }
        ApplyEnvDefault(); // 环境变量可覆盖 config 的“关”，但不覆盖显式“开”
    }

    public void Save()
    {
        // In-memory edits still apply while saving is blocked; only the write is skipped.
        if (_saveBlocked) return;
        // The whole configuration is serialized on every call; there is no partial or incremental
        // write.
        StoreFile.WriteAtomic(_path, JsonSerializer.Serialize(ToDto(Config), JsonOpts));
    }

    // Explicit DTOs decouple the JSON schema from model property renames.
    private static StoreDto ToDto(LinkConfig c) => new()
    {
        BroadcastEnabled = c.BroadcastEnabled,
        Leader = c.Leader,
        FleetRelayEnabled = c.FleetRelayEnabled,
        FleetRelayPipeName = c.FleetRelayPipeName,
        BroadcastKeys = c.BroadcastKeys,
        BroadcastClicks = c.BroadcastClicks,
        BroadcastToEveryone = c.BroadcastToEveryone,
        BroadcastKeyMapName = c.BroadcastKeyMapName,
        BroadcastPauseKey = c.BroadcastPauseKey,
        Groups = c.Groups.Select(g => new GroupDto
        {
            Name = g.Name,
            Members = [.. g.Group.Members],
            Kinds = g.Kinds,
            To = g.To,
            ExcludeLeader = g.ExcludeLeader,
            KeyMapName = g.KeyMapName,
        }).ToList(),
        KeyMaps = c.KeyMaps.Select(k => new KeyMapDto
        {
            Name = k.Name ?? "",
            Actions = k.Actions.Select(a => new ActionDto
            {
                Name = a.Name ?? "",
                Keystrokes = a.Keystrokes.Select(s => new KeystrokeDto
                {
                    Key = s.Key, Modifiers = s.Modifiers, Action = s.Action,
                }).ToList(),
            }).ToList(),
        }).ToList(),
        PoolSettings = c.PoolSettings
            .Select(p => new PoolDto { Name = p.Name ?? "", Value = p.Value ?? "" })
            .ToList(),
    };

    /// <summary>
    /// Fills c in place. Groups, key maps, pool settings and group members with blank names are
    /// skipped, and actions are copied without a name check.
    /// </summary>
    private static void FromDto(StoreDto d, LinkConfig c)
    {
        c.BroadcastEnabled = d.BroadcastEnabled;
        // A blank leader in the file loads as null, matching what SetLeader stores.
        c.Leader = string.IsNullOrWhiteSpace(d.Leader) ? null : d.Leader;
        c.FleetRelayEnabled = d.FleetRelayEnabled;
        // A blank or missing pipe name keeps the pipe name that LinkConfig starts with.
        if (!string.IsNullOrWhiteSpace(d.FleetRelayPipeName))
            c.FleetRelayPipeName = d.FleetRelayPipeName;
        c.BroadcastKeys = d.BroadcastKeys;
        c.BroadcastClicks = d.BroadcastClicks;
        c.BroadcastToEveryone = d.BroadcastToEveryone;
        c.BroadcastKeyMapName = string.IsNullOrWhiteSpace(d.BroadcastKeyMapName) ? null : d.BroadcastKeyMapName;
        if (d.BroadcastPauseKey is not null) c.BroadcastPauseKey = d.BroadcastPauseKey.Trim();
        // The DTO lists start as null! and stay null when the file omits their keys, so each loop
        // substitutes an empty list.
        foreach (var g in d.Groups ?? [])
        {
            if (string.IsNullOrWhiteSpace(g.Name)) continue;
            var lg = new LinkGroup(g.Name) { Kinds = g.Kinds, To = g.To, ExcludeLeader = g.ExcludeLeader, KeyMapName = g.KeyMapName };
            foreach (var m in g.Members ?? [])
                if (!string.IsNullOrWhiteSpace(m)) lg.Group.Members.Add(m);
            c.Groups.Add(lg);
        }
        foreach (var km in d.KeyMaps ?? [])
        {
            if (string.IsNullOrWhiteSpace(km.Name)) continue;
            var k = new KeyMap(km.Name);
            foreach (var a in km.Actions ?? [])
            {
                var act = new KeyMapAction(a.Name);
                foreach (var s in a.Keystrokes ?? [])
                    act.Keystrokes.Add(new Keystroke(s.Key,s.Modifiers, s.Action));
                k.Actions.Add(act);
            }
            c.KeyMaps.Add(k);
        }
        foreach (var p in d.PoolSettings ?? [])
            if (!string.IsNullOrWhiteSpace(p.Name))
                c.PoolSettings.Add(new ActionTargetPoolSetting(p.Name, p.Value ?? ""));
    }

    /// <summary>
    /// JsonStringEnumConverter writes enums by name. A flags value such as Keystrokes | Commands is
    /// written as a comma-separated list of names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Property initializers act as defaults for keys missing from the file, because the
    /// deserializer keeps initializer values for absent properties. A file without
    /// FleetRelayEnabled therefore loads with fleet relay on, and one without BroadcastKeys loads
    /// with key broadcasting on.
    /// </summary>
    private sealed class StoreDto
    {
        public bool BroadcastEnabled { get; set; }
        public string? Leader { get; set; }  // nullable
        public bool FleetRelayEnabled { get; set; } = true; // on when the file omits it
        public string? FleetRelayPipeName { get; set; }  // null keeps the model's default pipe
        public bool BroadcastKeys { get; set; } = true;
        public bool BroadcastClicks { get; set; } = false;
        public bool BroadcastToEveryone { get; set; } = false;
        public string? BroadcastKeyMapName { get; set; }  // nullable
        public string? BroadcastPauseKey { get; set; }    // nullable; null keeps the model's default
        public List<GroupDto> Groups { get; set; } = null!;
        public List<KeyMapDto> KeyMaps { get; set; } = null!;
        /// <summary>
        /// Unlike Groups and KeyMaps, this is declared nullable; FromDto handles all three the same
        /// way.
        /// </summary>
        public List<PoolDto>? PoolSettings { get; set; }
    }

    private sealed class GroupDto
    {
        public string Name { get; set; } = null!;
        public List<string> Members { get; set; } = null!;
        /// <summary>
        /// A group saved without Kinds loads with every broadcast kind enabled.
        /// </summary>
        public BroadcastKinds Kinds { get; set; } = BroadcastKinds.All;
        public BroadcastPolicy To { get; set; }
        public bool ExcludeLeader { get; set; }
        public string? KeyMapName { get; set; }  // nullable
    }

    private sealed class KeyMapDto
    {
        public string Name { get; set; } = null!;
        public List<ActionDto> Actions { get; set; } = null!;
    }

    private sealed class ActionDto
    {
        public string Name { get; set; } = null!;
        public List<KeystrokeDto> Keystrokes { get; set; } = null!;
    }

    private sealed class KeystrokeDto
    {
        /// <summary>
        /// The key is stored as a plain integer; the modifiers and action below are written as enum
        /// names.
        /// </summary>
        public int Key { get; set; }
        public KeyModifiers Modifiers { get; set; }
        public InputAction Action { get; set; }
    }

    private sealed class PoolDto
    {
        public string Name { get; set; } = null!;
        public string Value { get; set; } = null!;
    }
}
