using System;
using MireBex.Core.Services;
using MireBex.Views.Dialogs;

namespace MireBex.Infrastructure
{
    /// <summary>Modal messages and confirmations, shown with <see cref="MessageDialog"/>.</summary>
    public static class Prompt
    {
        private const string AppName = "ElmeRen";

        public static void Error(string message, string title = null)
        {
            new MessageDialog(title ?? AppName, message, MessageDialog.Kind.Danger, Loc.T("Common.OK"), null).ShowModal();
        }

        /// <summary>Business-rule failures are expected; anything else is logged too.</summary>
        public static void Error(Exception ex)
        {
            if (!(ex is BusinessException)) Log.Error("Error shown", ex);
            Error(Loc.Error(ex));
        }

        public static void Info(string message, string title = null)
        {
            new MessageDialog(title ?? AppName, message, MessageDialog.Kind.Info, Loc.T("Common.OK"), null).ShowModal();
        }

        /// <summary>True when the user confirms. A destructive confirm uses the danger tone.</summary>
        public static bool Confirm(string message, string title = null, bool destructive = false, string okText = null)
        {
            return new MessageDialog(title ?? AppName, message,
                destructive ? MessageDialog.Kind.Danger : MessageDialog.Kind.Question,
                okText ?? Loc.T("Common.OK"), Loc.T("Common.Cancel")).ShowModal();
        }

        /// <summary>Runs the action and shows what went wrong; returns whether it succeeded.</summary>
        public static bool Try(Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (BusinessException ex)
            {
                Error(Loc.Error(ex));
            }
            catch (Exception ex)
            {
                Log.Error("Action failed", ex);
                Error(Loc.Error(ex));
            }
            return false;
        }
    }
}
