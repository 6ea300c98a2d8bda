/*
 * Keypad dialog that builds a decimal value as a text string, limits its integer length and
 * decimal places, and returns it through Ask or AskWeight. For weights, PrepareWeight can attach a
 * scale. While _follow is set, the scale's readings overwrite the display, and OK is enabled only
 * for a stable, positive reading. Typing or editing calls StopFollowingScale and returns to manual
 * entry until Use scale is pressed. Scale events are queued to the dispatcher, and an exception
 * while attaching or updating from the scale detaches it, leaving a plain keypad.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using MireBex.Core.Devices;
using MireBex.CustomControl;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    /// <summary>
    /// Numeric keypad dialog — for quantities and weights. Returns the value entered.
    ///
    /// Mouse and keyboard both work: digits as typed, decimal point, backspace, enter.
    /// </summary>
    public partial class NumberPadDialog : DialogWindow
    {
        /// <summary>
        /// Maximum digits after the point; 0 disables the dot entirely.
        /// </summary>
        private readonly int _decimals;
        /// <summary>
        /// The entered value as invariant text, always with '.' as separator. "0" stands for empty,
        /// so the first digit replaces it.
        /// </summary>
        private string _text;

        public NumberPadDialog(string title, decimal initial, int decimals)
        {
            InitializeComponent();
            Title = title;
            _decimals = decimals;
            // Example: initial 2.5 with 2 decimals shows "2.5"; trailing zeros are dropped by the
            // "#" places.
            _text = initial == 0 ? "0" : initial.ToString(decimals == 0 ? "0" : "0.##########", CultureInfo.InvariantCulture);
            DotButton.IsEnabled = decimals > 0;

            PreviewKeyDown += OnKey;
            PreviewTextInput += OnText;
            Refresh();
        }

        /// <summary>
        /// Text ending in a dot, such as "12.", still parses as 12; anything unparsable reads as 0.
        /// </summary>
        public decimal Value => decimal.TryParse(_text, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : 0;

        public static decimal? Ask(string title, decimal initial, int decimals)
        {
            var dialog = new NumberPadDialog(title, initial, decimals);
            // Null means the dialog was not accepted.
            return dialog.ShowModal() ? dialog.Value : (decimal?)null;
        }

        // --- Scale --------------------------------------------------------

        private IScale _scale;
        private string _unit;
        private bool _follow;                 // Display is showing the scale, not typed input.

        /// <summary>
        /// Asks for a weight. When a scale is connected and reporting, the reading fills the
        /// display and Accept is enabled only while it is stable. Without one (or when there
        /// is none configured) this is an ordinary numeric keypad.
        /// </summary>
        public static decimal? AskWeight(string title, string unit)
        {
            var dialog = PrepareWeight(title, unit);
            return dialog.ShowModal() ? dialog.Value : (decimal?)null;
        }

        internal static NumberPadDialog PrepareWeight(string title, string unit)
        {
            var dialog = new NumberPadDialog(title, 0, 3);     // weights to 3 decimals
            try
            {
                var scale = Devices.DeviceManager.Scale;
                // Converting 1 kg probes whether the unit is known; an unconvertible unit leaves
                // the pad without a scale.
                if (scale != null && WeightParser.FromKilograms(1, unit) != null)
                    dialog.AttachScale(scale, unit);
            }
            catch (Exception ex)
            {
                // A scale that misbehaves must not take the keypad with it — degrade to typing.
                Log.Error("Scale in weight pad", ex);
                // Reverts any partial attachment: it unsubscribes, shows "0", enables OK and hides
                // the scale panel.
                dialog.DetachScale();
            }
            return dialog;
        }

        internal bool FollowsScale => _follow && _scale != null;

        private void AttachScale(IScale scale, string unit)
        {
            _scale = scale;
            _unit = unit;
            _follow = true;
            ScalePanel.Visibility = Visibility.Visible;
            TareButton.Visibility = scale.CanTare ? Visibility.Visible : Visibility.Collapsed;
            ZeroButton.Visibility = scale.CanZero ? Visibility.Visible : Visibility.Collapsed;

            scale.WeightChanged += OnWeightChanged;
            scale.StatusChanged += OnScaleStatusChanged;
            // Unsubscribing on Closed stops the scale from keeping this window referenced and from
            // updating it after it is gone.
            Closed += (s, e) =>
            {
                scale.WeightChanged -= OnWeightChanged;
                scale.StatusChanged -= OnScaleStatusChanged;
            };
            UpdateScale();
        }

        private void DetachScale()
        {
            if (_scale != null)
            {
                _scale.WeightChanged -= OnWeightChanged;
                _scale.StatusChanged -= OnScaleStatusChanged;
            }
            _scale = null;
            _follow = false;
            _text = "0";
            Refresh();
            OkButton.IsEnabled = true;
            ScalePanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Readings are handled on the dialog's dispatcher, and exceptions there go through
        /// SafeUpdateScale instead of escaping.
        /// </summary>
        private void OnWeightChanged(object sender, WeightReading e) =>
            Dispatcher.BeginInvoke(new Action(SafeUpdateScale));

        private void OnScaleStatusChanged(object sender, EventArgs e) =>
            Dispatcher.BeginInvoke(new Action(SafeUpdateScale));

        private void SafeUpdateScale()
        {
            try { UpdateScale(); }
            catch (Exception ex)
            {
                Log.Error("Scale in weight pad", ex);
                DetachScale();
            }
        }

        /// <summary>
        /// The value in the entry unit, rounded to the keypad's three decimals. True when
        /// the scale is online and the reading is stable and above zero.
        /// </summary>
        private bool ScaleReady(out decimal value)
        {
            value = 0;
            var r = _scale?.Last;
            if (r == null || _scale.Status != DeviceStatus.Online) return false;
            // Example: a converted 1.2345 rounds to 1.235. A null conversion counts as 0, which is
            // never ready.
            value = Math.Round(WeightParser.FromKilograms(r.Kilograms, _unit) ?? 0, 3, MidpointRounding.AwayFromZero);
            return r.Stable && value > 0;
        }

        private void UpdateScale()
        {
            if (_scale == null) return;

            bool ready = ScaleReady(out var value);
            var reading = _scale.Last;
            string state; Brush tone;
            // Checks run in priority order: offline or no reading, then unstable, then empty, then
            // stable.
            if (_scale.Status != DeviceStatus.Online || reading == null)
            {
                state = Loc.T("Scale.Offline");   tone = (Brush)FindResource("Brush.Danger");
            }
            else if (!reading.Stable)
            {
                state = Loc.T("Scale.Unstable");  tone = (Brush)FindResource("Brush.Warning");
            }
            else if (value <= 0)
            {
                state = Loc.T("Scale.Empty");     tone = (Brush)FindResource("Brush.Warning");
            }
            else
            {
                state = Loc.T("Scale.Stable");    tone = (Brush)FindResource("Brush.Success");
            }
            ScaleDot.Fill = tone;
            // In manual mode the dot colour still tracks the scale, but the text says manual and
            // the Use scale button is offered.
            ScaleText.Text = _follow ? state : Loc.T("Scale.Manual");
            UseScaleButton.Visibility = _follow ? Visibility.Collapsed : Visibility.Visible;

            if (!_follow) return;

            // The display and OK follow the scale only while following. A missing reading shows
            // "0" and keeps OK disabled.
            _text = reading == null ? "0" : value.ToString("0.000", CultureInfo.InvariantCulture);
            Refresh();
            OkButton.IsEnabled = ready;
        }

        /// <summary>Typing takes the pad away from the scale until the scale is chosen again.</summary>
        private void StopFollowingScale()
        {
            if (!_follow) return;
            _follow = false;
            // Resetting to "0" lets the first typed digit replace the weight rather than append to
            // it. UpdateScale then switches the panel to manual.
            _text = "0";
            Refresh();
            OkButton.IsEnabled = true;
            UpdateScale();
        }

        private void OnUseScale(object sender, RoutedEventArgs e)
        {
            _follow = true;
            UpdateScale();
        }

        private void OnTare(object sender, RoutedEventArgs e) => _scale?.Tare();
        private void OnZero(object sender, RoutedEventArgs e) => _scale?.Zero();

        private void TryAccept()
        {
            // OK and Enter both come here; while following, readiness is checked again at accept
            // time rather than relying on the button state.
            if (_follow && !ScaleReady(out _)) return;   // never accept an unstable or empty scale
            Accept();
        }

        private void Refresh() => Display.Text = _text;

        /// <summary>Appends a digit (or "00"), respecting the decimal rule and a sane length.</summary>
        private void Append(string digits)
        {
            StopFollowingScale();
            if (_text == "0")
            {
                // A double zero on an empty value is ignored so the display never reads "00".
                if (digits == "00") return;
                _text = "";
            }
            int dot = _text.IndexOf('.');
            // Example with 3 decimals: "1.2" plus "00" makes 1 + 2 = 3 places and becomes "1.200";
            // another digit would make 4 and is dropped.
            if (dot >= 0 && _text.Length - dot - 1 + digits.Length > _decimals) return;   // too precise
            // The integer part stops at 10 characters; after the dot only the decimal rule
            // applies.
            if (dot < 0 && _text.Length >= 10) return;                                    // too long
            _text += digits;
            // Restores "0" if the emptied text received no digits.
            if (_text.Length == 0) _text = "0";
            Refresh();
        }

        private void OnDigit(object sender, RoutedEventArgs e) => Append((string)((Button)sender).Content);

        private void OnDot(object sender, RoutedEventArgs e)
        {
            StopFollowingScale();
            // No dot for integer pads and never a second one; on "0" this gives "0.".
            if (_decimals == 0 || _text.Contains(".")) return;
            _text += ".";
            Refresh();
        }

        private void OnBackspace(object sender, RoutedEventArgs e)
        {
            StopFollowingScale();
            // Deleting the last character falls back to "0", so "0." backspaces to "0".
            _text = _text.Length <= 1 ? "0" : _text.Substring(0, _text.Length - 1);
            Refresh();
        }

        private void OnClear(object sender, RoutedEventArgs e)
        {
            StopFollowingScale();
            _text = "0";
            Refresh();
        }

        private void OnOk(object sender, RoutedEventArgs e) => TryAccept();

        private void OnText(object sender, TextCompositionEventArgs e)
        {
            // Keyboard: accept numbers and a single decimal separator.
            string t = e.Text;
            // Comma is treated as the decimal point. Every other character is swallowed because
            // the event is always marked handled.
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c >= '0' && c <= '9') Append(c.ToString());
                else if (c == '.' || c == ',') OnDot(this, null);
            }
            e.Handled = true;
        }

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Only Backspace, Enter and Escape are consumed here; other keys fall through so their
            // text arrives in OnText.
            if (e.Key == Key.Back) OnBackspace(this, null);
            else if (e.Key == Key.Return) TryAccept();
            else if (e.Key == Key.Escape) DialogResult = false;
            else return;
            e.Handled = true;
        }
    }
}
