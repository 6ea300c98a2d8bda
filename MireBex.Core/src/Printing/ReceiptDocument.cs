using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MireBex.Core.Printing
{
    /// <summary>
    /// One line on the paper.
    /// </summary>
    public class ReceiptLine
    {
        public string Text { get; set; } = "";
        public Align Align { get; set; }
        public bool Bold { get; set; }
        /// <summary>Double width.</summary>
        public bool Large { get; set; }
    }

    /// <summary>
    /// A receipt as plain data: lines that know their alignment and style.
    ///
    /// <para>
    /// The document wraps and aligns itself: every line already fits
    /// <see cref="Width"/> columns, measured by <see cref="Measure"/>, and
    /// knows whether it is centred or right-aligned.
    /// </para>
    /// </summary>
    public class ReceiptDocument
    {
        public List<ReceiptLine> Lines { get; } = new List<ReceiptLine>();

        public ReceiptDocument(int width, TextMeasure measure = null)
        {
            Width = width;
            Measure = measure ?? TextMeasure.Unicode;
        }

        /// <summary>
        /// A ruler for the receipt-test report: a dot per column, '+' on every
        /// fifth and the tens digit on every tenth; the last column shows the
        /// last digit of the column count, so the line says at a glance how
        /// many columns it really has.
        /// </summary>
        public static string Ruler(int columns)
        {
            var r = new StringBuilder(columns);
            for (int i = 1; i <= columns; i++)
            {
                // For example, Ruler(12) gives "....+....1.2". Column 10 shows '1' (the tens
                // digit), column 5 shows '+', and the last column shows the final digit.
                r.Append(i % 10 == 0 ? (char)('0' + (i / 10) % 10) : i % 5 == 0 ? '+' : '.');
            }
            // This is skipped when the count ends in 0, because that column already shows its tens
            // digit.
            if (columns % 10 != 0) r[columns - 1] = (char)('0' + columns % 10);
            return r.ToString();
        }

        /// How many columns the paper is: 32 and 48.
        public static int ColumnsFor(int paperWidthMm) => paperWidthMm > 58 ? 48 : 32;

        /// <summary>
        /// The column counts a printer can be set to for its paper: 48 or 42
        /// on paper wider than 58 mm, 32 everywhere else.
        /// </summary>
        public static int[] ColumnOptions(int paperWidthMm) => paperWidthMm > 58 ? new[] { 48, 42 } : new[] { 32 };

        /// <summary>
        /// The printable width of a column count: a column is 1.5 mm wide.
        /// </summary>
        public static double PrintableWidthMm(int columns) => columns * 1.5;

        /// <summary>Open the cash drawer wired to the printer.</summary>
        public bool OpenDrawer { get; set; }

        public int Width { get; }

        public TextMeasure Measure { get; }

        public ReceiptDocument Text(string text, Align align = Align.Left, bool bold = false, bool large = false)
        {
            // Double-width text gets half the columns, so 32 columns hold 16 large characters.
            foreach (var l in Measure.Wrap(text ?? "", large ? Width / 2 : Width))
                Lines.Add(new ReceiptLine { Text = l, Align = align, Bold = bold, Large = large });
            return this;
        }

        public ReceiptDocument Separator(char c = '-')
        {
            // The separator repeats the character Width times without measuring it, so it assumes
            // a one-column character.
            Lines.Add(new ReceiptLine { Text = new string(c, Width) });
            return this;
        }

        public ReceiptDocument Blank()
        {
            Lines.Add(new ReceiptLine());
            return this;
        }

        /// <summary>One line: the <paramref name="left"/> label with the
        /// <paramref name="right"/> value blown to the right edge; a left side
        /// too long is wrapped, indented the way it was. Wide text is
        /// measured by <see cref="Measure"/>.
        /// </summary>
        public ReceiptDocument Pair(string left, string right, bool bold = false, bool large = false)
        {
            left = left ?? "";
            right = right ?? "";
            // Too long for double width: the line prints at normal width,
            // bold instead.
            if (large && Measure.Of(left) + 1 + Measure.Of(right) > Width / 2) { large = false; bold = true; }
            int w = large ? Width / 2 : Width;
            // The -1 keeps at least one blank between label and value.
            int leftWidth = w - Measure.Of(right) - 1;
            if (Measure.Of(left) <= leftWidth)
            {
                // For example, at w 32 with right "9.99", the label is padded to 28 columns, so
                // the value ends exactly at column 32.
                Lines.Add(new ReceiptLine { Text = Measure.PadRight(left, w - Measure.Of(right)) + right, Bold = bold, Large = large });
                return this;
            }

            // The indent is counted in characters, not columns, so this assumes leading blanks are
            // one column each.
            int indent = left.Length - left.TrimStart(' ').Length;
            var wrap = Measure.Wrap(left.TrimStart(' '), w - indent).Select(t => new string(' ', indent) + t).ToList();
            // The value rides the last line of the label if it fits there;
            // otherwise it gets a line of its own.
            var last = wrap[wrap.Count - 1];
            bool fits = Measure.Of(last) <= leftWidth;
            foreach (var l in fits ? wrap.Take(wrap.Count - 1) : wrap) Lines.Add(new ReceiptLine { Text = l, Bold = bold, Large = large });
            var tail = fits ? last : "";
            // Math.Max keeps the padding from going negative.
            Lines.Add(new ReceiptLine { Text = Measure.PadRight(tail, Math.Max(Measure.Of(tail), w - Measure.Of(right))) + right, Bold = bold, Large = large });
            return this;
        }

        /// <summary>One line as a printer or a text file sees it: centred
        /// or right-aligned where the line says so.</summary>
        public string Layout(ReceiptLine l)
        {
            int width = l.Large ? Width / 2 : Width;
            // With odd space the extra column goes to the right. For example, 10 columns of text
            // on a 32-column line get 11 blanks on the left.
            int pad = l.Align == Align.Center ? (width - Measure.Of(l.Text)) / 2
                : l.Align == Align.Right ? width - Measure.Of(l.Text) : 0;
            // A line wider than the paper gets no padding and is not cut.
            return new string(' ', Math.Max(0, pad)) + l.Text;
        }

        public string ToPlainText()
        {
            var sb = new StringBuilder();
            foreach (var l in Lines) sb.AppendLine(Layout(l));
            return sb.ToString();
        }
    }

    /// <summary>
    /// How wide a character is on the paper: East Asian wide and fullwidth
    /// characters take two columns, every other one column.
    /// </summary>
    public static class TextWidth
    {
        public static int Of(char c)
        {
            return c >= 0x1100 && c <= 0x115F      // Hangul Jamo
                || c >= 0x2E80 && c <= 0x9FFF     // CJK
                || c >= 0xA000 && c <= 0xA4CF     // Yi
                || c >= 0xAC00 && c <= 0xD7A3     // Hangul Syllables
                || c >= 0xF900 && c <= 0xFAFF     // CJK Compatibility Ideographs
                || c >= 0xFE30 && c <= 0xFE4F     // CJK Compatibility Forms
                || c >= 0xFF00 && c <= 0xFF60     // Fullwidth Forms
                || c >= 0xFFE0 && c <= 0xFFE6     // Fullwidth Forms
                ? 2 : 1;
        }

        public static int Of(string s) => TextMeasure.Unicode.Of(s);

        /// <summary>The longest prefix that fits <paramref name="width"/>
        /// columns.</summary>
        public static string Cut(string s, int width) => TextMeasure.Unicode.Cut(s, width);

        public static string PadRight(string s, int width) => TextMeasure.Unicode.PadRight(s, width);

        /// <summary>The text over lines of at most <paramref name="width"/>
        /// columns, with carriage returns dropped and line feeds starting a
        /// new line. A line is cut at the last space near the edge, a word
        /// longer than that is cut in two over lines.</summary>
        public static IEnumerable<string> Wrap(string text, int width) => TextMeasure.Unicode.Wrap(text, width);
    }
}
