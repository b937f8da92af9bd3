/*
 * Nested helper on the squad editing page that tags a launch issue with a flag.
 */
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.Services;
using VALNOTRA.Desktop.Views;

namespace VALNOTRA.Desktop.Pages;

public partial class SquadEditPage : ContentPage
{
    private sealed class IssueMarker {
        /// <summary>
        /// Returns the same issue, uninspected, paired with a flag that is always true.
        /// </summary>
        private static (TeamLaunchIssue, bool) MarkIssue(TeamLaunchIssue issue) {
            return (issue, true);
        }
    }
}
