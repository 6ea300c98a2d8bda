using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MireBex.CustomControl
{
    /// <summary>Draws a 24×24 icon geometry filled with <see cref="Control.Foreground"/>, scaled to its size.</summary>
    public class Icon : Control
    {
        public static readonly DependencyProperty DataProperty = DependencyProperty.Register("Data", typeof(Geometry), typeof(Icon),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

        static Icon()
        {
            ForegroundProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(SystemColors.ControlTextBrush,
                FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));
            FocusableProperty.OverrideMetadata(typeof(Icon), new FrameworkPropertyMetadata(false));
        }

        public Geometry Data { get { return (Geometry)GetValue(DataProperty); } set { SetValue(DataProperty, value); } }

        /// <summary>24×24 unless Width/Height say otherwise.</summary>
        protected override Size MeasureOverride(Size constraint) =>
            new Size(Math.Min(24, constraint.Width), Math.Min(24, constraint.Height));

        protected override Size ArrangeOverride(Size arrangeBounds) => arrangeBounds;

        protected override void OnRender(DrawingContext dc)
        {
            var data = Data;
            if (data == null) return;
            var scale = Math.Min(ActualWidth, ActualHeight) / 24;
            if (scale <= 0) return;
            dc.PushTransform(new TranslateTransform((ActualWidth - 24 * scale) / 2, (ActualHeight - 24 * scale) / 2));
            dc.PushTransform(new ScaleTransform(scale, scale));
            dc.DrawGeometry(Foreground, null, data);
            dc.Pop();
            dc.Pop();
        }
    }
}
