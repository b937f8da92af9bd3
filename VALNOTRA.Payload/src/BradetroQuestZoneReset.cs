/* --- Quest service adapters ---------------------------------------------*/
namespace VALNOTRA.Payload;

/// the quest service's <see cref="VALNOTRA.Quest.IQuestZoneReset"/>, over the extension's quest zone reset.
internal sealed class BradetroQuestZoneReset : VALNOTRA.Quest.IQuestZoneReset {
    private readonly VALNOTRA.Bradetro.BradetroExtension _bradetro;
    public BradetroQuestZoneReset(VALNOTRA.Bradetro.BradetroExtension bradetro) => _bradetro = bradetro;
    public bool Reset(string zone, out string code, out string text) {
        // A missing extension reports code "refused" instead of throwing.
        if (_bradetro == null) { code = "refused"; text = "no Bradetro extension"; return false; }
        var r = _bradetro.ResetZoneForQuest(zone);
        // The tuple items map in order to success, code and text.
        code = r.Item2; text = r.Item3;
        return r.Item1;
    }
}
