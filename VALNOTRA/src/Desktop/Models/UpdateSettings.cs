using System;

namespace VALNOTRA.Desktop.Models;

/// <summary>User preferences for the update check.</summary>
/// <remarks><see cref="Channel"/> (<c>"stable"</c> | <c>"beta"</c>) is stored as a plain string;
/// anything other than <c>"beta"</c> is treated as stable.</remarks>
public sealed class UpdateSettings
{
    public const string DefaultFeedUrl = "https://updates.example/desktop/win";
    public const int CurrentVersion = 1;
    public const string ChannelStable = "stable";
    public const string ChannelBeta = "beta";

    public int SettingsVersion { get; set; }
    public bool Enabled { get; set; } = true;
    public string FeedUrl { get; set; } = "";
    public bool AllowPrerelease { get; set; }
    /// <summary><c>"stable"</c> (default) or <c>"beta"</c>. Persisted as a plain string so an
    /// unrecognized value deserializes and falls back through <see cref="EffectiveChannel"/>.</summary>
    public string Channel { get; set; } = ChannelStable;

    /// <summary>The channel actually in effect — <c>"beta"</c> only when explicitly that string;
    /// anything else falls back to <see cref="ChannelStable"/>.</summary>
    public string EffectiveChannel() => string.Equals((Channel ?? "").Trim(), ChannelBeta, StringComparison.OrdinalIgnoreCase)
        ? ChannelBeta : ChannelStable;

    /// <summary>Whether <see cref="EffectiveChannel"/> has resolved to beta.</summary>
    public bool IsBeta => EffectiveChannel() == ChannelBeta;

    /// <summary><see cref="FeedUrl"/>'s effective value: <see cref="DefaultFeedUrl"/> for a
    /// blank/whitespace setting, the sentinel <c>"off"</c> (case-insensitive) → empty, anything else trimmed.</summary>
    public string EffectiveFeedUrl()
    {
        var v = (FeedUrl ?? "").Trim();
        if (v.Length == 0) return DefaultFeedUrl;
        if (v.Equals("off", StringComparison.OrdinalIgnoreCase)) return "";
        return v;
    }

    /// <summary>Resets every persisted key to its built-in default.</summary>
    public void ResetToDefaults() => CopyFrom(new UpdateSettings());

    /// <summary>Takes every persisted key of <paramref name="s"/> (a reset's defaults, an import's file).</summary>
    public void CopyFrom(UpdateSettings s)
    {
        Enabled = s.Enabled;
        FeedUrl = s.FeedUrl;
        AllowPrerelease = s.AllowPrerelease;
        Channel = s.Channel;
    }
}
