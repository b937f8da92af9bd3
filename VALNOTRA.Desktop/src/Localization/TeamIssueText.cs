/*
 * Turns a TeamLaunchIssue into display text by handing it a key lookup tied to the shared
 * localization manager; a null issue renders as an empty string.
 */
using System.Globalization;
using Microsoft.Maui.Controls;
using VALNOTRA.Desktop.Services;

namespace VALNOTRA.Desktop.Localization;

/// <summary>
/// 队伍启动诊断的本地化：
/// XAML 层面用 <see cref="TeamIssueTextConverter"/> 把 <see cref="TeamLaunchIssue"/> 映射成
/// 当前 <see cref="LocalizationResourceManager.Current"/> 的字符串。
/// </summary>
public static class TeamIssueText
{
    public static string Render(TeamLaunchIssue? issue, Func<string, string> lookup)
    {
        return issue is null ? string.Empty : issue.Text(lookup);
    }
}

/// <summary>
/// 转换器：把 <see cref="TeamLaunchIssue"/> 翻成当前语言的字符串，只做单向渲染。
/// </summary>
public sealed class TeamIssueTextConverter : IMultiValueConverter
{
    public static readonly TeamIssueTextConverter Instance = new();

    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only the first bound value is read, and an empty array or a value that is not a
        // TeamLaunchIssue counts as no issue.
        TeamLaunchIssue? issue = values is { Length: > 0 } ? values[0] as TeamLaunchIssue : null;
        // The lookup reads the manager's culture at conversion time.
        return TeamIssueText.Render(issue, key => LocalizationResourceManager.Current[key]);
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
