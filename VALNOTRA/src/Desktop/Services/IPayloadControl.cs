using VALNOTRA.Control;

namespace VALNOTRA.Desktop.Services;

/// <summary>The payload-status surface of one client's control pipe: its STATUS, and the LOGIN2
/// hand-over of the login fields that a launch needs before the client can reach a world.</summary>
public interface IPayloadControl
{
    /// <summary>The client's STATUS reply; a failed reply when the pipe does not answer.</summary>
    ControlResponse Status();

    /// <summary>LOGIN2: the account and password go over the pipe as the pinned secret block, never
    /// on the request line, and are wiped after the write.</summary>
    ControlResponse Login(string account, string password);
}
