using System;
using System.IO;

namespace VALNOTRA.Control.Install
{
	public static class LaunchPreflight
	{
		public static LaunchPreflightFailure CheckGameExe(string exePath, Func<string, bool> fileExists = null)
		{
			if (fileExists == null)
			{
				fileExists = File.Exists;
			}
			if (!fileExists(exePath))
			{
				return LaunchPreflightFailure.GameExeMissing;
			}
			return LaunchPreflightFailure.None;
		}

		/// <summary>
		/// bundleDir is "" when the DLL is missing. Otherwise it is set to the DLL's folder, even
		/// if the bundle check then fails. A relative dllPath resolves against the current
		/// directory.
		/// </summary>
		public static LaunchPreflightFailure CheckPayload(string dllPath, out string bundleDir, Func<string, bool> fileExists = null)
		{
			if (fileExists == null)
			{
				fileExists = File.Exists;
			}
			bundleDir = "";
			if (!fileExists(dllPath))
			{
				return LaunchPreflightFailure.PayloadDllMissing;
			}
			bundleDir = Path.GetDirectoryName(Path.GetFullPath(dllPath)) ?? "";
			// The bundle counts as complete only if VALNOTRA.Payload.dll sits beside dllPath.
			if (!fileExists(Path.Combine(bundleDir, "VALNOTRA.Payload.dll")))
			{
				return LaunchPreflightFailure.PayloadBundleIncomplete;
			}
			return LaunchPreflightFailure.None;
		}
	}
}
