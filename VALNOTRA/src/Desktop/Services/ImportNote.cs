namespace VALNOTRA.Desktop.Services;

/// A per-squad note surfaced while importing an exported manifest.
public enum ImportNote
{
    /// A character's host is a machine other than this PC — VALNOTRA is Windows-only.
    OtherPc,
    /// A squad's last member would be removed, leaving an empty squad.
    NoCharacter,
    /// No account holds that character — skipped so the squad keeps its shape.
    UnknownCharacter,
    /// More than one account holds that character — skipped, can't pick.
    AmbiguousCharacter,
}
