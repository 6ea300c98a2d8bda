using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MireBex.Core.Printing
{
    /// <summary>
    /// The size of the text on a particular receipt: how wide something is on
    /// its paper and how a line fits it.
    ///
    ///   Every device that puts text on paper agrees with this class for it:
    ///       the preview, the text file, the printers. (If not, the
    ///       preview and the paper differ.)
    /// </summary>
    public sealed class TextMeasure
    {
        /// <summary>
        /// How many columns one character takes on the paper of this code
        /// page - the number of bytes it is printed as. A single-byte code
        /// page uses <see cref="Unicode"/>.
        /// </summary>
        public static TextMeasure ForCodePage(int codePage)
        {
            var enc = ReceiptEncoder.GetEncoding(codePage);
            if (enc.IsSingleByte) return Unicode;

            var cache = new Dictionary<char, int>();
            return new TextMeasure(c =>
            {
                // Characters below 0x80 are never looked up in the encoding.
                if (c < 0x80) return 1; // ASCII takes one column in all of these pages
                // A surrogate half counts as one column.
                if (char.IsSurrogate(c)) return 1;
                // The cache makes each character's width cost one GetByteCount call. It is not
                // locked, so one measure should not be shared across threads.
                if (!cache.TryGetValue(c, out int n))
                    cache[c] = n = Math.Max(1, enc.GetByteCount(new[] { c }));
                return n;
            });
        }

        /// <summary>How wide one character is here, in columns.</summary>
        public int Of(char c) => _of(c);

        /// <summary>How wide a text is, in columns.</summary>
        public int Of(string s) => (s ?? "").Sum(_of);

        /// <summary>The longest prefix that fits <paramref name="width"/>
        /// columns.</summary>
        public string Cut(string s, int width)
        {
            var sb = new StringBuilder();
            int used = 0;
            foreach (var c in s ?? "")
            {
                // Cutting stops at the first character that would overflow, so a wide character is
                // never split across the edge.
                if (used + Of(c) > width) break;
                sb.Append(c);
                used += Of(c);
            }
            return sb.ToString();
        }

        /// <summary>Blanks added until the text occupies <paramref name="width"/>
        /// columns, measured as the paper gives them; a line that already
        /// does is as it is.</summary>
        public string PadRight(string s, int width) => s + new string(' ', Math.Max(0, width - Of(s)));

        /// <summary>
        /// The text over lines of at most <paramref name="width"/> columns,
        /// with carriage returns dropped and line feeds starting a new line.
        /// A line is cut at the last space near the edge, a word longer than
        /// that is cut in two over lines.
        /// </summary>
        public IEnumerable<string> Wrap(string text, int width)
        {
            foreach (var raw in text.Replace("\r", "").Split('\n'))
            {
                string rest = raw;
                // An empty line from consecutive line feeds is kept as a blank line, not dropped.
                if (rest.Length == 0)
                {
                    yield return "";
                    continue;
                }
                while (Of(rest) > width)
                {
                    string part = Cut(rest, width);
                    int at = part.LastIndexOf(' ');
                    // The cut moves back to a space only when it lies past half the width. For
                    // example, at width 10, "hello world again" gives "hello worl", because the
                    // space at index 5 is not past 5.
                    if (at > width / 2) part = part.Substring(0, at);
                    if (part.Length == 0) part = rest.Substring(0, 1);
                    yield return part.TrimEnd();
                    // Leading blanks after a break are dropped, so a continued line never starts
                    // with a space.
                    rest = rest.Substring(part.Length).TrimStart();
                }
                yield return rest;
            }
        }



        // - Privates

        private readonly Func<char, int> _of;

        /// <summary>Widths as <see cref="TextWidth"/> gives them, whatever
        /// the code page.</summary>
        public static readonly TextMeasure Unicode = new TextMeasure(TextWidth.Of);

        private TextMeasure(Func<char, int> of)
        {
            _of = of;
        }
    }
}
