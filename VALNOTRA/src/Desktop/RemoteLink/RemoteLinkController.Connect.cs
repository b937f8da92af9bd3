using VALNOTRA.RemoteLink.Protocol;

namespace VALNOTRA.Desktop.RemoteLink;

/// <summary>The connecting half: by pairing code, or by a trusted fingerprint without a code.</summary>
public sealed partial class RemoteLinkController
{
    /// <summary>
    /// Connects with the code shown on the other computer and waits for its user to allow it.
    /// Returns null when connected, else a displayable error key.
    /// </summary>
    public Task<string?> ConnectAsync(string code, CancellationToken external = default)
    {
        if (!LinkCode.IsCanonical(code)) return Task.FromResult<string?>("RemoteLink_ErrNotACode");
        return RunConnectAsync(name => new Hello { Role = LinkRole.Host, DisplayName = name, Code = code }, null, external);
    }

    /// <summary>One trusted attempt: the relay pairs with the peer's presence, then both sides prove their keys.</summary>
    private Task<string?> ConnectTrustedOnceAsync(string fingerprint, CancellationToken external)
    {
        _handshakeCut = false;
        if (_trust?.Find(fingerprint, TrustedComputer.Controls) is not { } row || _identity is null)
            return Task.FromResult<string?>("RemoteLink_ErrNotTrusted");
        return RunConnectAsync(name => new Hello { Role = LinkRole.Host, DisplayName = name, Peer = fingerprint }, row, external);
    }

    private async Task<string?> RunConnectAsync(Func<string, Hello> hello, TrustedComputer? trusted, CancellationToken external)
    {
        var settings = _settings();
        if (string.IsNullOrWhiteSpace(settings.RelayUrl) || !Uri.TryCreate(settings.RelayUrl, UriKind.Absolute, out var relay))
            return "RemoteLink_ErrNoRelay";
        var name = SafeName(settings.ComputerName);
        var s = Begin(relay, name, external);
        if (s is null) return "RemoteLink_ErrBusy";
        var client = s.Client!;
        var ct = s.Cts.Token;
        string? err;
        try
        {
            await client.ConnectAsync(ct).ConfigureAwait(false);
            await client.SendAsync(hello(name), ct).ConfigureAwait(false);
            var paired = await client.WaitForPairedAsync(ct).ConfigureAwait(false);
            if (trusted is not null)
            {
                var hs = await TrustHandshake.ControllingAsync(client, _identity!(), trusted.PublicKey, ct).ConfigureAwait(false);
                if (!hs.Ok)
                {
                    _handshakeCut = hs.Reason == "closed";
                    _log.Info("remote-link", "trusted connect to \"" + paired.PeerName + "\" refused (" + hs.Reason + ")");
                    err = hs.Reason == "not-trusted" ? "RemoteLink_ErrNotTrusted" : "RemoteLink_ErrGeneric";
                    await EndAsync(s, err).ConfigureAwait(false);
                    return err;
                }
                _trust!.Touch(hs.PeerFingerprint, TrustedComputer.Controls, paired.PeerName);
            }
            if (!Advance(s, RemoteControllerState.WaitingForApproval, paired.PeerName)) return null;
            err = await WaitApprovedAsync(client, ct).ConfigureAwait(false);
            if (err is null && StartConnected(s, paired.PeerName, trusted?.Fingerprint ?? "")) return null;
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            // Cancelled by the caller or ended by DisconnectAsync: no error to show.
            err = null;
        }
        catch (RemoteLinkProtocolException ex) when (ex.RelayCode is not null)
        {
            err = RemoteLinkErrors.FromRelay(ex.RelayCode);
        }
        catch (Exception ex)
        {
            (err, var detail) = RemoteLinkService.ClassifyStartFailure(ex);
            _log.Warn("remote-link", "connect failed: " + detail);
        }
        await EndAsync(s, err).ConfigureAwait(false);
        return err;
    }
}
