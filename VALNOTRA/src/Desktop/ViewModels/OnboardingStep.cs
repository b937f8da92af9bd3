/*
 * Holds the display state of one setup-guide step: a fixed kind, a number and a select command
 * that only code in the same assembly can set, and flags for whether the step is current and done.
 * Title, description and the done mark are looked up through the optional text function by key,
 * with English text passed alongside. Changing IsDone also refreshes Mark, because the badge shows
 * the number until the step is done.
 */
using System;
using System.Globalization;
using VALNOTRA.Desktop.Localization;
using VALNOTRA.Desktop.Mvvm;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>One step of the setup guide: its title and text, its number, whether it is the current
/// step and whether it is done.</summary>
public sealed class OnboardingStep : ObservableBase
{
    private bool _isCurrent;
    private bool _isDone;
    private readonly Func<string, string>? _text;
    private string _detail = "";

    /// <summary>
    /// A do-nothing command by default, so a binding has something to run until the owner assigns
    /// the real one.
    /// </summary>
    public Cmd SelectCmd { get; internal set; } = new Cmd(() => { });

    internal OnboardingStep(OnboardingStepKind kind, Func<string, string>? text)
    {
        Kind = kind;
        _text = text;
    }

    public OnboardingStepKind Kind { get; }
    public int Number { get; internal set; }

    public string Title => LocFormat.Text(_text, TitleKey(Kind), TitleEn(Kind));
    public string Description => LocFormat.Text(_text, BodyKey(Kind), BodyEn(Kind));

    /// <summary>
    /// Any kind other than FindGame or AddCharacter, MakeSquad included, falls to the third step's
    /// key. The key and English lookups below follow the same rule.
    /// </summary>
    public static string TitleKey(OnboardingStepKind kind) => kind switch
    {
        OnboardingStepKind.FindGame => "Onb_S1Title",
        OnboardingStepKind.AddCharacter => "Onb_S2Title",
        _ => "Onb_S3Title",
    };

    public static string BodyKey(OnboardingStepKind kind) => kind switch
    {
        OnboardingStepKind.FindGame => "Onb_S1Body",
        OnboardingStepKind.AddCharacter => "Onb_S2Body",
        _ => "Onb_S3Body",
    };

    private static string TitleEn(OnboardingStepKind kind) => kind switch
    {
        OnboardingStepKind.FindGame => "Find EverQuest II",
        OnboardingStepKind.AddCharacter => "Add your first character",
        _ => "Make a Squad",
    };

    private static string BodyEn(OnboardingStepKind kind) => kind switch
    {
        OnboardingStepKind.FindGame => "GarteTro starts the game for you, so it needs to know where EverQuest II is installed.",
        OnboardingStepKind.AddCharacter => "GarteTro logs each character in for you. The password is encrypted and never leaves this computer.",
        _ => "A Squad launches several characters together and lets one of them command the rest. Skip this to play one character; you can make a Squad later from the Launch page.",
    };

    public bool IsCurrent
    {
        get => _isCurrent;
        internal set => Set(ref _isCurrent, value);
    }

    public bool IsDone
    {
        get => _isDone;
        internal set
        {
            // Mark is derived from _isDone, so a change that Set reports must also raise Mark, or
            // the badge would keep showing the number.
            if (Set(ref _isDone, value))
            {
                Raise(nameof(Mark));
            }
        }
    }

    /// <summary>The badge beside the step: its number until it is done, then a done mark.</summary>
    public string Mark => _isDone
        ? LocFormat.Text(_text, "Onb_MarkDone", "OK")
        : Number.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Status line under the step, written by the owner. It starts empty rather than null.
    /// </summary>
    public string Detail
    {
        get => _detail;
        internal set => Set(ref _detail, value);
    }
}
