/*
 * Simulates a scale and a line display as small always-on-top tool windows. SimulatedDevice gives
 * each device its own STA background thread with its own dispatcher. Start launches that thread,
 * and RunWindow builds the window from the subclass's CreateContent, shows it and runs the
 * dispatcher loop until Dispose shuts it down. Subclasses post work onto that thread through
 * Invoke so that their controls are touched there. The scale turns the typed weight and the stable
 * checkbox into WeightReading events, and the display renders each CustomerDisplayState as a 20 by
 * 2 character layout.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MireBex.Core.Devices;
using MireBex.Infrastructure;

namespace MireBex.Devices
{
    public abstract class SimulatedDevice : IDevice
    {
        private Dispatcher _dispatcher;
        private Window _window;
        /// <summary>
        /// Marked volatile because Dispose sets it from the caller's thread while the window thread
        /// reads it in Closing and RunWindow.
        /// </summary>
        private volatile bool _disposed;

        protected SimulatedDevice(DeviceSetup setup)
        {
            Setup = setup;
            Title = DeviceManager.DisplayName(setup.Profile);
            SimulatedText = Loc.T("Devices.Simulated");
        }

        public DeviceSetup Setup { get; }

        public string Name { get { return Setup.Name; } }

        protected string Title { get; }

        private string SimulatedText { get; }

        public DeviceStatus Status { get; private set; } = DeviceStatus.NotStarted;

        public string StatusText { get { return SimulatedText; } }

        public event EventHandler StatusChanged;

        /// <summary>
        /// Extra leftward shift from the bottom-right corner, so that several simulated windows do
        /// not sit on top of each other.
        /// </summary>
        protected virtual double Offset { get { return 0; } }

        protected abstract UIElement CreateContent();

        public void Start()
        {
            var thread = new Thread(() =>
            {
                try
                {
                    RunWindow();
                }
                catch (Exception ex)
                {
                    // Any failure while building or running the window marks the device Error; a
                    // throwing status handler is swallowed so the thread ends quietly.
                    Log.Error("Simulated device " + Setup.Role, ex);
                    Status = DeviceStatus.Error;
                    try { StatusChanged?.Invoke(this, EventArgs.Empty); } catch (Exception) { }
                }
            })
            {
                IsBackground = true,
                Name = "Simulated " + Setup.Role
            };
            // WPF windows need an STA thread, and IsBackground lets the process exit without
            // waiting for this loop.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        private void RunWindow()
        {
            _dispatcher = Dispatcher.CurrentDispatcher;
            _window = new Window
            {
                Title = Title,
                Content = CreateContent(),
                ShowActivated = false,
                Topmost = true,
                ShowInTaskbar = false,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStyle = WindowStyle.ToolWindow,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -10000 // 量尺前先放到屏外
            };
            // Closing is cancelled until Dispose has run, so the user cannot close the window
            // while the device is live.
            _window.Closing += (s, e) => e.Cancel = !_disposed;
            _window.ContentRendered += (s, e) =>
            {
                var work = SystemParameters.WorkArea;
                // The window is placed once it has rendered, when its actual size is known. With a
                // work area ending at 1920, a window 200 wide and Offset 190, Left is 1920 - 200 -
                // 16 - 190 = 1514.
                _window.Left = work.Right - _window.ActualWidth - 16 - Offset;
                _window.Top = work.Bottom - _window.ActualHeight - 16;
            };
            // Dispose may have run while the window was being built; in that case the window is
            // never shown and the thread ends without a dispatcher loop.
            if (_disposed) return;
            _window.Show();
            Status = DeviceStatus.Online;
            try { StatusChanged?.Invoke(this, EventArgs.Empty); } catch (Exception ex) { Log.Error("Simulated device status handler", ex); }
            // Blocks this thread to process queued work until BeginInvokeShutdown from Dispose
            // stops the loop.
            Dispatcher.Run();
        }

        protected void Invoke(Action action)
        {
            // An action posted before RunWindow has captured the dispatcher is dropped.
            _dispatcher?.BeginInvoke(action);
        }

        public void Dispose()
        {
            _disposed = true;
            Status = DeviceStatus.Stopped;
            var dispatcher = _dispatcher;
            if (dispatcher == null) return;
            dispatcher.BeginInvoke(new Action(() => _window?.Close()));
            // The close is queued first, and the shutdown runs at ApplicationIdle, after that
            // close.
            dispatcher.BeginInvokeShutdown(DispatcherPriority.ApplicationIdle);
        }
    }

    public class SimulatedScaleDevice : SimulatedDevice, IScale
    {
        private readonly string _stableText = Loc.T("Devices.Sim.Stable");
        private TextBox _weight;
        private CheckBox _stable;
        /// <summary>
        /// Gross weight at the last Tare; each reading subtracts it.
        /// </summary>
        private decimal _tare;

        public SimulatedScaleDevice(DeviceSetup setup) : base(setup) { }

        public WeightReading Last { get; private set; }

        public bool CanTare { get { return true; } }

        public bool CanZero { get { return true; } }

        public event EventHandler<WeightReading> WeightChanged;

        public void Tare()
        {
            Invoke(() =>
            {
                // Taking the current gross as the tare makes the next net reading 0, and Zero does
                // the same through Tare.
                _tare = Gross();
                Update();
            });
        }

        public void Zero()
        {
            Tare();
        }

        protected override UIElement CreateContent()
        {
            _weight = new TextBox
            {
                Width = 120,
                Text = "0.000",
                FontSize = 20,
                HorizontalContentAlignment = HorizontalAlignment.Right,
                Padding = new Thickness(4)
            };
            _stable = new CheckBox
            {
                Content = _stableText,
                IsChecked = true,
                Margin = new Thickness(0, 10, 0, 0)
            };
            _weight.TextChanged += (s, e) => Update();
            _stable.Checked += (s, e) => Update();
            _stable.Unchecked += (s, e) => Update();
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(_weight);
            row.Children.Add(new TextBlock { Text = " kg", FontSize = 20, VerticalAlignment = VerticalAlignment.Center });
            var panel = new StackPanel
            {
                Margin = new Thickness(16)
            };
            panel.Children.Add(row);
            panel.Children.Add(_stable);
            // Raises an initial reading so that Last holds a value once the window content exists.
            Update();
            return panel;
        }

        private decimal Gross()
        {
            decimal value;
            // Commas are read as decimal points, so "1,250" becomes 1.25, and text that does not
            // parse counts as 0.
            return decimal.TryParse(_weight.Text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out value) ? value : 0m;
        }

        private void Update()
        {
            // Every text or checkbox change produces a fresh reading with Kilograms equal to
            // Value, since the unit is kg. With a gross of 2.5 and a tare of 0.3, the reading is
            // 2.2.
            var net = Gross() - _tare;
            Last = new WeightReading
            {
                Value = net,
                Unit = "kg",
                Kilograms = net,
                Stable = _stable.IsChecked == true,
                Time = DateTime.Now
            };
            try { WeightChanged?.Invoke(this, Last); } catch (Exception ex) { Log.Error("Simulated scale handler", ex); }
        }
    }

    public class SimulatedDisplayDevice : SimulatedDevice, ICustomerDisplay
    {
        private const int Cols = 20;
        private const int Rows = 2;
        private readonly DisplayText _text;
        private TextBlock _screen;
        /// <summary>
        /// Starts from the hub's current state, so a display created mid-sale shows what the other
        /// displays already show.
        /// </summary>
        private CustomerDisplayState _state = CustomerDisplayHub.Current;

        public SimulatedDisplayDevice(DeviceSetup setup, DisplayText text) : base(setup)
        {
            _text = text;
        }

        protected override double Offset { get { return 190; } }

        public void Show(CustomerDisplayState state)
        {
            _state = state;
            // Render reads _state when it runs on the window thread, so several Show calls made
            // before it runs draw the latest state.
            Invoke(Render);
        }

        private void Render()
        {
            // Nothing is drawn until CreateContent has built the text block, and CreateContent
            // then renders once itself.
            if (_screen != null)
                _screen.Text = string.Join("\n", LineDisplayLayout.Build(_state, Cols, Rows, _text));
        }

        protected override UIElement CreateContent()
        {
            _screen = new TextBlock
            {
                FontFamily = new FontFamily("Consolas, SimSun"),
                FontSize = 22,
                Foreground = new SolidColorBrush(Color.FromRgb(0x4a, 0xf2, 0xc8))
            };
            Render();
            return new Border
            {
                Background = Brushes.Black,
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(12),
                Child = _screen
            };
        }
    }
}
