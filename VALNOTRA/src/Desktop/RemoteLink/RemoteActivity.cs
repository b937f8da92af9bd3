namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>purpose: one audit-log line for the remote-link screen.</summary>
public sealed record RemoteActivity(DateTime TimeUtc, string Kind, string Peer, string Detail = "", string Outcome = "");
