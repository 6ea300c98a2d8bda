using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MireBex.Core
{
    /// <summary>Comma-separated values (RFC 4180) for import and export.</summary>
    public static class Csv
    {
        /// <summary>Rows of cells; quoted cells may hold commas, quotes and line breaks. A leading
        /// byte order mark is skipped, and CRLF and LF both end a row.</summary>
        public static List<List<string>> Parse(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool quoted = false;
            text = text ?? "";
            for (int i = text.Length > 0 && text[0] == '\uFEFF' ? 1 : 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c != '"') cell.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { row.Add(cell.ToString()); cell.Clear(); }
                else if (c == '\r' || c == '\n')
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(cell.ToString()); cell.Clear();
                    rows.Add(row);
                    row = new List<string>();
                }
                else cell.Append(c);
            }
            // The last row needs no line break after it.
            if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
            return rows;
        }

        /// <summary>One line of cells, quoting those that need it; null is an empty cell.</summary>
        public static string Join(params string[] cells)
            => string.Join(",", cells.Select(s => s == null ? ""
                : s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + s.Replace("\"", "\"\"") + "\"" : s));

        /// <summary>Invariant number without trailing zeros: 1.50 gives "1.5".</summary>
        public static string Num(decimal value) => value.ToString("0.############################", CultureInfo.InvariantCulture);

        /// <summary>Invariant first ("1.5"), then the current culture ("1,5"); throws on anything else.</summary>
        public static decimal ParseDecimal(string text)
        {
            text = (text ?? "").Trim();
            return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : decimal.Parse(text, NumberStyles.Number, CultureInfo.CurrentCulture);
        }

        /// <summary>true/false, 1/0, yes/no; a blank cell gives the fallback.</summary>
        public static bool ParseBool(string text, bool fallback)
        {
            text = (text ?? "").Trim().ToLowerInvariant();
            switch (text)
            {
                case "": return fallback;
                case "true": case "1": case "yes": return true;
                case "false": case "0": case "no": return false;
                default: throw new FormatException("Not a yes/no value: " + text);
            }
        }
    }
}
