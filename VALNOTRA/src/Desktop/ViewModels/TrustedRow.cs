namespace VALNOTRA.Desktop.ViewModels;

/// <summary>
/// One trusted pairing in the trusted-connections grid, with its own connect and
/// remove commands.
/// </summary>
public sealed record TrustedRow(
    string Name,
    string DirectionText,
    string LastConnectedText,
    bool CanConnect,
    string Fingerprint,
    string Direction,
    Mvvm.Cmd ConnectCmd,
    Mvvm.Cmd RemoveCmd);
