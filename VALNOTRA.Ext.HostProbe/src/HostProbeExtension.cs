using System;
using YS.ExtHost;

namespace VALNOTRA.Ext.HostProbe;

// Minimal human-facing proof of the extension host contract:
//   * get an entry instance that implements the ExtHost CONTRACT (not concrete Yuki types),
//   * initialize it through that contract, and let IT call back through
//     IExtensionHost.RegisterCommand -> IExtensionCommand so a command registered by the extension
//     becomes available in the session.
public sealed class HostProbeExtension : IYukiExtension
{
    private IExtensionHost? _host;

    public string Name            => "hostprobe";
    public string Version         => "1.0.0";
    public string RequiredHostVersion => "1.0";
    public string[] Dependencies  => Array.Empty<string>();

    public void Initialize(IExtensionHost host)
    {
        // Kept only so Shutdown can echo; Shutdown before Initialize leaves it null and echoes
        // nothing.
        _host = host;
        host.Echo($"hostprobe: initialized in session '{host.SessionName}'");

        // Extension -> host command seam: the extension asks the host to register a command whose behavior
        // lives HERE (in the extension's own assembly/domain). The host reports whether the name was new;
        // dispatch later calls back across the seam. Being able to run `extping` is the human-facing proof.
        bool ok = host.RegisterCommand("extping", new ExtPingCommand(host));
        host.Echo(ok
            ? "hostprobe: registered 'extping' (run it to prove the host->extension command seam)"
            : "hostprobe: 'extping' already registered");
    }

    public void Shutdown()
    {
        // Echo may throw if the host session is gone, and shutdown must not fail on that.
        try { _host?.Echo("hostprobe: shutdown"); } catch { /* session may already be gone */ }
    }

    // Lives here, called back THROUGH the host. MarshalByRefObject so a .NET Framework host can hold it
    // across AppDomains (this extension's assembly stays in this domain).
    private sealed class ExtPingCommand : MarshalByRefObject, IExtensionCommand
    {
        private readonly IExtensionHost _host;
        /// <summary>
        /// Holds the host passed to Initialize, so replies go to that session.
        /// </summary>
        public ExtPingCommand(IExtensionHost host) => _host = host;

        public int Execute(string[] args)
        {
            // A null or empty args array gives an empty tail; otherwise one leading space, so
            // ["a","b"] echoes "...domain a b".
            string tail = args is { Length: > 0 } ? " " + string.Join(" ", args) : "";
            _host.Echo($"extping: pong from hostprobe extension domain{tail}");
            // The meaning of 1 is set by the host's dispatch, not shown here; keep it unchanged.
            return 1;
        }
    }
}
