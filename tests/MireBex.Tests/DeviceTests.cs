/*
 * Drives device drivers end to end. Till saves a peripheral setup to a temporary folder, loads it
 * back, and creates and starts a device for each enabled role through DeviceFactory. Peer listens
 * on a loopback port and plays the hardware side: it records every byte it receives and sends
 * scripted text. Drivers talk to the peer asynchronously, so each test polls with Until instead of
 * asserting at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MireBex.Core.Devices;
using MireBex.Core.Payments;
using MireBex.Core.Printing;
using Xunit;

namespace MireBex.Tests;

public class DeviceTests
{
    [Fact]
    public void FactoryDrivesEveryDefaultProfileButTheAppsOwn()
    {
        using var till = new Till();
        // Every catalog profile must load without errors, and exactly these four drivers, sorted
        // by name, are the ones the factory does not support.
        Assert.Empty(till.Catalog.Errors);
        Assert.Equal(new[] { "display.simulator", "printer.windows", "scale.simulator", "screen.wpf" },
            till.Catalog.All.Where(p => !till.Factory.Supports(p)).Select(p => p.Driver).OrderBy(d => d));
        // RunSamples on the scale.generic profile must return no entries.
        Assert.Empty(WeightParser.RunSamples(till.Catalog.Get("scale.generic")));
    }

    [Fact]
    public void ScaleOverTcpReportsStableThenUnstableWeight()
    {
        using var peer = new Peer();
        // Both stable lines go out in one write. Last must then read 1.250 kg and stable, and the
        // status must be Online.
        using var till = new Till(("scale", "scale.generic", peer.Setting()));
        var scale = till.Get<IScale>("scale");
        peer.Send("ST,GS,+  1.250kg\r\nST,GS,+  1.250kg\r\n");
        Until(() => scale.Last is { Stable: true, Value: 1.250m, Unit: "kg" });
        Assert.Equal(DeviceStatus.Online, scale.Status);
        // A line starting with US instead of ST must turn Stable false and carry the new value
        // 0.995.
        peer.Send("US,GS,+  0.995kg\r\n");
        Until(() => scale.Last is { Stable: false, Value: 0.995m });
    }

    [Fact]
    public void DrawerOnThePrinterSendsItsOpenPulse()
    {
        using var peer = new Peer();
        // The drawer gets empty settings and reaches the receipt printer through Till's callback,
        // so its pulse travels over the printer's TCP link to the peer.
        using var till = new Till(("receiptPrinter", "printer.raw", peer.Setting()), ("cashDrawer", "drawer.generic", new()));
        till.Get<ICashDrawer>("cashDrawer").Open();
        // Exact equality means opening the drawer sends these five bytes and nothing else.
        Until(() => peer.Bytes.SequenceEqual(new byte[] { 0x1B, 0x70, 0x00, 0x19, 0xFA }));
    }

    [Fact]
    public void LineDisplayShowsCartDueAndChange()
    {
        using var peer = new Peer();
        using var till = new Till(("lineDisplay", "display.generic", peer.Setting()));
        var display = till.Get<ICustomerDisplay>("lineDisplay");
        // Each row is 20 characters, with the label on the left and the amount right-aligned to
        // two decimals. For example, "Total" is followed by ten spaces and then "12.50".
        display.Show(new CustomerDisplayState { Mode = DisplayMode.Cart, LastItemName = "Apples", LastItemQuantity = 2, LastItemAmount = 3m, Total = 12.5m });
        Until(() => peer.Text.Contains("2 x Apples      3.00") && peer.Text.Contains("Total          12.50"));
        // Due mode shows only the total under the Due label, and Change mode adds separate Paid
        // and Change rows.
        display.Show(new CustomerDisplayState { Mode = DisplayMode.Due, Total = 12.5m });
        Until(() => peer.Text.Contains("Due            12.50"));
        display.Show(new CustomerDisplayState { Mode = DisplayMode.Change, Total = 12.5m, Paid = 20m, Change = 7.5m });
        Until(() => peer.Text.Contains("Paid           20.00") && peer.Text.Contains("Change          7.50"));
    }

    [Fact]
    public void ReceiptReachesThePeerAsPrinterBytes()
    {
        using var peer = new Peer();
        using var till = new Till(("receiptPrinter", "printer.raw", peer.Setting()));
        var printer = till.Get<IReceiptPrinter>("receiptPrinter");
        // Pair pads "Apples" to 44 characters before "3.00", so the asserted row is 48 characters
        // wide.
        printer.Print(new ReceiptDocument(printer.Columns, printer.Measure).Text("Corner shop").Pair("Apples", "3.00"));
        // The test waits for the fixed four-byte tail first because the bytes arrive
        // asynchronously. Only then are the two leading bytes and the text checked.
        Until(() => peer.Bytes.TakeLast(4).SequenceEqual(new byte[] { 0x1D, 0x56, 0x42, 0x00 }));
        Assert.Equal(new byte[] { 0x1B, 0x40 }, peer.Bytes.Take(2));
        Assert.Contains("Corner shop\n" + "Apples".PadRight(44) + "3.00\n", peer.Text);
    }

    [Fact]
    public async Task CardTerminalChargesOnceAndRefunds()
    {
        // The card.standin profile needs no settings. It reports Online right after Start, and its
        // setup holds method "card".
        using var till = new Till(("cardTerminal", "card.standin", new()));
        var terminal = till.Get<ICardTerminal>("cardTerminal");
        Assert.Equal(DeviceStatus.Online, terminal.Status);
        Assert.Equal("card", terminal.Setup.Get("method"));
        var charge = new CardChargeRequest { Amount = 12.5m, Currency = "EUR", IdempotencyKey = Guid.NewGuid().ToString(), Note = "ELLETOR T1" };
        var first = await terminal.ChargeAsync(charge, new Progress<CardTerminalProgress>(), CancellationToken.None);
        Assert.True(first.IsApproved);
        // A second charge with the same IdempotencyKey and a null progress must return the first
        // PaymentId instead of charging again.
        Assert.Equal(first.PaymentId, (await terminal.ChargeAsync(charge, null, CancellationToken.None)).PaymentId);

        // Format joins the driver and the charge result into one reference. TryParse must return
        // both, and the parsed payment id feeds the refund.
        Assert.True(CardTerminalReference.TryParse(CardTerminalReference.Format(terminal.Setup.Profile.Driver, first), out var driver, out var paymentId));
        Assert.Equal(terminal.Setup.Profile.Driver, driver);
        var refund = await terminal.RefundAsync(new CardRefundRequest { PaymentId = paymentId, Amount = 12.5m, Currency = "EUR", IdempotencyKey = Guid.NewGuid().ToString(), Reason = "Damaged" }, CancellationToken.None);
        Assert.True(refund.Success, refund.Message);
    }

    [Fact]
    public void DeviceWithoutItsPeerReportsNotConnected()
    {
        // Binding to port 0 lets the OS pick a free port, and stopping the listener leaves nothing
        // listening there.
        var gone = new TcpListener(IPAddress.Loopback, 0);
        gone.Start();
        int port = ((IPEndPoint)gone.LocalEndpoint).Port;
        gone.Stop();
        using var till = new Till(("receiptPrinter", "printer.raw", new() { ["host"] = "127.0.0.1", ["tcpPort"] = port.ToString() }));
        var printer = till.Get<IReceiptPrinter>("receiptPrinter");
        // The printer must notice the refused connection, switch to NotConnected and set a status
        // text.
        Until(() => printer.Status == DeviceStatus.NotConnected);
        Assert.False(string.IsNullOrEmpty(printer.StatusText));
        // Printing while disconnected must not throw, or the test fails.
        printer.Print(new ReceiptDocument(printer.Columns).Text("lost"));
    }

    /// <summary>
    /// Polls every 20 ms for up to five seconds, then asserts once more so that a condition met
    /// right at the deadline still passes.
    /// </summary>
    static void Until(Func<bool> done)
    {
        var end = DateTime.UtcNow.AddSeconds(5);
        while (!done() && DateTime.UtcNow < end) Thread.Sleep(20);
        Assert.True(done());
    }

    /// <summary>The devices of a saved setup, made and started as DeviceManager does.</summary>
    sealed class Till : IDisposable
    {
        public readonly ProfileCatalog Catalog;
        public readonly DeviceFactory Factory;
        readonly Dictionary<string, IDevice> _devices = new();
        readonly string _dir = Fixture.TempPath();

        public Till(params (string Role, string Profile, Dictionary<string, string> Values)[] roles)
        {
            var config = new PeripheralConfig();
            foreach (var r in roles)
            {
                config.Role(r.Role).Profile = r.Profile;
                config.Role(r.Role).Settings[r.Profile] = r.Values;
            }
            // The setup is saved and then read back by a separate PeripheralStore, so devices are
            // built only from what survived the file round trip.
            new PeripheralStore(Path.Combine(_dir, PeripheralStore.FileName)).Save(config);
            var store = new PeripheralStore(Path.Combine(_dir, PeripheralStore.FileName));
            Catalog = new ProfileCatalog(Path.Combine(_dir, "devices"));
            // Translate drops the "Display." prefix from each key, so labels show the rest of the
            // key. The printer callback reads _devices when it is called, so a drawer can use a
            // printer created later in the same loop.
            Factory = new DeviceFactory(Catalog, new DisplayText { Translate = k => k.Substring("Display.".Length) }, () => Get<IReceiptPrinter>("receiptPrinter"));
            foreach (var role in DeviceRoles.All)
            {
                // Roles with no saved entry, or saved but disabled, get no device.
                if (!store.Current.Roles.TryGetValue(role, out var saved) || !saved.IsEnabled) continue;
                var device = Factory.Create(DeviceFields.Setup(role, Catalog.Get(saved.Profile), saved.ValuesOf(saved.Profile)));
                _devices[role] = device;
                device.Start();
            }
        }

        /// <summary>
        /// Returns null for a role with no device, and the cast throws if the device has another
        /// type.
        /// </summary>
        public T Get<T>(string role) where T : class => _devices.TryGetValue(role, out var d) ? (T)d : null;

        public void Dispose()
        {
            // Devices are disposed before the folder holding their setup is deleted.
            foreach (var d in _devices.Values) d.Dispose();
            Directory.Delete(_dir, true);
        }
    }

    /// <summary>A loopback TCP peer standing in for the device: keeps what it receives, sends what it is given.</summary>
    sealed class Peer : IDisposable
    {
        /// <summary>
        /// Port 0 gives a free loopback port, which Setting reads back for the driver.
        /// </summary>
        readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        readonly MemoryStream _received = new();
        TcpClient _client;

        public Peer()
        {
            _listener.Start();
            // Accepts one client on a background task and appends everything it reads to _received
            // under the lock. The empty catch ends the task once Dispose closes the socket.
            Task.Run(() =>
            {
                try
                {
                    _client = _listener.AcceptTcpClient();
                    var stream = _client.GetStream();
                    var buffer = new byte[1024];
                    // Read returns 0 when the driver closes its side, which ends the loop.
                    for (int n; (n = stream.Read(buffer, 0, buffer.Length)) > 0;)
                        lock (_received) _received.Write(buffer, 0, n);
                }
                catch (Exception) { }
            });
        }

        public Dictionary<string, string> Setting() => new()
        {
            ["link"] = "tcp", ["host"] = "127.0.0.1", ["tcpPort"] = ((IPEndPoint)_listener.LocalEndpoint).Port.ToString()
        };

        /// <summary>
        /// Returns a copy taken under the same lock the reader task writes under.
        /// </summary>
        public byte[] Bytes { get { lock (_received) return _received.ToArray(); } }
        /// <summary>
        /// Decodes with the same WeightParser.Latin1 encoding that Send uses to encode.
        /// </summary>
        public string Text => WeightParser.Latin1.GetString(Bytes);

        public void Send(string text)
        {
            // Waits for a driver to connect, because before that there is no client to write to.
            Until(() => _client != null);
            var data = WeightParser.Latin1.GetBytes(text);
            _client.GetStream().Write(data, 0, data.Length);
        }

        public void Dispose()
        {
            // _client stays null if no driver ever connected.
            _client?.Close();
            _listener.Stop();
        }
    }
}
