/*
 * Builds a WPF panel of labelled editors from a list of setting fields and a starting value map,
 * and reads the edited values back. Each editor except the secret one registers a reader in
 * _readers under its field key, and CurrentValues lays those readers over the stored values.
 * Secret editors write straight into _values through Protect. Lookup and pair editors pass the
 * current values to the Lookup and Pair delegates, so those delegates, Protect and IsLocalLookup
 * have to be set before the matching editors are used or the panel loads. Read adds number checks
 * on top of CurrentValues, and Changed is raised by any edit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MireBex.Core.Devices;
using MireBex.Core.Services;
using MireBex.Infrastructure;

namespace MireBex.Views.Settings
{
    /// <summary>
    /// The fields of one device profile as a form: one row per field, by type (text, number,
    /// bool, select, secret, lookup, pair). Secret values stay protected in what the form returns.
    /// </summary>
    public class SettingsForm
    {
        /// <summary>
        /// Kept only so Read can find the number fields; the constructor builds the rows from its
        /// own parameter.
        /// </summary>
        private readonly List<SettingField> _fields;
        /// <summary>
        /// A case-insensitive copy of the given values, so secret edits never touch the caller's
        /// dictionary; a null argument gives an empty map.
        /// </summary>
        private readonly Dictionary<string, string> _values;
        /// <summary>
        /// One reader per editor, keyed by field key; if two fields share a key, the later editor's
        /// reader replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, Func<string>> _readers = new Dictionary<string, Func<string>>(StringComparer.OrdinalIgnoreCase);
        private readonly StackPanel _panel = new StackPanel();
        /// <summary>
        /// Pairs of lookup name and Load action queued by LookupEditor, used once when the panel
        /// first loads.
        /// </summary>
        private readonly List<KeyValuePair<string, Action>> _loads = new List<KeyValuePair<string, Action>>();

        public SettingsForm(List<SettingField> fields, Dictionary<string, string> values)
        {
            _fields = fields;
            _values = new Dictionary<string, string>(values ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            // Rows are built in field order, and building them registers the readers and queues
            // the lookups before Loaded can run.
            foreach (var field in fields) _panel.Children.Add(Row(field));
            // Local lookups (ports, printers, methods) fill as soon as the form is first shown;
            // the others wait for their refresh button.
            _panel.Loaded += (s, e) =>
            {
                // Only lookups whose name IsLocalLookup accepts are started; Load is async void,
                // so they all run at once without being awaited.
                foreach (var load in _loads.Where(l => IsLocalLookup(l.Key))) load.Value();
                // Clearing drops the non-local loads as well, so they only run from their refresh
                // button, and a later Loaded event starts nothing again.
                _loads.Clear();
            };
        }

        public FrameworkElement View => _panel;
        public Func<string, string> Protect { get; set; }
        /// <summary>
        /// Called with the field's lookup name and the current values; returns key and label pairs
        /// for the list.
        /// </summary>
        public Func<string, Dictionary<string, string>, Task<IList<KeyValuePair<string, string>>>> Lookup { get; set; }
        /// <summary>
        /// Called with the current values, a callback taking a pairing code and a message, and a
        /// cancel token; returns the paired value, or null to leave the box as it is.
        /// </summary>
        public Func<Dictionary<string, string>, Action<string, string>, CancellationToken, Task<string>> Pair { get; set; }
        public Func<string, bool> IsLocalLookup { get; set; }
        public event EventHandler Changed;

        /// <summary>The values as they stand, secrets protected.</summary>
        public Dictionary<string, string> CurrentValues()
        {
            // Starting from _values keeps keys that have no editor and the protected secrets.
            var result = new Dictionary<string, string>(_values, StringComparer.OrdinalIgnoreCase);
            // A reader's result overwrites the stored value even when it is null; the key stays in
            // the result with a null value.
            foreach (var reader in _readers) result[reader.Key] = reader.Value();
            return result;
        }

        /// <summary>The values to save, or null with the reason when one is not valid.</summary>
        public Dictionary<string, string> Read(out string error)
        {
            error = null;
            var values = CurrentValues();
            foreach (var field in _fields.Where(f => f.Type == "number"))
            {
                values.TryGetValue(field.Key, out var text);
                // Blank numbers pass, and parsing uses the invariant culture: "12.5" passes, while
                // "12 kg" fails.
                if (!string.IsNullOrWhiteSpace(text) && !decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
                {
                    // Stops at the first bad number field and names it by its localized label.
                    error = Loc.F("Field.NotNumber", LabelOf(field));
                    return null;
                }
            }
            return values;
        }

        private static string LabelOf(SettingField field) => SettingFields.Text(field.Label, Loc.CurrentCode, field.Key);

        private void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

        private FrameworkElement Row(SettingField field)
        {
            // A key missing from the values leaves value null, and each editor handles that as
            // empty.
            _values.TryGetValue(field.Key, out var value);
            var row = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            row.Children.Add(new TextBlock { Text = LabelOf(field), Margin = new Thickness(0, 0, 0, 4) });
            row.Children.Add(Editor(field, value));
            var hint = SettingFields.Text(field.Hint, Loc.CurrentCode);
            if (!string.IsNullOrEmpty(hint)) row.Children.Add(Note(hint));
            return row;
        }

        private static TextBlock Note(string text)
        {
            var note = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            // The Muted style is looked up as a resource reference, so it follows later changes to
            // that resource.
            note.SetResourceReference(FrameworkElement.StyleProperty, "Muted");
            return note;
        }

        private FrameworkElement Editor(SettingField field, string value)
        {
            switch (field.Type)
            {
                case "bool":
                {
                    // Only "true", in any case, starts checked; null or anything else starts
                    // unchecked, and the reader then returns "false".
                    var box = new CheckBox { IsChecked = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase) };
                    box.Click += (s, e) => RaiseChanged();
                    // An indeterminate box (IsChecked null) also reads as "false".
                    _readers[field.Key] = () => box.IsChecked == true ? "true" : "false";
                    return box;
                }
                case "select":
                {
                    // Items are pairs of option value and label, so SelectedValuePath Key yields
                    // the option value; a stored value that is not among the options selects
                    // nothing and reads back as null.
                    var box = new ComboBox
                    {
                        DisplayMemberPath = "Value", SelectedValuePath = "Key",
                        ItemsSource = (field.Options ?? new List<SettingOption>()).Select(o =>
                            new KeyValuePair<string, string>(o.Value, SettingFields.Text(o.Label, Loc.CurrentCode, o.Value))).ToList(),
                        SelectedValue = value,
                    };
                    box.SelectionChanged += (s, e) => RaiseChanged();
                    _readers[field.Key] = () => box.SelectedValue as string;
                    return box;
                }
                case "secret":
                {
                    // The stored value stays protected; a typed one replaces it.
                    var box = new PasswordBox();
                    // The box starts empty while the original value is held in the closure. Typing
                    // stores Protect of the typed text, and Protect is called again on every
                    // change. Clearing the box restores the original value, or removes the key if
                    // there was none. No reader is registered, so CurrentValues takes the secret
                    // from _values.
                    box.PasswordChanged += (s, e) =>
                    {
                        if (box.Password.Length > 0) _values[field.Key] = Protect(box.Password);
                        else if (value == null) _values.Remove(field.Key);
                        else _values[field.Key] = value;
                        RaiseChanged();
                    };
                    return box;
                }
                case "lookup":
                    return LookupEditor(field, value);
                case "pair":
                    return PairEditor(field, value);
                default:
                    // Any other type, including text and number, gets a plain text box.
                    return TextEditor(field, value);
            }
        }

        /// <summary>A text box; a blank one reads as no value.</summary>
        private TextBox TextEditor(SettingField field, string value)
        {
            var box = new TextBox { Text = value ?? "" };
            // The handler is attached after Text is set, so the starting value does not raise
            // Changed, but PairEditor writing its result into the box does.
            box.TextChanged += (s, e) => RaiseChanged();
            _readers[field.Key] = () => box.Text.NullIfBlank();
            return box;
        }

        private static Button SideButton(string text) =>
            new Button { Content = text, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(10, 2, 10, 2) };

        /// <summary>The editor with its button on the right, and the given notes under both.</summary>
        private static StackPanel WithButton(FrameworkElement box, Button button, params UIElement[] below)
        {
            var line = new DockPanel();
            // The button is docked right and added first, so the box, added last, fills the
            // remaining width as the DockPanel's last child.
            DockPanel.SetDock(button, Dock.Right);
            line.Children.Add(button);
            line.Children.Add(box);
            var panel = new StackPanel();
            panel.Children.Add(line);
            foreach (var element in below) panel.Children.Add(element);
            return panel;
        }

        /// <summary>An editable list filled by the lookup; a value typed by hand is kept as it is.</summary>
        private FrameworkElement LookupEditor(SettingField field, string value)
        {
            // The list has no items until Load runs; until then the stored value shows as typed
            // text.
            var box = new ComboBox { IsEditable = true, DisplayMemberPath = "Value", SelectedValuePath = "Key", Text = value ?? "" };
            var refresh = SideButton(Loc.T("Common.Refresh"));
            var status = Note("");
            status.Visibility = Visibility.Collapsed;

            async void Load()
            {
                // Disabling the button keeps a second click from starting another call while one
                // is pending.
                refresh.IsEnabled = false;
                status.Visibility = Visibility.Collapsed;
                // The value is captured before ItemsSource is replaced: the selected key if there
                // is one, otherwise the typed text.
                string current = box.SelectedValue as string ?? box.Text;
                try
                {
                    // The lookup gets every field's current value, so it can depend on what is
                    // being edited in other fields.
                    var items = await Lookup(field.Lookup, CurrentValues());
                    box.ItemsSource = items;
                    var match = items.FirstOrDefault(i => string.Equals(i.Key, current, StringComparison.OrdinalIgnoreCase));
                    // A default pair has a null Key, so this tells a real match from none. The key
                    // match ignores case: current "a1" selects an item keyed "A1" and shows its
                    // label; without a match the previous text is put back.
                    if (match.Key != null) box.SelectedItem = match;
                    else box.Text = current ?? "";
                }
                catch (Exception ex)
                {
                    Log.Error("Lookup " + field.Lookup, ex);
                    // The base exception's message appears under the box; the list keeps whatever
                    // items it had before.
                    status.Text = ex.GetBaseException().Message;
                    status.Visibility = Visibility.Visible;
                }
                finally { refresh.IsEnabled = true; }
            }

            refresh.Click += (s, e) => Load();
            box.SelectionChanged += (s, e) => RaiseChanged();
            // The editable ComboBox has no TextChanged event of its own, so the event bubbling up
            // from its inner text box is caught here.
            box.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new TextChangedEventHandler((s, e) => RaiseChanged()));
            _readers[field.Key] = () =>
            {
                // The item's key is returned only while the text still equals its label. With
                // ("1", "Printer A") selected this gives "1"; once the text is edited to "Printer
                // B", the typed text is returned.
                if (box.SelectedItem is KeyValuePair<string, string> item && item.Value == box.Text) return item.Key;
                return box.Text.NullIfBlank();
            };
            // Queued under its lookup name so the Loaded handler can decide whether to run it at
            // once.
            _loads.Add(new KeyValuePair<string, Action>(field.Lookup, Load));
            return WithButton(box, refresh, status);
        }

        /// <summary>The value a pairing returns; the pairing shows its code while it waits and can be cancelled.</summary>
        private FrameworkElement PairEditor(SettingField field, string value)
        {
            // Reuses the text editor and its reader, so the saved value is whatever the box holds
            // after pairing or hand editing.
            var box = TextEditor(field, value);
            var button = SideButton(Loc.T("Field.Pair"));
            var code = new TextBlock { FontSize = 24, FontWeight = FontWeights.SemiBold, Visibility = Visibility.Collapsed };
            var status = Note("");
            // Non-null only while a pairing runs; the button uses it to choose between starting
            // and cancelling.
            CancellationTokenSource running = null;

            void Show(string pairingCode, string message)
            {
                code.Text = pairingCode ?? "";
                // An empty or null code hides the large code block rather than leaving it blank.
                code.Visibility = string.IsNullOrEmpty(pairingCode) ? Visibility.Collapsed : Visibility.Visible;
                status.Text = message ?? "";
            }

            button.Click += async (s, e) =>
            {
                // A click during a pairing only requests cancellation; the running handler's
                // finally block then resets the button.
                if (running != null) { running.Cancel(); return; }
                running = new CancellationTokenSource();
                button.Content = Loc.T("Common.Cancel");
                try
                {
                    // Pair may report from another thread, so each report is passed to the
                    // button's dispatcher before it is shown; a null result leaves the box and any
                    // shown message unchanged.
                    var result = await Pair(CurrentValues(), (c, m) => button.Dispatcher.Invoke(() => Show(c, m)), running.Token);
                    if (result != null)
                    {
                        box.Text = result;
                        Show(null, null);
                    }
                }
                catch (OperationCanceledException) { Show(null, null); }
                catch (Exception ex)
                {
                    Log.Error("Pair " + field.Key, ex);
                    Show(null, ex.GetBaseException().Message);
                }
                finally
                {
                    // Cleared in every case, so the next click starts a new pairing.
                    running = null;
                    button.Content = Loc.T("Field.Pair");
                }
            };
            return WithButton(box, button, code, status);
        }
    }
}
