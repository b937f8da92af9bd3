using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace VALNOTRA.Control.Health
{
	/// <summary>
	/// Hand-written JSON for health reports. TryRead accepts what Write produces, for schema 1
	/// only.
	/// </summary>
	internal static class HealthJson
	{
		/// <summary>
		/// Holds the text of the last exception TryRead caught. It is not reset on success or on a
		/// plain false return.
		/// </summary>
		internal static string LastError = "";

		/// <summary>
		/// Writes a fixed key order with a two-space indent. An empty check list is written as
		/// "checks": [].
		/// </summary>
		public static string Write(HealthReport r)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("{\n");
			Prop(stringBuilder, "schema", r.Schema.ToString(CultureInfo.InvariantCulture), 1);
			stringBuilder.Append(",\n");
			Prop(stringBuilder, "side", Q(r.Side), 1);
			stringBuilder.Append(",\n");
			Prop(stringBuilder, "pid", r.Pid.ToString(CultureInfo.InvariantCulture), 1);
			stringBuilder.Append(",\n");
			Prop(stringBuilder, "trigger", Q(r.Trigger), 1);
			stringBuilder.Append(",\n");
			Prop(stringBuilder, "generatedUtc", Q(Iso(r.GeneratedUtc)), 1);
			stringBuilder.Append(",\n");
			Prop(stringBuilder, "lastFullUtc", Q(Iso(r.LastFullUtc)), 1);
			stringBuilder.Append(",\n");
			Prop(stringBuilder, "full", r.Full ? "true" : "false", 1);
			stringBuilder.Append(",\n");
			Prop(stringBuilder, "gameBuild", Q(r.GameBuild), 1);
			stringBuilder.Append(",\n");
			Prop(stringBuilder, "addInBuild", Q(r.AddInBuild), 1);
			stringBuilder.Append(",\n");
			// Enum names are lowercased here and mapped back by ParseStatus.
			Prop(stringBuilder, "overall", Q(r.Overall.ToString().ToLowerInvariant()), 1);
			stringBuilder.Append(",\n");
			stringBuilder.Append("  \"checks\": [");
			for (int i = 0; i < r.Checks.Count; i++)
			{
				HealthCheckResult healthCheckResult = r.Checks[i];
				stringBuilder.Append((i == 0) ? "\n" : ",\n");
				stringBuilder.Append("    {\"id\":").Append(Q(healthCheckResult.Id)).Append(",\"result\":")
					.Append(Q(healthCheckResult.Result.ToString().ToLowerInvariant()))
					.Append(",\"detail\":")
					.Append(Q(healthCheckResult.Detail))
					.Append(",\"gameBuild\":")
					.Append(Q(healthCheckResult.GameBuild))
					.Append(",\"addInBuild\":")
					.Append(Q(healthCheckResult.AddInBuild))
					.Append(",\"healed\":[");
				for (int j = 0; j < healthCheckResult.Healed.Count; j++)
				{
					HealedChange healedChange = healthCheckResult.Healed[j];
					if (j > 0)
					{
						stringBuilder.Append(',');
					}
					stringBuilder.Append("{\"field\":").Append(Q(healedChange.Field)).Append(",\"old\":")
						.Append(Q(healedChange.OldValue))
						.Append(",\"new\":")
						.Append(Q(healedChange.NewValue))
						.Append('}');
				}
				stringBuilder.Append("]}");
			}
			stringBuilder.Append((r.Checks.Count == 0) ? "]\n}\n" : "\n  ]\n}\n");
			return stringBuilder.ToString();
		}

		/// <summary>
		/// The default DateTime is written as "", which Date reads back as default. Other values
		/// are converted to UTC first, and an Unspecified kind is treated as local.
		/// </summary>
		private static string Iso(DateTime d)
		{
			if (!(d == default(DateTime)))
			{
				return d.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
			}
			return "";
		}

		/// <summary>
		/// rawValue is appended verbatim, so strings must already be quoted with Q.
		/// </summary>
		private static void Prop(StringBuilder sb, string name, string rawValue, int indent)
		{
			sb.Append(' ', indent * 2).Append('"').Append(name)
				.Append("\": ")
				.Append(rawValue);
		}

		internal static string Q(string s)
		{
			StringBuilder stringBuilder = new StringBuilder("\"");
			string text = s ?? "";
			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				switch (c)
				{
				case '"':
					stringBuilder.Append("\\\"");
					continue;
				case '\\':
					stringBuilder.Append("\\\\");
					continue;
				case '\n':
					stringBuilder.Append("\\n");
					continue;
				case '\r':
					stringBuilder.Append("\\r");
					continue;
				case '\t':
					stringBuilder.Append("\\t");
					continue;
				case '\v':
					break;
				case '\f':
					break;
				}
				if (c < ' ')
				{
					stringBuilder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
				}
				else
				{
					stringBuilder.Append(c);
				}
			}
			return stringBuilder.Append('"').ToString();
		}

		/// <summary>
		/// Returns false, with report null, in these cases: blank input, anything but a single
		/// object, trailing content, a schema other than 1, or any parse exception. Missing or
		/// mistyped fields default to "", 0, the default DateTime or false.
		/// </summary>
		public static bool TryRead(string json, out HealthReport report)
		{
			report = null;
			try
			{
				if (string.IsNullOrWhiteSpace(json))
				{
					return false;
				}
				Parser parser = new Parser(json);
				// AtEnd rejects trailing text after the top-level object.
				if (!(parser.ParseValue() is Dictionary<string, object> root) || !parser.AtEnd())
				{
					return false;
				}
				// Numbers are truncated to int; for example, a pid of 12.9 reads as 12.
				HealthReport healthReport = new HealthReport
				{
					Schema = (int)Num(root, "schema"),
					Side = Str(root, "side"),
					Pid = (int)Num(root, "pid"),
					Trigger = Str(root, "trigger"),
					GeneratedUtc = Date(root, "generatedUtc"),
					LastFullUtc = Date(root, "lastFullUtc")
				};
				object value;
				healthReport.Full = root.TryGetValue("full", out value) && value is bool full && full;
				healthReport.GameBuild = Str(root, "gameBuild");
				healthReport.AddInBuild = Str(root, "addInBuild");
				// Fields are read before this check, but nothing is returned for another schema.
				if (healthReport.Schema != HealthReport.CurrentSchema)
				{
					return false;
				}
				if (root.TryGetValue("checks", out value) && value is List<object> checkItems)
				{
					foreach (object checkItem in checkItems)
					{
						// Entries that are not objects are skipped silently, both here and in
						// healed.
						if (!(checkItem is Dictionary<string, object> checkObj))
						{
							continue;
						}
						HealthCheckResult healthCheckResult = new HealthCheckResult
						{
							Id = Str(checkObj, "id"),
							Detail = Str(checkObj, "detail"),
							GameBuild = Str(checkObj, "gameBuild"),
							AddInBuild = Str(checkObj, "addInBuild"),
							Result = ParseStatus(Str(checkObj, "result"))
						};
						if (checkObj.TryGetValue("healed", out value) && value is List<object> healedItems)
						{
							foreach (object healedItem in healedItems)
							{
								if (healedItem is Dictionary<string, object> healedObj)
								{
									healthCheckResult.Healed.Add(new HealedChange(Str(healedObj, "field"), Str(healedObj, "old"), Str(healedObj, "new")));
								}
							}
						}
						healthReport.Checks.Add(healthCheckResult);
					}
				}
				report = healthReport;
				return true;
			}
			catch (Exception ex)
			{
				LastError = ex.ToString();
				report = null;
				return false;
			}
		}

		/// <summary>
		/// Matching is case-insensitive. Unknown or missing values read as Failed.
		/// </summary>
		private static HealthStatus ParseStatus(string s)
		{
			switch ((s ?? "").ToLowerInvariant())
			{
			case "ok":
				return HealthStatus.Ok;
			case "healed":
				return HealthStatus.Healed;
			case "degraded":
				return HealthStatus.Degraded;
			default:
				return HealthStatus.Failed;
			}
		}

		private static string Str(Dictionary<string, object> d, string k)
		{
			object value;
			return (!d.TryGetValue(k, out value) || !(value is string text)) ? "" : text;
		}

		private static double Num(Dictionary<string, object> d, string k)
		{
			object value;
			return (!d.TryGetValue(k, out value) || !(value is double num)) ? 0.0 : num;
		}

		private static DateTime Date(Dictionary<string, object> d, string k)
		{
			// AssumeUniversal with AdjustToUniversal means a time with no offset is taken as UTC,
			// and the result has Kind Utc.
			if (!DateTime.TryParse(Str(d, k), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var result))
			{
				return default(DateTime);
			}
			return result;
		}

		/// <summary>
		/// A minimal recursive parser. Objects become Dictionary with ordinal keys, arrays become
		/// List&lt;object&gt;, and numbers become double. Running past the end throws
		/// IndexOutOfRangeException, which TryRead catches.
		/// </summary>
		private sealed class Parser
		{
			private readonly string _s;

			private int _i;

			public Parser(string s)
			{
				_s = s;
			}

			public bool AtEnd()
			{
				Ws();
				return _i >= _s.Length;
			}

			private void Ws()
			{
				// char.IsWhiteSpace accepts more characters than JSON whitespace does.
				while (_i < _s.Length && char.IsWhiteSpace(_s[_i]))
				{
					_i++;
				}
			}

			public object ParseValue()
			{
				Ws();
				if (_i >= _s.Length)
				{
					throw new FormatException();
				}
				char c = _s[_i];
				if (c == '{')
				{
					return ParseObject();
				}
				if (c == '[')
				{
					return ParseArray();
				}
				if (c == '"')
				{
					return ParseString();
				}
				// Lit matches a prefix only, so "trueX" consumes "true" and fails at the next
				// token.
				if (Lit("true"))
				{
					return true;
				}
				if (Lit("false"))
				{
					return false;
				}
				if (Lit("null"))
				{
					return null;
				}
				int i = _i;
				// Takes any run of these characters. A malformed run such as "1-2" fails in
				// double.Parse.
				while (_i < _s.Length && "+-0123456789.eE".IndexOf(_s[_i]) >= 0)
				{
					_i++;
				}
				if (i == _i)
				{
					throw new FormatException();
				}
				return double.Parse(_s.Substring(i, _i - i), CultureInfo.InvariantCulture);
			}

			private bool Lit(string w)
			{
				if (string.CompareOrdinal(_s, _i, w, 0, w.Length) == 0)
				{
					_i += w.Length;
					return true;
				}
				return false;
			}

			private Dictionary<string, object> ParseObject()
			{
				Dictionary<string, object> dictionary = new Dictionary<string, object>(StringComparer.Ordinal);
				_i++;
				Ws();
				if (_s[_i] == '}')
				{
					_i++;
					return dictionary;
				}
				while (true)
				{
					Ws();
					string key = ParseString();
					Ws();
					if (_s[_i++] != ':')
					{
						throw new FormatException();
					}
					// A duplicate key keeps its last value.
					dictionary[key] = ParseValue();
					Ws();
					char c = _s[_i++];
					if (c == '}')
					{
						break;
					}
					if (c != ',')
					{
						throw new FormatException();
					}
				}
				return dictionary;
			}

			private List<object> ParseArray()
			{
				List<object> list = new List<object>();
				_i++;
				Ws();
				if (_s[_i] == ']')
				{
					_i++;
					return list;
				}
				while (true)
				{
					list.Add(ParseValue());
					Ws();
					char c = _s[_i++];
					if (c == ']')
					{
						break;
					}
					if (c != ',')
					{
						throw new FormatException();
					}
				}
				return list;
			}

			private string ParseString()
			{
				if (_s[_i] != '"')
				{
					throw new FormatException();
				}
				_i++;
				StringBuilder stringBuilder = new StringBuilder();
				while (true)
				{
					char c = _s[_i++];
					if (c == '"')
					{
						break;
					}
					if (c != '\\')
					{
						stringBuilder.Append(c);
						continue;
					}
					char c2 = _s[_i++];
					switch (c2)
					{
					case 'n':
						stringBuilder.Append('\n');
						break;
					case 'r':
						stringBuilder.Append('\r');
						break;
					case 't':
						stringBuilder.Append('\t');
						break;
					case 'b':
						stringBuilder.Append('\b');
						break;
					case 'f':
						stringBuilder.Append('\f');
						break;
					case 'u':
						// Reads exactly four hex digits. Surrogate pairs come through as two
						// separate chars.
						stringBuilder.Append((char)int.Parse(_s.Substring(_i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
						_i += 4;
						break;
					default:
						// Other escapes, such as \" \\ and \/, yield the char itself.
						stringBuilder.Append(c2);
						break;
					}
				}
				return stringBuilder.ToString();
			}
		}
	}
}
