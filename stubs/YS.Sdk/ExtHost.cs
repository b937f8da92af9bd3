// Stand-in for the game-side SDK's extension host (YS.ExtHost): the contract extensions build
// against, and a host that discovers Extensions/*.dll, loads each into its own
// AssemblyLoadContext and bridges the commands they register into the script command table.
using System.Reflection;
using System.Runtime.Loader;
using VALNOTRA.API.Commands;
using VALNOTRA.API.Events;

namespace YS.ExtHost;

public interface IYukiExtension
{
    string Name { get; }
    string Version { get; }
    string RequiredHostVersion { get; }
    string[] Dependencies { get; }
    void Initialize(IExtensionHost host);
    void Shutdown();
}

public interface IExtensionHost
{
    string SessionName { get; }
    void Echo(string message);
    /// <summary>False when the name is already registered.</summary>
    bool RegisterCommand(string name, IExtensionCommand command);
}

public interface IExtensionCommand
{
    int Execute(string[] args);
}

public sealed record ExtensionInfo(string Name, string Version, string DomainName);

public sealed record LoadedExtension(ExtensionInfo Info, IYukiExtension Extension);

public sealed class ExtensionHost : IExtensionHost
{
    private readonly ScriptCommands _commands;
    private readonly Action<string> _echo;
    private readonly List<LoadedExtension> _loaded = new();

    public ExtensionHost(string sessionName, ScriptCommands commands, ScriptEvents events, Action<string> echo)
    {
        SessionName = sessionName ?? "";
        _commands = commands ?? throw new ArgumentNullException(nameof(commands));
        _echo = echo ?? (_ => { });
    }

    public string HostApiVersion => "1.0";
    public string SessionName { get; }

    public void Echo(string message) => _echo(message ?? "");

    public bool RegisterCommand(string name, IExtensionCommand command)
    {
        if (string.IsNullOrWhiteSpace(name) || command == null) return false;
        // The command table hands the verb at index 0; extensions get only the arguments.
        return _commands.AddCommand(name, args => command.Execute(args.Length > 1 ? args[1..] : Array.Empty<string>()));
    }

    /// <summary>Extension files in dir matching pattern, in name order; none when dir is missing.</summary>
    public static IReadOnlyList<string> Discover(string dir, string pattern)
    {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return Array.Empty<string>();
        var files = Directory.GetFiles(dir, pattern ?? "*.dll");
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        return files;
    }

    /// <summary>Loads each file into its own context and initializes every extension type in it.
    /// A file that fails is echoed and skipped.</summary>
    public IReadOnlyList<LoadedExtension> LoadAll(IEnumerable<string> paths)
    {
        var loadedNow = new List<LoadedExtension>();
        foreach (var path in paths ?? Array.Empty<string>())
        {
            try
            {
                var full = Path.GetFullPath(path);
                var domain = "ext:" + Path.GetFileNameWithoutExtension(full);
                var asm = new ExtensionLoadContext(domain, Path.GetDirectoryName(full)).LoadFromAssemblyPath(full);
                foreach (var t in asm.GetTypes())
                {
                    if (t.IsAbstract || t.IsInterface || !typeof(IYukiExtension).IsAssignableFrom(t)) continue;
                    var ext = (IYukiExtension)Activator.CreateInstance(t);
                    if (Version.TryParse(ext.RequiredHostVersion, out var need) && need > Version.Parse(HostApiVersion))
                    { Echo($"extension '{ext.Name}' needs host v{need}; skipped"); continue; }
                    var missing = (ext.Dependencies ?? Array.Empty<string>())
                        .FirstOrDefault(d => !_loaded.Any(l => string.Equals(l.Info.Name, d, StringComparison.OrdinalIgnoreCase)));
                    if (missing != null) { Echo($"extension '{ext.Name}' needs '{missing}'; skipped"); continue; }
                    ext.Initialize(this);
                    var le = new LoadedExtension(new ExtensionInfo(ext.Name, ext.Version, domain), ext);
                    _loaded.Add(le);
                    loadedNow.Add(le);
                }
            }
            catch (Exception e) { Echo($"extension load failed for {Path.GetFileName(path)}: {e.Message}"); }
        }
        return loadedNow;
    }

    // Shares every assembly the host already has (the contract above above all), so the
    // extension's IYukiExtension is the host's; its own dependencies load from its folder.
    private sealed class ExtensionLoadContext : AssemblyLoadContext
    {
        private readonly string _dir;
        public ExtensionLoadContext(string name, string dir) : base(name) { _dir = dir; }

        protected override Assembly Load(AssemblyName name)
        {
            if (Default.Assemblies.Any(a => string.Equals(a.GetName().Name, name.Name, StringComparison.OrdinalIgnoreCase)))
                return null;
            var p = Path.Combine(_dir, name.Name + ".dll");
            return File.Exists(p) ? LoadFromAssemblyPath(p) : null;
        }
    }
}
