using System.Collections.Generic;

namespace VALNOTRA.Control
{
	/// <summary>One alert a client queued for the desktop.</summary>
	public sealed class ClientAlert
	{
		public string Id { get; set; } = "";

		public string Title { get; set; } = "";

		public string Body { get; set; } = "";
	}

	/// <summary>The ALERTS reply: three fields per alert, id, title, body.</summary>
	public static class ClientAlertWire
	{
		/// <summary>An incomplete trailing group is dropped.</summary>
		public static IReadOnlyList<ClientAlert> Unpack(string[]? fields)
		{
			List<ClientAlert> alerts = new List<ClientAlert>();
			for (int i = 0; fields != null && i + 2 < fields.Length; i += 3)
			{
				alerts.Add(new ClientAlert { Id = fields[i], Title = fields[i + 1], Body = fields[i + 2] });
			}
			return alerts;
		}
	}

	/// <summary>
	/// The user's 'Allow automation tools' switch: a flag file in the user data folder. With it
	/// off, the client refuses the automation opcodes (QAMOUSE, UIJS) with <see cref="RefusalError"/>.
	/// </summary>
	public static class AutomationToolsSetting
	{
		public const string FileName = "allow-automation-tools.flag";

		public const string RefusalError = "automation tools are off";

		public static bool IsOn(string dir)
		{
			try
			{
				return !string.IsNullOrEmpty(dir) && System.IO.File.Exists(System.IO.Path.Combine(dir, FileName));
			}
			catch
			{
				return false;
			}
		}

		/// <summary>Throws when the folder or file cannot be written.</summary>
		public static void Write(string dir, bool on)
		{
			string path = System.IO.Path.Combine(dir, FileName);
			if (on)
			{
				System.IO.Directory.CreateDirectory(dir);
				System.IO.File.WriteAllText(path, "");
			}
			else if (System.IO.File.Exists(path))
			{
				System.IO.File.Delete(path);
			}
		}

		public static bool IsRefusal(string msg) =>
			msg != null && msg.Contains(RefusalError, System.StringComparison.OrdinalIgnoreCase);
	}
}
