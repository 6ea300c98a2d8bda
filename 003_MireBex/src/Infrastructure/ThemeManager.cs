using System;
using System.Linq;
using System.Windows;

namespace MireBex.Infrastructure
{
    /// <summary>
    /// Light or dark brushes: swaps the theme dictionary merged into the application resources.
    /// </summary>
    public static class ThemeManager
    {
        public const string Light = "Light";
        public const string Dark = "Dark";

        private static ResourceDictionary _current;

        /// <summary>"Light" or "Dark", as compared with the settings radio tags.</summary>
        public static string Current { get; private set; } = Light;
        public static bool IsDark => Current == Dark;

        public static event Action Changed;

        public static void Apply(string theme)
        {
            Current = theme == Dark ? Dark : Light;
            var dict = new ResourceDictionary
            {
                Source = new Uri($"/ElmeRen;component/Themes/{Current}.xaml", UriKind.Relative)
            };
            var merged = Application.Current.Resources.MergedDictionaries;
            // The theme App.xaml merged at start-up is found by its file name.
            var old = _current ?? merged.FirstOrDefault(d => d.Source != null
                && (d.Source.OriginalString.EndsWith("/" + Light + ".xaml", StringComparison.OrdinalIgnoreCase)
                    || d.Source.OriginalString.EndsWith("/" + Dark + ".xaml", StringComparison.OrdinalIgnoreCase)));
            int index = old == null ? -1 : merged.IndexOf(old);
            if (index >= 0) merged[index] = dict;
            else merged.Add(dict);
            _current = dict;
        }

        /// <summary>Switches theme, remembers it for this computer and tells the listeners.</summary>
        public static void Toggle()
        {
            Apply(IsDark ? Light : Dark);
            Changed?.Invoke();
            AppHost.Device.Current.Theme = Current;
            AppHost.Device.Save();
        }
    }
}
