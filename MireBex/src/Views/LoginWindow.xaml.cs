using System.Windows;
using System.Windows.Controls;
using MireBex.CustomControl;
using MireBex.Infrastructure;

namespace MireBex.Views
{
    public partial class LoginWindow : AppWindow
    {
        public LoginWindow()
        {
            InitializeComponent();
            VersionText.Text = "VERSION " + AppInfo.Version;
            CopyrightText.Text = AppInfo.Copyright;
            DbDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "Brush.Success");
            // Prefills the last signed-in username, or an empty box if none is stored.
            UsernameBox.Text = AppHost.Device.Current.LastUsername ?? "";
            UpdateLanguageButton();
            UpdateDatabaseChip();
            UpdateThemeIcon();
            ThemeManager.Changed += UpdateThemeIcon;
            // Detaches the theme handler once the window closes, so theme changes no longer update
            // a closed window.
            Closed += (s, e) => ThemeManager.Changed -= UpdateThemeIcon;
            // With a remembered username, focus goes straight to the password box.
            Loaded += (s, e) => { if (UsernameBox.Text.Length > 0) PasswordBox.Focus(); else UsernameBox.Focus(); };
        }

        void OnSignIn(object sender, RoutedEventArgs e)
        {
            // Only the username is trimmed; the password is checked exactly as typed.
            string username = UsernameBox.Text.Trim();
            if (username.Length == 0 || PasswordBox.Password.Length == 0)
            {
                ShowError(Loc.T("Login.Required"));
                return;
            }
            var user = AppHost.Services.Users.Authenticate(username, PasswordBox.Password);
            if (user == null)
            {
                ShowError(Loc.T("Login.Invalid"));
                // A failed attempt clears the password but keeps the username for a retry.
                PasswordBox.Clear();
                PasswordBox.Focus();
                return;
            }
            AppHost.CurrentUser = user;
            AppHost.Device.Current.LastUsername = user.Username;
            AppHost.Device.Save(null);
            Log.Info("Login " + user.Username);
            ((App)Application.Current).ShowMain();
            Close();
        }

        void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorBox.Visibility = Visibility.Visible;
        }

        void OnTheme(object sender, RoutedEventArgs e) { ThemeManager.Toggle(); }
        void UpdateThemeIcon()
        {
            ControlHelper.SetIcon(ThemeButton, (System.Windows.Media.Geometry)FindResource(
                ThemeManager.IsDark ? "Icon.Sun" : "Icon.Moon"));
        }

        void UpdateLanguageButton()
        {
            // Falls back to a generic label when no listed language matches the current code.
            LanguageButton.Content = System.Linq.Enumerable.FirstOrDefault(
                Loc.Languages, l => l.Code == Loc.CurrentCode)?.Name ?? Loc.T("Common.Language");
        }

        void UpdateDatabaseChip()
        {
            var db = AppHost.Services.Db;
            // Only MySql counts as network mode; any other provider is shown as a local file.
            bool network = db.Provider == MireBex.Core.Data.DbProvider.MySql;
            DbIcon.Data = (System.Windows.Media.Geometry)FindResource(network ? "Icon.Globe" : "Icon.Monitor");
            DbText.Text = Loc.T(network ? "Data.ModeNetwork" : "Data.ModeLocal")
                + (network ? "  ·  " + db.ServerName : "");
            DbChip.ToolTip = network ? db.ServerName : db.FilePath;
        }

        void OnLanguage(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu { PlacementTarget = (UIElement)sender };
            foreach (var lang in Loc.Languages)
            {
                var item = new MenuItem
                {
                    Header = lang.Name,
                    IsChecked = lang.Code == Loc.CurrentCode
                };
                // Each item's handler keeps its own language.
                var l = lang;
                item.Click += (s, args) =>
                {
                    Loc.SetLanguage(l.Code);
                    AppHost.Device.Current.Language = l.Code;
                    AppHost.Device.Save(null);
                    UpdateLanguageButton();
                    // The chip text is localized, so it is rebuilt after a language change.
                    UpdateDatabaseChip();
                };
                menu.Items.Add(item);
            }
            // The menu opens at the clicked button.
            menu.IsOpen = true;
        }
    }
}
