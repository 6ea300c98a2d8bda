/*
 * Edits one promotion in a WPF page. The constructor copies the given promotion into a working
 * object, fills the inputs, builds one checkbox per active category and loads the already chosen
 * products, then ticks the matching kind radio button. After that, edits flow through UpdateKind
 * and UpdatePreview. These call Read, which writes every control back into the working object so
 * PromotionsPage.Describe can render a preview. Save persists that same object and returns to the
 * promotions tab, and leaving with unsaved edits asks first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MireBex.Core.Common;
using MireBex.Core.Models;
using MireBex.Core.Services;
using MireBex.CustomControl;
using MireBex.Infrastructure;

namespace MireBex.Views.Pages
{
    /// <summary>สร้าง/แก้โปรโมชันหนึ่งรายการ — เลือกประเภท กรอกค่า เลือกขอบเขต เลือกวัน</summary>
    public partial class PromotionEditPage : PageBase
    {
        /// <summary>
        /// Working copy. Read writes into this object, not into the promotion passed to the
        /// constructor, so the caller's object keeps its values until Save.
        /// </summary>
        private readonly Promotion _edit;
        /// <summary>
        /// Chosen products. These exact instances are reused in search results, so a tick in either
        /// view changes the same row.
        /// </summary>
        private readonly List<ProductItem> _selected;
        private const int MaxResults = 50;
        /// <summary>
        /// _ready stays false while the constructor fills controls, so change events raised
        /// meanwhile neither refresh the preview nor mark the page dirty. _dirty drives the discard
        /// prompt in OnNavigatingFrom.
        /// </summary>
        private bool _ready, _dirty;

        /// <summary>เปิดแก้โปรโมชัน — ใส่แท็บเดียวกัน</summary>
        public static void Open(Promotion promotion) =>
            MainWindow.Current?.ShowSubPage(new PromotionEditPage(promotion), "promotions");

        public PromotionEditPage(Promotion promotion)
        {
            InitializeComponent();
            var p = promotion;
            _edit = new Promotion
            {
                Id = p.Id, Name = p.Name, Kind = p.Kind, Active = p.Active,
                StartDate = p.StartDate, EndDate = p.EndDate, AppliesToAll = p.AppliesToAll,
                CategoryIds = p.CategoryIds, ProductIds = p.ProductIds,
                Quantity = p.Quantity, Value = p.Value, MinAmount = p.MinAmount,
                SortOrder = p.SortOrder, CreatedAt = p.CreatedAt
            };
            Title = Loc.T(string.IsNullOrEmpty(p.Name) ? "Promo.New" : "Promo.Edit");
            NameBox.Text = _edit.Name;
            // A stored value of zero or less shows as an empty box instead of 0.
            QuantityBox.Value = _edit.Quantity > 0 ? _edit.Quantity : null;
            ValueBox.Value = _edit.Value > 0 ? _edit.Value : null;
            MinBox.Value = _edit.MinAmount > 0 ? _edit.MinAmount : null;
            StartPicker.SelectedDate = _edit.StartDate;
            EndPicker.SelectedDate = _edit.EndDate;
            ActiveBox.IsChecked = _edit.Active;

            // Categories are pre-ticked when their id appears in the stored comma list.
            var ticked = Split(_edit.CategoryIds);
            foreach (var cat in AppHost.Services.Categories.GetAll(activeOnly: true))
            {
                var box = new CheckBox { Content = cat.Name, Tag = cat.Id, IsChecked = ticked.Contains(cat.Id), Margin = new Thickness(0, 0, 16, 6) };
                box.Click += OnChanged;
                CategoryPanel.Children.Add(box);
            }
            // Loads the stored product ids as selected rows, sorted by name.
            _selected = AppHost.Services.Products.GetMany(Split(_edit.ProductIds))
                .Select(x => Make(x, true)).OrderBy(x => x.Name).ToList();
            ShowProducts();
            (_edit.AppliesToAll ? AllOption : SelectedOption).IsChecked = true;

            // ประเภทที่บันทึกไว้อาจถูกลบในเวอร์ชันใหม่ — กลับไปเป็นประเภทแรกและบอกผู้ใช้
            var kinds = KindPanel.Children.OfType<RadioButton>().ToList();
            // A null kind is treated as multi_buy. An unknown tag falls back to the first radio
            // button, and the warning waits for Loaded so it appears once the page is shown.
            var match = kinds.FirstOrDefault(r => (string)r.Tag == (_edit.Kind ?? "multi_buy"));
            if (match == null) { match = kinds.First(); Loaded += (s, e) => Toast.Warning(Loc.T("Promo.KindInvalid")); }
            match.IsChecked = true;
            // _ready must be set before UpdateKind, which returns early otherwise.
            _ready = true;
            UpdateKind();
            // UpdateKind ends in UpdatePreview, which sets _dirty, so it is cleared here to start
            // clean.
            _dirty = false;
        }

        /// <summary>
        /// Null gives an empty set, and "a,,b" gives {a, b} because empty pieces are dropped.
        /// </summary>
        private static HashSet<string> Split(string? csv) =>
            new((csv ?? "").Split(',').Where(s => s.Length > 0));

        /// <summary>
        /// First throws if no kind is checked, and the constructor always checks one before _ready
        /// turns true.
        /// </summary>
        private string Kind => (string)KindPanel.Children.OfType<RadioButton>().First(r => r.IsChecked == true).Tag;

        private void OnKind(object sender, RoutedEventArgs e) => UpdateKind();

        private void OnScope(object sender, RoutedEventArgs e)
        {
            // SelectionPanel can still be null if this runs while InitializeComponent is building
            // the tree.
            if (SelectionPanel != null) SelectionPanel.Visibility = SelectedOption.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            if (_ready) _dirty = true;
        }

        private void OnFieldChanged(object sender, TextChangedEventArgs e) => UpdatePreview();

        // กรอกค่าโปรโมชัน (หมายเลข) — _ready กัน event ระหว่างประกอบ InitializeComponent
        private void OnNumberChanged(object sender, RoutedPropertyChangedEventArgs<decimal?> e) => UpdatePreview();
        private void OnChanged(object sender, RoutedEventArgs e) { if (_ready) _dirty = true; }

        /// <summary>แสดงเฉพาะช่องที่หนึ่งประเภทใช้ — เลเอาต์คงที่ ไม่กระชากตอนสลับ</summary>
        private void UpdateKind()
        {
            if (!_ready) return;
            var kind = Kind;
            // Hidden keeps the panel's space, so switching kinds does not shift the layout.
            QuantityPanel.Visibility = kind == "multi_buy" || kind == "buy_get"
                ? Visibility.Visible : Visibility.Hidden;
            MinPanel.Visibility = kind == "threshold" ? Visibility.Visible : Visibility.Hidden;
            // Threshold promotions always apply to everything (see Read), so their scope choice is
            // removed entirely.
            ScopePanel.Visibility = kind == "threshold" ? Visibility.Collapsed : Visibility.Visible;
            QuantityLabel.Text = Loc.T(kind == "buy_get" ? "Promo.BuyQuantity" : "Promo.GroupQuantity");
            ValueLabel.Text = Loc.T(kind == "multi_buy" ? "Promo.GroupPrice"
                : kind == "threshold" ? "Promo.AmountOff" : "Promo.PercentOff");
            // The arguments are not read by OnScope, so null is passed.
            OnScope(this, null!);
            UpdatePreview();
        }

        private Promotion Read()
        {
            var p = _edit;
            p.Kind = Kind;
            p.Name = NameBox.Text;
            // The decimal is truncated, so 2.7 becomes 2, and an empty box becomes 0.
            p.Quantity = (int)(QuantityBox.Value ?? 0);
            p.Value = ValueBox.Value ?? 0;
            // MinAmount is kept only for threshold and reset to 0 for other kinds.
            p.MinAmount = p.Kind == "threshold" ? MinBox.Value ?? 0 : 0;
            p.AppliesToAll = p.Kind == "threshold" || AllOption.IsChecked == true;
            // Null when applying to all, otherwise the ticked ids joined with commas; an empty
            // string when none are ticked.
            p.CategoryIds = p.AppliesToAll ? null : string.Join(",", CategoryPanel.Children.OfType<CheckBox>()
                .Where(b => b.IsChecked == true).Select(b => (string)b.Tag!));
            p.ProductIds = p.AppliesToAll ? null : string.Join(",", _selected.Select(x => x.Id));
            p.StartDate = StartPicker.SelectedDate;
            p.EndDate = EndPicker.SelectedDate;
            p.Active = ActiveBox.IsChecked == true;
            return p;
        }

        private void UpdatePreview()
        {
            if (!_ready) return;
            // Every preview refresh after construction counts as an unsaved edit.
            _dirty = true;
            PreviewText.Text = PromotionsPage.Describe(Read());
            SelectedCount.Text = Loc.F("Promo.SelectedCount", _selected.Count);
        }

        private static ProductItem Make(Product p, bool selected) => new()
        {
            Id = p.Id, Name = p.Name,
            Detail = Loc.Money(p.Price) + (string.IsNullOrEmpty(p.Code) ? "" : " · " + p.Code),
            IsSelected = selected
        };

        /// <summary>ไม่รันคำค้นเปล่า — แสดงเฉพาะที่เลือกไว้</summary>
        private void ShowProducts()
        {
            var keyword = ProductSearch.Text.Trim();
            List<ProductItem> rows;
            if (keyword.Length == 0)
            {
                rows = _selected.ToList();
                ProductHint.Text = _selected.Count == 0 ? Loc.T("Promo.ProductsHint") : "";
            }
            else
            {
                var query = new ProductQuery { Search = keyword, Limit = MaxResults };
                var found = AppHost.Services.Products.Find(query);
                // Count runs only when the page came back full. For example, 50 found with a Count
                // of 120 shows the "50 of 120" hint.
                var total = found.Count < MaxResults ? found.Count : AppHost.Services.Products.Count(query);
                // A result already chosen is replaced by its selected instance, so it shows
                // ticked.
                rows = found.Select(p => _selected.FirstOrDefault(x => x.Id == p.Id) ?? Make(p, false)).ToList();
                ProductHint.Text = total == 0 ? Loc.T("Promo.NoProducts")
                    : total > MaxResults ? Loc.F("Promo.MoreProducts", MaxResults, total) : "";
            }
            ProductHint.Visibility = ProductHint.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            ProductList.ItemsSource = rows;
            ProductList.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnProductSearch(object sender, TextChangedEventArgs e) => ShowProducts();

        private void OnProductSearchKey(object sender, KeyEventArgs e)
        {
            // Enter does a scan-style lookup of the keyword instead of a text search.
            if (e.Key != Key.Return) return;
            e.Handled = true;
            var keyword = ProductSearch.Text.Trim();
            if (keyword.Length == 0) return;
            var p = AppHost.Services.Products.FindByScan(keyword, true);
            if (p == null) return;
            // Added only if not already chosen, so repeated scans do not duplicate rows.
            if (_selected.All(x => x.Id != p.Id)) _selected.Add(Make(p, true));
            // Clearing the text fires OnProductSearch, which switches the list back to the chosen
            // products.
            ProductSearch.Clear();
            UpdatePreview();
        }

        private void OnProductChecked(object sender, RoutedEventArgs e)
        {
            var row = (ProductItem)((FrameworkElement)sender).DataContext;
            // Reads IsSelected from the row, adding it once when selected and removing it when
            // not.
            if (row.IsSelected && !_selected.Contains(row)) _selected.Add(row);
            else if (!row.IsSelected) _selected.Remove(row);
            UpdatePreview();
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            var p = Read();
            // A blank name is replaced by the generated description before saving.
            if (string.IsNullOrWhiteSpace(p.Name)) p.Name = PromotionsPage.Describe(p);
            // On failure the page stays open and _dirty stays set.
            if (!Prompt.Try(() => AppHost.Services.Promotions.Save(p))) return;
            Log.Info("Promotion saved: " + p.Name + " (" + p.Kind + ") by " + AppHost.CurrentUser?.Username);
            // Cleared before navigating so OnNavigatingFrom does not ask to discard.
            _dirty = false;
            MainWindow.Current?.Navigate("promotions");
        }

        private void OnCancel(object sender, RoutedEventArgs e) => MainWindow.Current?.Navigate("promotions");

        /// <summary>มีการแก้ค้างอยู่ถามก่อน</summary>
        public override bool OnNavigatingFrom()
        {
            if (!_dirty) return true;
            // Returning false cancels the navigation and keeps the edits.
            if (!Prompt.Confirm(Loc.T("Promo.DiscardConfirm"), Title, false, Loc.T("Promo.Discard"))) return false;
            _dirty = false;
            return true;
        }

        /// <summary>รายการสินค้าที่กำลังค้นหา</summary>
        public class ProductItem : BindableBase
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Detail { get; set; }

            private bool _selected;
            public bool IsSelected
            {
                get => _selected;
                // Goes through SetProperty from BindableBase so bound controls can be notified of
                // the change.
                set => SetProperty(ref _selected, value);
            }
        }
    }
}
