using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;

namespace MireBex.Core.Printing
{
    // A receipt layout as data: text lines, pairs and blocks of rows the code fills in.
    // Values stay dynamic - placeholders are filled from a TemplateContext at print time and
    // labels through the translation lookup.
    [DataContract]
    public class ReceiptTemplate
    {
        public const string Sale = "receipt.sale";
        public const string Summary = "receipt.summary";
        public const string Shift = "receipt.shift";

        [DataMember(Name = "id", Order = 1)]
        public string Id { get; set; }

        [DataMember(Name = "name", Order = 2)]
        public string Name { get; set; }

        [DataMember(Name = "lines", Order = 3)]
        public List<TemplateLine> Lines { get; set; } = new List<TemplateLine>();

        // Where it was loaded from; not part of the file. Built-in templates have none.
        public string Source { get; set; }
        /// <summary>
        /// A null Source is what marks a template as built-in, and Render only falls back away from
        /// templates that are not built-in.
        /// </summary>
        public bool IsBuiltIn => Source == null;
    }

    // One line of a template. Exactly one kind applies: a text line, a left/right pair, a
    // separator, a blank, or a block of rows the code fills in. When a line carries a left or a
    // right it paints as a two-column pair whatever width the paper is.
    [DataContract]
    public class TemplateLine
    {
        [DataMember(Name = "text", Order = 1, EmitDefaultValue = false)]
        public string Text { get; set; }

        [DataMember(Name = "left", Order = 2, EmitDefaultValue = false)]
        public string Left { get; set; }

        [DataMember(Name = "right", Order = 3, EmitDefaultValue = false)]
        public string Right { get; set; }

        [DataMember(Name = "separator", Order = 4, EmitDefaultValue = false)]
        public string Separator { get; set; }

        [DataMember(Name = "blank", Order = 5, EmitDefaultValue = false)]
        public bool Blank { get; set; }

        [DataMember(Name = "block", Order = 6, EmitDefaultValue = false)]
        public string Block { get; set; }

        [DataMember(Name = "align", Order = 7, EmitDefaultValue = false)]
        public string Align { get; set; }

        [DataMember(Name = "bold", Order = 8, EmitDefaultValue = false)]
        public bool Bold { get; set; }

        [DataMember(Name = "large", Order = 9, EmitDefaultValue = false)]
        public bool Large { get; set; }

        // A field name (placeholder syntax) or "!field" - the line is dropped when the field is
        // blank. This is how one starter template covers an order and its reprint, a returning
        // member and a walk-in.
        [DataMember(Name = "if", Order = 10, EmitDefaultValue = false)]
        public string If { get; set; }
    }

    // The values a template's placeholders can use. Set is chainable; a block Action is the only
    // thing that writes to the document, so the renderer stays independent of every builder.
    public class TemplateContext
    {
        /// <summary>
        /// Field and block names are matched ignoring case, so "Sale.Total" in a file finds
        /// "sale.total".
        /// </summary>
        public Dictionary<string, string> Fields { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, Action<ReceiptDocument>> Blocks { get; } = new Dictionary<string, Action<ReceiptDocument>>(StringComparer.OrdinalIgnoreCase);

        // {t:Key} in custom text resolves through the same lexicon as everything else.
        public Func<string, string> Translate { get; set; } = k => k;

        public TemplateContext Set(string name, string value)
        {
            // A null value is stored as empty text, so Has treats it as absent.
            Fields[name] = value ?? "";
            return this;
        }

        /// <summary>
        /// A false flag is stored as empty text, so "if": "reprint" drops the line and "!reprint"
        /// keeps it.
        /// </summary>
        public TemplateContext Set(string name, bool value) => Set(name, value ? "true" : "");

        public TemplateContext Block(string name, Action<ReceiptDocument> render)
        {
            Blocks[name] = render;
            return this;
        }

        /// <summary>
        /// Whitespace-only values count as absent, the same rule the renderer uses to skip blank
        /// text lines.
        /// </summary>
        public bool Has(string name) => Fields.TryGetValue(name, out var v) && !string.IsNullOrWhiteSpace(v);
    }

    public static class TemplateRenderer
    {
        // {field}, or {t:Key} for a label - spaces indent a line itself, keys carry no whitespace.
        private static readonly Regex Placeholder = new Regex(@"\{(t:)?([A-Za-z0-9_.]+)\}", RegexOptions.CultureInvariant);

        public static void Render(ReceiptDocument doc, ReceiptTemplate template, TemplateContext ctx)
        {
            foreach (var line in template.Lines)
            {
                // Render tests the kinds in a fixed order and does not enforce one kind per line;
                // Validate is what rejects lines with several kinds.
                if (!Condition(line.If, ctx)) continue;

                if (!string.IsNullOrEmpty(line.Block))
                {
                    // A block the context does not register is skipped silently here; Validate
                    // reports it when a sample is given.
                    if (ctx.Blocks.TryGetValue(line.Block, out var render)) render(doc);
                    continue;
                }
                // Only the first character of the separator is used, so "-=" paints like "-".
                if (!string.IsNullOrEmpty(line.Separator)) { doc.Separator(line.Separator[0]); continue; }
                if (line.Blank) { doc.Blank(); continue; }

                // A pair prints even when both sides fill in empty, unlike a text line.
                if (line.Left != null || line.Right != null)
                    doc.Pair(Fill(line.Left, ctx), Fill(line.Right, ctx), line.Bold, line.Large);
                else
                {
                    // A blank value - a member line on a walk-in sale - would otherwise leave an
                    // empty row, so nothing is printed in that case.
                    var s = Fill(line.Text, ctx);
                    if (!string.IsNullOrWhiteSpace(s)) doc.Text(s, ParseAlign(line.Align), line.Bold, line.Large);
                }
            }
        }

        // An unknown field fills in as empty text; {t:Key} goes through the translation.
        public static string Fill(string s, TemplateContext ctx)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Group 1 is the "t:" prefix; without it group 2 is looked up as a field.
            return Placeholder.Replace(s, m =>
                m.Groups[1].Success ? ctx.Translate(m.Groups[2].Value)
                : ctx.Fields.TryGetValue(m.Groups[2].Value, out var v) ? v : "");
        }

        // "!field" is true while the field is absent or blank.
        private static bool Condition(string condition, TemplateContext ctx)
        {
            if (string.IsNullOrWhiteSpace(condition)) return true;
            var c = condition.Trim();
            // The name after "!" is trimmed again, so "! reprint" behaves like "!reprint".
            return c.StartsWith("!") ? !ctx.Has(c.Substring(1).Trim()) : ctx.Has(c);
        }

        private static Align ParseAlign(string s)
        {
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "center": return Align.Center;
                case "right": return Align.Right;
                default: return Align.Left;
            }
        }

        // What a designer would otherwise only learn of at print time: a misspelled placeholder
        // prints as nothing.
        public static string Validate(ReceiptTemplate t, TemplateContext sample)
        {
            // Returns the first problem as a message, or null when the template is usable.
            if (t == null) return "Empty file";
            if (string.IsNullOrWhiteSpace(t.Id)) return "\"id\" is required";
            if (t.Lines == null || t.Lines.Count == 0) return "\"lines\" is empty";
            for (var i = 0; i < t.Lines.Count; i++)
            {
                var l = t.Lines[i];
                var where = $"lines[{i}]: ";
                var kinds = (l.Text != null ? 1 : 0) + (l.Left != null || l.Right != null ? 1 : 0)
                          + (l.Separator != null ? 1 : 0) + (l.Blank ? 1 : 0) + (l.Block != null ? 1 : 0);
                if (kinds != 1) return where + "use exactly one of text, left/right, separator, blank, block";
                if (l.Separator != null && l.Separator.Length == 0) return where + "separator needs a character, e.g. \"-\"";
                // Without a sample context, block and field names cannot be checked, so only the
                // structure is validated.
                if (l.Block != null && sample != null && !sample.Blocks.ContainsKey(l.Block))
                    return where + "unknown block \"" + l.Block + "\" (" + string.Join(", ", sample.Blocks.Keys) + ")";
                if (l.Align != null && !new[] { "left", "center", "right" }.Contains(l.Align.Trim().ToLowerInvariant()))
                    return where + "align must be left, center or right";
                if (sample != null)
                {
                    var names = new List<string>();
                    foreach (var s in new[] { l.Text, l.Left, l.Right })
                        if (s != null)
                            names.AddRange(Placeholder.Matches(s).Cast<Match>().Where(m => !m.Groups[1].Success).Select(m => m.Groups[2].Value));
                    // Only the first unknown name is reported, and names in the condition are
                    // checked the same way as placeholders.
                    if (!string.IsNullOrWhiteSpace(l.If)) names.Add(l.If.Trim().TrimStart('!').Trim());
                    var unknown = names.FirstOrDefault(n => !sample.Fields.ContainsKey(n));
                    if (unknown != null) return where + "unknown field \"" + unknown + "\"";
                }
            }
            return null;
        }
    }
}
