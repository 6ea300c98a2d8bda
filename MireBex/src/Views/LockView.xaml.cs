/*
 * Locks the screen and unlocks it by PIN or by password. The result goes to the unlock callback
 * given by the caller, and sign-out goes to the sign-out callback. In PIN mode, on-screen buttons
 * and typed digits fill one buffer shown as dots. The toggle switches panels and clears the error.
 */
using System;
using System.Windows;
using System.Windows.Input;
using MireBex.Core.Models;
using MireBex.Core.Services;
using MireBex.Infrastructure;

namespace MireBex.Views
{
    public partial class LockView
    {
        /// <summary>
        /// Caps the PIN buffer. A seventh digit is ignored.
        /// </summary>
        private const int MaxPin = 6;
        private readonly Action<User> _onUnlock;
        private readonly Action _onSignOut;
        /// <summary>
        /// Cleared after every submit, whether or not it succeeds, and by Escape.
        /// </summary>
        private string _pin = "";
        private bool _passwordMode;

        public LockView(Action<User> onUnlock, Action onSignOut)
        {
            InitializeComponent();
            _onUnlock = onUnlock;
            _onSignOut = onSignOut;
            StoreText.Text = AppHost.Store.StoreName;
            UserText.Text = Loc.F("Lock.LockedBy", AppHost.CurrentUser?.Name);
            UsernameBox.Text = AppHost.CurrentUser?.Username ?? "";
            SetMode(false);
            // Focuses the view itself so typed text and keys reach OnText and OnKey in PIN mode.
            Loaded += (s, e) => Focus();
        }

        private void SetMode(bool password)
        {
            _passwordMode = password;
            PinPanel.Visibility = password ? Visibility.Collapsed : Visibility.Visible;
            PasswordPanel.Visibility = password ? Visibility.Visible : Visibility.Collapsed;
            ModeButton.Content = Loc.T(password ? "Lock.UsePin" : "Lock.UsePassword");
            ErrorBox.Visibility = Visibility.Collapsed;
            // Focus waits for Input priority so the password panel, which was just made visible,
            // is laid out before it takes focus.
            if (password) Dispatcher.BeginInvoke(new Action(() => PasswordBox.Focus()), System.Windows.Threading.DispatcherPriority.Input);
            else Focus();
        }

        private void OnToggleMode(object sender, RoutedEventArgs e)
        {
            SetMode(!_passwordMode);
        }

        private void Refresh()
        {
            Dots.Text = new string('●', _pin.Length);
        }

        private void Append(char digit)
        {
            if (_pin.Length >= MaxPin) return;
            _pin += digit;
            ErrorBox.Visibility = Visibility.Collapsed;
            Refresh();
        }

        // ------------------------------------------------------------------
        // PIN mode

        private void OnDigit(object sender, RoutedEventArgs e)
        {
            // The button's Content must be a string. Its first character is the digit.
            Append(((string)((System.Windows.Controls.Button)sender).Content)[0]);
        }

        private void OnBackspace(object sender, RoutedEventArgs e)
        {
            if (_pin.Length > 0) _pin = _pin.Substring(0, _pin.Length - 1);
            Refresh();
        }

        private void OnSubmitPin(object sender, RoutedEventArgs e)
        {
            // A PIN that fails the format check counts as wrong and is never sent for
            // authentication.
            var user = UserService.IsValidPin(_pin) ? AppHost.Services.Users.AuthenticatePin(_pin) : null;
            _pin = "";
            Refresh();
            if (user == null) { ShowError(Loc.T("Lock.WrongPin")); return; }
            _onUnlock(user);
        }

        // ------------------------------------------------------------------
        // Password mode

        private void OnSubmitPassword(object sender, RoutedEventArgs e)
        {
            var user = AppHost.Services.Users.Authenticate(UsernameBox.Text, PasswordBox.Password);
            // Only the password is cleared. The username stays for the next try.
            PasswordBox.Clear();
            if (user == null) { ShowError(Loc.T("Login.Invalid")); return; }
            _onUnlock(user);
        }

        private void OnSignOut(object sender, RoutedEventArgs e)
        {
            _onSignOut();
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorBox.Visibility = Visibility.Visible;
        }

        // ------------------------------------------------------------------
        // Keyboard

        private void OnText(object sender, TextCompositionEventArgs e)
        {
            if (_passwordMode) return;
            var text = e.Text;
            // Keeps only digits. For example, typing "12a3" appends 1, 2 and 3. The event is
            // handled anyway, so letters never reach other controls.
            for (int i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                if (ch >= '0' && ch <= '9') Append(ch);
            }
            e.Handled = true;
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // In password mode only Return is taken. Other keys go on to the username and password
            // boxes.
            if (_passwordMode)
            {
                if (e.Key == Key.Return) { OnSubmitPassword(this, null); e.Handled = true; }
                return;
            }
            if (e.Key == Key.Back) OnBackspace(this, null);
            else if (e.Key == Key.Return) OnSubmitPin(this, null);
            else if (e.Key == Key.Escape) { _pin = ""; Refresh(); }
            else return;
            // Only Backspace, Return and Escape are marked handled. Any other key returned
            // earlier.
            e.Handled = true;
        }
    }
}
