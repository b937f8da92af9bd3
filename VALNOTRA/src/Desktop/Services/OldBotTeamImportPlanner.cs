namespace VALNOTRA.Desktop.Services;

/// <summary>解析出的一条子账号行。</summary>
/// <param name="Uplink">send gate uplink。</param>
/// <param name="Session">send gate session。</param>
/// <param name="Character">子账号角色名。</param>
public sealed record OldBotLoginEntry(string Uplink, string Session, string Character);

/// <summary>解析出的一条父账号行及其挂载的子账号。</summary>
/// <param name="Name">父账号名。</param>
/// <param name="Entries">子账号列表。</param>
public sealed record OldBotLoginProfile(string Name, IReadOnlyList<OldBotLoginEntry> Entries);

/// <summary>一条导入行附带的可修复现象。</summary>
/// <param name="Character">对应的角色名。</param>
/// <param name="Note">现象。</param>
public sealed record ImportRowNote(string Character, ImportNote Note);

/// <summary>一个计划内的队伍:目标队伍名 + 成员列表。</summary>
public sealed class PlannedTeam
{
    public string Name { get; init; } = "";
    /// <summary>
    /// Each member pairs a character name with its account name, in the order they were added.
    /// </summary>
    public List<(string Account, string Character)> Members { get; } = new();
    public bool Exists { get; set; }
    public List<ImportRowNote> Notes { get; } = new();
}

/// <summary>
/// 老 bot 账号表导入计划。只规划,不写盘。
/// </summary>
public sealed class OldBotImportPlan
{
    public List<PlannedTeam> Teams { get; } = new();

    /// <summary>计划内各队伍成员数之和。</summary>
    public int Rows => Teams.Sum(t => t.Members.Count);
}

/// <summary>写盘结果。</summary>
public sealed record OldBotImportResult(int Written, int Skipped, int Replaced);
