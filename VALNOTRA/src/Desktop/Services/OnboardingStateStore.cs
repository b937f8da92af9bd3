using System.Text.Json;

namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Persistence for the guided first-run wizard's progress: versioned, atomic
/// writes into the user's data folder; a corrupt file is set aside, and saving
/// is blocked when that fails.
///
/// An existing install with both an account roster and a team roster is
/// treated as onboarded, so upgrading users are not interrupted. A brand-new
/// install has no state and shows the wizard.
/// </summary>
public sealed class OnboardingStateStore
{
    public const int CurrentVersion = 1;

    public static string DefaultPath { get; } = DesktopPaths.DataFile("onboarding.json");

    private readonly string _path;
    /// <summary>
    /// Set when a corrupt file could not be set aside. While it is set, Record writes nothing, so
    /// this instance never overwrites that file.
    /// </summary>
    private bool _saveBlocked;

    public OnboardingStateStore(string? path = null)
    {
        _path = string.IsNullOrWhiteSpace(path) ? DefaultPath : path;
    }

    public string Path => _path;

    public OnboardingState? Load()
    {
        try
        {
            if (!File.Exists(_path)) return null;
            var json = File.ReadAllText(_path);
            // A file holding only JSON null yields null here and is handled like a missing file.
            return JsonSerializer.Deserialize<OnboardingState>(json);
        }
        catch (Exception ex)
        {
            // A successful set-aside also clears an earlier block.
            _saveBlocked = !StoreFile.SetAside(_path, ex);
            return null;
        }
    }

    /// <summary>
    /// Returns false when saving is blocked or the write throws. nowUtc lets callers fix the
    /// timestamp to a known value.
    /// </summary>
    public bool Record(OnboardingOutcome outcome, DateTime? nowUtc = null)
    {
        if (_saveBlocked) return false;
        try
        {
            var state = new OnboardingState
            {
                Version = CurrentVersion,
                Outcome = outcome,
                RecordedUtc = nowUtc ?? DateTime.UtcNow,
            };
            StoreFile.WriteAtomic(_path, JsonSerializer.Serialize(state, new JsonSerializerOptions
            {
                WriteIndented = true,
            }));
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Decides whether the wizard opens automatically. A recorded state of
    /// the current version keeps the wizard shut. Without one, a populated
    /// dashboard (both a roster and teams) counts as onboarded and is
    /// recorded as existing so this is decided once. A fresh install still
    /// gets the wizard.
    /// </summary>
    public bool ShouldAutoShow(int accountCount, int teamCount)
    {
        var state = Load();
        // A newer version also keeps the wizard shut.
        if (state is { Version: >= CurrentVersion })
        {
            return false;
        }
        // This applies only when there is no state at all. An older-version record still shows the
        // wizard, even on a populated install.
        if (state is null && accountCount > 0 && teamCount > 0)
        {
            // The result is ignored. If the write fails, the same decision is simply made again
            // next time.
            Record(OnboardingOutcome.ExistingInstall);
            return false;
        }
        return true;
    }
}
