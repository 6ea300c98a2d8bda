/*
 * Builds a queue of products with a label count per row, previews the first printed page and sends
 * the full job to a label printer. The constructor loads the active catalog, prefills the queue
 * and restores the device's saved label settings. It then hooks queue changes and sets _ready
 * before the first Refresh. Refresh is the shared recompute behind most handlers. Until _ready is
 * true it does nothing, so control events raised during setup find no half-built state. Printing
 * first writes the current choices back to the device settings, then builds and sends the
 * document.
 */
using MireBex.CustomControl;
using MireBex.Core.Common;
using MireBex.Core.Models;
using MireBex.Core.Printing;
using MireBex.Core.Services;
using MireBex.Devices;
using MireBex.Infrastructure;
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MireBex.Views.Dialogs
{
    /// <summary>
    /// Price-label printing queue. Items are scanned or searched by name; Enter adds the match
    /// to the queue, and quantities are editable per row. The preview shows the first page
    /// of what will print.
    /// </summary>
    public partial class LabelPrintDialog : DialogWindow
    {
        /// <summary>
        /// Adding or removing rows raises CollectionChanged and so Refresh. Quantity edits inside a
        /// row do not, so those paths call Refresh themselves.
        /// </summary>
        readonly ObservableCollection<Item> _items = new ObservableCollection<Item>();
        readonly List<Product> _catalog;
        /// <summary>
        /// Stays false while the constructor runs, which makes Refresh and OnCustomSizeChanged
        /// ignore events until setup is complete.
        /// </summary>
        bool _ready;

        /// <summary>Prefill from the product list — one copy each.</summary>
        public LabelPrintDialog(IEnumerable<Product> products = null)
        {
            InitializeComponent();
            // The catalog is read once per dialog, and search, Enter lookup, the editor sample and
            // the empty preview all use this snapshot.
            _catalog = AppHost.Services.Products.Find(new ProductQuery { ActiveOnly = true });

            Items.ItemsSource = _items;
            // Add calls Refresh here, but _ready is still false, so that call returns at once.
            // Duplicate products merge into one row.
            foreach (var product in products ?? Enumerable.Empty<Product>())
                Add(product);

            var device = AppHost.Device.Current;
            LoadTemplates(device.LabelTemplate);

            // The saved size goes into the shared custom layout first, and the boxes then show the
            // values read back from it.
            LabelLayout.SetCustomSize(device.LabelCustomWidth, device.LabelCustomHeight);
            CustomWidthBox.Value = (decimal)LabelLayout.Custom.LabelWidth;
            CustomHeightBox.Value = (decimal)LabelLayout.Custom.LabelHeight;
            RotateBox.IsChecked = device.LabelRotate90;

            LayoutBox.ItemsSource = LabelLayout.All;
            LayoutBox.SelectedItem = LabelLayout.Find(device.LabelLayout);

            var printers = LabelPrinting.Printers();
            PrinterBox.ItemsSource = printers;
            PrinterBox.SelectedItem = printers.FirstOrDefault(p => p == device.LabelPrinterName) ?? printers.FirstOrDefault();

            // This is subscribed after the prefill, so prefilled rows do not trigger refreshes.
            _items.CollectionChanged += (s, e) => Refresh();

            _ready = true;
            Refresh();
        }

        /// <summary>
        /// Falls back to the second entry of LabelLayout.All when nothing is selected.
        /// </summary>
        LabelLayout Layout { get { return LayoutBox.SelectedItem as LabelLayout ?? LabelLayout.All[1]; } }

        string SelectedTemplate { get { return TemplateBox.SelectedValue as string ?? "label.shelf"; } }

        /// <summary>
        /// The localization key is "Label.Template." plus the id with "label." removed, so
        /// "label.shelf" becomes "Label.Template.shelf". If Loc.T returns the key unchanged, no
        /// translation exists. A non-built-in template that shares a built-in id gets a " *"
        /// suffix.
        /// </summary>
        public static string DisplayName(LabelTemplate t)
        {
            var key = "Label.Template." + t.Id.Replace("label.", "");
            var loc = Loc.T(key);
            var localized = loc == key ? null : loc;
            if (t.IsBuiltIn)
                return localized ?? t.Name ?? t.Id;
            var builtIn = LabelTemplateCatalog.BuiltIn.All.Any(b => b.Id == t.Id);
            if (builtIn)
                return (localized ?? t.Name ?? t.Id) + " *";
            return string.IsNullOrWhiteSpace(t.Name) ? t.Id : t.Name;
        }

        void LoadTemplates(string selectId)
        {
            var templates = MireBex.Devices.DeviceManager.LabelTemplates;
            TemplateBox.ItemsSource = templates.All.Select(t => new TemplateItem { Id = t.Id, Name = DisplayName(t) }).ToList();
            // Selects the Id that Get returns rather than selectId itself.
            TemplateBox.SelectedValue = templates.Get(selectId).Id;
        }

        void OnEditTemplate(object sender, RoutedEventArgs e)
        {
            // Gives the editor a sample product: the first queued one, else the first in the
            // catalog. It is null if both are empty.
            var p = _items.Select(i => i.Product).FirstOrDefault() ?? _catalog.FirstOrDefault();
            var dlg = new LabelTemplateDialog(SelectedTemplate, Layout, p);
            dlg.ShowModal();
            // The list is reloaded so edited or new templates appear. If the editor chose nothing,
            // the current template stays selected.
            LoadTemplates(dlg.SelectedId ?? SelectedTemplate);
            Refresh();
        }

        /// <summary>
        /// An empty box reads as 0 and negative values clamp to 0.
        /// </summary>
        int Skip { get { return (int)Math.Max(0, SkipBox.Value ?? 0); } }
        /// <summary>
        /// Rotation is ignored for sheet layouts even when the box is checked.
        /// </summary>
        bool Rotate { get { return (RotateBox.IsChecked ?? false) && !Layout.IsSheet; } }

        void OnCustomSizeChanged(object sender, RoutedPropertyChangedEventArgs<decimal?> e)
        {
            if (!_ready)
                return;
            // An empty size box passes 0.
            LabelLayout.SetCustomSize((double)(CustomWidthBox.Value ?? 0), (double)(CustomHeightBox.Value ?? 0));
            // Re-renders the layout list so the custom entry shows its new size.
            LayoutBox.Items.Refresh();
            Refresh();
        }

        void Add(Product p, int quantity = 1)
        {
            var row = _items.FirstOrDefault(i => i.Product.Id == p.Id);
            // A product already queued gets its quantity increased rather than a second row.
            if (row != null) row.Quantity += quantity; else _items.Add(new Item { Product = p, Quantity = quantity });
            Refresh();
        }

        #region Adding products

        void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            var text = SearchBox.Text.Trim();
            if (text.Length == 0) { Results.ItemsSource = null; ResultsPopup.IsOpen = false; return; }
            // Matches substrings in name, barcode or code. Results are ordered by Relevance, then
            // by name, and capped at 30.
            var results = _catalog.Where(p => p.Name.ContainsIgnoreCase(text) || p.Barcode.ContainsIgnoreCase(text) || p.Code.ContainsIgnoreCase(text))
                .OrderBy(p => Relevance(p.Name, text)).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).Take(30).ToList();
            Results.ItemsSource = results;
            ResultsPopup.IsOpen = results.Count > 0;
        }

        /// <summary>
        /// Ranks by match quality: 0 for an exact name, 1 for a name prefix, 2 for a word prefix,
        /// else 3. For "milk", "Milkshake" scores 1, "Oat-milk" scores 2 (split at '-') and
        /// "Buttermilk" scores 3.
        /// </summary>
        static int Relevance(string name, string text)
        {
            if (string.Equals(name, text, StringComparison.CurrentCultureIgnoreCase)) return 0;
            if (name.StartsWith(text, StringComparison.CurrentCultureIgnoreCase)) return 1;
            return name.Split(' ', '-', '(', '/').Any(w => w.StartsWith(text, StringComparison.CurrentCultureIgnoreCase)) ? 2 : 3;
        }

        void OnSearchKey(object sender, KeyEventArgs e)
        {
            // Down moves focus into the result list and selects its first entry.
            if (e.Key == Key.Down && ResultsPopup.IsOpen)
            {
                Results.Focus();
                Results.SelectedIndex = 0;
                e.Handled = true;
                return;
            }

            if (e.Key != Key.Return) return;
            e.Handled = true;

            // An exact barcode or code match wins; otherwise the top search result.
            var code = SearchBox.Text.Trim();
            // An exact barcode or code match is searched in the whole catalog, not only in the
            // shown results. The fallback is the first entry of the list from the last search.
            var product = _catalog.FirstOrDefault(x => string.Equals(x.Barcode, code, StringComparison.OrdinalIgnoreCase)
                || string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase))
                ?? (Results.ItemsSource as IEnumerable<Product>)?.FirstOrDefault();
            // Selecting the text lets the next scan overwrite it.
            if (product == null) { Toast.Warning(Loc.F("Pos.ProductNotFound", code)); SearchBox.SelectAll(); return; }
            Add(product);
            SearchBox.Clear(); ResultsPopup.IsOpen = false;
        }

        void OnPickResult(object sender, MouseButtonEventArgs e)
        {
            if (!(Results.SelectedItem is Product p)) return;
            Add(p); SearchBox.Clear(); ResultsPopup.IsOpen = false; SearchBox.Focus();
        }

        void OnRemove(object sender, RoutedEventArgs e) { _items.Remove((Item)((FrameworkElement)sender).DataContext); }

        void OnClearAll(object sender, RoutedEventArgs e) { _items.Clear(); }

        void OnUseStock(object sender, RoutedEventArgs e)
        {
            // Only inventory-tracked rows change: stock 3.7 gives 3 and -2 gives 0. The Quantity
            // setter then caps the value at 999.
            foreach (var item in _items.Where(i => i.Product.TrackInventory))
                item.Quantity = (int)Math.Max(0, Math.Floor(item.Product.Stock));
            // Needed because quantity changes do not raise CollectionChanged.
            Refresh();
        }

        #endregion

        /// <summary>
        /// Queued on the dispatcher so it runs after the current change handling, once the row's
        /// Quantity has been updated.
        /// </summary>
        void OnQuantityChanged(object sender, RoutedPropertyChangedEventArgs<decimal?> e) { Dispatcher.BeginInvoke(new Action(Refresh)); }
        void OnOptionChanged(object sender, RoutedEventArgs e) { Refresh(); }
        void OnSkipChanged(object sender, RoutedPropertyChangedEventArgs<decimal?> e) { Refresh(); }

        #region Preview

        /// <summary>
        /// Rows with quantity 0 stay in the list but print nothing.
        /// </summary>
        List<KeyValuePair<Product, int>> Selection() { return _items.Where(i => i.Quantity > 0).Select(i => new KeyValuePair<Product, int>(i.Product, i.Quantity)).ToList(); }

        void Refresh()
        {
            if (!_ready) return;
            EmptyText.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            SkipPanel.Visibility = Layout.IsSheet ? Visibility.Visible : Visibility.Collapsed;
            CustomPanel.Visibility = Layout.IsCustom ? Visibility.Visible : Visibility.Collapsed;
            RotateBox.Visibility = Layout.IsSheet ? Visibility.Collapsed : Visibility.Visible;

            var total = _items.Sum(i => i.Quantity);
            // For sheets, skipped cells count as used, capped at PerPage-1. With 24 per page, skip
            // 5 and 30 labels, that is ceil(35/24) = 2 sheets. Other layouts print one page per
            // label.
            var pages = total == 0 ? 0 : Layout.IsSheet ? (int)Math.Ceiling((double)(total + Math.Min(Skip, Layout.PerPage - 1)) / Layout.PerPage) : total;
            CountText.Text = Loc.F(Layout.IsSheet ? "Label.CountSheets" : "Label.Count", total, pages);
            PrintButton.IsEnabled = total > 0;

            var selection = Selection();
            var page = new List<KeyValuePair<Product, int>>();
            // These are the free cells on the first page, filled in queue order until they run
            // out.
            var cells = Layout.IsSheet ? Layout.PerPage - Math.Min(Skip, Layout.PerPage - 1) : 1;
            foreach (var s in selection)
            {
                if (cells <= 0) break;
                var count = Math.Min(cells, s.Value);
                page.Add(new KeyValuePair<Product, int>(s.Key, count));
                cells -= count;
            }
            // With nothing to show, the first catalog product is used as a sample, and it is
            // dimmed below.
            if (page.Count == 0 && _catalog.Count > 0) page.Add(new KeyValuePair<Product, int>(_catalog[0], 1));
            // Only the first built page is displayed.
            PreviewHost.Child = LabelPrinting.BuildPages(page, Layout, SelectedTemplate, Skip, Rotate).FirstOrDefault();
            PreviewHost.Opacity = _items.Count == 0 ? 0.4 : 1;
        }

        #endregion

        void OnPrint(object sender, RoutedEventArgs e)
        {
            var selection = Selection();
            if (selection.Count == 0) return;
            var device = AppHost.Device.Current;
            // Settings are saved before printing, so they persist even if printing fails. The raw
            // checkbox state is stored, not the sheet-adjusted Rotate.
            device.LabelTemplate = SelectedTemplate;
            device.LabelLayout = Layout.Id;
            device.LabelPrinterName = PrinterBox.SelectedItem as string;
            device.LabelCustomWidth = LabelLayout.Custom.LabelWidth;
            device.LabelCustomHeight = LabelLayout.Custom.LabelHeight;
            device.LabelRotate90 = RotateBox.IsChecked ?? false;
            AppHost.Device.Save();
            // Any print failure is logged and shown to the user. The settings saved above remain.
            try
            {
                LabelPrinting.Print(LabelPrinting.BuildDocument(selection, Layout, SelectedTemplate, Skip, Rotate), device.LabelPrinterName);
                Log.Info(string.Format("Printed {0} labels ({1}, {2} {3}x{4} mm{5}) on {6}",
                    selection.Sum(s => s.Value), SelectedTemplate, Layout.Id, Layout.LabelWidth, Layout.LabelHeight, Rotate ? ", rotated 90" : "", device.LabelPrinterName));
                Toast.Success(Loc.F("Label.Printed", selection.Sum(s => s.Value)));
            }
            catch (Exception ex) { Log.Error("Label print failed", ex); Prompt.Error(Loc.F("Printer.Failed", ex.Message)); }
        }

        /// <summary>One queued product and how many labels to print for it.</summary>
        public class Item : BindableBase
        {
            /// <summary>
            /// Rows start at one label.
            /// </summary>
            int _quantity = 1;

            public Product Product { get; set; }

            /// <summary>
            /// Shows the barcode, else the product code, else a localized placeholder.
            /// </summary>
            public string CodeText
            {
                get
                {
                    if (!string.IsNullOrWhiteSpace(Product.Barcode)) return Product.Barcode;
                    return string.IsNullOrWhiteSpace(Product.Code) ? Loc.T("Label.NoBarcode") : Product.Code;
                }
            }

            public int Quantity
            {
                get { return _quantity; }
                // Clamps to 0–999, so 1500 becomes 999 and -3 becomes 0.
                set { SetProperty(ref _quantity, Math.Max(0, Math.Min(999, value)), "Quantity"); }
            }
        }

        /// <summary>
        /// Pairs a template id with its display name for the template list.
        /// </summary>
        public class TemplateItem
        {
            public string Id { get; set; }
            public string Name { get; set; }
        }
    }
}
