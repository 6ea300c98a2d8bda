/*
 * Device settings page: one PeripheralEditor per role in Roles, each seeded from the stored
 * configuration, is stacked in the Editors panel. Saving and testing both pass every editor to
 * PeripheralPages.Save, and a test runs only after that save succeeds. Rescan reloads the device
 * catalog, applies it, rebuilds each editor's lists in place, and refreshes the scan summary and
 * the profile-error text. The console handler suspends the device manager before opening its
 * dialog and rescans once the dialog closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using MireBex.Core;
using MireBex.Core.Devices;
using MireBex.Devices;
using MireBex.Infrastructure;
using MireBex.Views.Dialogs;

namespace MireBex.Views.Settings
{
    public partial class DevicesSection
    {
        /// <summary>
        /// The order here is the order of the editors on the page.
        /// </summary>
        static readonly string[] Roles = { "cashDrawer", "scale", "lineDisplay", "screen" };

        public DevicesSection()
        {
            InitializeComponent();

            foreach (var role in Roles)
            {
                var editor = new PeripheralEditor(role, DeviceManager.Store.Current.Role(role));
                // A test first saves all editors, so it uses what is on screen for every role.
                // Each handler captures its own iteration's role, because a foreach variable is
                // fresh per iteration.
                editor.TestRequested += (s, e) =>
                {
                    if (PeripheralPages.Save(Editors.Children.OfType<PeripheralEditor>())) PeripheralPages.Test(role);
                };
                Editors.Children.Add(editor);
            }

            UpdateScanInfo();
        }

        void UpdateScanInfo()
        {
            // The summary gives the number of catalog profiles plus the default and profile
            // folders.
            ScanText.Text = Loc.F("Devices.Scanned", DeviceManager.Catalog.All.Count(),
                DefaultFiles.Folder("devices"), DeviceManager.ProfileFolder);
            var errors = PeripheralPages.ProfileErrors();
            // Null errors clear the text and collapse the block.
            ProfileErrors.Text = errors ?? "";
            ProfileErrors.Visibility = errors == null ? Visibility.Collapsed : Visibility.Visible;
        }

        void OnSave(object sender, RoutedEventArgs e)
        {
            if (PeripheralPages.Save(Editors.Children.OfType<PeripheralEditor>()))
                Toast.Success(Loc.T("Common.SavedOk"));
        }

        void OnRescan(object sender, RoutedEventArgs e)
        {
            Rescan();
        }

        /// <summary>Re-reads profiles from disk and refreshes every editor's list.
        /// Editors are kept — not rebuilt — so a half-filled form survives.</summary>
        void Rescan()
        {
            DeviceManager.ReloadCatalog();
            DeviceManager.Apply();
            // Build refreshes each editor's lists against the reloaded catalog.
            foreach (var editor in Editors.Children.OfType<PeripheralEditor>()) editor.Build();
            UpdateScanInfo();
        }

        void OnOpenFolder(object sender, RoutedEventArgs e)
        {
            Prompt.Try(() =>
            {
                // Created first so Explorer has a folder to open; any failure is reported through
                // Prompt.Try.
                Directory.CreateDirectory(DeviceManager.ProfileFolder);
                System.Diagnostics.Process.Start("explorer.exe", "\"" + DeviceManager.ProfileFolder + "\"");
            });
        }

        void OnConsole(object sender, RoutedEventArgs e)
        {
            // Free the port for the console.
            DeviceManager.Suspend();
            new DeviceConsoleDialog().ShowModal();
            // Rescanning after the dialog closes reapplies the devices and picks up profile
            // changes made from the console.
            Rescan();
        }
    }
}
