/*
 * Shows the customer display as a window on a secondary monitor and does all window work on the
 * application's UI dispatcher. Start subscribes to monitor changes and queues Place, which picks a
 * monitor from the setup, creates or moves the window, and reports Online or Error through
 * StatusChanged. Show can be called from any thread: it stores the newest state and queues at most
 * one Render, so a burst of updates draws once with the last state. _current keeps the last drawn
 * state so that a window created later starts from it.
 */
using MireBex.Core.Devices;
using MireBex.Infrastructure;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;

namespace MireBex.Devices
{
    public class CustomerScreen : ICustomerDisplay
    {
        private readonly Dispatcher _dispatcher;
        private CustomerScreenWindow _window;
        private CustomerDisplayState _current = CustomerDisplayState.Idle();
        private CustomerDisplayState _pending;
        private bool _scheduled;
        private bool _disposed;

        public CustomerScreen(DeviceSetup setup)
        {
            Setup = setup;
            // The dispatcher is taken from the running WPF application, so the screen must be
            // constructed while Application.Current exists.
            _dispatcher = Application.Current.Dispatcher;
        }

        public DeviceSetup Setup { get; }

        public string Name { get { return Setup.Name; } }

        /// <summary>
        /// This is a 1-based monitor number from the setup; 0 (the default) or less lets FindTarget
        /// pick the first non-primary monitor.
        /// </summary>
        private int Monitor { get { return Setup.Int("monitor", 0); } }

        public DeviceStatus Status { get; private set; } = DeviceStatus.NotStarted;

        public string StatusText { get; private set; }

        public event EventHandler StatusChanged;

        public void Start()
        {
            SystemEvents.DisplaySettingsChanged += OnDisplaysChanged;
            _dispatcher.BeginInvoke(new Action(Place));
        }

        public void Show(CustomerDisplayState state)
        {
            lock (this)
            {
                _pending = state;
                // A render is already queued and will pick up this newer _pending, so no second
                // BeginInvoke is needed. If Show is called three times before the dispatcher runs,
                // only the third state is drawn.
                if (_scheduled)
                    return;
                _scheduled = true;
            }
            _dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)Render);
        }

        // 一次 BeginInvoke 取走最后一版 _pending，随后追加的请求落入下一次渲染。
        private void Render()
        {
            CustomerDisplayState state;
            lock (this)
            {
                state = _pending;
                _pending = null;
                _scheduled = false;
            }
            // A null state or a disposed screen draws nothing, and _current keeps the last state
            // that was drawn.
            if (state == null || _disposed) return;
            _current = state;
            try
            {
                _window?.Render(state);
            }
            catch (Exception ex)
            {
                Log.Error("Customer screen render", ex);
            }
        }

        private void OnDisplaysChanged(object sender, EventArgs e)
        {
            // 延后到调度器上重排，不在系统事件回调里同步执行
            _dispatcher.BeginInvoke((Action)Place);
        }

        private void Place()
        {
            if (_disposed) return;
            try
            {
                string reason;
                var target = FindTarget(out reason);
                if (target == null)
                {
                    // Without a usable monitor the window closes and the device reports Error; a
                    // later display change can bring it back.
                    CloseWindow();
                    SetStatus(DeviceStatus.Error, reason);
                    return;
                }
                if (_window == null)
                {
                    // When the setup omits them, the image folder defaults to screen under the
                    // data directory and slideSeconds defaults to 8.
                    var folder = Setup.Get("imageFolder") ?? Path.Combine(AppHost.DataDirectory, "screen");
                    _window = new CustomerScreenWindow(folder, Setup.Int("slideSeconds", 8));
                    // A new window first draws the state kept in _current, so it does not start
                    // blank after being recreated.
                    _window.Render(_current);
                    _window.PlaceOn(target.Value.Bounds);
                    _window.Show();
                    // 显示后再放置一次，纠正起始位置
                    _window.PlaceOn(target.Value.Bounds);
                }
                else
                {
                    _window.PlaceOn(target.Value.Bounds);
                }
                SetStatus(DeviceStatus.Online, target.Value.Description);
            }
            catch (Exception ex)
            {
                Log.Error("Customer screen", ex);
                SetStatus(DeviceStatus.Error, ex.Message);
            }
        }

        private MonitorInfo? FindTarget(out string reason)
        {
            reason = null;
            var displays = Monitors.All();
            if (Monitor > 0)
            {
                // With monitor set to 3 and only two monitors attached, this reports
                // MonitorMissing; a configured monitor that turns out to be primary is refused as
                // well.
                if (Monitor > displays.Count)
                {
                    reason = Loc.F("Devices.Screen.MonitorMissing", Monitor);
                    return null;
                }
                var chosen = displays[Monitor - 1];
                if (chosen.IsPrimary)
                {
                    reason = Loc.T("Devices.Screen.IsPrimary");
                    return null;
                }
                return chosen;
            }
            var second = displays.FirstOrDefault(m => !m.IsPrimary);
            // When every monitor is primary, FirstOrDefault on the struct yields a default
            // MonitorInfo, and its zero width signals that no second monitor exists.
            if (second.Bounds.Width == 0)
            {
                reason = Loc.T("Devices.Screen.NoSecond");
                return null;
            }
            return second;
        }

        private void CloseWindow()
        {
            if (_window == null) return;
            var window = _window;
            _window = null;
            window.Close();
        }

        private void SetStatus(DeviceStatus status, string text)
        {
            // StatusChanged is raised only when the status or the text actually changes, and a
            // throwing handler is logged instead of breaking Place.
            if (Status == status && StatusText == text) return;
            Status = status;
            StatusText = text;
            try { StatusChanged?.Invoke(this, EventArgs.Empty); } catch (Exception ex) { Log.Error("Customer screen status handler", ex); }
        }

        public void Dispose()
        {
            _disposed = true;
            SystemEvents.DisplaySettingsChanged -= OnDisplaysChanged;
            // The window belongs to the UI dispatcher, so it is closed directly when already on
            // that thread and queued there otherwise.
            if (_dispatcher.CheckAccess())
                CloseWindow();
            else
                _dispatcher.BeginInvoke(new Action(CloseWindow));
        }
    }
}
