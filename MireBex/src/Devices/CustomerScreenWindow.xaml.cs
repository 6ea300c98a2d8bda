/*
 * Drives the customer-facing window for a point-of-sale screen. While idle it cross-fades through
 * image slides and shows a clock; during a sale it lists the lines, a summary of promotions,
 * discount and tax, and the total, paid and change amounts. The owner sets its position with
 * PlaceOn and passes each new CustomerDisplayState to Render. Render switches the visible panel
 * and starts the slide and clock timers only in idle mode. Slides are loaded once in the
 * constructor, and both timers stop when the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MireBex.Core.Devices;
using MireBex.Infrastructure;

namespace MireBex.Devices
{
    public partial class CustomerScreenWindow : Window
    {
        /// <summary>
        /// Its interval is set in the constructor, so it never ticks faster than every 3 seconds.
        /// </summary>
        private readonly DispatcherTimer _slideTimer = new DispatcherTimer();
        private readonly DispatcherTimer _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private List<string> _slides = new List<string>();
        /// <summary>
        /// Starts at -1 so the first NextSlide call lands on index 0.
        /// </summary>
        private int _slideIndex = -1;
        /// <summary>
        /// True while SlideA holds the visible image; it flips after each cross-fade starts.
        /// </summary>
        private bool _showingA;

        public CustomerScreenWindow(string imageFolder, int slideSeconds)
        {
            InitializeComponent();
            // Clamps short or zero settings: a slideSeconds of 0 or 2 becomes 3 seconds.
            _slideTimer.Interval = TimeSpan.FromSeconds(Math.Max(3, slideSeconds));
            _slideTimer.Tick += (s, e) => NextSlide();
            // Shows the first slide right away, but the timers only run once Render receives an
            // idle state.
            LoadSlides(imageFolder);
            _clockTimer.Tick += (s, e) => UpdateClock();
            // Stops both timers so no tick runs against a closed window.
            Closed += (s, e) => { _slideTimer.Stop(); _clockTimer.Stop(); };
        }

        /// <summary>Aligns the window exactly over the chosen screen's bounds (physical pixels)
        /// and keeps it above the POS screen while it's open.</summary>
        public void PlaceOn(Int32Rect bounds)
        {
            // EnsureHandle creates the native window if needed, so PlaceOn works even before Show.
            var hwnd = new WindowInteropHelper(this).EnsureHandle();
            // HWND_TOPMOST keeps the window above normal windows, and SWP_NOACTIVATE avoids taking
            // focus from the POS window.
            NativeMethods.SetWindowPos(hwnd, NativeMethods.HWND_TOPMOST,
                bounds.X, bounds.Y, bounds.Width, bounds.Height, NativeMethods.SWP_NOACTIVATE);
        }

        public void Render(CustomerDisplayState s)
        {
            // A null state is treated as Idle, and the method returns at the visibility check
            // below before it reads any member of s.
            var mode = s?.Mode ?? DisplayMode.Idle;
            IdlePanel.Visibility = mode == DisplayMode.Idle ? Visibility.Visible : Visibility.Collapsed;
            ClosedPanel.Visibility = mode == DisplayMode.Closed ? Visibility.Visible : Visibility.Collapsed;
            // Active sale, paying and change all share the sale panel and differ only in the
            // labels below.
            SalePanel.Visibility = mode == DisplayMode.ActiveSale || mode == DisplayMode.Paying || mode == DisplayMode.Change
                ? Visibility.Visible : Visibility.Collapsed;

            if (mode == DisplayMode.Idle)
            {
                _slideTimer.Start();
                _clockTimer.Start();
                UpdateClock();
            }
            else
            {
                _slideTimer.Stop();
                _clockTimer.Stop();
            }

            // Idle and closed texts are refreshed on every call, even while their panels are
            // hidden.
            var store = AppHost.Store.StoreName;
            IdleTitle.Text = Loc.T("Display.Welcome");
            IdleStore.Text = store;
            ClosedText.Text = Loc.T("Display.Closed");
            ClosedStore.Text = store;

            if (SalePanel.Visibility != Visibility.Visible) return;

            StoreText.Text = store;
            ItemCountText.Text = Loc.F("Display.ItemCount", Loc.Qty(s.ItemCount));
            ItemCountChip.Visibility = s.ItemCount == 0 ? Visibility.Collapsed : Visibility.Visible;

            // Calc stays empty for a quantity of 1. The unit is added only for weighed lines that
            // have one, giving quantity, unit, "×" and then unit price.
            LinesList.ItemsSource = s.Lines.Select(l => new
            {
                l.Name,
                Amount = Loc.Money(l.Amount),
                Calc = l.Quantity == 1 ? "" : Loc.Qty(l.Quantity) + (l.IsWeighed && !string.IsNullOrEmpty(l.Unit) ? " " + l.Unit : "") + " × " + Loc.Money(l.UnitPrice),
                Promotion = l.Promotion ?? ""
            }).ToList();
            // Keeps the most recently added line in view.
            LinesScroller.ScrollToEnd();

            // Summary rows are rebuilt from scratch on each render.
            SummaryRows.Children.Clear();
            // With no discount and no tax, only the total is shown.
            if (s.Discount != 0 || s.Tax != 0)
            {
                // Subtotal, each promotion individually, any remaining discount, then tax.
                AddRow(Loc.T("Pos.Subtotal"), Loc.Money(s.Subtotal));
                var promos = s.Promotions ?? new KeyValuePair<string, decimal>[0];
                foreach (var p in promos) AddRow(p.Key, "-" + Loc.Money(p.Value), saving: true);
                // Whatever discount the listed promotions do not explain is shown as one row; a
                // Discount of 5 with promotions summing to 3 shows 2.
                var coupon = s.Discount - promos.Sum(p => p.Value);
                if (coupon != 0) AddRow(Loc.T("Pos.Discount"), "-" + Loc.Money(coupon));
                if (s.Tax != 0) AddRow(Loc.T("Pos.Tax"), Loc.Money(s.Tax));
            }
            // Reads "Total" while items are being scanned and "Due" once payment starts.
            TotalLabel.Text = Loc.T(mode == DisplayMode.ActiveSale ? "Display.Total" : "Display.Due");
            TotalText.Text = Loc.Money(s.Total);

            ChangePanel.Visibility = mode == DisplayMode.Change ? Visibility.Visible : Visibility.Collapsed;
            // In change mode a negative total, which is money going back to the customer, shows
            // s.Change as a payout and hides the paid/change panel.
            if (mode == DisplayMode.Change && s.Total < 0)
            {
                TotalLabel.Text = Loc.T("Display.Payout");
                TotalText.Text = Loc.Money(s.Change);
                ChangePanel.Visibility = Visibility.Collapsed;
            }
            PaidLabel.Text = Loc.T("Display.Paid");
            PaidText.Text = Loc.Money(s.Paid);
            ChangeLabel.Text = Loc.T("Display.Change");
            ChangeText.Text = Loc.Money(s.Change);
        }

        /// <summary>
        /// Short time and long date in the display culture. The weekday name is appended only when
        /// the long date pattern lacks a day-name token, because "ddd" also matches "dddd".
        /// </summary>
        private void UpdateClock()
        {
            var now = DateTime.Now;
            IdleTime.Text = now.ToString("t", Loc.Culture);
            var date = now.ToString("D", Loc.Culture);
            if (!Loc.Culture.DateTimeFormat.LongDatePattern.Contains("ddd"))
                date += " " + now.ToString("dddd", Loc.Culture);
            IdleDate.Text = date;
        }

        /// <summary>
        /// Value is docked right and the label fills the rest, trimmed with an ellipsis. Saving
        /// rows colour both texts with the success brush.
        /// </summary>
        private void AddRow(string label, string value, bool saving = false)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            var valueBrush = saving ? (Brush)FindResource("Brush.Success") : null;
            var valueText = new TextBlock { Text = value, FontSize = 32 };
            if (valueBrush != null) valueText.Foreground = valueBrush;
            DockPanel.SetDock(valueText, Dock.Right);
            row.Children.Add(valueText);
            row.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 32,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 16, 0),
                Foreground = valueBrush ?? (Brush)FindResource("Brush.TextSecondary")
            });
            SummaryRows.Children.Add(row);
        }

        /// <summary>
        /// Keeps only jpg, jpeg, png and bmp files, matched case-insensitively and sorted by path.
        /// Any error is logged and leaves the list empty, which shows the NoImage placeholder.
        /// </summary>
        private void LoadSlides(string folder)
        {
            try
            {
                if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                    _slides = Directory.GetFiles(folder)
                        .Where(f => new[] { ".jpg", ".jpeg", ".png", ".bmp" }.Contains(Path.GetExtension(f).ToLowerInvariant()))
                        .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                        .ToList();
            }
            catch (Exception ex) { Log.Error("Customer screen images", ex); }
            NoImage.Visibility = _slides.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NextSlide();
        }

        private void NextSlide()
        {
            if (_slides.Count == 0) return;
            // Wraps around: with 3 slides the index goes 0, 1, 2, 0.
            _slideIndex = (_slideIndex + 1) % _slides.Count;
            BitmapImage bmp;
            try
            {
                bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad decodes the whole file during EndInit, so the file is not held open
                // afterwards.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = new Uri(_slides[_slideIndex]);
                // Decode near the customer monitor's width so a 4K photo doesn't pin ~33 MB
                // of native memory when it only ever draws at 1920px.
                bmp.DecodePixelWidth = 1920;
                bmp.EndInit();
                bmp.Freeze(); // cross-thread safe
            }
            catch (Exception ex) { Log.Error("Customer screen image " + _slides[_slideIndex], ex); return; }

            // Two image elements alternate, with one fading in while the other fades out over 800
            // ms. A failed load returns above with _showingA unchanged, and the index has already
            // advanced, so the next tick tries the following file.
            var incoming = _showingA ? SlideB : SlideA;
            var outgoing = _showingA ? SlideA : SlideB;
            incoming.Source = bmp;
            incoming.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(800)));
            outgoing.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(800)));
            _showingA = !_showingA;
        }

        private static class NativeMethods
        {
            public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
            public const uint SWP_NOACTIVATE = 0x0010;
            [DllImport("user32.dll", SetLastError = true)]
            public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
                int x, int y, int cx, int cy, uint flags);
        }
    }
}
