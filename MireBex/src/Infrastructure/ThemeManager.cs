using System;
using System.Windows;

namespace MireBex.Infrastructure
{
    /// <summary>
    /// Light or dark brushes: swaps the theme dictionary merged into the application resources.
    /// </summary>
    public static class ThemeManager
    {
        private const string Light = "Light";
        private const string Dark = "Dark";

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
            int index = _current == null ? -1 : merged.IndexOf(_current);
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
