namespace VALNOTRA.Mcp;

/// <summary>Open or closed QA session plus the marked windows and any agent launches.</summary>
public sealed record QaSessionResult(
    bool Open,
    string? OpenedBy,
    DateTimeOffset? OpenedAt,
    DateTimeOffset? ExpiresAt,
    string? Note,
    HarnessInfo? Harness,
    IReadOnlyList<ClientInfo> MarkedClients,
    IReadOnlyList<HarnessInfo>? LoneLaunches = null,
    string? Payload = null,
    string? PayloadPath = null,
    bool? PayloadPresent = null,
    IReadOnlyList<string>? Roster = null);

/// <summary>Outcome of session_adopt_client: the client into the QA session, recorded as owned.</summary>
public sealed record AdoptResult(
    int Pid,
    string Character,
    string Server,
    bool Adopted,
    string Detail,
    DateTimeOffset OwnedUntil);
