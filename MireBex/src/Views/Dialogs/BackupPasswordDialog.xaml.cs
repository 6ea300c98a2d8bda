/*
 * Shows a password prompt in one of two modes, chosen by which constructor is used. The
 * parameterless one asks for a new password typed twice. The other asks once for a backup file's
 * password and checks it with the supplied callback. OnOk validates according to the mode and sets
 * Password only when validation passes, just before Accept.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using MireBex.CustomControl;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    public partial class BackupPasswordDialog : DialogWindow
    {
        private readonly bool _confirm;
        private readonly Func<string, bool> _check;

        /// <summary>Создание пароля (двойной ввод).</summary>
        public BackupPasswordDialog()
        {
            InitializeComponent();
            // In the other constructor _confirm keeps its default false, so this flag alone picks
            // the validation branch in OnOk.
            _confirm = true;
            HintText.Text = Loc.T("Data.PasswordSetHint");
        }

        /// <summary>Пароль к загружаемому файлу бэкапа (однократно).</summary>
        public BackupPasswordDialog(string fileName, Func<string, bool> check)
        {
            InitializeComponent();
            _check = check;
            ConfirmPanel.Visibility = Visibility.Collapsed;
            HintText.Text = Loc.F("Data.PasswordAsk", fileName);
        }

        public string Password { get; private set; }

        private void OnOk(object sender, RoutedEventArgs e)
        {
            var p = PasswordBox.Password;
            if (_confirm)
            {
                // A new password needs at least 4 characters, so "abc" is rejected and focus goes
                // back to the first box.
                if (p.Length < 4) { Prompt.Error(Loc.T("Error.PasswordTooShort"), null); PasswordBox.Focus(); return; }
                if (p != Password2Box.Password) { Prompt.Error(Loc.T("Error.PasswordMismatch"), null); Password2Box.Focus(); return; }
            }
            else if (p.Length == 0 || !_check(p))
            {
                // An empty entry is rejected without calling _check. A wrong entry is selected, so
                // retyping replaces it.
                Prompt.Error(Loc.T("Error.BackupPasswordWrong"), null);
                PasswordBox.SelectAll();
                PasswordBox.Focus();
                return;
            }
            Password = p;
            Accept();
        }
    }
}
