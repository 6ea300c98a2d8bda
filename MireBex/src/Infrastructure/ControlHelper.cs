using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MireBex.Infrastructure
{
    public static class ControlHelper
    {
        /// <summary>Puts the icon on a button (as its content) or a menu item (as its icon), drawn in the control's text colour.</summary>
        public static void SetIcon(DependencyObject target, Geometry icon)
        {
            var path = new Path { Data = icon, Width = 16, Height = 16, Stretch = Stretch.Uniform };
            path.SetBinding(Shape.FillProperty, new Binding("Foreground") { Source = target });
            if (target is MenuItem item) item.Icon = path;
            else if (target is ContentControl control) control.Content = path;
        }
    }
}
