using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace VALNOTRA.Control
{
	public sealed class ControlRequest
	{
		public string Opcode { get; }

		public string[] Args { get; }

		public ControlRequest(string opcode, params string[] args)
		{
			Opcode = opcode ?? throw new ArgumentNullException(nameof(opcode));
			Args = args ?? Array.Empty<string>();
		}

		/// <summary>Null when out of range.</summary>
		public string? Arg(int i) => i >= 0 && i < Args.Length ? Args[i] : null;
	}

	public sealed class ControlResponse
	{
		public bool Ok { get; }

		/// <summary>Null on success.</summary>
		public string? Error { get; }

		public string[] Fields { get; }

		private ControlResponse(bool ok, string? error, string[] fields)
		{
			Ok = ok;
			Error = error;
			Fields = fields;
		}

		public static ControlResponse Okay(params string[] fields) => new ControlResponse(true, null, fields ?? Array.Empty<string>());

		public static ControlResponse Fail(string error) => new ControlResponse(false, error ?? "", Array.Empty<string>());

		/// <summary>Null when out of range.</summary>
		public string? Field(int i) => i >= 0 && i < Fields.Length ? Fields[i] : null;
	}

	public static class ControlPipe
	{
		/// <summary>The control pipe a process serves, e.g. "ys-control.4120".</summary>
		public static string ForPid(int pid) => "ys-control." + pid.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// One line each way, fields separated by tabs, each field with tab, CR, LF and backslash
	/// escaped as \t \r \n \\ (the escaping ControlSecretBlock.WriteLegacyLoginLine applies), so
	/// the '\n' that ends the line is its only line break. A request is "OPCODE\targ...", a reply
	/// "OK\tfield..." or "ERR\tmessage".
	/// </summary>
	public static class ControlProtocol
	{
		public const string OkTag = "OK";

		public const string ErrTag = "ERR";

		public static string EncodeRequest(ControlRequest request) => Join(new[] { request.Opcode }.Concat(request.Args));

		/// <summary>Throws FormatException on an empty opcode or a bad escape.</summary>
		public static ControlRequest DecodeRequest(string line)
		{
			string[] parts = Split(line);
			if (parts[0].Length == 0)
			{
				throw new FormatException("empty opcode");
			}
			return new ControlRequest(parts[0], parts.Skip(1).ToArray());
		}

		public static string EncodeResponse(ControlResponse response) =>
			response.Ok ? Join(new[] { OkTag }.Concat(response.Fields)) : Join(new[] { ErrTag, response.Error ?? "" });

		/// <summary>Throws FormatException on a line that is neither OK nor ERR, or a bad escape.</summary>
		public static ControlResponse DecodeResponse(string line)
		{
			string[] parts = Split(line);
			if (parts[0] == OkTag)
			{
				return ControlResponse.Okay(parts.Skip(1).ToArray());
			}
			if (parts[0] == ErrTag)
			{
				return ControlResponse.Fail(string.Join("\t", parts.Skip(1)));
			}
			throw new FormatException("not a control reply");
		}

		private static string Join(IEnumerable<string> fields) => string.Join("\t", fields.Select(Escape));

		private static string Escape(string s)
		{
			StringBuilder sb = new StringBuilder(s?.Length ?? 0);
			foreach (char c in s ?? "")
			{
				switch (c)
				{
				case '\t': sb.Append("\\t"); break;
				case '\r': sb.Append("\\r"); break;
				case '\n': sb.Append("\\n"); break;
				case '\\': sb.Append("\\\\"); break;
				default: sb.Append(c); break;
				}
			}
			return sb.ToString();
		}

		private static string[] Split(string line)
		{
			if (line == null)
			{
				throw new FormatException("no line");
			}
			List<string> parts = new List<string>();
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < line.Length; i++)
			{
				char c = line[i];
				if (c == '\t')
				{
					parts.Add(sb.ToString());
					sb.Clear();
				}
				else if (c != '\\')
				{
					sb.Append(c);
				}
				else
				{
					char e = ++i < line.Length ? line[i] : '\0';
					sb.Append(e switch
					{
						't' => '\t',
						'r' => '\r',
						'n' => '\n',
						'\\' => '\\',
						_ => throw new FormatException("bad escape")
					});
				}
			}
			parts.Add(sb.ToString());
			return parts.ToArray();
		}
	}
}
