using System.Linq;
using System.Windows;

namespace MireBex.CustomControl
{
    /// <summary>Base of the modal dialogs: themed, owned by the window the user is working in.</summary>
    public class DialogWindow : Window
    {
        public DialogWindow()
        {
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(BackgroundProperty, "Brush.Background");
            SetResourceReference(ForegroundProperty, "Brush.Text");
        }

        /// <summary>Shows the dialog modally and returns true when it was accepted. The owner is the
        /// active window, else the visible main window, else none (the start-up licence gate).</summary>
        public bool ShowModal()
        {
            var app = Application.Current;
            var owner = app?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != this);
            if (owner == null && app?.MainWindow != null && app.MainWindow != this && app.MainWindow.IsVisible)
                owner = app.MainWindow;
            if (owner != null) Owner = owner;
            else if (WindowStartupLocation == WindowStartupLocation.CenterOwner)
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return ShowDialog() == true;
        }

        /// <summary>Closes the dialog as accepted.</summary>
        protected void Accept() => DialogResult = true;
    }
}
