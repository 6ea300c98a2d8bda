/*
 * Lists operator accounts and lets the user add, edit or delete them through dialogs or a
 * confirmed delete. After any action that reports success, it reloads the whole list from the
 * users service.
 */
using System.Windows;
using System.Windows.Controls;
using MireBex.Core.Models;
using MireBex.Core.Services;
using MireBex.Infrastructure;

namespace MireBex.Views.Settings
{
    /// <summary>
    /// Operator account settings.
    /// </summary>
    public partial class UsersSection : UserControl
    {
        public UsersSection()
        {
            InitializeComponent();
            Load();
        }

        private void Load() => List.ItemsSource = AppHost.Services.Users.GetAll();

        /// <summary>
        /// Each row button's DataContext is the User it stands for, so the cast fails for any other
        /// context.
        /// </summary>
        private static User Of(object sender) => (User)((FrameworkElement)sender).DataContext;

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            // A new User is passed to the dialog, and the list reloads only when the dialog
            // returns true.
            if (new Dialogs.UserDialog(new User()).ShowModal())
            {
                Load();
            }
        }

        private void OnEdit(object sender, RoutedEventArgs e)
        {
            if (new Dialogs.UserDialog(Of(sender)).ShowModal())
            {
                Load();
            }
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            var user = Of(sender);
            // The admin check comes before the self check, so an admin trying to delete itself
            // sees the admin message.
            if (user.Role == UserRole.Admin)
            {
                Prompt.Error(Loc.T("Error.AdminCannotDelete"));
                return;
            }
            // Do not allow deleting the currently logged in operator.
            if (user.Id == AppHost.CurrentUser.Id)
            {
                Prompt.Error(Loc.T("Users.CannotDeleteSelf"));
                return;
            }
            // The confirmation text names the user, and declining leaves everything unchanged.
            if (!Prompt.Confirm(Loc.F("Users.DeleteConfirm", user.Name), Loc.T("Common.Delete"), true))
            {
                return;
            }
            // The delete runs inside Prompt.Try, and the list reloads only when it reports
            // success.
            if (Prompt.Try(() => AppHost.Services.Users.Delete(user.Id)))
            {
                Load();
            }
        }
    }
}
