using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace VALNOTRA.Desktop.Diagnostics.Install;

/// <summary>Machine facts for the check-in; <see cref="Read"/> picks the reader for this OS.</summary>
public sealed record MachineFacts(string MachineGuid, string SystemUuid, string Os, int WinBuild, string Arch, bool Vm)
{
    static readonly string[] VmMarks = ["vmware", "virtualbox", "qemu", "kvm", "xen", "virtual machine", "hyper-v", "parallels", "bochs"];

    public static MachineFacts Read() => OperatingSystem.IsWindows() ? ReadWindows() : ReadLinux();

    static string OsArch() => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    internal static bool LooksVirtual(params string?[] texts) =>
        texts.Any(t => t != null && VmMarks.Any(m => t.Contains(m, StringComparison.OrdinalIgnoreCase)));

    /// <summary>Registry: Cryptography\MachineGuid, HardwareConfig\LastConfig (the SMBIOS UUID) and the BIOS names.</summary>
    static MachineFacts ReadWindows()
    {
        static string Reg(string key, string name)
        {
            try { return Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + key, name, null)?.ToString() ?? ""; }
            catch { return ""; }
        }
        var bios = @"HARDWARE\DESCRIPTION\System\BIOS";
        return new MachineFacts(
            Reg(@"SOFTWARE\Microsoft\Cryptography", "MachineGuid"),
            Reg(@"SYSTEM\HardwareConfig", "LastConfig").Trim('{', '}'),
            "windows", Environment.OSVersion.Version.Build, OsArch(),
            LooksVirtual(Reg(bios, "SystemManufacturer"), Reg(bios, "SystemProductName")));
    }

    /// <summary>/etc/machine-id, the DMI product UUID (root-only on most systems) and the DMI vendor names.</summary>
    static MachineFacts ReadLinux()
    {
        static string Read(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : ""; }
            catch { return ""; }
        }
        var cpu = Read("/proc/cpuinfo");
        return new MachineFacts(
            Read("/etc/machine-id"), Read("/sys/class/dmi/id/product_uuid"),
            "linux", 0, OsArch(),
            LooksVirtual(Read("/sys/class/dmi/id/sys_vendor"), Read("/sys/class/dmi/id/product_name"))
                || cpu.Split('\n').Any(l => l.StartsWith("flags", StringComparison.Ordinal) && l.Contains(" hypervisor", StringComparison.Ordinal)));
    }
}
