/*
 * Builds the Devices-tab editor for one device role. The constructor takes a clone of the saved
 * config, or a disabled default, fills the controls from it and picks the link radio. The enable,
 * model and link handlers all lead to UpdateVisibility, which shows or hides panels and seeds the
 * baud box from a catalog profile. UpdateStatus shows the live device from DeviceManager and runs
 * again on its static Changed event until Unloaded. Read turns the controls back into a config and
 * returns null when the role is disabled or the input is invalid. Test only raises TestRequested
 * with the role.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MireBex.Core.Devices;
using MireBex.Devices;
using MireBex.Infrastructure;

namespace MireBex.Views.Settings;

/// <summary>
/// One device role in the Devices settings tab. An enable checkbox, a model
/// dropdown that is filtered to the role (catalog profiles first, then the
/// built-in drivers), then the connection.
/// </summary>
public partial class DeviceEditor
{
    public string Role => _role;
    private readonly string _role;
    /// <summary>
    /// Working config for the editor; Read starts each snapshot from a Clone of it, so fields the
    /// editor has no control for keep these values.
    /// </summary>
    private readonly DeviceConfig _config;

    public class ModelItem
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// When false, LinkPanel stays hidden and Read saves Link as "none".
        /// </summary>
        public bool NeedsLink { get; set; }

        /// <summary>Set when the model comes from the profile catalog.</summary>
        public DeviceProfile Profile { get; set; }
    }

    /// <summary>
    /// Suggested rates for the baud box; Read parses whatever text is in the box, so a rate outside
    /// this list can still be saved.
    /// </summary>
    private static readonly int[] Bauds = { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
    private static readonly List<KeyValuePair<int, string>> CodePages = new List<KeyValuePair<int, string>>
    {
        new KeyValuePair<int, string>(437, "437 – USA / Standard"),
        new KeyValuePair<int, string>(858, "858 – Western Europe (€)"),
        new KeyValuePair<int, string>(850, "850 – Multilingual Latin I"),
        new KeyValuePair<int, string>(1252, "1252 – Windows Latin 1"),
        new KeyValuePair<int, string>(936, "936 – 简体中文 GBK"),
        new KeyValuePair<int, string>(866, "866 – Cyrillic"),
    };

    public DeviceEditor(string role, DeviceConfig existing)
    {
        InitializeComponent();
        _role = role;
        // A role with no saved config starts disabled; the cash drawer defaults to the "printer"
        // link and every other role to "serial".
        _config = existing?.Clone() ?? new DeviceConfig
        {
            Role = role,
            Enabled = false,
            Link = role == "cashDrawer" ? "printer" : "serial",
        };

        // Text keys follow the role, e.g. role "screen" reads "Devices.Role.screen.Title".
        var key = "Devices.Role." + role;
        TitleText.Text = Loc.T(key + ".Title");
        EnableText.Text = Loc.T(key + ".Enable");
        HintText.Text = Loc.T(key + ".Hint");
        TestButton.Content = Loc.T(key + ".Test");

        // A per-role group name, e.g. "link-screen", keeps the radios of this editor apart from
        // those of the other editors on the same tab.
        foreach (var radio in new[] { LinkSerial, LinkTcp, LinkPrinter })
            radio.GroupName = "link-" + role;

        LinkPrinter.Visibility = role == "cashDrawer" ? Visibility.Visible : Visibility.Collapsed;
        CodePagePanel.Visibility = role == "lineDisplay" ? Visibility.Visible : Visibility.Collapsed;
        ScreenPanel.Visibility = role == "screen" ? Visibility.Visible : Visibility.Collapsed;

        ModelBox.ItemsSource = Models(role);
        // Picks the saved model by Id; if none matches, the first entry is chosen, which is the
        // first catalog profile when the role has any.
        ModelBox.SelectedItem = ((List<ModelItem>)ModelBox.ItemsSource).FirstOrDefault(m => m.Id == _config.Profile)
                                ?? ((List<ModelItem>)ModelBox.ItemsSource).FirstOrDefault();

        LoadPorts();
        PortBox.Text = _config.Port;
        BaudBox.ItemsSource = Bauds;
        // A baud of zero or less leaves the box empty so that UpdateVisibility fills in the
        // recommended rate.
        BaudBox.Text = _config.Baud > 0 ? _config.Baud.ToString() : "";
        HostBox.Text = _config.Host;
        TcpPortBox.Value = _config.TcpPort > 0 ? _config.TcpPort : (decimal?)null;
        CodePageBox.ItemsSource = CodePages;
        // An unknown saved code page falls back to 437.
        CodePageBox.SelectedValue = CodePages.Any(c => c.Key == _config.CodePage) ? _config.CodePage : 437;

        LoadMonitors();
        ImageFolderBox.Text = _config.ImageFolder;
        SlideBox.Value = _config.SlideSeconds > 0 ? _config.SlideSeconds : 8;

        (_config.Link == "tcp" ? LinkTcp
            : _config.Link == "printer" && role == "cashDrawer" ? LinkPrinter
            : LinkSerial).IsChecked = true;
        // A config marked enabled but with no model loads unchecked, so the body stays hidden
        // until a model is chosen again.
        EnabledBox.IsChecked = _config.Enabled && !string.IsNullOrEmpty(_config.Profile);

        DeviceManager.Changed += OnDevicesChanged;
        // The static event holds a reference to this editor, so it is detached when the editor
        // unloads.
        Unloaded += (_, _) => DeviceManager.Changed -= OnDevicesChanged;

        UpdateVisibility();
        UpdateStatus();
    }

    /// <summary>
    /// The model choices for a role: catalog profiles first, then the
    /// built-in drivers.
    /// </summary>
    private static List<ModelItem> Models(string role)
    {
        // Built-in drivers for the role; their names go through DeviceManager.DisplayName.
        var list = DeviceManager.Factory.Drivers
            .Where(d => d.Role == role)
            .Select(d => new ModelItem
            {
                Id = d.Id,
                Name = DeviceManager.DisplayName(d.Name),
                NeedsLink = d.NeedsLink,
            })
            .ToList();
        // Inserting at index 0 puts catalog profiles ahead of the drivers; a profile that is not
        // built in shows its source file, e.g. "Name  (custom.json)".
        list.InsertRange(0, DeviceManager.Catalog.ForRole(role).Select(p => new ModelItem
        {
            Id = p.Id,
            Name = p.Name + (p.IsBuiltIn ? "" : "  (" + System.IO.Path.GetFileName(p.Source) + ")"),
            NeedsLink = true,
            Profile = p,
        }));
        return list;
    }

    private ModelItem Model => ModelBox.SelectedItem as ModelItem;

    private void LoadPorts()
    {
        // The text is saved before ItemsSource is replaced and restored after, so a saved port
        // that is not attached now stays in the box.
        var keep = PortBox.Text;
        try
        {
            // Sorting by length, then by name, puts COM2 before COM10.
            PortBox.ItemsSource = System.IO.Ports.SerialPort.GetPortNames()
                .Distinct()
                .OrderBy(p => p.Length)
                .ThenBy(p => p)
                .ToList();
        }
        catch (System.Exception ex)
        {
            // If listing fails, the earlier list stays and the error is only logged.
            Log.Error("List serial ports", ex);
        }
        PortBox.Text = keep;
    }

    private void LoadMonitors()
    {
        // Key 0 stands for automatic monitor choice.
        var items = new List<KeyValuePair<int, string>>
        {
            new KeyValuePair<int, string>(0, Loc.T("Devices.Monitor.Auto")),
        };
        items.AddRange(Monitors.All().Select(m => new KeyValuePair<int, string>(
            m.Number, m.Description + (m.IsPrimary ? "  " + Loc.T("Devices.Monitor.Primary") : ""))));

        // A saved monitor that is not attached gets a placeholder entry such as "#3  …", so it
        // stays selected and Read still returns 3.
        if (_config.Monitor > 0 && items.All(i => i.Key != _config.Monitor))
            items.Add(new KeyValuePair<int, string>(_config.Monitor,
                "#" + _config.Monitor + "  " + Loc.T("Devices.Monitor.Missing")));

        MonitorBox.ItemsSource = items;
        MonitorBox.SelectedValue = _config.Monitor;
    }

    private void OnRefreshPorts(object sender, RoutedEventArgs e) => LoadPorts();
    private void OnEnabledChanged(object sender, RoutedEventArgs e) => UpdateVisibility();
    private void OnModelChanged(object sender, SelectionChangedEventArgs e) => UpdateVisibility();
    private void OnLinkChanged(object sender, RoutedEventArgs e) => UpdateVisibility();

    private void UpdateVisibility()
    {
        if (Body == null) return;                 // InitializeComponent fires these.
        Body.Visibility = EnabledBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        var model = Model;
        LinkPanel.Visibility = model?.NeedsLink == true ? Visibility.Visible : Visibility.Collapsed;
        SerialPanel.Visibility = LinkSerial.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        TcpPanel.Visibility = LinkTcp.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        PrinterHint.Visibility = LinkPrinter.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // A catalog profile carries its serial baud rate; seed it into an empty
        // baud box (or one still holding the previous default).
        var baud = model?.Profile?.Serial?.Baud ?? 0;
        // Example: profile A at 19200 fills "19200"; switching to a driver without a profile finds
        // the box equal to _defaultBaud and sets "9600", but a rate the user typed, such as 38400,
        // is kept.
        var recommended = baud == 0 ? "9600" : baud.ToString();
        if (string.IsNullOrWhiteSpace(BaudBox.Text) || BaudBox.Text == _defaultBaud)
            BaudBox.Text = recommended;
        _defaultBaud = recommended;
        // The code page panel shows only for lineDisplay and only when a catalog profile is
        // selected, overriding the constructor's role-only setting.
        CodePagePanel.Visibility = _role == "lineDisplay" && model?.Profile == null
            ? Visibility.Collapsed
            : (_role == "lineDisplay" ? Visibility.Visible : Visibility.Collapsed);
    }

    /// <summary>
    /// Last rate seeded by UpdateVisibility; it starts null, so the first call only fills an empty
    /// box.
    /// </summary>
    private string _defaultBaud;

    private void OnDevicesChanged(object sender, System.EventArgs e) => UpdateStatus();

    private void UpdateStatus()
    {
        var device = DeviceManager.Get(_role);
        StatusText.Text = DeviceManager.StatusLine(device);
        // Maps status to a brush resource key; no device, or any other status, gives
        // Brush.BorderStrong.
        var brush = device?.Status switch
        {
            DeviceStatus.Online => "Brush.Success",
            DeviceStatus.Error => "Brush.Danger",
            DeviceStatus.Busy => "Brush.Warning",
            _ => "Brush.BorderStrong",
        };
        StatusDot.Fill = (System.Windows.Media.Brush)FindResource(brush);
        // Test stays disabled while DeviceManager has no device for this role.
        TestButton.IsEnabled = device != null;
    }

    /// <summary>
    /// Snapshot of the editor, or null when the device is disabled. When it
    /// returns null with <paramref name="error"/> set, the caller must block
    /// the save and show the error.
    /// </summary>
    public DeviceConfig Read(out string error)
    {
        error = null;
        // A disabled role returns null with error left null, which the caller must tell apart from
        // a validation failure.
        if (EnabledBox.IsChecked != true) return null;
        var model = Model;
        if (model == null) { error = Loc.T("Devices.SelectModel"); return null; }

        var cfg = _config.Clone();
        cfg.Role = _role;
        cfg.Enabled = true;
        cfg.Profile = model.Id;
        // When NeedsLink is true, the checked radio picks "tcp", "printer" or, by default,
        // "serial".
        cfg.Link = model.NeedsLink
            ? LinkTcp.IsChecked == true ? "tcp"
              : LinkPrinter.IsChecked == true ? "printer"
              : "serial"
            : "none";
        cfg.Port = PortBox.Text?.Trim();
        // Text that is not a number saves a baud of 0.
        cfg.Baud = int.TryParse(BaudBox.Text, out var baud) ? baud : 0;
        cfg.Host = HostBox.Text.Trim();
        cfg.TcpPort = (int)(TcpPortBox.Value ?? 0);
        cfg.CodePage = CodePageBox.SelectedValue is int page ? page : 437;
        cfg.Monitor = MonitorBox.SelectedValue is int mon ? mon : 0;
        cfg.ImageFolder = ImageFolderBox.Text.Trim();
        // An empty slide box saves 8 seconds.
        cfg.SlideSeconds = (int)(SlideBox.Value ?? 8);

        // Only serial (port) and tcp (host plus positive port) are checked; the "printer" and
        // "none" links need nothing more.
        if (cfg.Link == "serial" && string.IsNullOrEmpty(cfg.Port))
            error = Loc.T("Devices.SelectPort");
        else if (cfg.Link == "tcp" && (string.IsNullOrEmpty(cfg.Host) || cfg.TcpPort <= 0))
            error = Loc.T("Devices.EnterHost");

        return error == null ? cfg : null;
    }

    /// <summary>
    /// The editor runs no test itself; the subscriber handles it with the role string.
    /// </summary>
    private void OnTest(object sender, RoutedEventArgs e)
        => TestRequested?.Invoke(this, _role);

    /// <summary>Raised with this editor's role when the operator hits Test.</summary>
    public event System.EventHandler<string> TestRequested;

    private void OnOpenImages(object sender, RoutedEventArgs e)
    {
        // With no folder given, "screen" under AppHost.DataDirectory is used; the folder is
        // created if absent, then opened in Explorer, quoted so spaces survive, and any failure is
        // shown through Prompt.Error.
        var folder = string.IsNullOrWhiteSpace(ImageFolderBox.Text)
            ? System.IO.Path.Combine(AppHost.DataDirectory, "screen")
            : ImageFolderBox.Text.Trim();
        try
        {
            System.IO.Directory.CreateDirectory(folder);
            System.Diagnostics.Process.Start("explorer.exe", "\"" + folder + "\"");
        }
        catch (System.Exception ex)
        {
            Prompt.Error(ex);
        }
    }
}
