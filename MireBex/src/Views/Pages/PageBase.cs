/*
 * Base class for pages that supplies header content as dependency properties (a title plus centre
 * and right parts) and virtual hooks for navigation and shortcut keys. When a header part is a
 * FrameworkElement, its DataContext is bound to the page's DataContext, so the part binds against
 * the page's data. The base hooks do nothing, apart from OnNavigatingFrom, which returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MireBex.Views.Pages
{
    public class PageBase : UserControl
    {
        /// <summary>
        /// Title defaults to an empty string rather than null.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(PageBase),
                new PropertyMetadata(""));

        public static readonly DependencyProperty HeaderCenterProperty =
            DependencyProperty.Register(nameof(HeaderCenter), typeof(object), typeof(PageBase),
                new PropertyMetadata(null, OnHeaderPartChanged));

        public static readonly DependencyProperty HeaderRightProperty =
            DependencyProperty.Register(nameof(HeaderRight), typeof(object), typeof(PageBase),
                new PropertyMetadata(null, OnHeaderPartChanged));

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public object HeaderCenter
        {
            get => GetValue(HeaderCenterProperty);
            set => SetValue(HeaderCenterProperty, value);
        }

        public object HeaderRight
        {
            get => GetValue(HeaderRightProperty);
            set => SetValue(HeaderRightProperty, value);
        }

        /// <summary>
        /// Forward the page's DataContext to the freshly attached header part.
        /// </summary>
        private static void OnHeaderPartChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // The binding uses the page itself as Source, so the part keeps following the page's
            // DataContext if it changes later; other values, such as plain strings, are skipped.
            if (e.NewValue is FrameworkElement part)
                part.SetBinding(FrameworkElement.DataContextProperty,
                    new System.Windows.Data.Binding("DataContext") { Source = d });
        }

        public virtual void OnNavigatedTo() { }

        /// <summary>
        /// The base version always returns true; overrides can return false instead.
        /// </summary>
        public virtual bool OnNavigatingFrom() => true;

        public virtual void OnShortcutKey(KeyEventArgs e) { }
    }
}
