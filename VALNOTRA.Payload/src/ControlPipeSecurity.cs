/*
 * Builds the access control list for the control named pipes and a factory that creates server
 * pipes with it. Inherited rules are dropped. The network logon SID is denied everything. The
 * allowed SID gets data, attribute and extended-attribute read and write, plus read-permissions
 * and synchronize, but not rights to change permissions or ownership.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;

namespace VALNOTRA.Payload;

/// <summary>
/// Access control for the control pipes: only the allowed user may read and write, network logons are denied.
/// </summary>
internal static class ControlPipeSecurity
{
    internal static readonly SecurityIdentifier NetworkSid = new(WellKnownSidType.NetworkSid, null);

    internal static SecurityIdentifier CurrentUser()
    {
        using var identity = WindowsIdentity.GetCurrent();
        // A token without a user SID cannot yield an allow rule, so this throws.
        return identity.User ?? throw new InvalidOperationException("current token has no user SID");
    }

    internal static PipeSecurity Build(SecurityIdentifier user) => Build(user, user);

    internal static PipeSecurity Build(SecurityIdentifier owner, SecurityIdentifier allowed)
    {
        if (owner == null) throw new ArgumentNullException(nameof(owner));
        if (allowed == null) throw new ArgumentNullException(nameof(allowed));

        var security = new PipeSecurity();
        // Protects the ACL and discards inherited entries, so only the rules added below apply.
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(owner);
        // Deny entries take precedence, so a network logon is refused even as the allowed user.
        security.AddAccessRule(new PipeAccessRule(NetworkSid, PipeAccessRights.FullControl, AccessControlType.Deny));
        security.AddAccessRule(new PipeAccessRule(allowed,
            PipeAccessRights.ReadData | PipeAccessRights.WriteData
            | PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes
            | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
            | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
            AccessControlType.Allow));
        return security;
    }

    internal static Func<string, NamedPipeServerStream> Factory(PipeSecurity security)
    {
        if (security == null) throw new ArgumentNullException(nameof(security));
        // One server instance, byte mode, asynchronous I/O, default buffer sizes, and a handle
        // that child processes do not inherit.
        return name => NamedPipeServerStreamAcl.Create(
            name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            0, 0, security, HandleInheritability.None);
    }
}
