using System.Collections.Generic;
using System.Runtime.Serialization;

namespace MireBex.Core.Printing
{
    /// <summary>
    /// A product label layout as data. Positions and sizes are shares (0–1) of the label, so one
    /// template fits every label size.
    /// </summary>
    [DataContract]
    public class LabelTemplate
    {
        [DataMember(Name = "id", Order = 1)]
        public string Id { get; set; }

        [DataMember(Name = "name", Order = 2, EmitDefaultValue = false)]
        public string Name { get; set; }

        /// <summary>Share of the label height kept blank around the edge (0–0.3); 0 = default.</summary>
        [DataMember(Name = "padding", Order = 3, EmitDefaultValue = false)]
        public double Padding { get; set; }

        [DataMember(Name = "elements", Order = 4)]
        public List<LabelElement> Elements { get; set; } = new List<LabelElement>();

        // Where it was loaded from; not part of the file. Built-in templates have none.
        public string Source { get; set; }
        public bool IsBuiltIn => Source == null;

        /// <summary>The id to look up: a blank one means the shelf label.</summary>
        public static string Normalize(string id) => string.IsNullOrWhiteSpace(id) ? "label.shelf" : id.Trim();

        /// <summary>The built-in shelf label: name, price, barcode, promotion and deposit.</summary>
        public static LabelTemplate Fallback() => new LabelTemplate
        {
            Id = "label.shelf",
            Name = "Shelf label",
            Elements = new List<LabelElement>
            {
                new LabelElement { Type = "text", Text = "{product.name}", X = 0, Y = 0, W = 1, H = 0.34, Size = 0.13, Weight = "bold", Lines = 2 },
                new LabelElement { Type = "tag", Text = "{promotion}", If = "promotion", X = 0, Y = 0.36, W = 0.55, H = 0.14, Size = 0.09 },
                new LabelElement { Type = "barcode", X = 0, Y = 0.54, W = 0.5, H = 0.46, Size = 0.08 },
                new LabelElement { Type = "text", Text = "{price.amount}", X = 0.55, Y = 0.36, W = 0.45, H = 0.38, Size = 0.3, Align = "right", VAlign = "center", Weight = "bold", Fit = true },
                new LabelElement { Type = "text", Text = "{price.unit}", If = "weighed", X = 0.55, Y = 0.74, W = 0.45, H = 0.12, Size = 0.08, Align = "right" },
                new LabelElement { Type = "text", Text = "+ {t:Deposit.Name} {deposit}", If = "deposit", X = 0.55, Y = 0.86, W = 0.45, H = 0.14, Size = 0.07, Align = "right", VAlign = "bottom" },
            }
        };
    }

    /// <summary>One thing drawn on a label: text, a tag (white on black), the barcode, a line or a box.</summary>
    [DataContract]
    public class LabelElement
    {
        [DataMember(Name = "type", Order = 1)]
        public string Type { get; set; }

        [DataMember(Name = "x", Order = 2)]
        public double X { get; set; }

        [DataMember(Name = "y", Order = 3)]
        public double Y { get; set; }

        [DataMember(Name = "w", Order = 4)]
        public double W { get; set; }

        [DataMember(Name = "h", Order = 5)]
        public double H { get; set; }

        /// <summary>Text height as a share of the label height; for a barcode, its caption (0 = none).</summary>
        [DataMember(Name = "size", Order = 6, EmitDefaultValue = false)]
        public double Size { get; set; }

        /// <summary>Stroke of a line or box in millimetres; 0 = 0.3 mm.</summary>
        [DataMember(Name = "thickness", Order = 7, EmitDefaultValue = false)]
        public double Thickness { get; set; }

        [DataMember(Name = "text", Order = 8, EmitDefaultValue = false)]
        public string Text { get; set; }

        [DataMember(Name = "align", Order = 9, EmitDefaultValue = false)]
        public string Align { get; set; }

        [DataMember(Name = "valign", Order = 10, EmitDefaultValue = false)]
        public string VAlign { get; set; }

        [DataMember(Name = "weight", Order = 11, EmitDefaultValue = false)]
        public string Weight { get; set; }

        // A field name, or "!field": the element is drawn only when the field is (not) filled.
        [DataMember(Name = "if", Order = 12, EmitDefaultValue = false)]
        public string If { get; set; }

        [DataMember(Name = "lines", Order = 13, EmitDefaultValue = false)]
        public int Lines { get; set; }

        /// <summary>Shrink a single line to fit its box.</summary>
        [DataMember(Name = "fit", Order = 14, EmitDefaultValue = false)]
        public bool Fit { get; set; }
    }
}
