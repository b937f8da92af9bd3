using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using VALNOTRA.Desktop.Dialogs;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Models;
using VALNOTRA.Desktop.Mvvm;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.ViewModels;

public sealed class OnboardingViewModel : ObservableBase
{
    /// <summary>
    /// Shorthand for a localized string with an English fallback and optional format arguments.
    /// </summary>
    private string T(string key, string english, params object[] args)
    {
        return LocFormat.Text(_text, key, english, args);
    }

    public const string HomeRoute = "ControlCenter";
    public const string SquadRoute = "Launch";
    public const string Route = "Onboarding";

    private readonly SetupChecks _checks;
    private readonly OnboardingStateStore _state;
    private readonly IDialogService _dialogs;
    private readonly Func<string, Task> _navigate;
    private readonly Func<string, string>? _text;
    private readonly GlobalConfig _config;
    private readonly Func<Task>? _openAdvanced;

    private int _index;
    /// <summary>
    /// Keyed by check id with exact, case-sensitive matching; Recheck refills it completely each
    /// time.
    /// </summary>
    private readonly Dictionary<string, SetupCheckResult> _results = new(StringComparer.Ordinal);
    private string _summary = "";
    private string _stateText = "";
    private string _checksLine = "";
    private string _checksVerdict = "";
    /// <summary>
    /// Starts true so the problems styling stays off before the first Recheck.
    /// </summary>
    private bool _checksGood = true;

    /// <summary>Every check the app knows how to run, in catalogue order, read here as results
    /// rather than through any text output.</summary>
    public ObservableCollection<SetupCheckResult> AllChecks { get; } = new();

    public OnboardingViewModel(
        SetupChecks checks,
        OnboardingStateStore state,
        GlobalConfig config,
        Action saveConfig,
        IDialogService dialogs,
        Func<string, Task> navigate,
        CharactersViewModel? characters = null,
        Func<string, string>? text = null,
        Func<Task>? openAdvanced = null)
    {
        _openAdvanced = openAdvanced;
        _checks = checks;
        _state = state;
        _dialogs = dialogs;
        _navigate = navigate;
        _text = text;
        _config = config;
        Characters = characters;
        Steps = new()
        {
            new OnboardingStep(OnboardingStepKind.FindGame, text),
            new OnboardingStep(OnboardingStepKind.AddCharacter, text),
            new OnboardingStep(OnboardingStepKind.MakeSquad, text),
        };
        for (int i = 0; i < Steps.Count; i++)
        {
            // Each closure needs its own copy of i. Capturing i itself would make every step call
            // Go(3), which clamps to the last step.
            int at = i;
            Steps[i].Number = i + 1;
            Steps[i].SelectCmd = new Cmd(() => Go(at));
        }

        LaunchSettings = new LaunchSettingsViewModel(config, saveConfig, dialogs, text: text);
        NextCmd = new Cmd(NextAsync);
        // Disabled on the first step; Go also clamps, so Go(-1) would land on step 0.
        BackCmd = new Cmd(() => Go(_index - 1), () => !IsFirst);
        EditLaunchCmd = new Cmd(EditLaunchAsync);
        MakeSquadCmd = new Cmd(() => _navigate(SquadRoute));
        DetailsCmd = new Cmd(OpenAdvancedAsync);
        SkipCmd = new Cmd(SkipAsync);
        // This must run last. It calls Recheck, which needs Steps and LaunchSettings, and it
        // raises BackCmd, so the constructor already runs the checks and loads the saved state.
        Go(0);
    }

    public List<OnboardingStep> Steps { get; }
    public CharactersViewModel? Characters { get; }

    /// <summary>The numbers under the current step's text — the same block Squad settings shows, so
    /// the launch model is described one way wherever you meet it.</summary>
    public LaunchSettingsViewModel LaunchSettings { get; }

    public int CurrentIndex => _index;
    public OnboardingStep CurrentStep => Steps[_index];
    public bool IsFirst => _index == 0;
    public bool IsLast => _index == Steps.Count - 1;

    public string ProgressText => T("Onb_ProgressFmt", "Step {0} of {1}", _index + 1, Steps.Count);

    public bool ShowGame => CurrentStep.Kind == OnboardingStepKind.FindGame;
    public bool ShowCharacter => CurrentStep.Kind == OnboardingStepKind.AddCharacter && Characters is not null;
    public bool ShowSquad => CurrentStep.Kind == OnboardingStepKind.MakeSquad;

    /// <summary>Where the game lives according to the configuration, computed here so every view
    /// reads it the same.</summary>
    public string GamePathLine => T(
        "Settings_GameExeFmt",
        "Game executable: {0}",
        string.IsNullOrWhiteSpace(_config.GameExePath) ? T("Onb_NoGamePath", "not set") : _config.GameExePath);

    public string NextText => CurrentStep.Kind switch
    {
        OnboardingStepKind.AddCharacter => T("Onb_SaveContinue", "Save and continue"),
        OnboardingStepKind.MakeSquad => T("Onboarding_Finish", "Finish"),
        _ => T("Onb_Continue", "Continue"),
    };

    /// <summary>
    /// This is false until a Recheck has filled the results. Warnings never make it false; only a
    /// Blocked check does.
    /// </summary>
    public bool IsReady => _results.Count > 0 && _results.Values.All(r => r.Status != SetupStatus.Blocked);
    public bool IsNotReady => !IsReady;

    /// <summary>The result line at the end of the results card.</summary>
    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    /// <summary>Line 1 of the results card: what was checked. Fixed — it describes the app, not the
    /// machine, so it reads the same green or red.</summary>
    public string ChecksLine
    {
        get => _checksLine;
        private set => Set(ref _checksLine, value);
    }

    /// <summary>Line 2 of the results card: how the checks went, naming what is worth a look.</summary>
    public string ChecksVerdict
    {
        get => _checksVerdict;
        private set => Set(ref _checksVerdict, value);
    }

    /// <summary>Whether the checks found nothing at all wrong — not even a warning. This drives the
    /// verdict line's shape, not its text.</summary>
    public bool ChecksGood
    {
        get => _checksGood;
        private set
        {
            if (Set(ref _checksGood, value))
            {
                Raise(nameof(ChecksNotGood));
            }
        }
    }

    /// <summary>The negation, for styling the problems line.</summary>
    public bool ChecksNotGood => !_checksGood;

    public string StateText
    {
        get => _stateText;
        private set => Set(ref _stateText, value);
    }

    public Cmd NextCmd { get; }
    public Cmd BackCmd { get; }
    public Cmd EditLaunchCmd { get; }
    public Cmd MakeSquadCmd { get; }
    public Cmd DetailsCmd { get; }
    public Cmd SkipCmd { get; }

    /// <summary>Called when the window opens: re-read every input and start where unfinished work is.</summary>
    public void Activate()
    {
        // Characters must be activated before Recheck, because step 2 counts its rows.
        LaunchSettings.Refresh();
        Characters?.Activate();
        Recheck();
        BeginCharacterFormIfNeeded();
    }

    /// <summary>Run the checks again. Cheap enough — they touch the filesystem and the registry, not
    /// the network — and must be right when a first run becomes re-run.</summary>
    public void Recheck()
    {
        _results.Clear();
        foreach (SetupCheckResult r in _checks.EvaluateAll())
        {
            // If two results share an id, the later one wins.
            _results[r.Id] = r;
        }

        AllChecks.Clear();
        foreach (string id in SetupChecks.All)
        {
            // EvaluateAll must return a result for every id in SetupChecks.All, and for "game",
            // "accounts" and "team" below, or the indexer throws.
            AllChecks.Add(_results[id]);
        }

        Steps[0].IsDone = _results["game"].IsPass;
        Steps[0].Detail = Steps[0].IsDone
            ? T("Onb_S1Ok", "Found in the usual place.")
            : T("Onb_S1Todo", "Pick where the game is installed.");

        // An empty account store is a plain Pass for diagnostics (asking for an account before one
        // has been created would be hostile) — but for a guided first run "added" is the whole point
        // of the step, and the Continue button counts rows directly.
        SetupCheckResult accounts = _results["accounts"];
        // With no characters view model, the count is taken as 1, so only a blocked accounts check
        // leaves the step undone.
        Steps[1].IsDone = !accounts.IsBlocked && (Characters?.Rows.Count ?? 1) > 0;
        Steps[1].Detail = Steps[1].IsDone
            ? T("Onb_S2Ok", "Added.")
            : T("Onb_S2Todo", "Needed before you can launch.");

        SetupCheckResult team = _results["team"];
        Steps[2].IsDone = team.IsPass;
        Steps[2].Detail = Steps[2].IsDone
            ? T("Onb_S3Ok", "You have a Squad.")
            : T("Onb_S3Todo", "Optional. Skip it to play one character.");

        // What the results card describes: every check except the three the steps above already
        // cover, so nothing is reported twice.
        List<SetupCheckResult> rest = AllChecks
            .Where(c => c.Id is not ("game" or "accounts" or "team"))
            .ToList();
        string comma = T("Setup_Comma", ", ");
        List<string> problems = rest.Where(c => c.IsBlocked).Select(c => c.Title).ToList();
        List<string> warnings = rest.Where(c => c.IsWarning).Select(c => c.Title).ToList();

        ChecksLine = T(
            "Onb_ChecksLine",
            "Checked by itself: the game add-in, its files and the .NET runtime.");

        // "Ready" and the wording stay true (the verdict is problems-not-warnings); checksGood
        // reports the stronger statement — no problem AND no warning — that drives whether the
        // verdict line is styled as a failure.
        ChecksGood = problems.Count == 0 && warnings.Count == 0;
        // Problems take precedence: when there are any, warnings are not named.
        ChecksVerdict = problems.Count > 0
            ? T("Onb_NeedsFixFmt", "Needs a fix: {0}.", string.Join(comma, problems))
            : warnings.Count > 0
                ? T("Onb_WorthLookFmt", "Worth a look: {0}.", string.Join(comma, warnings))
                : T("Onb_AllGood", "All good.");

        // The page's own verdict: blocking problems only. A warning is counted and named in the
        // results instead of turning the overall line red.
        List<SetupCheckResult> blocking = AllChecks.Where(c => c.IsBlocked).ToList();
        int warningCount = AllChecks.Count(c => c.IsWarning);
        // Unlike the verdict, this counts all checks, including the three the steps cover. For
        // example, with 7 checks and 1 warning it reads "All 7 checks pass (1 with warnings worth
        // a look)."
        Summary = blocking.Count == 0
            ? warningCount > 0
                ? T("Onb_AllPassWarnFmt", "All {0} checks pass ({1} with warnings worth a look).", AllChecks.Count, warningCount)
                : T("Onb_AllPassFmt", "All {0} checks pass.", AllChecks.Count)
            : T("Onb_NeedFixFmt", "{0} of {1} checks need fixing: {2}.", blocking.Count, AllChecks.Count,
                string.Join(comma, blocking.Select(c => c.Title)));

        // The saved outcome is re-read on every Recheck, so the line updates after Skip or Finish
        // records one.
        OnboardingState? prior = _state.Load();
        StateText = prior is null
            ? ""
            : T(
                "Onb_StateFmt",
                "Last {0} {1:yyyy-MM-dd HH:mm}.",
                prior.Outcome switch
                {
                    OnboardingOutcome.Completed => T("Onb_OutcomeFinished", "finished"),
                    OnboardingOutcome.Skipped => T("Onb_OutcomeSkipped", "skipped"),
                    _ => T("Onb_OutcomeDone", "marked done (existing setup)"),
                },
                prior.RecordedUtc.ToLocalTime());

        // These are computed and have no setter, so they are raised by hand.
        Raise(nameof(IsReady));
        Raise(nameof(IsNotReady));
        Raise(nameof(GamePathLine));
    }

    public void Go(int index)
    {
        // Out-of-range indexes clamp: Go(5) on three steps shows step 3.
        _index = Math.Clamp(index, 0, Steps.Count - 1);
        for (int i = 0; i < Steps.Count; i++)
        {
            Steps[i].IsCurrent = i == _index;
        }

        // Checks run again on every step change, so a fix made elsewhere shows when the user
        // returns to a step.
        Recheck();
        BeginCharacterFormIfNeeded();
        foreach (string property in new[]
        {
            nameof(CurrentIndex), nameof(CurrentStep), nameof(IsFirst), nameof(IsLast),
            nameof(ProgressText), nameof(NextText), nameof(ShowGame), nameof(ShowCharacter), nameof(ShowSquad),
        })
        {
            Raise(property);
        }

        BackCmd.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The form must be open when its step is shown, or Save has nothing to save. Done here and not
    /// in the view's markup, which cannot execute a command — that is the whole reason the
    /// characters controller is a shared view model rather than logic in the page.
    /// </summary>
    private void BeginCharacterFormIfNeeded()
    {
        if (Characters is null || CurrentStep.Kind != OnboardingStepKind.AddCharacter)
        {
            return;
        }

        // A new form opens only when a new entry is not already being edited, so returning to
        // the step keeps half-typed input.
        if (!Characters.IsEditing || !Characters.IsNew)
        {
            Characters.AddCmd.Execute(null);
        }
    }

    private async Task NextAsync()
    {
        switch (CurrentStep.Kind)
        {
            case OnboardingStepKind.AddCharacter when Characters is not null:
            {
                // An untouched new form, or none, is skipped when characters already exist. With no
                // rows, Save runs even on an empty form so that its validation explains what is missing.
                bool empty = !Characters.IsEditing || Characters.IsNew
                    && string.IsNullOrWhiteSpace(Characters.EditName)
                    && string.IsNullOrWhiteSpace(Characters.EditAccountName)
                    && string.IsNullOrEmpty(Characters.EditPassword);
                if (!(empty && Characters.Rows.Count > 0))
                {
                    int before = Characters.Rows.Count;
                    await Characters.SaveCmd.ExecuteAsync(null);
                    // Success is detected only as a new row appearing; SaveCmd gives no result of
                    // its own.
                    if (Characters.Rows.Count <= before)
                    {
                        // Validation failed and said why — do not advance into a half-done step.
                        Recheck();
                        return;
                    }
                }

                Go(_index + 1);
                break;
            }

            case OnboardingStepKind.MakeSquad:
                await FinishAsync();
                break;

            default:
                Go(_index + 1);
                break;
        }
    }

    /// <summary>Opens the advanced setup view when one was given, otherwise the Settings page.</summary>
    private async Task OpenAdvancedAsync()
    {
        if (_openAdvanced is not null)
        {
            await _openAdvanced();
        }
        else
        {
            await _navigate("Settings");
        }
    }

    /// <summary>Opens the launch settings editor, then re-runs the checks.</summary>
    private async Task EditLaunchAsync()
    {
        await LaunchSettings.EditCmd.ExecuteAsync(null);
        Recheck();
    }

    private async Task SkipAsync()
    {
        if (!await _dialogs.ConfirmAsync(
                T("Onb_SkipTitleQ", "Skip the setup guide?"),
                T("Onb_SkipMessage", "It will not open on its own again. You can re-run it any time from Settings > Setup guide."),
                T("Onb_SkipYes", "Skip guide"),
                T("Common_Cancel", "Cancel"),
                ConfirmKind.FarReaching))
        {
            return;
        }

        await RecordAndLeaveAsync(OnboardingOutcome.Skipped, HomeRoute);
    }

    private async Task FinishAsync()
    {
        Recheck();
        // Recheck runs first so IsReady reflects the current machine. The confirmation appears
        // only when something is still blocked.
        if (IsReady || await _dialogs.ConfirmAsync(
                T("Onb_FinishTitleQ", "Finish the setup guide anyway?"),
                Summary + "\n\n" + T("Onb_FinishMessage", "A squad launch will fail until these are fixed."),
                T("Onb_FinishAnyway", "Finish guide"),
                T("Common_Cancel", "Cancel")))
        {
            // After a confirmed finish with blocked checks, IsReady is still false, so the guide
            // goes home rather than to the Squad page.
            await RecordAndLeaveAsync(OnboardingOutcome.Completed, IsReady ? SquadRoute : HomeRoute);
        }
    }

    private async Task RecordAndLeaveAsync(OnboardingOutcome outcome, string route)
    {
        // Record returns false when the state could not be written.
        if (!_state.Record(outcome))
        {
            // Not fatal, but say so: otherwise a first-run guide could open again every launch with
            // no explanation of why it keeps coming back.
            await _dialogs.AlertAsync(
                T("Onb_GuideTitle", "Setup guide"),
                T("Onb_SaveFailedFmt", "Could not save the guide state to {0}; it will open again next launch.", _state.Path),
                AlertLevel.Warning);
        }

        // The guide resets to step 1 before leaving, so the next open starts from the beginning
        // with fresh checks.
        Go(0);
        await _navigate(route);
    }
}
