namespace MireBex.Infrastructure
{
    using MireBex.Core.Printing;
    using MireBex.Core.Services;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Built-in label stock presets. Rolls are single-column with the label = the page.
    /// Sheets are A4/Letter layouts where one page holds Columns×Rows labels.
    /// Units are millimetres.
    /// </summary>
    public class LabelLayout
    {
        public string Id { get; set; }
        /// <summary>
        /// Placeholders: {0},{1} width/height in mm, {2},{3} columns/rows, {4},{5} width/height in
        /// inches.
        /// </summary>
        public string NameKey { get; set; }      // Loc key + {0}..{5} placeholders
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
        public int Columns { get; set; } = 1;
        public int Rows { get; set; } = 1;
        public double LabelWidth { get; set; }
        public double LabelHeight { get; set; }
        public double MarginLeft { get; set; }
        public double MarginTop { get; set; }
        public double GapX { get; set; }
        public double GapY { get; set; }

        /// <summary>
        /// A single-label page counts as a roll; any grid of two or more labels is a sheet.
        /// </summary>
        public bool IsSheet => Columns * Rows > 1;
        public int PerPage => Columns * Rows;
        /// <summary>
        /// Compared by Id, so a layout rebuilt from saved settings with the custom id also counts
        /// as custom.
        /// </summary>
        public bool IsCustom => Id == CustomId;

        /// <summary>Rendered from the Loc key so it follows the UI culture.</summary>
        public string Name => Loc.F(NameKey,
            LabelWidth.ToString("0.#"), LabelHeight.ToString("0.#"),
            Columns, Rows,
            (LabelWidth / 25.4).ToString("0.##"), (LabelHeight / 25.4).ToString("0.##"));

        /// <summary>
        /// User-defined roll; its size is set through <see cref="SetCustomSize"/>,
        /// clamped to the LabelMedia limits.
        /// </summary>
        public const string CustomId = "roll_custom";
        /// <summary>
        /// One shared instance; SetCustomSize mutates it, so every holder of Custom sees the new
        /// size.
        /// </summary>
        public static readonly LabelLayout Custom = Roll(CustomId, 50.8, 25.4, "Label.Layout.Custom");

        /// <summary>
        /// A roll page is exactly one label, so page and label sizes always match and margins and
        /// gaps stay zero.
        /// </summary>
        public static LabelLayout Roll(string id, double w, double h, string nameKey = "Label.Layout.Roll") =>
            new LabelLayout { Id = id, NameKey = nameKey, PageWidth = w, PageHeight = h,
                              LabelWidth = w, LabelHeight = h };

        /// <summary>
        /// Non-positive sizes are ignored and leave the previous custom size unchanged.
        /// </summary>
        public static void SetCustomSize(double width, double height)
        {
            if (width <= 0 || height <= 0) return;
            // Page and label get the same clamped value, keeping the roll rule page = label.
            Custom.PageWidth  = Custom.LabelWidth  = LabelMedia.ClampWidth(width);
            Custom.PageHeight = Custom.LabelHeight = LabelMedia.ClampLength(height);
        }

        // Inch-family rolls use the RollInch name key so Name also shows {4}/{5} in inches.
        public static readonly List<LabelLayout> All = new List<LabelLayout>
        {
            Roll("roll_40x30", 40, 30),
            Roll("roll_50x30", 50, 30),
            Roll("roll_58x40", 58, 40),
            Roll("roll_62x29", 62, 29),
            Roll("roll_50.8x25.4", 50.8, 25.4, "Label.Layout.RollInch"),// 2x1in
            Roll("roll_57.2x31.8", 57.15, 31.75, "Label.Layout.RollInch"),//2.25x1.25in
            Roll("roll_101.6x152.4", 101.6, 152.4, "Label.Layout.RollInch"), // 4x6in
            Custom,
            new LabelLayout { Id = "a4_3x8", NameKey = "Label.Layout.A4", PageWidth = 210, PageHeight = 297, Columns = 3, Rows = 8, LabelWidth = 70, LabelHeight = 37, MarginTop = 0.5 },
            new LabelLayout { Id = "a4_4x10", NameKey = "Label.Layout.A4", PageWidth = 210, PageHeight = 297, Columns = 4, Rows = 10, LabelWidth = 52.5, LabelHeight = 29.7 },
            new LabelLayout { Id = "letter_3x10", NameKey = "Label.Layout.Letter", PageWidth = 215.9, PageHeight = 279.4, Columns = 3, Rows = 10, LabelWidth = 66.675, LabelHeight = 25.4, MarginLeft = 4.76, MarginTop = 12.7, GapX = 3.175 },
        };

        /// <summary>
        /// Unknown or null ids fall back to the second entry (the 50×30 roll), never to null, so a
        /// stale saved id still loads.
        /// </summary>
        public static LabelLayout Find(string id) =>
            All.FirstOrDefault(l => l.Id == id) ?? All[1];
    }
}
