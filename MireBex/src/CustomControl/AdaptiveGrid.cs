/*
 * Lays out the visible children in equal-width columns, as many as the width allows.
 * MeasureOverride and ArrangeOverride both get the column count and item width from Columns, using
 * the same inputs, so the rows they compute line up. Each row is as tall as its tallest child, and
 * Spacing separates both rows and columns.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace MireBex.CustomControl {
    /// <summary>
    /// Places its children in as many columns of MinItemWidth as fit, so the items use
    /// the available width and the grid grows or narrows with it. MaxColumns caps
    /// the count when it is greater than zero.
    /// </summary>
    public class AdaptiveGrid : Panel {
        /// <summary>
        /// Each of the three properties uses AffectsMeasure, so changing one redoes measure and
        /// arrange.
        /// </summary>
        public static readonly DependencyProperty MinItemWidthProperty = DependencyProperty.Register(
            "MinItemWidth", typeof(double), typeof(AdaptiveGrid), new FrameworkPropertyMetadata(150d, FrameworkPropertyMetadataOptions.AffectsMeasure));
        public static readonly DependencyProperty SpacingProperty = DependencyProperty.Register(
            "Spacing", typeof(double), typeof(AdaptiveGrid), new FrameworkPropertyMetadata(12d, FrameworkPropertyMetadataOptions.AffectsMeasure));
        public static readonly DependencyProperty MaxColumnsProperty = DependencyProperty.Register(
            "MaxColumns", typeof(int), typeof(AdaptiveGrid), new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double MinItemWidth { get { return (double)GetValue(MinItemWidthProperty); } set { SetValue(MinItemWidthProperty, value); } }
        public double Spacing { get { return (double)GetValue(SpacingProperty); } set { SetValue(SpacingProperty, value); } }
        public int MaxColumns { get { return (int)GetValue(MaxColumnsProperty); } set { SetValue(MaxColumnsProperty, value); } }

        /// <summary>How many columns of this width fit the available space; one when space is unbounded.</summary>
        public static int Columns(double width, double minItemWidth, double spacing, int maxColumns, out double itemWidth) {
            // A column takes its width plus one Spacing, and adding one Spacing to the width makes
            // up for the gap the last column lacks. For width 500, spacing 12 and MinItemWidth
            // 150: floor(512 / 162) = 3. The Math.Max(1, …) keeps the divisor above zero.
            int columns = double.IsInfinity(width) || width <= 0 ? 1 : Math.Max(1, (int)Math.Floor((width + spacing) / (Math.Max(1, minItemWidth) + spacing)));
            if (maxColumns > 0) columns = Math.Min(columns, maxColumns);
            // The spare width is shared out: (500 - 12 × 2) / 3 ≈ 158.7 per item. With MaxColumns
            // 2 it becomes (500 - 12) / 2 = 244.
            itemWidth = double.IsInfinity(width) || width <= 0 ? minItemWidth : Math.Max(0, (width - spacing * (columns - 1)) / columns);
            return columns;
        }

        protected override Size MeasureOverride(Size available) {
            double itemWidth;
            int columns = Columns(available.Width, MinItemWidth, Spacing, MaxColumns, out itemWidth);
            double height = 0, rowHeight = 0;
            int count = 0;
            foreach (UIElement child in InternalChildren) {
                if (child == null || child.Visibility == Visibility.Collapsed) continue;
                child.Measure(new Size(itemWidth, double.PositiveInfinity));
                rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
                // A full row adds its height plus a gap. With 3 columns and five children 40 high,
                // the first row adds 52.
                if (++count % columns == 0) { height += rowHeight + Spacing; rowHeight = 0; }
            }
            // A partial last row adds its height (52 + 40 = 92). A full last row instead removes
            // the trailing gap.
            if (count % columns != 0) height += rowHeight; else if (count > 0) height -= Spacing;
            // The panel takes all the finite width it is offered. When the width is unbounded, it
            // reports only the columns it used.
            return new Size(double.IsInfinity(available.Width) ? columns * itemWidth + (columns - 1) * Spacing : available.Width, Math.Max(0, height));
        }

        protected override Size ArrangeOverride(Size finalSize) {
            double itemWidth;
            int columns = Columns(finalSize.Width, MinItemWidth, Spacing, MaxColumns, out itemWidth);
            var children = new List<UIElement>();
            // The visible children are collected first, so row indexing skips collapsed children,
            // as the count in MeasureOverride does.
            foreach (UIElement child in InternalChildren) if (child != null && child.Visibility != Visibility.Collapsed) children.Add(child);
            double top = 0;
            for (int start = 0; start < children.Count; start += columns) {
                int end = Math.Min(start + columns, children.Count);
                double rowHeight = 0;
                for (int i = start; i < end; i++) rowHeight = Math.Max(rowHeight, children[i].DesiredSize.Height);
                for (int i = start; i < end; i++)
                    children[i].Arrange(new Rect((i - start) * (itemWidth + Spacing), top, itemWidth, rowHeight));
                top += rowHeight + Spacing;
            }
            return finalSize;
        }
    }
}
