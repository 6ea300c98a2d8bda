/*
 * Asks whether to cancel, sign out or quit, and returns Cancel whenever the dialog is not
 * accepted.
 */
using System.Windows;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    public partial class ExitDialog
    {
        public enum Choice { Cancel, SignOut, Quit }
        public Choice Result { get; private set; }

        public ExitDialog()
        {
            InitializeComponent();
            // Puts focus on sign-out once the dialog loads, so it is the default choice.
            Loaded += (s, e) => SignOutButton.Focus();
        }

        public static Choice Ask() { var d = new ExitDialog(); return d.ShowModal() ? d.Result : Choice.Cancel; }
        private void OnSignOut(object sender, RoutedEventArgs e) { Result = Choice.SignOut; Accept(); }
        private void OnQuit(object sender, RoutedEventArgs e) { Result = Choice.Quit; Accept(); }
    }
}
