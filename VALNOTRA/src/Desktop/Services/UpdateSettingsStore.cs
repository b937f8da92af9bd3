/*
 * Loads and saves update settings as indented JSON at the given path, or at the default data file.
 * A missing, null or unreadable file yields fresh version-1 settings. After a read failure,
 * StoreFile.SetAside deals with the bad file; if it returns false, later saves are skipped so the
 * file is not overwritten.
 */
using System;
using System.IO;
using System.Text.Json;
using VALNOTRA.Desktop.Models;

namespace VALNOTRA.Desktop.Services;

public sealed class UpdateSettingsStore
{
    private readonly string _path;
    private bool _saveBlocked;

    public UpdateSettingsStore(string? path = null)
    {
        _path = string.IsNullOrWhiteSpace(path) ? DefaultPath : path;
    }

    public string Path => _path;

    public UpdateSettings Load()
    {
        try
        {
            if (!File.Exists(_path)) return new UpdateSettings { SettingsVersion = 1 };
            var raw = File.ReadAllText(_path);
            var settings = JsonSerializer.Deserialize<UpdateSettings>(raw);
            if (settings == null) return new UpdateSettings { SettingsVersion = 1 };
            // Migrates settings from before versioning: those with no FeedUrl get Enabled turned
            // on, and those with a FeedUrl keep their Enabled value.
            if (settings.SettingsVersion < 1)
            {
                if (string.IsNullOrWhiteSpace(settings.FeedUrl))
                    settings.Enabled = true;
                settings.SettingsVersion = 1;
            }
            return settings;
        }
        catch (Exception ex)
        {
            _saveBlocked = !StoreFile.SetAside(_path, ex);
            return new UpdateSettings { SettingsVersion = 1 };
        }
    }

    public void Save(UpdateSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (_saveBlocked) return;
        // Every saved file is stamped as version 1.
        settings.SettingsVersion = 1;
        try
        {
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
            StoreFile.WriteAtomic(_path, json);
        }
        catch
        {
            // 设置保存失败时保留当前进程内的检查结果，不写半截 JSON 覆盖旧档。
        }
    }

    public static string DefaultPath { get; } =
        DesktopPaths.DataFile("update-settings.json");
}
