using System;
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace VALNOTRA.Control.Install
{
	public static class Eq2InstallPathDefaults
	{
		/// <summary>The registry reader: Windows only, null elsewhere (no registry there).</summary>
		internal static IRegistryValueReader? Registry => OperatingSystem.IsWindows() ? new WindowsRegistryValueReader() : null;

		/// <summary>The game exe the uninstall entries name, else the constant fallback.</summary>
		public static string ResolveDefaultGameExe()
		{
			IRegistryValueReader? registry = Registry;
			return registry == null ? Eq2InstallPathResolver.FallbackGameExe : Eq2InstallPathResolver.Resolve(registry, File.Exists);
		}
	}

	[SupportedOSPlatform("windows")]
	internal sealed class WindowsRegistryValueReader : IRegistryValueReader
	{
		public string ReadString(RegistryHiveKind hive, string subKey, string valueName)
		{
			using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive == RegistryHiveKind.CurrentUser ? RegistryHive.CurrentUser : RegistryHive.LocalMachine, RegistryView.Default);
			using RegistryKey? key = baseKey.OpenSubKey(subKey);
			return key?.GetValue(valueName) as string ?? "";
		}
	}
}
