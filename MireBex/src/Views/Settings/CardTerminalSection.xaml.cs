/*
 * Hosts an editor for the "cardTerminal" peripheral role, seeded from the store's current role,
 * and shows any profile errors. Both the Save button and the editor's test request go through
 * PeripheralPages.Save.
 */
using System.Windows;
using System.Windows.Controls;
using MireBex.Devices;
using MireBex.Infrastructure;

namespace MireBex.Views.Settings
{
    /// <summary>Settings -> Card Terminal: peripheral editor + test.</summary>
    public partial class CardTerminalSection : UserControl
    {
        private readonly PeripheralEditor _editor;

        public CardTerminalSection()
        {
            InitializeComponent();

            _editor = new PeripheralEditor("cardTerminal", DeviceManager.Store.Current.Role("cardTerminal"));
            // The test runs only when Save returns true, so a failed save never triggers it.
            _editor.TestRequested += (s, e) => { if (PeripheralPages.Save(new[] { _editor })) PeripheralPages.Test("cardTerminal"); };
            EditorHost.Content = _editor;

            string err = PeripheralPages.ProfileErrors();
            ProfileErrors.Text       = err ?? "";
            // Only null hides the block; an empty error string still shows it.
            ProfileErrors.Visibility = err != null ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            if (PeripheralPages.Save(new[] { _editor }))
                Toast.Success(Loc.T("Common.SavedOk"));
        }
    }
}
