using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MireBex.Core.Devices
{
	/// <summary>
	/// The byte commands of a profile, written as text. Tokens are separated by blanks:
	/// hex bytes ("1B 40", or "1B40"), ASCII control names ("ESC", "CR", "GS"; "⏎" is CR as well),
	/// quoted text ("\"W\"", with \" and \\ escaped) and placeholders ("{col}") that become one
	/// byte with the value given for them. An even run of hex digits is always hex, so "FF" is
	/// 0xFF; form feed is written 0C.
	/// </summary>
	public static class CommandTemplate
	{
		static readonly string[] Names = {
			"NUL", "SOH", "STX", "ETX", "EOT", "ENQ", "ACK", "BEL", "BS", "HT", "LF", "VT", "FF", "CR", "SO", "SI",
			"DLE", "DC1", "DC2", "DC3", "DC4", "NAK", "SYN", "ETB", "CAN", "EM", "SUB", "ESC", "FS", "GS", "RS", "US"};
		const char Return = '\u23CE';

		/// <summary>Throws FormatException on a bad template or a placeholder without a value.</summary>
		public static byte[] Build(string template, IDictionary<string, object> values = null, Encoding encoding = null)
		{
			return Parse(template, values, encoding ?? WeightParser.Latin1, false);
		}

		/// <summary>Null when the template is well formed, otherwise why not.</summary>
		public static string Validate(string template)
		{
			try {
				Parse(template, null, WeightParser.Latin1, true);
				return null;
			} catch (FormatException e) {
				return e.Message;
			}
		}

		/// <summary>
		/// Readable text for bytes, which Build turns back into the same bytes: printable ASCII
		/// quoted, CR as ⏎, other control bytes by name, everything else in hex.
		/// </summary>
		public static string Describe(byte[] data)
		{
			var sb = new StringBuilder();
			bool text = false;
			foreach (var b in data ?? new byte[0]) {
				if (b >= 0x20 && b < 0x7F) {
					if (!text) {
						if (sb.Length > 0)
							sb.Append(' ');
						sb.Append('"');
						text = true;
					}
					if (b == '"' || b == '\\')
						sb.Append('\\');
					sb.Append((char)b);
					continue;
				}
				if (text)
					sb.Append('"');
				text = false;
				if (sb.Length > 0)
					sb.Append(' ');
				sb.Append(b == 0x0D ? Return.ToString() : b < 0x20 && b != 0x0C ? Names[b] : b.ToString("X2"));
			}
			if (text)
				sb.Append('"');
			return sb.ToString();
		}

		public static string ToHex(byte[] data)
		{
			return string.Join(" ", (data ?? new byte[0]).Select(b => b.ToString("X2")));
		}

		private static byte[] Parse(string template, IDictionary<string, object> values, Encoding encoding, bool check)
		{
			var ret = new List<byte>();
			var s = template ?? "";
			int i = 0;
			while (i < s.Length) {
				char c = s[i];
				if (char.IsWhiteSpace(c)) {
					i ++;
				} else if (c == Return) {
					ret.Add(0x0D);
					i ++;
				} else if (c == '"') {
					var sb = new StringBuilder();
					for (i ++; ; i ++) {
						if (i >= s.Length)
							throw new FormatException("Missing closing quote");
						if (s[i] == '"')
							break;
						if (s[i] == '\\' && i + 1 < s.Length)
							i ++;
						sb.Append(s[i]);
					}
					i ++;
					ret.AddRange(encoding.GetBytes(sb.ToString()));
				} else if (c == '{') {
					int end = s.IndexOf('}', i);
					if (end < 0)
						throw new FormatException("Missing closing brace");
					var name = s.Substring(i + 1, end - i - 1).Trim();
					if (name.Length == 0)
						throw new FormatException("Empty placeholder");
					i = end + 1;
					if (check)
						continue;
					object value;
					if (values == null || !values.TryGetValue(name, out value) || value == null)
						throw new FormatException("No value for {" + name + "}");
					int n = Convert.ToInt32(value, CultureInfo.InvariantCulture);
					if (n < 0 || n > 255)
						throw new FormatException("{" + name + "} = " + n + " does not fit in a byte");
					ret.Add((byte)n);
				} else {
					int start = i;
					while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '"' && s[i] != '{' && s[i] != Return)
						i ++;
					var word = s.Substring(start, i - start);
					int named = Array.FindIndex(Names, n => string.Equals(n, word, StringComparison.OrdinalIgnoreCase));
					if (word.Length % 2 == 0 && word.All(Uri.IsHexDigit)) {
						for (int k = 0; k < word.Length; k += 2)
							ret.Add(byte.Parse(word.Substring(k, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
					} else if (named >= 0) {
						ret.Add((byte)named);
					} else {
						throw new FormatException("Unknown token " + word + " (quote text, e.g. \"" + word + "\")");
					}
				}
			}
			return ret.ToArray();
		}
	}
}
