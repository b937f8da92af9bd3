using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace VALNOTRA.Desktop.Diagnostics.Crash;

/// <summary>
/// Configures Windows Error Reporting LocalDumps for the EQ2 client image.
///
/// The key is machine-wide, so it is written by importing a .reg file through an
/// elevated <c>reg.exe</c>. The default DumpType is 1 (MiniDump), not 2 (FullDump),
/// and the default DumpCount is 3.
/// </summary>
public sealed class WerLocalDumps
{
    /// <summary>
    /// Used both in the .reg text and by RealKeyExists, which strips the HKEY_LOCAL_MACHINE\ prefix
    /// from it.
    /// </summary>
    public const string KeyPath = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps\EverQuest2.exe";

    /// <summary>Where WER writes the client's dumps.</summary>
    public const string DumpFolder = @"%LOCALAPPDATA%\YukiSoft\logs\crashes";

    public const int MiniDump = 1;
    public const int FullDump = 2;

    private readonly IElevatedRunner _runner;
    private readonly Func<string> _tempFile;
    private readonly Action<string, string> _writeFile;
    private readonly Action<string> _deleteFile;
    private readonly Func<bool> _keyExists;

    /// <param name="keyExists">Whether the machine-wide key is present. Defaults to a
    /// 64-bit registry read.</param>
    public WerLocalDumps(IElevatedRunner runner = null, Func<string> tempFile = null,
        Action<string, string> writeFile = null, Action<string> deleteFile = null,
        Func<bool> keyExists = null)
    {
        _keyExists = keyExists ?? RealKeyExists;
        _runner = runner ?? new ShellElevatedRunner();
        // A fresh GUID per import keeps two imports from sharing one temp file.
        _tempFile = tempFile ?? (() => Path.Combine(
            Path.GetTempPath(), "ys-localdumps-" + Guid.NewGuid().ToString("N") + ".reg"));
        // UTF-16 with a BOM, the encoding reg.exe expects for a "Version 5.00" file.
        _writeFile = writeFile ?? ((p, t) => File.WriteAllText(p, t, Encoding.Unicode));
        // Delete failures are swallowed so the cleanup in Import's finally never throws.
        _deleteFile = deleteFile ?? (p => { try { File.Delete(p); } catch { /* best effort */ } });
    }

    /// <summary>The exact .reg file that turns the entry on. DumpCount 3 is Windows' own default.</summary>
    public static string EnableRegText(int dumpType = MiniDump, int dumpCount = 3)
    {
        // Only the DumpType values WER knows are accepted.
        if (dumpType is < 0 or > FullDump) throw new ArgumentOutOfRangeException(nameof(dumpType));
        if (dumpCount < 1) throw new ArgumentOutOfRangeException(nameof(dumpCount));
        // DWORDs are eight hex digits: dumpCount 3 becomes dword:00000003. DumpFolder is written
        // as hex(2), REG_EXPAND_SZ, so %LOCALAPPDATA% stays unexpanded in the value.
        return "Windows Registry Editor Version 5.00\r\n\r\n"
             + $"[{KeyPath}]\r\n"
             + $"\"DumpFolder\"=hex(2):{ExpandSzHex(DumpFolder)}\r\n"
             + $"\"DumpCount\"=dword:{dumpCount:x8}\r\n"
             + $"\"DumpType\"=dword:{dumpType:x8}\r\n";
    }

    /// <summary>Removes the key again. The .reg <c>-</c> prefix deletes the subtree;
    /// nothing else is touched.</summary>
    public static string DisableRegText() =>
        "Windows Registry Editor Version 5.00\r\n\r\n"
        + $"[-{KeyPath}]\r\n";

    /// <summary>Expand-SZ bytes as <c>.reg</c> hex, UTF-16LE with the NUL terminator.</summary>
    public static string ExpandSzHex(string value) =>
        string.Join(",", Encoding.Unicode.GetBytes(value + "\0").Select(b => b.ToString("x2")));

    /// <summary><c>reg import "&lt;file&gt;" /reg:64</c>. The <c>/reg:64</c> switch writes
    /// the 64-bit view of the key, so a 32-bit caller is not redirected.</summary>
    public static string ImportArgs(string regFile) => $"import \"{regFile}\" /reg:64";

    public bool Enable(int dumpType = MiniDump, int dumpCount = 3) => Import(EnableRegText(dumpType, dumpCount));

    /// <summary>Whether the key is present at all.</summary>
    public bool IsEnabled()
    {
        try
        {
            // The injected check may throw, and that reads as not enabled.
            return _keyExists();
        }
        catch
        {
            return false; // cannot read it
        }
    }

    /// <summary>Reads the 64-bit view of the key; the read needs no elevation.</summary>
    private static bool RealKeyExists()
    {
        using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        // Leaves the path under SOFTWARE, opened relative to the 64-bit LocalMachine view.
        using var key = view.OpenSubKey(KeyPath.Substring(@"HKEY_LOCAL_MACHINE\".Length));
        return key != null;
    }

    public bool Disable() => Import(DisableRegText());

    private bool Import(string text)
    {
        // Taken before the try, so finally deletes this file even when writing it failed.
        string path = _tempFile();
        try
        {
            _writeFile(path, text);
            int? code = _runner.Run(RegExePath(), ImportArgs(path));
            // Only exit code 0 counts. A nonzero code from reg.exe and a null from the runner are
            // both failure.
            return code == 0; // import ok; null = UAC declined or failed
        }
        catch
        {
            return false;
        }
        finally
        {
            _deleteFile(path);
        }
    }

    private static string RegExePath()
    {
        // The full path to reg.exe in System32, so no search path is consulted.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "reg.exe");
    }
}
