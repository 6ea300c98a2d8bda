/*
 * General settings page for language, theme, terminal name and auto-lock delay, all read from and
 * written to AppHost.Device.Current. The constructor builds one radio button per language and the
 * auto-lock choices, then sets _ready last. Checked and SelectionChanged events raised while
 * initial values are set are therefore ignored. Each later change updates the device settings and
 * saves them; a language change also rebuilds the open pages.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MireBex.Infrastructure;

namespace MireBex.Views.Settings
{
    public partial class GeneralSection
    {
        /// <summary>
        /// Stays false for the whole constructor, so handlers do nothing while initial values are
        /// being applied.
        /// </summary>
        readonly bool _ready;

        public GeneralSection()
        {
            InitializeComponent();

            foreach (var lang in Loc.Languages)
            {
                // Tag carries the language code that OnLanguage reads back.
                var radio = new RadioButton
                {
                    Style = (Style)FindResource("Segment"), GroupName = "Lang", Content = lang.Name, Tag = lang.Code,
                    Height = 40, HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8),
                    IsChecked = lang.Code == Loc.CurrentCode,
                };
                // Attached after IsChecked is set, so the initial check raises no handler call.
                radio.Checked += OnLanguage;
                LanguagePanel.Children.Add(radio);
            }
            (ThemeManager.IsDark ? DarkOption : LightOption).IsChecked = true;

            // Shows the current terminal name for editing; OnSaveTerminal writes it back.
            TerminalBox.Text = Register.TerminalName;

            var minutes = new List<int> { 0, 2, 5, 10, 15, 30 };
            var current = AppHost.Device.Current.AutoLockMinutes;
            // A stored value missing from the presets is added in order: 7 gives 0, 2, 5, 7, 10,
            // 15, 30.
            if (!minutes.Contains(current)) { minutes.Add(current); minutes.Sort(); }

            // Pairs each minute value with its label; 0 is shown as Never.
            AutoLockBox.ItemsSource = minutes.ConvertAll(m => new KeyValuePair<int, string>(
                m, m == 0 ? Loc.T("General.AutoLockNever") : Loc.F("General.AutoLockMinutes", m)));
            // This raises OnAutoLock, which returns because _ready is still false.
            AutoLockBox.SelectedValue = current;
            _ready = true;
        }

        void OnSaveTerminal(object sender, RoutedEventArgs e)
        {
            // Blank or whitespace input is stored as null; anything else is trimmed.
            AppHost.Device.Current.TerminalName = string.IsNullOrWhiteSpace(TerminalBox.Text) ? null : TerminalBox.Text.Trim();
            if (Prompt.Try(() => AppHost.Device.Save())) Toast.Success(Loc.T("Common.SavedOk"));
        }

        void OnAutoLock(object sender, SelectionChangedEventArgs e)
        {
            // The pattern also rejects a null selection.
            if (!_ready || !(AutoLockBox.SelectedValue is int minutes)) return;
            AppHost.Device.Current.AutoLockMinutes = minutes;
            if (Prompt.Try(() => AppHost.Device.Save())) Toast.Success(Loc.T("Common.SavedOk"));
        }

        void OnLanguage(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            var code = (string)((RadioButton)sender).Tag;
            Loc.SetLanguage(code);
            AppHost.Device.Current.Language = code;
            // A save failure is reported, but the language has already switched for this session.
            Prompt.Try(() => AppHost.Device.Save());

            // Rebuild the open pages so their strings update.
            Dispatcher.BeginInvoke((System.Action)(() => MainWindow.Current?.ReloadPages()));
        }

        void OnTheme(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            // Toggle flips the theme, so it must not run when the chosen option is already the
            // current theme.
            if ((string)((RadioButton)sender).Tag == ThemeManager.Current) return;
            ThemeManager.Toggle();
        }
    }
}
