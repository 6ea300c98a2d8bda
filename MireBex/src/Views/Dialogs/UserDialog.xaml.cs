/*
 * Edits a user account on a working copy, so the User passed in is never changed by this dialog. A
 * user with no password hash counts as new, which makes a password mandatory and changes the title
 * and the password label. Each role radio button carries a role name in its Tag; choosing Admin
 * forces the Active box on and locks it. A stored PIN can be kept, replaced or cleared. On save,
 * the passwords and the PIN are checked, the user is saved, and then the PIN is set or cleared in
 * a separate call; the dialog closes only if every step succeeds.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MireBex.Core.Models;
using MireBex.Core.Services;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    public partial class UserDialog
    {
        private readonly User _edit;
        private readonly bool _isNew;
        /// <summary>
        /// Set by the clear button; it hides the stored PIN in the hint and makes save clear it
        /// when no new PIN is typed.
        /// </summary>
        private bool _clearPin;

        public UserDialog(User user)
        {
            InitializeComponent();
            // An empty PasswordHash marks the account as new.
            _isNew = string.IsNullOrEmpty(user.PasswordHash);
            // Field-by-field copy; every edit and the Save call work on this object.
            _edit = new User
            {
                Id = user.Id,
                Username = user.Username,
                DisplayName = user.DisplayName,
                Role = user.Role,
                Active = user.Active,
                PasswordHash = user.PasswordHash,
                PinHash = user.PinHash,
                CreatedAt = user.CreatedAt,
                LastLoginAt = user.LastLoginAt
            };
            Title = Loc.T(_isNew ? "Users.Add" : "Users.Edit");
            UsernameBox.Text = _edit.Username;
            DisplayNameBox.Text = _edit.DisplayName;
            var radios = RolePanel.Children.OfType<RadioButton>().ToList();
            var target = radios.FirstOrDefault(r => (string)r.Tag == _edit.Role.ToString());
            // If the stored role matches no radio Tag, the first radio is checked and a warning is
            // shown once the window has loaded.
            if (target == null)
            {
                target = radios.First();
                Loaded += delegate { Toast.Warning(Loc.T("Users.RoleInvalid")); };
            }
            target.IsChecked = true;
            ActiveBox.IsChecked = _edit.Active;
            UpdateActive();
            PasswordLabel.Text = Loc.T(_isNew ? "Login.Password" : "Users.NewPassword");
            UpdatePinHint();
        }

        private bool AdminSelected
        {
            // True only when the radio whose Tag is "Admin" is checked.
            get { return RolePanel.Children.OfType<RadioButton>().Any(r => (string)r.Tag == "Admin" && r.IsChecked == true); }
        }

        private void OnRoleChanged(object sender, RoutedEventArgs e) { UpdateActive(); }

        private void UpdateActive()
        {
            // Returns early if the controls are not yet assigned, for example when a role event
            // fires during construction.
            if (ActiveBox == null || AdminHint == null) { return; }
            // An admin account is always kept active.
            var admin = AdminSelected;
            if (admin) { ActiveBox.IsChecked = true; }
            ActiveBox.IsEnabled = !admin;
            AdminHint.Visibility = admin ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdatePinHint()
        {
            // A stored PIN counts only while it is not marked for clearing.
            var hasPin = !string.IsNullOrEmpty(_edit.PinHash) && !_clearPin;
            ClearPinButton.Visibility = hasPin ? Visibility.Visible : Visibility.Collapsed;
            PinHint.Text = Loc.T(hasPin ? "Users.PinKeep" : "Users.PinHint");
        }

        private void OnClearPin(object sender, RoutedEventArgs e)
        {
            _clearPin = true;
            // Emptying the box means save sees no new PIN and sends the clear instead.
            PinBox.Clear();
            UpdatePinHint();
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            var password = PasswordBox.Password;
            // The two boxes must match even when both are empty.
            if (password != Password2Box.Password)
            {
                Prompt.Error(Loc.T("Error.PasswordMismatch"));
                return;
            }
            // New users need at least 4 characters; for an existing user an empty password passes,
            // but "abc" is refused.
            if ((_isNew || password.Length > 0) && password.Length < 4)
            {
                Prompt.Error(Loc.T("Error.PasswordTooShort"));
                return;
            }
            _edit.Username = UsernameBox.Text;
            // A blank display name is stored as null, otherwise it is trimmed; the username is
            // taken untrimmed.
            _edit.DisplayName = string.IsNullOrWhiteSpace(DisplayNameBox.Text) ? null : DisplayNameBox.Text.Trim();
            _edit.Role = (UserRole)Enum.Parse(typeof(UserRole),
                (string)RolePanel.Children.OfType<RadioButton>().First(r => r.IsChecked == true).Tag);
            _edit.Active = ActiveBox.IsChecked == true;

            var pin = PinBox.Password;
            // The PIN is checked before any service call, so an invalid PIN saves nothing.
            if (pin.Length > 0 && !UserService.IsValidPin(pin))
            {
                Prompt.Error(Loc.T("Error.InvalidPin"));
                PinBox.Focus();
                return;
            }
            // The PIN calls run after Save and use _edit.Id; if one of them fails, the user is
            // already saved but the dialog stays open.
            if (!Prompt.Try(delegate { AppHost.Services.Users.Save(_edit, password); })) { return; }
            if (pin.Length > 0 && !Prompt.Try(delegate { AppHost.Services.Users.SetPin(_edit.Id, pin); })) { return; }
            // The clear is sent only when no new PIN was typed, so a typed PIN takes precedence
            // over the clear request.
            if (pin.Length == 0 && _clearPin && !Prompt.Try(delegate { AppHost.Services.Users.SetPin(_edit.Id, null); })) { return; }
            // The log records only the username and the PIN action, never the password or the PIN.
            Log.Info("User " + _edit.Username + " saved" + (pin.Length > 0 ? " (PIN set)" : (_clearPin ? " (PIN cleared)" : "")));
            Accept();
        }
    }
}
