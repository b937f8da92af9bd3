/*
 * Wraps a TeamLaunchIssue in a tuple whose Flagged element is always true.
 */
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Pages;

public partial class SquadEditPage : ContentPage
{
    private static (TeamLaunchIssue Issue, bool Flagged) ToFlaggedIssue(TeamLaunchIssue issue)
    {
        return (issue, true);
    }
}
