using System;
using MireBex.Core.Models;
using MireBex.Views.Dialogs;

namespace MireBex.Infrastructure
{
    /// <summary>This till: its id and name, and its cash-drawer shift.</summary>
    public static class Register
    {
        public static string TerminalId => AppHost.Device.Current.TerminalId;

        /// <summary>The name set in the general settings; a blank one reads as the computer's name.</summary>
        public static string TerminalName => string.IsNullOrWhiteSpace(AppHost.Device.Current.TerminalName)
            ? Environment.MachineName : AppHost.Device.Current.TerminalName;

        public static bool TrackCashDrawer => AppHost.Store.TrackCashDrawer;

        /// <summary>The open shift of this till, or null (always null when the drawer is not tracked).</summary>
        public static Shift CurrentShift => TrackCashDrawer ? AppHost.Services.Shifts.Current(TerminalId) : null;

        public static string CurrentShiftId => CurrentShift?.Id;

        public static bool CanChangePrice => AppHost.Store.CashierCanChangePrice || AppHost.IsAtLeast(UserRole.Manager);

        /// <summary>True when no shift is needed or one is open; otherwise asks to open one (false when cancelled).</summary>
        public static bool EnsureShift()
        {
            if (!TrackCashDrawer || CurrentShift != null) return true;
            OpenShift();
            return CurrentShift != null;
        }

        /// <summary>Asks for the opening float (the last one offered) and opens the shift.</summary>
        public static void OpenShift()
        {
            var opening = NumberPadDialog.Ask(Loc.T("Shift.OpeningFloat"), AppHost.Services.Shifts.LastFloat(TerminalId), 2);
            if (opening == null) return;
            if (Prompt.Try(() => AppHost.Services.Shifts.Open(TerminalId, TerminalName, opening.Value, AppHost.CurrentUser)))
                Log.Info("Shift opened by " + AppHost.CurrentUser?.Username + ", float " + opening.Value);
        }
    }
}
