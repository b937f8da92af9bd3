using System;
using System.Collections.Generic;
using System.IO;

namespace VALNOTRA.Control.Install
{
	/// <summary>
	/// Finds the game executable from uninstall registry entries. A candidate is accepted only if
	/// the file exists.
	/// </summary>
	public static class Eq2InstallPathResolver
	{
		public const string FallbackInstallDirectory = "C:\\Users\\Public\\Daybreak Game Company\\Installed Games\\EverQuest II";

		public const string FallbackGameExe = "C:\\Users\\Public\\Daybreak Game Company\\Installed Games\\EverQuest II\\EverQuest2.exe";

		public const string GameExeName = "EverQuest2.exe";

		public const RegistryHiveKind RegistryHive = RegistryHiveKind.CurrentUser;

		public const string RegistrySubKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\DGC-EverQuest II";

		public static readonly IReadOnlyList<(RegistryHiveKind Hive, string SubKey)> FallbackRegistryKeys = new(RegistryHiveKind, string)[2]
		{
			(RegistryHiveKind.LocalMachine, "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\DGC-EverQuest II"),
			(RegistryHiveKind.LocalMachine, "Software\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\DGC-EverQuest II")
		};

		public static readonly IReadOnlyList<string> RegistryValueNames = new string[2] { "DisplayIcon", "UninstallString" };

		/// <summary>
		/// The constant fallback is returned without checking that it exists.
		/// </summary>
		public static string Resolve(IRegistryValueReader registry, Func<string, bool> fileExists)
		{
			return TryResolveFromRegistry(registry, fileExists) ?? "C:\\Users\\Public\\Daybreak Game Company\\Installed Games\\EverQuest II\\EverQuest2.exe";
		}

		/// <summary>
		/// Search order: the current-user key, then the machine key, then its WOW6432Node view.
		/// Within each key, DisplayIcon is tried before UninstallString.
		/// </summary>
		public static string TryResolveFromRegistry(IRegistryValueReader registry, Func<string, bool> fileExists)
		{
			string found = TryKey(registry, fileExists, RegistryHiveKind.CurrentUser, "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\DGC-EverQuest II");
			if (found != null)
			{
				return found;
			}
			foreach (var (hive, subKey) in FallbackRegistryKeys)
			{
				string fallbackFound = TryKey(registry, fileExists, hive, subKey);
				if (fallbackFound != null)
				{
					return fallbackFound;
				}
			}
			return null;
		}

		private static string TryKey(IRegistryValueReader registry, Func<string, bool> fileExists, RegistryHiveKind hive, string subKey)
		{
			foreach (string registryValueName in RegistryValueNames)
			{
				// A failure in the reader or in fileExists skips only this value, not the rest of
				// the key.
				try
				{
					string installDir = InstallDirFromValue(registry.ReadString(hive, subKey, registryValueName));
					if (installDir != null)
					{
						string exePath = Path.Combine(installDir, "EverQuest2.exe");
						if (fileExists(exePath))
						{
							return exePath;
						}
					}
				}
				catch
				{
				}
			}
			return null;
		}

		private static string InstallDirFromValue(string value)
		{
			string text = value?.Trim();
			if (text == null || text.Length == 0)
			{
				return null;
			}
			if (text[0] == '"')
			{
				int closingQuote = text.IndexOf('"', 1);
				// An unclosed quote rejects the value.
				if (closingQuote < 0)
				{
					return null;
				}
				text = text.Substring(1, closingQuote - 1).Trim();
			}
			else
			{
				int comma = text.LastIndexOf(',');
				// The comma is taken as an icon index only if what follows parses as an integer
				// and the comma is not the first char.
				if (comma > 0 && int.TryParse(text.Substring(comma + 1).Trim(), out var _))
				{
					text = text.Substring(0, comma).Trim();
				}
			}
			if (text.Length == 0 || !IsFullyQualifiedWindowsPath(text))
			{
				return null;
			}
			string directoryName = Path.GetDirectoryName(text);
			if (!string.IsNullOrEmpty(directoryName))
			{
				return directoryName;
			}
			return null;
		}

		/// <summary>
		/// Accepts only UNC paths (starting \\ or //) or drive-rooted paths such as C:\ or c:/.
		/// Relative paths and drive-relative ones like C:foo are rejected.
		/// </summary>
		private static bool IsFullyQualifiedWindowsPath(string p)
		{
			bool Sep(char c)
			{
				return c == '\\' || c == '/';
			}
			if (p.Length >= 2 && Sep(p[0]) && Sep(p[1]))
			{
				return true;
			}
			// OR-ing 0x20 folds A-Z onto a-z (97-122), so either case passes.
			if (p.Length >= 3 && (p[0] | 0x20) >= 97 && (p[0] | 0x20) <= 122 && p[1] == ':')
			{
				return Sep(p[2]);
			}
			return false;
		}

		/// <summary>
		/// A blank persisted value counts as unset, so the resolved path wins. So does one equal to
		/// the fallback path, ignoring case and surrounding spaces. Otherwise the persisted string
		/// is returned untrimmed.
		/// </summary>
		public static string MergePersisted(string persisted, string resolvedDefault)
		{
			if (persisted != null && !string.IsNullOrWhiteSpace(persisted) && !string.Equals(persisted.Trim(), "C:\\Users\\Public\\Daybreak Game Company\\Installed Games\\EverQuest II\\EverQuest2.exe", StringComparison.OrdinalIgnoreCase))
			{
				return persisted;
			}
			return resolvedDefault;
		}
	}
}
