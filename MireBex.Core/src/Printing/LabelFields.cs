using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MireBex.Core.Printing
{
    /// <summary>
    /// The fields a label template can refer to, and the placeholders that
    /// reference them: "{product.name}" for a field, "{t:label.store}" for a
    /// term the caller translates.
    /// </summary>
    public static class LabelFields
    {
        /// <summary>
        /// Validate rejects any placeholder or condition naming a field outside this list. Adding a
        /// field here is what lets templates use it.
        /// </summary>
        public static readonly string[] All = {
            "product.name", "product.code", "product.barcode", "product.unit", "product.category", "product.description",
            "price", "price.amount", "price.unit",
            "weighed", "promotion", "deposit",
            "barcode", "store.name",
            "date"
        };

        /// <summary>
        /// Group 1 is the optional "t:" marker and group 2 the name. Names hold only letters,
        /// digits, '_' and '.', so "{a b}" is left as literal text.
        /// </summary>
        private static readonly Regex Placeholder = new Regex(
            @"\{(t:)?([A-Za-z0-9_.]+)\}", RegexOptions.CultureInvariant);

        /// Replaces every {field}: any unknown or empty value is just left
        /// out. {t:...} is a term instead, through <paramref name="translate"/>.
        public static string Fill(string s,
            IDictionary<string, string> fields,
            Func<string, string> translate)
        {
            // A null or empty template yields "" and never null, and translate is not called.
            if (string.IsNullOrEmpty(s)) return "";
            return Placeholder.Replace(s, m =>
            {
                // A "{t:...}" term never looks in fields, even when a field has the same name.
                if (m.Groups[1].Success)
                {
                    return translate(m.Groups[2].Value);
                }
                string value;
                // A missing key and a null value both give "", so no placeholder text reaches the
                // label.
                return fields.TryGetValue(m.Groups[2].Value, out value) ? value ?? "" : "";
            });
        }

        /// "promotion" - the element is drawn when the field is there and
        /// not empty; prefix "!" to draw it when it is not.
        public static bool Condition(string condition, IDictionary<string, string> fields)
        {
            // An element without a condition is always drawn.
            if (string.IsNullOrWhiteSpace(condition)) return true;
            var c = condition.Trim();
            bool negate = c.StartsWith("!");
            // Every leading '!' is stripped but only the first one counts, so "!!promotion" acts
            // like "!promotion".
            string field = c.TrimStart('!').Trim();
            string value;
            // A value of blanks only counts as absent, the same as a missing key.
            bool has = fields.TryGetValue(field, out value) && !string.IsNullOrWhiteSpace(value);
            return negate ? !has : has;
        }

        /// Checks a template on its own: null when it is sound, otherwise
        /// the first problem found.
        public static string Validate(LabelTemplate t)
        {
            // Checks run in this order and stop at the first failure, so the error names only one
            // problem.
            if (t == null) return "Empty file";
            if (string.IsNullOrWhiteSpace(t.Id)) return "\"id\" is required";
            if (t.Elements == null || t.Elements.Count == 0) return "\"elements\" is empty";
            if (t.Padding < 0 || t.Padding > 0.3) return "\"padding\" must be between 0 and 0.3";

            for (int i = 0; i < t.Elements.Count; i++)
            {
                var e = t.Elements[i];
                string where = "elements[" + i + "]: ";
                if (e == null) return where + "empty";
                if (!new[] { "text", "tag", "barcode", "line", "box" }.Contains(e.Type))
                    return where + "type must be text, tag, barcode, line or box";
                // The 1.0001 bound lets x + w or y + h round slightly past 1. For example, 0.7 +
                // 0.3 in double arithmetic still passes.
                if (e.X < 0 || e.Y < 0 || e.X > 1 || e.Y > 1 || e.W < 0 || e.H < 0 || e.X + e.W > 1.0001 || e.Y + e.H > 1.0001)
                    return where + "x, y, w, h must stay inside 0–1";
                if (e.Type == "text" || e.Type == "tag")
                {
                    // Size is a share of the label height, so 0.1 on a 30 mm label gives 3 mm
                    // text.
                    if (e.Size <= 0 || e.Size > 1) return where + "size must be between 0 and 1 (share of the label height)";
                }
                if ((e.Type == "text" || e.Type == "tag") && string.IsNullOrEmpty(e.Text))
                    return where + "text is required";
                // A line or tag may have zero width or height, but text, barcode and box need
                // both.
                if ((e.Type == "text" || e.Type == "barcode" || e.Type == "box") && (e.W <= 0 || e.H <= 0))
                    return where + "w and h are required";
                string[] aligns = new[] { "left", "center", "right" };
                string[] valigns = new[] { "top", "center", "bottom" };
                string[] weights = new[] { "normal", "semibold", "bold" };
                // A null alignment, valign or weight is accepted and left to the default.
                if (e.Align != null && !aligns.Contains(e.Align)) return where + "align must be left, center or right";
                if (e.VAlign != null && !valigns.Contains(e.VAlign)) return where + "valign must be top, center or bottom";
                if (e.Weight != null && !weights.Contains(e.Weight)) return where + "weight must be normal, semibold or bold";
                // Every field a placeholder or the condition names must be a
                // known one.
                var used = Placeholder.Matches(e.Text ?? "")
                    .Cast<Match>().Where(m => !m.Groups[1].Success).Select(m => m.Groups[2].Value).ToList();
                // The condition is trimmed and stripped of '!' the same way Condition does, so the
                // name checked here is the one looked up when drawing.
                if (!string.IsNullOrWhiteSpace(e.If)) used.Add(e.If.Trim().TrimStart('!').Trim());
                var unknown = used.FirstOrDefault(n => !All.Contains(n));
                if (unknown != null) return where + "unknown field \"" + unknown + "\" (" + string.Join(", ", All) + ")";
            }
            return null;
        }
    }
}
