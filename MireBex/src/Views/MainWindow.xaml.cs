/*
 * Hosts the main shell of the point-of-sale app: role-filtered navigation between pages, a lock
 * screen, a full-screen overlay, toasts, the side menu and the exit flow. Navigate checks
 * RequiredRole, gets a page from GetPage and hands it to ShowPage, which fills the header and
 * syncs the nav buttons. _current, _currentKey and _backKey are shared by navigation, unlock and
 * reload, and the POS page is the one page kept across reloads so its cart survives. Closing is
 * always cancelled once and sent to AskExit; only after _exitConfirmed is set does a second Close
 * go through.
 */
using MireBex.Core;
using MireBex.Core.Models;
using MireBex.CustomControl;
using MireBex.Devices;
using MireBex.Infrastructure;
using MireBex.Views.Dialogs;
using MireBex.Views.Pages;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Icon = MireBex.CustomControl.Icon;

namespace MireBex.Views
{
    public partial class MainWindow : AppWindow
    {
        /// <summary>
        /// Minimum role per page key. Navigate, ApplyRole, Unlock and the menu all read it, so
        /// every nav button Tag must be a key here, or ApplyRole throws.
        /// </summary>
        private static readonly Dictionary<string, UserRole> RequiredRole = new Dictionary<string, UserRole>
        {
            ["dashboard"] = UserRole.Cashier,
            ["pos"] = UserRole.Cashier,
            ["transactions"] = UserRole.Cashier,
            ["members"] = UserRole.Cashier,
            ["inventory"] = UserRole.Supervisor,
            ["products"] = UserRole.Supervisor,
            ["promotions"] = UserRole.Supervisor,
            ["reports"] = UserRole.Supervisor,
            ["settings"] = UserRole.Admin,
        };

        /// <summary>
        /// Only the POS page is ever stored, at creation and again in ReloadPages, so every other
        /// page is built fresh on each navigation.
        /// </summary>
        private readonly Dictionary<string, PageBase> _cached = new Dictionary<string, PageBase>();
        private PageBase _current;
        /// <summary>
        /// Top-level key that stays set while a sub-page is shown, so the matching nav button stays
        /// checked.
        /// </summary>
        private string _currentKey;
        /// <summary>
        /// Key the Back button returns to; null whenever a top-level page is showing.
        /// </summary>
        private string _backKey;
        private readonly DispatcherTimer _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        /// <summary>
        /// Checks idle time every 10 seconds; the lock threshold itself comes from the device
        /// settings in OnIdleTick.
        /// </summary>
        private readonly DispatcherTimer _idleTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Guards CheckForUpdate against a second run while the first is still awaiting the
        /// network.
        /// </summary>
        private bool _checkingUpdate;
        /// <summary>
        /// Set just before Close so OnClosing lets the close through instead of opening the exit
        /// dialog again.
        /// </summary>
        private bool _exitConfirmed;

        public MainWindow()
        {
            InitializeComponent();
            _toastTimer.Tick += (s, e) => HideToast();
            ApplyRole();
            ApplyStartupSize();
            // Supervisors and above start on the dashboard and everyone else on POS, because the
            // dashboard is open to cashiers but is not their default.
            Loaded += (s, e) => Navigate(AppHost.IsAtLeast(UserRole.Supervisor) ? "dashboard" : "pos");
            _idleTimer.Tick += OnIdleTick;
            _idleTimer.Start();
            Closed += (s, e) => _idleTimer.Stop();
            Closed += (s, e) => CustomerDisplayHub.ShowClosed();
            // Ctrl+L is handled here before any page sees it. The check needs Control alone, so
            // Ctrl+Shift+L does not lock.
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.L && Keyboard.Modifiers == ModifierKeys.Control)
                {
                    Lock();
                    e.Handled = true;
                    return;
                }
                // Page shortcuts are blocked while the lock screen or a full-screen view such as
                // payment is covering the page.
                if (!IsLocked && FullScreenHost.Visibility != Visibility.Visible)
                {
                    _current?.OnShortcutKey(e);
                }
            };
        }

        private void ApplyRole()
        {
            UpdateUserText();
            foreach (var b in NavPanel.Children.OfType<RadioButton>())
            {
                // Hides buttons the current user cannot open. Navigate repeats the role check, so
                // a hidden page cannot be reached by key either.
                b.Visibility = AppHost.IsAtLeast(RequiredRole[(string)b.Tag]) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public bool IsLocked => LockHost.Visibility == Visibility.Visible;

        private void OnIdleTick(object sender, EventArgs e)
        {
            int minutes = AppHost.Device.Current.AutoLockMinutes;
            // A setting of 0 or below turns auto-lock off. For example, with 5 minutes set, ticks
            // keep returning until 5 minutes pass with no input.
            if (minutes <= 0 || IsLocked || IdleTime.Current.TotalMinutes < minutes)
            {
                return;
            }
            // Does not lock while any other visible window, such as a dialog, is open; the
            // customer screen window is ignored because it can stay visible the whole time.
            if (Application.Current.Windows.OfType<Window>().Any(w => w != this && !(w is CustomerScreenWindow) && w.IsVisible))
            {
                return;
            }
            Log.Info("Auto lock after idle");
            Lock();
        }

        public void Lock()
        {
            // With no signed-in user there is nobody to unlock as, so nothing is done.
            if (IsLocked || AppHost.CurrentUser == null)
            {
                return;
            }
            LockHost.Content = new LockView(Unlock, SignOutFromLock);
            LockHost.Visibility = Visibility.Visible;
            // Blanks the customer display while locked; Unlock resumes it.
            CustomerDisplayHub.ShowClosed();
            Log.Info("Locked by " + AppHost.CurrentUser.Username);
        }

        /// <summary>
        /// Callback from LockView. The unlocking user may differ from the one who locked, which
        /// turns an unlock into a cashier switch.
        /// </summary>
        private void Unlock(User user)
        {
            User previous = AppHost.CurrentUser;
            AppHost.CurrentUser = user;
            // Saves the username so it is remembered as the last one used.
            AppHost.Device.Current.LastUsername = user.Username;
            AppHost.Device.Save();
            LockHost.Visibility = Visibility.Collapsed;
            LockHost.Content = null;
            CustomerDisplayHub.Resume();
            // Same user: nothing about roles changed, so the pages are left as they are.
            if (previous?.Id == user.Id)
            {
                Log.Info("Unlocked by " + user.Username);
                return;
            }
            Log.Info("Cashier switched from " + previous?.Username + " to " + user.Username);
            ApplyRole();
            // The new user may not be allowed on the current page. _current is cleared so the old
            // page's OnNavigatingFrom cannot refuse the move, and Navigate("pos") always passes
            // because cashiers and above may open POS.
            if (_currentKey != null && RequiredRole.TryGetValue(_currentKey, out UserRole required) && !AppHost.IsAtLeast(required))
            {
                _current = null;
                Navigate("pos");
            }
            else if (FullScreenHost.Visibility != Visibility.Visible)
            {
                ReloadPages();
            }
            Toast.Success(Loc.F("Lock.Switched", user.Name));
        }

        /// <summary>
        /// Sign-out chosen on the lock screen. Payment is left without asking, and an unfinished
        /// cart is held rather than blocking the logout.
        /// </summary>
        private void SignOutFromLock()
        {
            if (!TryLeavePayment(false))
            {
                return;
            }
            if (_cached.TryGetValue("pos", out PageBase pos) && pos is PosPage pp)
            {
                pp.HoldIfNotEmpty();
            }
            Log.Info("Logout from lock screen " + AppHost.CurrentUser?.Username);
            // Both flags are set before Close: IsLoggingOut tells the caller this was a sign-out,
            // and _exitConfirmed skips the exit dialog in OnClosing.
            IsLoggingOut = true;
            _exitConfirmed = true;
            Close();
        }

        /// <summary>
        /// Returns true when no payment view is open. Otherwise the PaymentView decides, and canAsk
        /// says whether it may prompt the user.
        /// </summary>
        private bool TryLeavePayment(bool canAsk)
        {
            if (FullScreenHost.Visibility == Visibility.Visible && FullScreenHost.Content is PaymentView pv)
            {
                return pv.TryLeave(canAsk);
            }
            return true;
        }

        public bool IsLoggingOut { get; private set; }

        /// <summary>
        /// First open MainWindow, or null if none is open.
        /// </summary>
        public static MainWindow Current => Application.Current.Windows.OfType<MainWindow>().FirstOrDefault();

        private void ApplyStartupSize()
        {
            Rect work = SystemParameters.WorkArea;
            // If the window's size does not fit the work area, it starts maximized instead.
            if (Width > work.Width || Height > work.Height)
            {
                WindowState = WindowState.Maximized;
            }
            if (AppHost.Device.Current.FullScreen)
            {
                // Set before FullScreenChanged is subscribed, so the saved setting is not written
                // back at startup, and UpdateHeaderMargin is then called by hand.
                IsFullScreen = true;
            }
            UpdateHeaderMargin();
            FullScreenChanged += (s, e) =>
            {
                UpdateHeaderMargin();
                // Saves only on a real change, so the device settings are written just when the
                // user toggles full screen.
                if (AppHost.Device.Current.FullScreen != IsFullScreen)
                {
                    AppHost.Device.Current.FullScreen = IsFullScreen;
                    AppHost.Device.Save();
                    Log.Info(IsFullScreen ? "Full screen on" : "Full screen off");
                }
            };
        }

        private void UpdateHeaderMargin()
        {
            var m = HeaderBar.Margin;
            // Right margin grows with the number of reserved header slots: full screen gives
            // 2*44+12 = 100, windowed gives 4*44+12 = 188.
            HeaderBar.Margin = new Thickness(m.Left, m.Top, (IsFullScreen ? 2 : 4) * 44 + 12, m.Bottom);
        }

        public void Navigate(string key)
        {
            // Unknown keys and pages above the user's role are ignored silently.
            if (!RequiredRole.TryGetValue(key, out UserRole required) || !AppHost.IsAtLeast(required))
            {
                return;
            }
            PageBase page = GetPage(key);
            if (page == null)
            {
                return;
            }
            ShowPage(page, key, null);
        }

        /// <summary>
        /// Shows a page that has no nav key of its own. The nav selection stays on the current key,
        /// and Back returns to backKey.
        /// </summary>
        public void ShowSubPage(PageBase page, string backKey)
        {
            ShowPage(page, null, backKey);
        }

        private void ShowPage(PageBase page, string key, string backKey)
        {
            // The outgoing page can veto the change. The nav radio button may already show the new
            // key as checked, so the selection is reset to the current key.
            if (_current != null && _current != page && !_current.OnNavigatingFrom())
            {
                SyncNavSelection();
                return;
            }
            _current = page;
            // A sub-page passes a null key, so the previous key is kept.
            _currentKey = key ?? _currentKey;
            _backKey = backKey;
            PageHost.Content = page;
            // A binding rather than a copy, so the header title follows changes to the page's
            // Title.
            TitleText.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Title") { Source = page });
            HeaderCenterHost.Content = page.HeaderCenter;
            HeaderCenterHost.Visibility = page.HeaderCenter == null ? Visibility.Collapsed : Visibility.Visible;
            HeaderRightHost.Content = page.HeaderRight;
            // The divider only separates the page's right header from the user name, so it is
            // hidden when either one is missing.
            HeaderDivider.Visibility = page.HeaderRight == null || string.IsNullOrEmpty(UserNameRun.Text) ? Visibility.Collapsed : Visibility.Visible;
            BackButton.Visibility = backKey == null ? Visibility.Collapsed : Visibility.Visible;
            SyncNavSelection();
            // Called last, after the header and nav are set, so the page sees itself as the
            // current content.
            page.OnNavigatedTo();
        }

        private void SyncNavSelection()
        {
            foreach (var b in NavPanel.Children.OfType<RadioButton>())
            {
                b.IsChecked = (string)b.Tag == _currentKey;
            }
            // Settings has no nav radio button, so the menu button is tagged to show it as active.
            MenuButton.Tag = _currentKey == "settings" ? "active" : null;
        }

        private PageBase GetPage(string key)
        {
            if (_cached.TryGetValue(key, out PageBase p))
            {
                return p;
            }
            switch (key)
            {
                case "dashboard":
                    p = new DashboardPage();
                    break;
                case "pos":
                    p = new PosPage();
                    _cached[key] = p;
                    break;
                case "transactions":
                    p = new TransactionsPage();
                    break;
                case "inventory":
                    p = new InventoryPage();
                    break;
                case "products":
                    p = new ProductsPage();
                    break;
                case "promotions":
                    p = new PromotionsPage();
                    break;
                case "reports":
                    p = new ReportsPage();
                    break;
                case "members":
                    p = new MembersPage();
                    break;
                case "settings":
                    p = new SettingsPage();
                    break;
            }
            return p;
        }

        private void OnNavChecked(object sender, RoutedEventArgs e)
        {
            string key = (string)((RadioButton)sender).Tag;
            // A click on the current key still navigates when a sub-page is showing, which brings
            // the user back to the top-level page.
            if (key != _currentKey || _backKey != null)
            {
                Navigate(key);
            }
        }

        private void OnBack(object sender, RoutedEventArgs e)
        {
            if (_backKey != null)
            {
                Navigate(_backKey);
            }
        }

        /// <summary>
        /// Rebuilds pages, for example after a user switch. The POS page is kept so its cart
        /// survives. _current is cleared so the old page cannot veto the move, then the current key
        /// is shown again, or the dashboard if none.
        /// </summary>
        public void ReloadPages()
        {
            _cached.TryGetValue("pos", out PageBase pos);
            _cached.Clear();
            if (pos != null)
            {
                _cached["pos"] = pos;
            }
            _current = null;
            UpdateUserText();
            Navigate(_currentKey ?? "dashboard");
        }

        public void ShowFullScreen(UIElement content)
        {
            FullScreenHost.Content = content;
            FullScreenHost.Visibility = Visibility.Visible;
        }

        public void CloseFullScreen()
        {
            FullScreenHost.Content = null;
            FullScreenHost.Visibility = Visibility.Collapsed;
            // The page under the overlay is told it is current again, so it can refresh after a
            // payment or other full-screen view.
            _current?.OnNavigatedTo();
        }

        public void ShowToast(string message, ToastKind kind)
        {
            string bg;
            string iconKey;
            switch (kind)
            {
                case ToastKind.Error: bg = "#DC2626"; iconKey = "Icon.CircleX"; break;
                case ToastKind.Warning: bg = "#D97706"; iconKey = "Icon.TriangleAlert"; break;
                case ToastKind.Info: bg = "#007AFF"; iconKey = "Icon.Info"; break;
                default: bg = "#16A34A"; iconKey = "Icon.CircleCheck"; break;
            }
            ToastBox.Background = (Brush)new BrushConverter().ConvertFromString(bg);
            ToastIcon.Data = (Geometry)FindResource(iconKey);
            ToastText.Text = message;
            ToastBox.Visibility = Visibility.Visible;
            ToastShift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(-20, 0, TimeSpan.FromMilliseconds(350)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
            ToastBox.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)));
            // Restarting the timer gives every new toast its own full 3 seconds, even while an
            // earlier one is still showing.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        private void HideToast()
        {
            _toastTimer.Stop();
            // Fades from the current opacity to 0, and only collapses the box once the fade ends.
            var anim = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
            anim.Completed += (s, e) => ToastBox.Visibility = Visibility.Collapsed;
            ToastBox.BeginAnimation(OpacityProperty, anim);
        }

        private void OnToastClick(object sender, MouseButtonEventArgs e)
        {
            HideToast();
        }

        private void UpdateUserText()
        {
            User u = AppHost.CurrentUser;
            UserNameRun.Text = u?.Name ?? "";
            UserRoleRun.Text = u == null ? "" : "  ·  " + Loc.T("Users.Role." + u.Role);
            UserText.ToolTip = u == null ? null : u.Username + " (" + Loc.T("Users.Role." + u.Role) + ")";
        }

        private void OnAbout(object sender, RoutedEventArgs e)
        {
            new AboutDialog().ShowModal();
        }

        private void OnMenu(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = new ContextMenu();
            menu.PlacementTarget = MenuButton;
            menu.Placement = PlacementMode.Custom;
            menu.CustomPopupPlacementCallback = (popupSize, targetSize, offset) =>
            {
                // Places the menu to the right of the button with bottom edges aligned. For
                // example, a button 44 high and a menu 200 high give y = 44 − 200 = −156.
                return new[] { new CustomPopupPlacement(new Point(targetSize.Width + 4, targetSize.Height - popupSize.Height), PopupPrimaryAxis.None) };
            };
            menu.Items.Add(CreateMenuItem(Loc.T("Nav.CheckUpdate"), "Icon.RefreshCw", CheckForUpdate));
            if (AppHost.IsAtLeast(RequiredRole["settings"]))
            {
                menu.Items.Add(CreateMenuItem(Loc.T("Nav.Settings"), "Icon.Settings", () => Navigate("settings")));
            }
            menu.Items.Add(CreateMenuItem(Loc.T("Nav.LockShort"), "Icon.Lock", Lock, "Ctrl+L"));
            menu.Items.Add(ThemeManager.IsDark
                ? CreateMenuItem(Loc.T("Nav.LightMode"), "Icon.Sun", ThemeManager.Toggle)
                : CreateMenuItem(Loc.T("Nav.DarkMode"), "Icon.Moon", ThemeManager.Toggle));
            menu.IsOpen = true;
        }

        /// <summary>
        /// async void for use as a menu action. Every failure is caught inside, and the finally
        /// block clears the guard on every return path.
        /// </summary>
        private async void CheckForUpdate()
        {
            if (_checkingUpdate)
            {
                return;
            }
            _checkingUpdate = true;
            try
            {
                ReleaseInfo info;
                try
                {
                    info = await UpdateChecker.GetLatestAsync("https://download.vendor.example/", AppInfo.UpdateFile, AppInfo.Version);
                }
                catch (Exception ex)
                {
                    Log.Error("Check update", ex);
                    Prompt.Error(Loc.T("Update.Failed"));
                    return;
                }
                // The user is told only when the server's version is newer than the running one.
                if (!UpdateChecker.IsNewer(info.Version, AppInfo.Version))
                {
                    Prompt.Info(Loc.F("Update.UpToDate", AppInfo.Version));
                    return;
                }
                string msg = Loc.F("Update.Ask", info.Version, AppInfo.Version);
                // Release notes in the current language are added only when there are any.
                string notes = info.NotesFor(Loc.CurrentCode);
                if (notes.Length > 0)
                {
                    msg += "\n\n" + notes;
                }
                if (Prompt.Confirm(msg, Loc.T("Update.Title"), false, Loc.T("About.Download")))
                {
                    try
                    {
                        // Uses the download for this architecture if the release lists one,
                        // otherwise the general installer link for that version. If the browser
                        // fails to open, the error is only logged.
                        System.Diagnostics.Process.Start(info.DownloadFor(AppInfo.Architecture) ?? AppInfo.InstallerUrl(info.Version));
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Open download page", ex);
                    }
                }
            }
            finally
            {
                _checkingUpdate = false;
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // If base handling or another handler has already cancelled, the exit dialog is not
            // shown.
            base.OnClosing(e);
            if (_exitConfirmed || e.Cancel)
            {
                return;
            }
            e.Cancel = true;
            // Cancels this close and shows the dialog after the handler returns. Once the user
            // confirms, AskExit calls Close again with _exitConfirmed set.
            Dispatcher.BeginInvoke(new Action(AskExit));
        }

        private void AskExit()
        {
            ExitDialog.Choice c = ExitDialog.Ask();
            if (c == ExitDialog.Choice.Cancel)
            {
                return;
            }
            // While locked nobody can answer a prompt, so payment is left without asking.
            if (!TryLeavePayment(!IsLocked))
            {
                return;
            }
            PosPage pos = _cached.TryGetValue("pos", out PageBase p) ? p as PosPage : null;
            // While locked, an unfinished cart is held silently. Otherwise the POS page may refuse
            // the exit, for example to protect an open cart.
            if (IsLocked)
            {
                pos?.HoldIfNotEmpty();
            }
            else if (pos != null && !pos.CanLeaveWithCart())
            {
                return;
            }
            if (c == ExitDialog.Choice.SignOut)
            {
                Log.Info("Logout " + AppHost.CurrentUser?.Username);
                IsLoggingOut = true;
            }
            else
            {
                Log.Info("Quit by " + AppHost.CurrentUser?.Username);
            }
            _exitConfirmed = true;
            Close();
        }

        private System.Windows.Controls.MenuItem CreateMenuItem(string text, string icon, Action action, string gesture = null)
        {
            System.Windows.Controls.MenuItem mi = new System.Windows.Controls.MenuItem { Header = text };
            // An empty string instead of null, so items without a shortcut show no gesture text.
            mi.InputGestureText = gesture ?? "";
            ControlHelper.SetIcon(mi, (Geometry)FindResource(icon));
            mi.Click += (s, e) => action();
            return mi;
        }
    }
}
