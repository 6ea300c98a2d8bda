/*
 * Edits which device profile serves one peripheral role and the settings of that profile's driver,
 * and saves and tests those choices for the whole Devices page. The constructor copies the saved
 * role configuration into a working copy. Build fills the radio-button selector, and Show swaps in
 * one cached SettingsForm per profile. KeepEdits copies the values typed into those forms back
 * into the working copy, and Read checks the selected form and returns a clone.
 * PeripheralPages.Save collects every editor's Read result into a copy of the stored
 * configuration, saves it, then applies it. Lookups and pairing create short-lived devices from
 * the values on screen, which may not be saved yet.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using MireBex.Core;
using MireBex.Core.Devices;
using MireBex.Core.Payments;
using MireBex.Core.Printing;
using MireBex.Devices;
using MireBex.Infrastructure;

namespace MireBex.Views.Settings
{
    /// <summary>
    /// One peripheral role on the Devices settings page: status, profile selector, action buttons
    /// and the fields of the selected driver.
    /// </summary>
    public partial class PeripheralEditor : System.Windows.Controls.UserControl
    {
        /// <summary>The selector value meaning "no device".</summary>
        private const string None = "";

        /// <summary>
        /// Working copy keyed by profile id, holding the values of every profile edited in this
        /// control, not only the selected one.
        /// </summary>
        private readonly RoleConfig _edit;
        /// <summary>
        /// One form per profile id, matched case-insensitively; Build clears it only after
        /// KeepEdits has moved the typed values into _edit.
        /// </summary>
        private readonly Dictionary<string, SettingsForm> _forms = new Dictionary<string, SettingsForm>(StringComparer.OrdinalIgnoreCase);

        public PeripheralEditor(string role, RoleConfig saved)
        {
            InitializeComponent();
            Role = role;
            // A working copy - values of a driver you switch away from must survive until Save.
            _edit = Json.Deserialize<RoleConfig>(Json.Serialize(saved ?? new RoleConfig())) ?? new RoleConfig();
            // KeepEdits and Read index into Settings, so it must never be null.
            if (_edit.Settings == null) _edit.Settings = new Dictionary<string, Dictionary<string, string>>();

            TitleText.Text = Loc.T("Devices.Role." + role + ".Title");
            HintText.Text = Loc.T("Devices.Role." + role + ".Hint");
            TestButton.Content = Loc.T("Devices.Role." + role + ".Test");
            Build();

            // The Loaded handler first removes the handler and then adds it, so the constructor's
            // subscription plus repeated loads leave exactly one subscription; it also refreshes
            // status that changed while the control was unloaded.
            DeviceManager.Changed += OnDevicesChanged;
            Unloaded += (s, e) => DeviceManager.Changed -= OnDevicesChanged;
            Loaded += (s, e) => { DeviceManager.Changed -= OnDevicesChanged; DeviceManager.Changed += OnDevicesChanged; UpdateStatus(); };
        }

        public string Role { get; }

        #region Profile selector

        public void Build()
        {
            // Runs before _forms.Clear so values typed into the current forms survive the rebuild.
            KeepEdits();
            _ready = false;
            _forms.Clear();
            // The option checked on screen wins over the saved profile; on the first Build the
            // panel is empty, so the saved profile is used.
            string selectedId = SelectedId ?? _edit.Profile ?? None;

            ProfilePanel.Children.Clear();
            ProfilePanel.Children.Add(Option(None, Loc.T("Devices.NotUsed"), null, enabled: true));
            // Profiles are sorted by display name, ignoring case; drivers the factory cannot
            // create are still listed but disabled, with a note naming the driver.
            foreach (DeviceProfile profile in DeviceManager.Catalog.ForRole(Role).OrderBy(p => DeviceManager.DisplayName(p), StringComparer.CurrentCultureIgnoreCase))
            {
                var creatable = DeviceManager.Factory.Supports(profile);
                var note = creatable ? SettingFields.Text(profile.Description, Loc.CurrentCode) : Loc.F("Devices.UnsupportedDriver", profile.Driver);
                ProfilePanel.Children.Add(Option(profile.Id, DeviceManager.DisplayName(profile), note, creatable));
            }
            // The saved profile is gone (deleted or its json broke) - keep the selector honest.
            if (selectedId != None && DeviceManager.Catalog.Get(selectedId) == null)
            {
                ProfilePanel.Children.Add(Option(selectedId, selectedId, Loc.T("Devices.ProfileMissing"), false));
            }
            _ready = true;

            // If the wanted option is disabled or absent, this falls back to the first option,
            // which is always the enabled "not used" entry; for example, a saved id whose json
            // broke ends up as "not used".
            RadioButton chosen = ProfilePanel.Children.OfType<RadioButton>()
                .FirstOrDefault(r => string.Equals((string)r.Tag, selectedId, StringComparison.OrdinalIgnoreCase) && r.IsEnabled)
                ?? ProfilePanel.Children.OfType<RadioButton>().First();
            chosen.IsChecked = true;
            Show((string)chosen.Tag);
        }

        private RadioButton Option(string id, string name, string note, bool enabled)
        {
            var content = new StackPanel();
            content.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.Medium });
            if (!string.IsNullOrEmpty(note))
                content.Children.Add(new TextBlock { Text = note, Style = (Style)FindResource("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });

            var option = new RadioButton
            {
                Style = (Style)FindResource("ProfileOption"),
                GroupName = "profile-" + Role,
                Tag = id,
                Content = content,
                IsEnabled = enabled,
            };
            // Checked handlers ignore events while _ready is false; otherwise they show the
            // profile's fields and report a change.
            option.Checked += (s, e) => { if (_ready) { Show(id); Changed?.Invoke(this, EventArgs.Empty); } };
            return option;
        }

        private bool _ready;

        #endregion

        #region Selection

        /// <summary>
        /// Null when no option is checked.
        /// </summary>
        private string SelectedId => ProfilePanel.Children.OfType<RadioButton>().FirstOrDefault(r => r.IsChecked == true)?.Tag as string;

        /// <summary>The chosen profile, or null when the role is unused.</summary>
        public DeviceProfile SelectedProfile
        {
            get
            {
                DeviceProfile profile = DeviceManager.Catalog.Get(SelectedId);
                // Unsupported profiles count as no profile, so Read stores Profile as null for
                // them.
                return profile != null && DeviceManager.Factory.Supports(profile) ? profile : null;
            }
        }

        private void Show(string id)
        {
            DeviceProfile profile = DeviceManager.Catalog.Get(id);
            bool usable = profile != null && DeviceManager.Factory.Supports(profile);
            SettingsForm form = usable ? FormOf(profile) : null;

            FieldsHost.Content = form?.View;
            // The fields panel is hidden for drivers that define no fields.
            FieldsPanel.Visibility = usable && DeviceFields.For(profile).Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            TestButton.IsEnabled = usable;
            UpdateStatus();
        }

        private SettingsForm FormOf(DeviceProfile profile)
        {
            // A cached form is returned, so switching away and back keeps what was typed.
            if (_forms.TryGetValue(profile.Id, out SettingsForm form)) return form;
            List<SettingField> fields = DeviceFields.For(profile);
            // Field definitions are combined with the values this working copy already holds for
            // the profile.
            var values = SettingFields.Merge(fields, _edit.ValuesOf(profile.Id));
            form = new SettingsForm(fields, values)
            {
                Protect = DeviceSecrets.Protect,
                Lookup = (lookup, current) => LookupAsync(profile, lookup, current),
                Pair = (current, show, cancel) => PairAsync(profile, current, show, cancel),
                IsLocalLookup = IsLocalLookup,
            };
            form.Changed += (s, e) => Changed?.Invoke(this, EventArgs.Empty);
            _forms[profile.Id] = form;
            return form;
        }

        /// <summary>Remembers what was typed for the profiles found on screen.</summary>
        private void KeepEdits()
        {
            // Copies every cached form, so edits to profiles that are not selected are also kept.
            foreach (KeyValuePair<string, SettingsForm> pair in _forms)
                _edit.Settings[pair.Key] = pair.Value.CurrentValues();
        }

        /// <summary>The configuration as typed - null + message when a value is broken.</summary>
        public RoleConfig Read(out string error)
        {
            error = null;
            KeepEdits();
            DeviceProfile profile = SelectedProfile;
            _edit.Profile = profile?.Id;
            if (profile != null)
            {
                // Only the selected profile's form is checked; values of other profiles are kept
                // as typed.
                var values = FormOf(profile).Read(out error);
                if (values == null)
                {
                    // The role title is prefixed so Save's single error message names the role, as
                    // in "Title: message".
                    error = TitleText.Text + ": " + error;
                    return null;
                }
                _edit.Settings[profile.Id] = values;
            }
            // A clone - the caller may keep editing.
            return Json.Deserialize<RoleConfig>(Json.Serialize(_edit));
        }

        /// <summary>What the test button talks to - may not be saved yet.</summary>
        public DeviceSetup CurrentSetup()
        {
            DeviceProfile profile = SelectedProfile;
            // Uses the current values without checking them, unlike Read.
            return profile == null ? null : DeviceManager.SetupFor(Role, profile, FormOf(profile).CurrentValues());
        }

        #endregion

        #region Lookups and pairing

        /// <summary>
        /// These lookup names are answered in LookupAsync without creating a device.
        /// </summary>
        private static bool IsLocalLookup(string lookup)
            => lookup == "serialPorts" || lookup == "printers" || lookup == "paymentMethods";

        private async Task<IList<KeyValuePair<string, string>>> LookupAsync(DeviceProfile profile, string lookup, Dictionary<string, string> values)
        {
            switch (lookup)
            {
                case "serialPorts":
                    // Duplicates are removed and names are sorted by length first, so COM2 comes
                    // before COM10.
                    return SerialPort.GetPortNames().Distinct().OrderBy(p => p.Length).ThenBy(p => p).Select(p => new KeyValuePair<string, string>(p, p)).ToList();

                case "printers":
                    return RawPrinter.InstalledPrinters().Select(p => new KeyValuePair<string, string>(p, p)).ToList();

                case "paymentMethods":
                    // The cash method is left out of the list.
                    return AppHost.Store.PaymentMethods.Where(m => m != "cash").Select(m => new KeyValuePair<string, string>(m, Loc.PaymentName(m))).ToList();
            }
            // Any other lookup is sent to a temporary device built from the unsaved values and
            // disposed after the query; drivers without setup actions throw.
            using (IDevice device = DeviceManager.Factory.Create(DeviceManager.SetupFor(Role, profile, values)))
            {
                if (!(device is IDeviceSetupActions actions)) throw new InvalidOperationException("Not supported by driver " + profile.Driver);
                IReadOnlyList<DeviceOption> options = await actions.LookupAsync(lookup, CancellationToken.None);
                // The value doubles as the label when the driver gives none.
                return options.Select(o => new KeyValuePair<string, string>(o.Value, o.Label ?? o.Value)).ToList();
            }
        }

        private async Task<string> PairAsync(DeviceProfile profile, Dictionary<string, string> values, Action<string, string> show, CancellationToken cancel)
        {
            using (IDevice device = DeviceManager.Factory.Create(DeviceManager.SetupFor(Role, profile, values)))
            {
                if (!(device is IDeviceSetupActions actions)) throw new InvalidOperationException("Not supported by driver " + profile.Driver);
                // The device is announced under a prefix plus this terminal's name, and the code
                // it returns is passed to show.
                DevicePairing pairing = await actions.StartPairingAsync("ELLETOR " + Register.TerminalName, cancel);
                show(pairing.Code, Loc.T("Field.PairWaiting"));

                // Polls every 3 seconds for at most 330 seconds; expiry by the device or by the
                // deadline shows a message and returns null.
                DateTime deadline = DateTime.UtcNow.AddSeconds(330);
                while (!pairing.Paired)
                {
                    if (pairing.Expired || DateTime.UtcNow > deadline)
                    {
                        show(null, Loc.T("Field.PairExpired"));
                        return null;
                    }
                    await Task.Delay(TimeSpan.FromSeconds(3), cancel);
                    // A null result keeps the last known pairing; errors in the check are ignored,
                    // but cancellation propagates, as it also does from Task.Delay.
                    try { pairing = (await actions.CheckPairingAsync(pairing.Id, cancel)) ?? pairing; }
                    catch (Exception ex) when (!(ex is OperationCanceledException)) { /* keep waiting */ }
                }
                Log.Info("Device paired (" + profile.Id + ")");
                // The paired value is returned to the form.
                return pairing.Value;
            }
        }

        #endregion

        #region Status, actions, events

        public event EventHandler TestRequested;
        public event EventHandler Changed;

        private void OnDevicesChanged(object sender, EventArgs e) => UpdateStatus();

        private void UpdateStatus()
        {
            IDevice device = DeviceManager.Get(Role);
            StatusText.Text = DeviceManager.StatusLine(device);
            // Muted when the role has no device, success when Online, danger on Error, warning for
            // every other status.
            string brush = device == null ? "Brush.TextMuted" : device.Status == DeviceStatus.Online ? "Brush.Success" : device.Status == DeviceStatus.Error ? "Brush.Danger" : "Brush.Warning";
            // A resource reference, so the dot follows later changes to the brush resources.
            StatusDot.SetResourceReference(Ellipse.FillProperty, brush);
        }

        /// <summary>
        /// Only raises TestRequested; the host decides what a test does.
        /// </summary>
        private void OnTest(object sender, RoutedEventArgs e) => TestRequested?.Invoke(this, EventArgs.Empty);

        #endregion
    }

    /// <summary>Saving and testing the peripheral pages of the Devices settings page.</summary>
    public static class PeripheralPages
    {
        public static bool Save(System.Collections.Generic.IEnumerable<PeripheralEditor> editors)
        {
            // Works on a clone, so stopping at an editor's error leaves the stored configuration
            // untouched.
            PeripheralConfig config = DeviceManager.Store.Current.Clone();
            foreach (PeripheralEditor editor in editors)
            {
                RoleConfig value = editor.Read(out string error);
                if (value == null)
                {
                    Prompt.Error(error);
                    return false;
                }
                config.Roles[editor.Role] = value;
            }
            // Nothing is logged or applied unless Prompt.Try reports that the save succeeded.
            if (!Prompt.Try(() => DeviceManager.Store.Save(config))) return false;
            Log.Info("Peripherals: " + string.Join(", ", editors.Select(e => e.Role + "=" + (config.Roles[e.Role].Profile ?? "none"))));
            // The new configuration takes effect only after it has been stored.
            DeviceManager.Apply();
            return true;
        }

        /// <summary>Tests the selected profile - possibly not saved yet.</summary>
        public static async void Test(string role)
        {
            // Acts on the device DeviceManager currently holds for the role.
            IDevice device = DeviceManager.Get(role);
            string title = Loc.T("Devices.Role." + role + ".Title");
            switch (role)
            {
                case "receiptPrinter":
                    ReceiptService.TestPrint();
                    break;

                case "cashDrawer":
                    ReceiptService.OpenDrawer(false);
                    break;

                case "scale":
                    WeightReading reading = DeviceManager.Scale?.Last;
                    // With no reading yet, the device status is shown instead; a reading of 0.5 is
                    // shown as 0.500.
                    if (reading == null) Prompt.Info(DeviceManager.StatusLine(device), title);
                    else Toast.Success(Loc.F("Devices.ScaleReading",
                        reading.Value.ToString("0.000"), reading.Unit, Loc.T(reading.Stable ? "Scale.Stable" : "Scale.Unstable")));
                    break;

                case "cardTerminal":
                    var terminal = DeviceManager.CardTerminal;
                    // With no terminal, the status line is shown instead of a test.
                    if (terminal == null) { Prompt.Info(DeviceManager.StatusLine(device), title); break; }
                    try
                    {
                        var id = await terminal.TestAsync(AppHost.Store.CurrencyCode, CancellationToken.None);
                        Prompt.Info(Loc.F("CardTerminal.TestOk", id), title);
                    }
                    catch (Exception ex)
                    {
                        // Messages of CardTerminalException are shown as they are; other errors
                        // show the innermost exception's message.
                        Prompt.Error(Loc.F("CardTerminal.TestFailed", ex is CardTerminalException ? ex.Message : ex.GetBaseException().Message), title);
                    }
                    break;

                default:
                    // Roles not listed above get a sample display unless they have no device or
                    // the device is in Error.
                    if (device == null || device.Status == DeviceStatus.Error) Prompt.Info(DeviceManager.StatusLine(device), title);
                    else ShowTestDisplay();
                    break;
            }
        }

        /// <summary>
        /// Shows a small sale on the customer display so the columns can be checked at the desk -
        /// the previous state is restored after a few seconds.
        /// </summary>
        private static void ShowTestDisplay()
        {
            CustomerDisplayState previous = CustomerDisplayHub.Current;
            var sample = new CustomerDisplayState
            {
                Mode = DisplayMode.Sale,
                LastItemName = Loc.T("Printer.SampleItem2"),
                LastItemQuantity = 1m,
                LastItemAmount = 3.50m,
                ItemCount = 3,
                Subtotal = 7.48m,
                Total = 7.48m,
                Lines = new List<DisplayLine> { new DisplayLine { Name = Loc.T("Printer.SampleItem1"), Quantity = 2, UnitPrice = 1.99m, Amount = 3.98m }, new DisplayLine { Name = Loc.T("Printer.SampleItem2"), Quantity = 1, UnitPrice = 3.50m, Amount = 3.50m } },
            };
            // The sample lists two lines totalling 7.48 (2 × 1.99 = 3.98 plus 3.50).
            CustomerDisplayHub.Publish(sample);

            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            // The timer fires once, and the previous state is restored only if the sample is still
            // showing, so a newer state published within the 5 seconds is kept.
            timer.Tick += (s, e) => { timer.Stop(); if (ReferenceEquals(CustomerDisplayHub.Current, sample)) CustomerDisplayHub.Publish(previous); };
            timer.Start();
        }

        /// <summary>A heading for the settings page that lists the bad profile jsons, or null.</summary>
        public static string ProfileErrors()
        {
            var errors = DeviceManager.Catalog.Errors;
            // Null when there are no errors; otherwise a heading followed by one error per line.
            return errors.Count == 0 ? null : Loc.T("Devices.ProfileErrors") + "\n" + string.Join("\n", errors);
        }
    }
}
