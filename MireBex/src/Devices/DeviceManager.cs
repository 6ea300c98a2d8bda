/*
 * Keeps one running device per role in a static table and opens, reopens or closes devices so they
 * match the saved peripheral settings. Start wires the logs, caches the display labels, loads the
 * profile catalog, builds the factory, loads the templates and then calls Apply. Apply compares
 * the signature of each configured setup with the signature stored for the running device. It
 * stops devices that are disabled or changed, and creates devices that are missing. Status changes
 * from devices go through the UI dispatcher and reach the Changed subscribers on that thread.
 */
using MireBex.Core;
using MireBex.Core.Devices;
using System;
using System.Collections.Generic;
using System.Linq;
using MireBex.Core.Payments;

namespace MireBex.Devices {
    /// <summary>
    /// Owns the configured devices for the whole application.
    ///
    /// One instance of each role, shared by everything.
    /// </summary>
    public static class DeviceManager {
        /// <summary>
        /// Maps a role name to its running device and the setup signature the device was opened
        /// with. A role has no entry while it is disabled.
        /// </summary>
        static readonly Dictionary<string, Entry> Devices = new Dictionary<string, Entry>();
        static PeripheralStore _store;

        public static ProfileCatalog Catalog { get; private set; }
        public static DeviceFactory Factory { get; private set; }
        public static event EventHandler Changed;

        public static string ProfileFolder {
            get { return System.IO.Path.Combine(Infrastructure.AppHost.DataDirectory, "devices"); }
        }
        public static PeripheralStore Store {
            // Created on first use, then shared.
            get { return _store ?? (_store = new PeripheralStore(System.IO.Path.Combine(Infrastructure.AppHost.DataDirectory, "peripherals.json"))); }
        }

        /// <summary>Each device, or null when that role is disabled.</summary>
        public static Core.Devices.IReceiptPrinter ReceiptPrinter { get { return Get("receiptPrinter") as Core.Devices.IReceiptPrinter; } }
        /// <summary>
        /// These are looked up on each read. The 'as' cast gives null when the role is absent or
        /// its device lacks the interface, as a BrokenDevice does.
        /// </summary>
        public static IScale Scale { get { return Get("scale") as IScale; } }
        public static Core.Devices.ICashDrawer Drawer { get { return Get("cashDrawer") as Core.Devices.ICashDrawer; } }
        public static Core.Payments.ICardTerminal CardTerminal { get { return Get("cardTerminal") as Core.Payments.ICardTerminal; } }
        public static IEnumerable<Core.Devices.ICustomerDisplay> Displays { get { return All.OfType<Core.Devices.ICustomerDisplay>(); } }
        public static IEnumerable<Core.Devices.IDevice> All {
            // ToList returns a snapshot, so callers can enumerate it while Remove changes the
            // table.
            get { return Devices.Values.Select(e => e.Device).ToList(); }
        }

        public static Core.Devices.IDevice Get(string role) {
            Entry entry;
            return Devices.TryGetValue(role, out entry) ? entry.Device : null;
        }

        /// <summary>Reads the catalog and opens the configured devices.</summary>
        public static void Start() {
            // The core device code logs through these delegates, so they are set before any device
            // exists.
            Core.Devices.DeviceLog.Info = s => Infrastructure.Log.Info(s);
            Core.Devices.DeviceLog.Error = (s, ex) => Infrastructure.Log.Error(s, ex);

            RefreshLabels();
            ReloadCatalog();
            ReloadTemplates();
            // A failure while loading label templates is logged, and startup still goes on to open
            // the devices.
            try { ReloadLabelTemplates(); } catch (Exception ex) { Infrastructure.Log.Error("Label templates", ex); }
            Apply();
        }

        #region Templates

        public static string TemplateFolder {
            get { return System.IO.Path.Combine(Infrastructure.AppHost.DataDirectory, "templates"); }
        }

        /// <summary>
        /// The built-in catalog serves until ReloadTemplates replaces it with the catalog read from
        /// TemplateFolder.
        /// </summary>
        public static Core.Printing.ReceiptTemplateCatalog Templates { get; private set; } = Core.Printing.ReceiptTemplateCatalog.BuiltIn;

        public static void ReloadTemplates() {
            Templates = new Core.Printing.ReceiptTemplateCatalog(TemplateFolder, null);
            foreach (string error in Templates.Errors) Infrastructure.Log.Error("Receipt template: " + error, null);
        }

        public static string LabelTemplateFolder {
            get { return System.IO.Path.Combine(Infrastructure.AppHost.DataDirectory, "label-templates"); }
        }
        public static Core.Printing.LabelTemplateCatalog LabelTemplates { get; private set; } = Core.Printing.LabelTemplateCatalog.BuiltIn;
        public static void ReloadLabelTemplates() {
            LabelTemplates = new Core.Printing.LabelTemplateCatalog(LabelTemplateFolder);
            foreach (string error in LabelTemplates.Errors) Infrastructure.Log.Error("Label template: " + error, null);
        }
        #endregion

        public static List<string> Problems() {
            var problems = new List<string>();
            // Catalog is null until ReloadCatalog has run. In that case no profile problems are
            // added.
            problems.AddRange((Catalog == null ? null : Catalog.Errors.Select(e => Infrastructure.Loc.T("Devices.Problem.Profile") + " " + e)) ?? Enumerable.Empty<string>());
            problems.AddRange(Templates.Errors.Select(e => Infrastructure.Loc.T("Devices.Problem.Template") + " " + e));
            problems.AddRange(LabelTemplates.Errors.Select(e => Infrastructure.Loc.T("Devices.Problem.LabelTemplate") + " " + e));
            // This includes BrokenDevice, whose status is always Error, so a device that failed to
            // be created shows here with its message.
            foreach (Core.Devices.IDevice device in All.Where(d => d.Status == DeviceStatus.Error))
                problems.Add(Infrastructure.Loc.T("Devices.Role." + device.Setup.Role + ".Title") + ": " + StatusLine(device));
            return problems;
        }

        /// <summary>
        /// Polls every 500 ms on the dispatcher until no device is still connecting or maxSeconds
        /// have passed. It then shows one message listing the problems, and shows nothing if there
        /// are none.
        /// </summary>
        public static void CheckAfterStartup(int maxSeconds = 6) {
            var started = DateTime.UtcNow;
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += delegate {
                try {
                    if (All.All(d => d.Status != DeviceStatus.Connecting) || (DateTime.UtcNow - started).TotalSeconds >= maxSeconds) {
                        timer.Stop();
                        var problems = DeviceManager.Problems();
                        if (problems.Count == 0) return;
                        Infrastructure.Log.Info("Device check: " + string.Join(" | ", problems));
                        Infrastructure.Prompt.Error(Infrastructure.Loc.T("Devices.Problem.Intro") + "\n\n• " + string.Join("\n• ", problems) + "\n\n" + Infrastructure.Loc.T("Devices.Problem.Hint"), Infrastructure.Loc.T("Devices.Problem.Title"));
                    }
                } catch (Exception ex) {
                    // The timer is stopped here so that a failing check does not repeat on every
                    // tick.
                    timer.Stop();
                    Infrastructure.Log.Error("Device check", ex);
                }
            };
            timer.Start();
        }

        public static void ReloadCatalog() {
            Catalog = new ProfileCatalog(ProfileFolder);
            foreach (string error in Catalog.Errors) Infrastructure.Log.Error("Device profile: " + error, null);
            // The printer is passed as a delegate, so the factory always reaches the printer
            // currently in the table, not the one present at this point.
            Factory = new DeviceFactory(Catalog, new DisplayText {
                Translate = Label,
                Amount = Amount,
                StoreName = delegate { return Infrastructure.AppHost.Store.StoreName; }
            }, () => ReceiptPrinter);
            BuiltInDrivers.Register(Factory);
            // Clearing the stored signatures makes them differ from any non-null setup signature.
            // The next Apply then reopens those devices with the new factory.
            foreach (Entry entry in Devices.Values) entry.Signature = null;
        }

        /// <summary>Settings the profile marks as secret are unprotected.</summary>
        public static DeviceSetup SetupFor(string role, DeviceProfile profile, IDictionary<string, string> saved) {
            // The saved values are copied into a case-insensitive dictionary, so the caller's
            // dictionary is left as it was and key case does not matter. Secret fields are
            // unprotected before DeviceFields.Setup reads them.
            var values = new Dictionary<string, string>(saved ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            foreach (SettingField field in DeviceFields.For(profile).Where(f => f.Type == "secret")) {
                string value;
                if (values.TryGetValue(field.Key, out value)) values[field.Key] = Infrastructure.DeviceSecrets.Unprotect(value);
            }
            return DeviceFields.Setup(role, profile, values);
        }

        /// <summary>
        /// Records a value for every profile that has this setting, without asking.
        /// Never overwrites an answer already given.
        /// </summary>
        public static void PresetValue(string key, string value) {
            PeripheralConfig config = Store.Current.Clone();
            // Needs Catalog, so ReloadCatalog must have run first. Profiles are matched on the key
            // ignoring case.
            foreach (DeviceProfile profile in Catalog.All.Where(p => DeviceFields.For(p).Any(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase)))) {
                var bucket = config.Role(profile.Role).Settings;
                Dictionary<string, string> values;
                // A missing or null settings bucket for the profile is created, so the value has a
                // place to go.
                if (!bucket.TryGetValue(profile.Id, out values) || values == null) bucket[profile.Id] = values = new Dictionary<string, string>();
                if (!values.ContainsKey(key)) values[key] = value;
            }
            // The changes go to a clone, and the clone is saved once after all profiles are done.
            Store.Save(config);
        }

        static Dictionary<string, DeviceSetup> Configured() {
            var configs = new Dictionary<string, DeviceSetup>();
            foreach (string role in DeviceRoles.All) {
                RoleConfig roleConfig = Store.Current.Roles != null && Store.Current.Roles.TryGetValue(role, out var found) ? found : null;
                if (roleConfig == null || !roleConfig.IsEnabled) continue;
                // An id the catalog lacks still yields a setup, with a placeholder profile. Create
                // then turns that setup into a BrokenDevice with the ProfileMissing message, so
                // the problem appears in Problems rather than vanishing.
                DeviceProfile profile = Catalog.Get(roleConfig.Profile) ?? new DeviceProfile { Id = roleConfig.Profile, Role = role, Name = roleConfig.Profile, Driver = "?" };
                configs[role] = SetupFor(role, profile, roleConfig.ValuesOf(roleConfig.Profile));
            }
            return configs;
        }

        /// <summary>Starts, stops or reopens devices so they match the saved settings.</summary>
        public static void Apply() {
            Dictionary<string, DeviceSetup> configs = Configured();

            // Removing first means that changed roles no longer have entries, so the loop below
            // recreates them. Unchanged roles stay in the table, and the loop skips them. The wait
            // is 500 ms, shorter than the StopTimeoutMs used by Stop and Suspend.
            Remove(Devices.Keys.Where(role => !configs.TryGetValue(role, out DeviceSetup c) || c.Signature != Devices[role].Signature).ToList(), 500);

            foreach (KeyValuePair<string, DeviceSetup> pair in configs) {
                if (Devices.ContainsKey(pair.Key)) continue;
                Core.Devices.IDevice device = Create(pair.Value);
                Devices[pair.Key] = new Entry { Signature = pair.Value.Signature, Device = device };
                // Subscribing before Start means status changes raised during startup still reach
                // Changed.
                device.StatusChanged += OnStatusChanged;
                // A device whose Start throws stays in the table, and its own status tells what
                // went wrong.
                try { device.Start(); } catch (Exception ex) { Infrastructure.Log.Error("Start device " + pair.Key, ex); }
                var display = device as Core.Devices.ICustomerDisplay;
                if (display != null) {
                    // A new display shows the hub's current content straight away instead of
                    // waiting for the next update.
                    try { display.Show(CustomerDisplayHub.Current); } catch (Exception ex) { Infrastructure.Log.Error("Show on device " + pair.Key, ex); }
                }
            }
            RaiseChanged();
        }

        /// <summary>
        /// Shows the closed screen on every display and stops all devices.
        /// </summary>
        public static void Stop() {
            // The displays get the closed screen before they are disposed.
            CustomerDisplayHub.ShowClosed();
            Remove(Devices.Keys.ToList(), StopTimeoutMs);
        }

        /// <summary>Stops every device and leaves the device table empty, until Start or Apply runs again.</summary>
        public static void Suspend() {
            Remove(Devices.Keys.ToList(), StopTimeoutMs);
            RaiseChanged();
        }

        static Core.Devices.IDevice Create(DeviceSetup setup) {
            try {
                if (Catalog.Get(setup.Profile.Id) == null) {
                    throw new InvalidOperationException(Infrastructure.Loc.F("Devices.Problem.ProfileMissing", setup.Profile.Id));
                }
                return Factory.Create(setup);
            } catch (Exception ex) {
                Infrastructure.Log.Error("Create device " + setup.Role + " (" + setup.Profile.Id + ")", ex);
                // Every failure becomes a device that always reports Error. The role still gets an
                // entry, and Problems can report the message.
                return new BrokenDevice(setup, ex.Message);
            }
        }

        /// <summary>
        /// Removes devices from the table immediately and stops their workers concurrently.
        /// timeoutMs bounds the wait, so the caller cannot hang behind a slow printer or COM port.
        /// </summary>
        static void Remove(IList<string> roles, int timeoutMs) {
            var stopping = new List<System.Threading.Tasks.Task>();
            foreach (string role in roles) {
                // Each role must exist in the table. Both Apply and the stop paths pass keys they
                // took from it.
                Core.Devices.IDevice device = Devices[role].Device;
                Devices.Remove(role);
                // Unsubscribing before disposal means that late status events from a stopping
                // device no longer raise Changed.
                device.StatusChanged -= OnStatusChanged;
                stopping.Add(System.Threading.Tasks.Task.Run(delegate {
                    try { device.Dispose(); } catch (Exception ex) { Infrastructure.Log.Error("Stop device " + role, ex); }
                }));
            }
            // Disposals that outlast the timeout keep running in the background. The caller goes
            // on after logging.
            if (stopping.Count > 0 && !System.Threading.Tasks.Task.WaitAll(stopping.ToArray(), timeoutMs))
                Infrastructure.Log.Error("Some devices did not stop within " + timeoutMs + " ms; continuing", null);
        }

        static void OnStatusChanged(object sender, EventArgs e) {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // Devices may raise status from worker threads, so the event is posted to the UI
            // thread. Without an application dispatcher, the event is dropped.
            if (dispatcher == null) return;
            dispatcher.BeginInvoke(new Action(RaiseChanged));
        }

        static void RaiseChanged() {
            // Each handler runs separately, so one that throws neither stops the others nor stops
            // the caller.
            foreach (Delegate handler in Changed?.GetInvocationList() ?? new Delegate[0]) {
                try { ((EventHandler)handler)(null, EventArgs.Empty); } catch (Exception ex) { Infrastructure.Log.Error("Device status handler", ex); }
            }
        }

        public static string DisplayName(DeviceProfile profile) {
            // Uses the profile's name for the current language code, falling back to Name and then
            // Id.
            return profile == null ? null : SettingFields.Text(profile.Names, Infrastructure.Loc.CurrentCode, profile.Name ?? profile.Id);
        }

        public static string StatusLine(Core.Devices.IDevice d) {
            if (d == null) return Infrastructure.Loc.T("Devices.Status.Disabled");
            string status = Infrastructure.Loc.T("Devices.Status." + d.Status);
            // Joins the translated status with the device's own text, for example "<Error> · port
            // busy". When there is no text, only the status is returned.
            return string.IsNullOrEmpty(d.StatusText) ? status : status + " · " + d.StatusText;
        }

        const int StopTimeoutMs = 3000;

        sealed class Entry {
            public string Signature;
            public Core.Devices.IDevice Device;
        }

        /// <summary>
        /// Stands in for a device that could not be created. Its status never changes, so
        /// StatusChanged keeps no handlers, and Start and Dispose do nothing.
        /// </summary>
        sealed class BrokenDevice : Core.Devices.IDevice {
            public BrokenDevice(DeviceSetup setup, string error) {
                Setup = setup;
                StatusText = error;
                Name = setup.Name;
            }
            public DeviceSetup Setup { get; }
            public string Name { get; }
            public DeviceStatus Status { get { return DeviceStatus.Error; } }
            public string StatusText { get; }
            public event EventHandler StatusChanged { add { } remove { } }
            public void Start() { }
            public void Dispose() { }
        }

        static readonly Dictionary<string, string> Labels = new Dictionary<string, string>();
        static readonly string[] LabelKeys = { "Display.Welcome", "Display.Total", "Display.Due", "Display.Paid", "Display.Change", "Display.Closed", "Display.Payout" };

        /// <summary>
        /// Every word a device may show, translated once; drivers running on a background
        /// thread read these instead of the translations.
        /// </summary>
        public static void RefreshLabels() {
            // The lock is needed because drivers read labels from background threads. The labels
            // keep the values from the last call until RefreshLabels runs again.
            lock (Labels) foreach (string key in LabelKeys) Labels[key] = Infrastructure.Loc.T(key);
        }
        static string Label(string key) {
            // Unknown keys come back unchanged.
            lock (Labels) { string value; return Labels.TryGetValue(key, out value) ? value : key; }
        }
        /// <summary>
        /// Formats the amount with an empty currency symbol in the current culture, with
        /// surrounding spaces trimmed.
        /// </summary>
        static string Amount(decimal value) { return Core.Pricing.Money.Format(value, "", Infrastructure.Loc.Culture).Trim(); }
    }
}
