using System.Windows;
using System.Windows.Controls;

namespace MireBex.CustomControl
{
    /// <summary>A small tile with a caption and one figure; its look is the implicit style in Themes/Shared.xaml.</summary>
    public class StatCard : Control
    {
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(StatCard));
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(string), typeof(StatCard));

        public string Title { get { return (string)GetValue(TitleProperty); } set { SetValue(TitleProperty, value); } }
        public string Value { get { return (string)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
    }
}
