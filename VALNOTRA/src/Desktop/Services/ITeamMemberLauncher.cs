namespace VALNOTRA.Desktop.Services;

/// <summary>
/// Each call launches one member, so a squad launch makes one call per member.
/// </summary>
public interface ITeamMemberLauncher
{
    /// <summary>Launch one member; never throws — a failure returns
    /// <see cref="TeamMemberLaunchResult.Failed"/> with a reason.</summary>
    TeamMemberLaunchResult Launch(TeamLaunchItem item);
}
