/*
 * Drives a device console dialog that opens a serial or TCP link from its connection fields, sends
 * typed command templates and logs every byte sent and received with a timestamp. Received bytes
 * arrive through the link's Received event and are queued onto the UI dispatcher. There, an
 * applied scale profile's framer splits them into frames and its weight parser turns each frame
 * into a reading. The profile pane edits a JSON copy of a catalog profile: Apply rebuilds the
 * framer and parser, Test writes role-specific output to the open link, Self-test runs the
 * profile's samples, and Save stores it in the catalog. On save, empty samples are filled from
 * recently captured frames.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MireBex.Core;
using MireBex.Core.Devices;
using MireBex.Core.Printing;
using MireBex.CustomControl;
using MireBex.Devices;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    /// <summary>
    /// Interactive protocol console. Two panes over one link: a terminal (send a command string,
    /// watch framed bytes, and the same weight algebra the scale service runs live) and a profile
    /// editor (edit the selected profile's JSON, test it, self-test it, save it as an override).
    /// </summary>
    public partial class DeviceConsoleDialog : DialogWindow
    {
        /// <summary>
        /// Once the log text grows past this, AppendLog keeps only its last half (30000
        /// characters).
        /// </summary>
        private const int MaxLogChars = 60000;
        /// <summary>
        /// Upper bound on how many distinct captured frames OnSaveProfile turns into samples.
        /// </summary>
        private const int MaxSamples = 6;

        /// <summary>
        /// Null means no link is open; OnOpenClose and CloseLink use that as the open/closed state.
        /// </summary>
        private IDeviceLink _link;
        private DeviceProfile _applied;
        /// <summary>
        /// Set only when a scale profile is applied; while null, received chunks are logged and
        /// captured unsplit.
        /// </summary>
        private Framer _framer;
        private WeightParser _parser;
        /// <summary>
        /// Rolling capture of the latest frames or raw chunks, at most 50, used by OnSaveProfile to
        /// build samples.
        /// </summary>
        private readonly List<byte[]> _frames = new List<byte[]>();

        public DeviceConsoleDialog()
        {
            InitializeComponent();
            // The baud box stays editable; OnOpenClose parses its text and falls back to 9600.
            BaudBox.ItemsSource = new[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
            BaudBox.Text = "9600";
            DataBitsBox.ItemsSource = new object[] { 7, 8 };
            DataBitsBox.SelectedItem = 8;
            ParityBox.ItemsSource = new object[] { "None", "Even", "Odd", "Mark", "Space" };
            ParityBox.SelectedItem = "None";
            StopBitsBox.ItemsSource = new object[] { "1", "1.5", "2" };
            StopBitsBox.SelectedItem = "1";
            // Fills the port list before the first entry is selected below.
            OnPortsOpened(null, null);
            if (PortBox.Items.Count > 0) PortBox.SelectedIndex = 0;

            // Placeholder with an empty Id; selecting it loads a starter scale template in
            // OnProfileSelected.
            var profiles = new List<DeviceProfile> {new DeviceProfile {Id = "", Name = Loc.T("Devices.NewProfile")}};

            string[] protocolDrivers = { "scale.generic", "display.generic", "drawer.generic", "printer.raw" };
            profiles.AddRange(DeviceManager.Catalog.All.Where(p => protocolDrivers.Contains(p.Driver)));
            ProfileBox.ItemsSource = profiles;
            // Preselects the first catalog profile when there is one, else the placeholder; e.g.
            // two matching catalog profiles give three entries and index 1.
            ProfileBox.SelectedIndex = profiles.Count > 1 ? 1 : 0;
            // Closing the dialog always releases an open link.
            Closed += (s, e) => CloseLink();
        }

        private void OnPortsOpened(object sender, EventArgs e)
        {
            // Keeps the typed port so refreshing the list does not lose it, even when it is not
            // among the detected names.
            var keep = PortBox.Text;
            try
            {
                // Sorting by length first puts COM2 before COM10, which a plain string sort would
                // reverse.
                PortBox.ItemsSource = SerialPort.GetPortNames().Distinct().OrderBy(p => p.Length).ThenBy(p => p).ToList();
            }
            catch (Exception ex) { Log.Error("List serial ports", ex); }
            if (!string.IsNullOrEmpty(keep)) PortBox.Text = keep;
        }

        private void OnLinkChanged(object sender, RoutedEventArgs e)
        {
            // This handler can fire while InitializeComponent is still building the panels, before
            // the named fields exist.
            if (SerialFields == null) return;
            SerialFields.Visibility = LinkSerial.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            TcpFields.Visibility = LinkTcp.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnOpenClose(object sender, RoutedEventArgs e)
        {
            // The same button opens and closes, depending on whether a link exists.
            if (_link != null) { CloseLink(); return; }
            try
            {
                // An empty TCP port value becomes 0.
                _link = LinkTcp.IsChecked == true
                    ? (IDeviceLink)new TcpLink(HostBox.Text, (int)TcpPortBox.Value.GetValueOrDefault())
                    : new SerialLink(PortBox.Text,
                                     int.TryParse(BaudBox.Text, out var baud) ? baud : 9600,
                                     (int)DataBitsBox.SelectedItem,
                                     (string)ParityBox.SelectedItem,
                                     (string)StopBitsBox.SelectedItem);
                // The handler is attached before Open so data arriving right after opening is
                // handled.
                _link.Received += OnReceived;
                _link.Open();
                AppendLog("— " + Loc.F("Devices.Opened", _link.Description));
                SetOpen(true);
            }
            catch (Exception ex)
            {
                // If construction threw, _link is still null and CloseLink returns at once; if
                // Open threw, the link is unsubscribed and disposed.
                CloseLink();
                Prompt.Error(Loc.Error(ex));
            }
        }

        private void CloseLink()
        {
            // The field is cleared first so a second call, such as the Closed handler after the
            // button, does nothing.
            var link = _link;
            _link = null;
            if (link == null) return;
            link.Received -= OnReceived;
            // Dispose errors are ignored so the log and button state are still reset.
            try { link.Dispose(); } catch { }
            AppendLog("— " + Loc.T("Devices.Closed"));
            SetOpen(false);
        }

        private void SetOpen(bool open)
        {
            OpenButton.Content = Loc.T(open ? "Devices.CloseLink" : "Devices.Open");
            var locked = !open;
            // Connection fields are editable only while no link is open.
            LinkSerial.IsEnabled = LinkTcp.IsEnabled = locked;
            TcpFields.IsEnabled = SerialFields.IsEnabled = locked;
        }

        /// <summary>Raw line data (CR rendered as ⏎) or hex, per the view toggle.</summary>
        private string Show(byte[] data) => HexBox.IsChecked == true ? CommandTemplate.ToHex(data) : CommandTemplate.Describe(data);

        private void OnClearLog(object sender, RoutedEventArgs e) { LogBox.Clear(); _frames.Clear(); }

        // ---- Terminal -----------------------------------------------------------------------

        private void OnSendKey(object sender, KeyEventArgs e)
        {
            // Enter sends; marking the event handled stops the key from being processed further.
            if (e.Key != Key.Return) return;
            OnSend(sender, e);
            e.Handled = true;
        }

        private void OnSend(object sender, RoutedEventArgs e)
        {
            // Validate returns null for a usable template, otherwise the message to show, and
            // nothing is sent.
            var error = CommandTemplate.Validate(SendBox.Text);
            if (error != null) { Prompt.Error(error); return; }
            Write(CommandTemplate.Build(SendBox.Text));
        }

        private void Write(byte[] data)
        {
            if (_link == null) { Prompt.Info(Loc.T("Devices.OpenFirst")); return; }
            try
            {
                // A failed write is logged with "!" and leaves the link open.
                _link.Write(data);
                AppendLog("> " + Show(data));
            }
            catch (Exception ex) { AppendLog("! " + ex.Message); }
        }

        private void Handle(byte[] data)
        {
            // Without a framer each received chunk is logged and captured exactly as it arrived.
            if (_framer == null) { AppendLog("< " + Show(data)); Capture(data); return; }
            // The framer can carry partial bytes between calls, so one chunk may yield zero, one
            // or several complete frames.
            foreach (var complete in _framer.Push(data))
            {
                Capture(complete);
                var line = "< " + Show(complete);
                if (_parser != null)
                {
                    // A null reading means the pattern did not match; otherwise the line shows
                    // value, unit and ST for stable or ~ for unstable.
                    var reading = _parser.Parse(complete);
                    line += reading == null
                        ? "   → " + Loc.T("Devices.NoMatch")
                        : $"   → {reading.Value} {reading.Unit} {(reading.Stable ? "ST" : "~")}";
                    if (reading != null) ResultText.Text = Loc.F("Devices.LastReading", reading.Value, reading.Unit, Loc.T(reading.Stable ? "Scale.Stable" : "Scale.Unstable"));
                }
                AppendLog(line);
            }
        }

        private void Capture(byte[] frame)
        {
            _frames.Add(frame);
            // The 51st frame pushes out the oldest.
            if (_frames.Count > 50) _frames.RemoveAt(0);
        }

        /// <summary>
        /// Received may be raised off the UI thread; BeginInvoke queues Handle on the dispatcher in
        /// the order the chunks arrive.
        /// </summary>
        private void OnReceived(byte[] data) => Dispatcher.BeginInvoke(new Action(() => Handle(data)));

        private void AppendLog(string line)
        {
            LogBox.AppendText(DateTime.Now.ToString("HH:mm:ss.fff") + "  " + line + Environment.NewLine);
            // E.g. 60001 characters are cut to the last 30000, which may start mid-line.
            if (LogBox.Text.Length > MaxLogChars) LogBox.Text = LogBox.Text.Substring(LogBox.Text.Length - MaxLogChars / 2);
            LogBox.ScrollToEnd();
        }

        // ---- Profile ------------------------------------------------------------------------

        private void OnProfileSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (!(ProfileBox.SelectedItem is DeviceProfile profile)) return;
            if (string.IsNullOrEmpty(profile.Id))
            {
                // Starter template: frames end at CR LF and the pattern captures optional sign, a
                // decimal weight and an optional unit.
                profile = new DeviceProfile
                {
                    Id = "scale.my-scale", Role = "scale", Name = "My scale", Driver = "scale.generic",
                    Links = new List<string> { "serial", "tcp" },
                    Serial = new SerialDefaults { Baud = 9600, DataBits = 8, Parity = "None", StopBits = "One" },
                    Frame = new FrameSpec { End = "0D 0A" },
                    Parse = new ParseSpec { Pattern = @"(?<sign>[-+])?\s*(?<weight>\d+\.\d+)\s*(?<unit>kg|g|lb|oz)?" }
                };
            }
            else
            {
                profile = Json.Deserialize<DeviceProfile>(Json.Serialize(profile));    // edit a copy — a save must be deliberate
                // The suffixes give the copy its own id and name, so saving it does not reuse the
                // original's id unless the user edits them back.
                profile.Id += "-custom";
                profile.Name += " (custom)";
            }
            // The JSON is indented before display so it can be edited by hand.
            JsonBox.Text = ProfileCatalog.Indent(Json.Serialize(profile));
            // For serial profiles, offer the vendor's settings now — one tap to open against the actual device.
            if (profile.Serial != null && _link == null)
            {
                // Only positive or non-empty values replace the fields; stop bits are always set,
                // and anything other than Two or OnePointFive shows as 1.
                if (profile.Serial.Baud > 0) BaudBox.Text = profile.Serial.Baud.ToString();
                if (profile.Serial.DataBits > 0) DataBitsBox.SelectedItem = profile.Serial.DataBits;
                // The parity enum name matches the combo entries, such as "None" or "Even".
                if (!string.IsNullOrEmpty(profile.Serial.Parity)) ParityBox.SelectedItem = SerialLink.ParseParity(profile.Serial.Parity).ToString();
                StopBitsBox.SelectedItem = SerialLink.ParseStopBits(profile.Serial.StopBits) == StopBits.Two ? "2"
                                         : SerialLink.ParseStopBits(profile.Serial.StopBits) == StopBits.OnePointFive ? "1.5" : "1";
            }
        }

        private DeviceProfile ReadProfile()
        {
            DeviceProfile profile;
            // Shows the inner exception's message when there is one, otherwise the exception's
            // own.
            try { profile = Json.Deserialize<DeviceProfile>(JsonBox.Text); }
            catch (Exception ex) { Prompt.Error(Loc.F("Devices.JsonError", (ex.InnerException ?? ex).Message)); return null; }
            // Validate returns null for an acceptable profile, otherwise the problem text.
            var problem = ProfileCatalog.Validate(profile);
            if (problem != null) { Prompt.Error(problem); return null; }
            return profile;
        }

        private void OnApplyProfile(object sender, RoutedEventArgs e)
        {
            var profile = ReadProfile();
            if (profile == null) return;
            _applied = profile;
            // Only scale profiles get a framer and parser; applying any other role puts the
            // terminal back into raw mode.
            _framer = profile.Role == "scale" ? new Framer(profile.Frame) : null;
            _parser = profile.Role == "scale" ? new WeightParser(profile.Parse) : null;
            ResultText.Text = Loc.F("Devices.ProfileApplied", profile.Name);
            AppendLog("— " + Loc.F("Devices.ProfileApplied", profile.Name));
        }

        private void OnTestProfile(object sender, RoutedEventArgs e)
        {
            var profile = ReadProfile();
            if (profile == null) return;
            try
            {
                switch (profile.Role)
                {
                    case "scale":
                        // A scale with a poll command is sent it; a scale without one is expected
                        // to stream, so only a hint is shown.
                        if (profile.Poll?.Command != null) Write(CommandTemplate.Build(profile.Poll.Command));
                        else Prompt.Info(Loc.T("Devices.ContinuousHint"));
                        break;
                    case "lineDisplay":
                        var init = profile.Command("init");
                        if (init != null) Write(CommandTemplate.Build(init));
                        // The display encoder gets a PrinterLink that discards its bytes; only
                        // Encode is used, and the result goes out through the console link.
                        using (var display = new GenericLineDisplay(DeviceFields.Setup(profile.Role, profile), new PrinterLink(bytes => { }, "console"), DeviceManager.Factory.DisplayText))
                        {
                            // A sample customer-display state whose rendered lines the encoder
                            // turns into bytes for the device.
                            var state = new CustomerDisplayState { Mode = DisplayMode.Line, LastItemName = Loc.T("Printer.SampleItem2"),
                                                                   LastItemQuantity = 1, LastItemAmount = 3.5m, Total = 7.48m };
                            Write(display.Encode(LineDisplayLayout.Build(state, display.Cols, display.Rows, DeviceManager.Factory.DisplayText)));
                        }
                        break;
                    case "cashDrawer":
                        Write(CommandTemplate.Build(profile.Command("open")));
                        break;
                    case "receiptPrinter":
                        // Builds a 32-column sample receipt that includes a long left-hand pair
                        // text and the current time in the UI culture.
                        var doc = new ReceiptDocument(32)
                            .Text(profile.Name, Align.Center, bold: true, large: true)
                            .Separator().Pair("ABCDEFGHIJKLMNOPQRSTUVWXYZ", "123")
                            .Pair(Loc.T("Printer.SampleItem1"), "1.99", true).Text(DateTime.Now.ToString("g", Loc.Culture), Align.Right);
                        Write(new ReceiptEncoder(profile).Encode(doc));
                        break;
                }
            }
            catch (Exception ex) { Prompt.Error(Loc.Error(ex)); }
        }

        private void OnSelfTest(object sender, RoutedEventArgs e)
        {
            var profile = ReadProfile();
            if (profile == null) return;
            if (profile.Samples == null || profile.Samples.Count == 0) { Prompt.Info(Loc.T("Devices.NoSamples")); return; }
            // RunSamples returns failure messages; an empty list means every sample passed.
            var failures = WeightParser.RunSamples(profile);
            if (failures.Count == 0) Toast.Success(Loc.F("Devices.SelfTestOk", profile.Samples.Count));
            else Prompt.Error(string.Join("\n", failures));
        }

        private void OnSaveProfile(object sender, RoutedEventArgs e)
        {
            var profile = ReadProfile();
            if (profile == null) return;
            // Convenience: anything received since the bootstrap becomes the profile's samples.
            if (profile.Role == "scale" && _frames.Count > 0 && (profile.Samples == null || profile.Samples.Count == 0))
            {
                var parser = new WeightParser(profile.Parse);
                // When the terminal had a framer, _frames already holds complete frames; otherwise
                // the raw chunks are re-split with the profile's own framing.
                var framer = _framer == null ? new Framer(profile.Frame) : null;
                var units = framer == null ? _frames : _frames.SelectMany(f => framer.Push(f)).ToList();
                // Each unit is described as text, duplicates are dropped and at most six are kept;
                // each is rebuilt and parsed, and one that does not match becomes an Ignored
                // sample.
                profile.Samples = units.Select(CommandTemplate.Describe).Distinct().Take(MaxSamples).Select(text =>
                {
                    var r = parser.Parse(CommandTemplate.Build(text));
                    return r == null ? new ProfileSample { Frame = text, Ignored = true }
                                     : new ProfileSample { Frame = text, Weight = r.Value, Unit = r.Unit, Stable = r.Stable };
                }).ToList();
            }
            // Saving under the id of a built-in profile asks for confirmation first, and nothing
            // is saved if it is declined.
            if (DeviceManager.Catalog.Get(profile.Id)?.IsBuiltIn == true
                && !Prompt.Confirm(Loc.F("Devices.OverrideBuiltIn", profile.Id))) return;
            try
            {
                var path = DeviceManager.Catalog.Save(profile);
                // Reformats the editor from the saved profile so filled-in samples become visible.
                JsonBox.Text = ProfileCatalog.Indent(Json.Serialize(profile));
                Log.Info("Device profile saved: " + path);
                Toast.Success(Loc.F("Devices.ProfileSaved", path));
            }
            catch (Exception ex) { Prompt.Error(Loc.Error(ex)); }
        }
    }
}
