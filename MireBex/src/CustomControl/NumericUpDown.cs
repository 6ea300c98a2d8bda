using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using MireBex.Infrastructure;

namespace MireBex.CustomControl
{
    /// <summary>
    /// A number box: typed text is read with <see cref="Parse.TryDecimal"/> (the language's
    /// culture, then invariant); empty or unreadable text gives a null <see cref="Value"/>. The arrow keys and the two
    /// small buttons step by one. The template is the implicit style in Themes/Shared.xaml.
    /// </summary>
    public class NumericUpDown : Control
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(decimal?), typeof(NumericUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged",
            RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<decimal?>), typeof(NumericUpDown));

        private TextBox _text;
        /// <summary>Set while the text is written from Value, so that write is not read back.</summary>
        private bool _showing;
        /// <summary>Set while Value is read from the text, so the text being typed is not rewritten.</summary>
        private bool _reading;

        static NumericUpDown()
        {
            // Tab goes straight to the text box inside.
            IsTabStopProperty.OverrideMetadata(typeof(NumericUpDown), new FrameworkPropertyMetadata(false));
        }

        public decimal? Value { get { return (decimal?)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }

        public event RoutedPropertyChangedEventHandler<decimal?> ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (_text != null)
            {
                _text.TextChanged -= OnTextChanged;
                _text.PreviewKeyDown -= OnTextKeyDown;
            }
            _text = GetTemplateChild("PART_Text") as TextBox;
            if (_text != null)
            {
                _text.TextChanged += OnTextChanged;
                _text.PreviewKeyDown += OnTextKeyDown;
                ShowValue();
            }
            if (GetTemplateChild("PART_Up") is ButtonBase up) up.Click += (s, e) => Step(1);
            if (GetTemplateChild("PART_Down") is ButtonBase down) down.Click += (s, e) => Step(-1);
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = (NumericUpDown)d;
            if (!box._reading) box.ShowValue();
            box.RaiseEvent(new RoutedPropertyChangedEventArgs<decimal?>((decimal?)e.OldValue, (decimal?)e.NewValue, ValueChangedEvent));
        }

        private void ShowValue()
        {
            if (_text == null) return;
            _showing = true;
            _text.Text = Value?.ToString(Loc.Culture) ?? "";
            _showing = false;
        }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            if (_showing) return;
            decimal parsed;
            _reading = true;
            Value = Parse.TryDecimal(_text.Text, out parsed) ? parsed : (decimal?)null;
            _reading = false;
        }

        private void OnTextKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up) { Step(1); e.Handled = true; }
            else if (e.Key == Key.Down) { Step(-1); e.Handled = true; }
        }

        private void Step(decimal delta)
        {
            Value = (Value ?? 0) + delta;
            _text?.Focus();
            _text?.SelectAll();
        }

        /// <summary>Focus given to the control goes on to its text box.</summary>
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (e.NewFocus == this && _text != null)
            {
                _text.Focus();
                _text.SelectAll();
            }
        }
    }
}
