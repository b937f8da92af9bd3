using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace VALNOTRA.Bradetro.Relay;

/// <summary>
/// Access policy for the relay pipe. The DACL is rebuilt explicitly: network logons are denied, and only one account may exchange messages on the pipe and create further instances of it.
/// </summary>
internal static class RelayPipeSecurity
{
    /// <summary>
    /// Deny entries take precedence over allows. Any token carrying the network logon SID is
    /// refused, even for the allowed account.
    /// </summary>
    internal static readonly SecurityIdentifier NetworkSid = new(WellKnownSidType.NetworkSid, null);

    internal static SecurityIdentifier CurrentUser()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return identity.User ?? throw new InvalidOperationException("current token has no user SID");
    }

    /// <summary>
    /// The user of the current process token becomes both owner and the only allowed account.
    /// </summary>
    internal static PipeSecurity Build() => Build(CurrentUser());

    internal static PipeSecurity Build(SecurityIdentifier user) => Build(user, user);

    /// <summary>
    /// <paramref name="owner"/> becomes the pipe's owner; <paramref name="allowed"/> is the only account granted access to talk on the pipe.
    /// </summary>
    internal static PipeSecurity Build(SecurityIdentifier owner, SecurityIdentifier allowed)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(allowed);

        var security = new PipeSecurity();
        // Drop the DACL every pipe instance inherits from the default security descriptor and rebuild it explicitly.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        security.SetOwner(owner);

        security.AddAccessRule(new PipeAccessRule(NetworkSid, PipeAccessRights.FullControl, AccessControlType.Deny));

        var messaging = PipeAccessRights.ReadData
                      | PipeAccessRights.WriteData
                      | PipeAccessRights.CreateNewInstance
                      | PipeAccessRights.ReadExtendedAttributes
                      | PipeAccessRights.WriteExtendedAttributes
                      | PipeAccessRights.ReadAttributes
                      | PipeAccessRights.WriteAttributes
                      | PipeAccessRights.ReadPermissions
                      | PipeAccessRights.Synchronize;
        // The allowed account lacks ChangePermissions, TakeOwnership and Delete. CreateNewInstance
        // lets the host open further instances of the same name.
        security.AddAccessRule(new PipeAccessRule(allowed, messaging, AccessControlType.Allow));

        return security;
    }
}
