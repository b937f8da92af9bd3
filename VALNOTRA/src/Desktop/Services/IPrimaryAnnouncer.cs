namespace VALNOTRA.Desktop.Services;

/// <summary>Seam for announcing a squad's primary character to other clients
/// via the ping channel. The production
/// service is <c>PrimaryAnnouncementService</c>.</summary>
public interface IPrimaryAnnouncer
{
    /// <summary>
    /// Resolve the primary character in <paramref name="memberCharacters"/>
    /// (ignoring GROUP / GROUP-OVERRIDE — only the PRIMARY character's
    /// resolved members count) and announce it for
    /// <paramref name="squadName"/>. A primary that's already announced with
    /// the same member set is skipped.
    /// </summary>
    void AnnouncePrimary(string squadName, string primaryCharacter, IReadOnlyList<string> memberCharacters);
}
