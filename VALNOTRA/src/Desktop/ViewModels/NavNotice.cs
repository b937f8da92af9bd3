using System.Collections.Generic;
using System.Linq;

namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// One button under the text: its caption and the command it runs.
/// </summary>
public sealed class NavNoticeAction(string text, System.Windows.Input.ICommand command)
{
    public string Text { get; } = text;
    public System.Windows.Input.ICommand Command { get; } = command;
}

/// <summary>
/// A notice shown in place of a page: its kind, its tone, a heading, an optional text
/// and the buttons under it.
/// </summary>
public sealed class NavNotice(
    NavNoticeKind kind,
    NavNoticeTone tone,
    string heading,
    string text,
    IReadOnlyList<NavNoticeAction> actions)
{
    public NavNoticeKind Kind { get; } = kind;
    public NavNoticeTone Tone { get; } = tone;
    public string Heading { get; } = heading;
    public string Text { get; } = text;
    /// <summary>
    /// SameAs compares the counts before pairing the buttons, because pairing stops at the shorter
    /// list and would otherwise match a notice that has an extra button.
    /// </summary>
    public IReadOnlyList<NavNoticeAction> Actions { get; } = actions;
    /// <summary>
    /// Spoken also treats an empty text as no text, so the announced line never ends in a stray
    /// space.
    /// </summary>
    public bool HasText => Text.Length > 0;

    /// <summary>Heading then text, as one line to announce.</summary>
    public string Spoken => Text.Length == 0 ? Heading : Heading + " " + Text;

    /// <summary>Compares what is shown, commands by reference, so the page rebuilds its
    /// controls only when something visible changes.</summary>
    public bool SameAs(NavNotice other)
        => Kind == other.Kind && Tone == other.Tone && Heading == other.Heading && Text == other.Text &&
           Actions.Count == other.Actions.Count &&
           Actions.Zip(other.Actions).All(p => p.First.Text == p.Second.Text && ReferenceEquals(p.First.Command, p.Second.Command));
}
