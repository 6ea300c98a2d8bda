/*
 * Runs the point-of-sale screen. It holds the active products in memory, narrows them by category
 * chip, favorites or a search that has actually been run, and adds the result page by page to the
 * bound Products collection. Search turns scanner or search-box text into a ScanHit, handling a
 * quantity prefix, scale labels, codes, names and text matches; the caller then passes the hit to
 * AddProduct. Changes to the cart's line collection and to each line feed Recalculate, which
 * updates totals, promotion text, per-tile in-cart quantities and the customer display. Load fills
 * _all and _promotions, which searching, stock checks and totals all read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using MireBex.Core.Common;
using MireBex.Core.Models;
using MireBex.Core.Pricing;
using MireBex.Core.Services;
using MireBex.Devices;
using MireBex.Infrastructure;

namespace MireBex.ViewModels
{
    /// <summary>
    /// Works on one Cart instance at a time. ReplaceCart can swap that instance, so the event
    /// subscriptions have to move with it.
    /// </summary>
    public class PosViewModel : BindableBase
    {
        /// <summary>
        /// Number of tiles that each LoadMore call appends to Products.
        /// </summary>
        private const int PageSize = 60;

        public Cart Cart { get; private set; } = new Cart();

        /// <summary>
        /// _all holds one tile per active product fetched by Load. _filtered is the current
        /// category/search subset, and only its first _shown entries are in Products.
        /// </summary>
        private List<ProductTile> _all = new List<ProductTile>();
        private List<ProductTile> _filtered = new List<ProductTile>();

        public ObservableCollection<CategoryChip> Categories { get; } = new ObservableCollection<CategoryChip>();
        public ObservableCollection<ProductTile> Products { get; } = new ObservableCollection<ProductTile>();

        /// <summary>
        /// Sentinel category id for the favorites chip. ApplyFilter checks it before treating any
        /// other non-null id as a real category id.
        /// </summary>
        public const string FavoritesId = "__fav";
        private string _categoryId;
        private int _shown;
        private string _searchText = "";
        /// <summary>
        /// Holds the text ApplyFilter actually filters by. It stays separate from _searchText while
        /// the cashier types, and only Search sets it, when several products match.
        /// </summary>
        private string _executedSearch = "";
        private Member _member;
        private int _heldCount;
        private CartTotals _totals = CartTotals.Empty;
        /// <summary>
        /// Promotions running at the moment Load ran. Recalculate passes them to the cart
        /// calculator.
        /// </summary>
        private List<Promotion> _promotions = new List<Promotion>();

        public PosViewModel()
        {
            // Only the collection is hooked here; lines added later get their property handler in
            // OnLinesChanged.
            Cart.Lines.CollectionChanged += OnLinesChanged;
        }

        public ObservableCollection<CartLine> Lines => Cart.Lines;

        /// <summary>Kategori filtresi. null = tüm ürünler.</summary>
        public string CategoryId
        {
            get => _categoryId;
            // Refilters only when the value really changes. Load writes the backing field directly
            // so it can call ApplyFilter just once.
            set { if (SetProperty(ref _categoryId, value)) ApplyFilter(); }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // Null is stored as an empty string, so the Length checks below and in Search
                // never see null.
                if (!SetProperty(ref _searchText, value ?? "")) return;
                // Metin ekleme filtre yapmaz — yazarken liste oynamasın; yalnız
                // kutu elle boşaltılırsa tüm ürünlere dönüş.
                if (_searchText.Length == 0 && _executedSearch.Length > 0)
                {
                    _executedSearch = "";
                    ApplyFilter();
                }
            }
        }

        /// <summary>
        /// True while _filtered still has entries that LoadMore has not yet added to Products.
        /// </summary>
        public bool HasMore => _shown < _filtered.Count;

        /// <summary>Gridde listelenecek ürün yoksa (boş ya da arama sonuçsuz) — boş
        /// ekran gösterilsin diye.</summary>
        public bool IsEmptyGrid => _filtered.Count == 0;

        public CartTotals Totals
        {
            get => _totals;
            private set
            {
                // These derived properties read Totals or Cart rather than stored fields, so each
                // one is notified by hand whenever Totals is replaced.
                SetProperty(ref _totals, value);
                RaisePropertyChanged(nameof(IsCartEmpty));
                RaisePropertyChanged(nameof(HasDiscount));
                RaisePropertyChanged(nameof(HasPromotions));
                RaisePropertyChanged(nameof(DiscountLabel));
                RaisePropertyChanged(nameof(TaxLabel));
                RaisePropertyChanged(nameof(ItemCount));
            }
        }

        public bool IsCartEmpty => Cart.IsEmpty;
        public decimal ItemCount => Cart.ItemCount;
        /// <summary>
        /// Needs both a discount type and a positive computed order discount; a percent discount
        /// that yields zero shows nothing.
        /// </summary>
        public bool HasDiscount => Cart.DiscountType != DiscountType.None && Totals.OrderDiscount > 0;
        public bool HasPromotions => Totals.Promotions.Count > 0;
        public string DiscountLabel => Cart.DiscountType == DiscountType.Percent
            ? Loc.F("Pos.DiscountPercent", Cart.DiscountValue.ToString("0.##", Loc.Culture))
            : Loc.T("Pos.Discount");
        public string TaxLabel => Totals.TaxIncluded ? Loc.T("Pos.TaxIncluded") : Loc.T("Pos.Tax");

        public Member Member
        {
            get => _member;
            set
            {
                SetProperty(ref _member, value);
                // The value is copied onto the current Cart even if it is unchanged; null clears
                // both the member id and name on the cart.
                Cart.MemberId = value?.Id;
                Cart.MemberName = value?.FullName;
            }
        }

        public int HeldCount
        {
            get => _heldCount;
            set => SetProperty(ref _heldCount, value);
        }

        // ---------------------------------------------------------------
        // Katalog
        // ---------------------------------------------------------------
        private bool _loadedOnce;

        /// <summary>Satış ekranı geldiğinde kategorileri + ilk sayfayı yükler.</summary>
        public void Load()
        {
            var svc = AppHost.Services;
            svc.Settings.Reload();

            // Remembers the current selection because Categories is rebuilt below.
            var currentCategory = _categoryId;
            // Each Load creates fresh ProductTile objects, so their InCart values start over and
            // are filled again by the Recalculate call at the end.
            _all = svc.Products.Find(new ProductQuery { ActiveOnly = true })
                              .Select(p => new ProductTile(p)).ToList();
            _promotions = svc.Promotions.GetRunning(DateTime.Now);

            Categories.Clear();
            // Chip order is favorites (only if at least one loaded product is a favorite), then
            // "all" with a null id, then the service categories.
            var anyFav = _all.Any(t => t.Product.Favorite);
            if (anyFav)
                Categories.Add(new CategoryChip { Id = FavoritesId, Name = "★ " + Loc.T("Pos.Favorites") });
            Categories.Add(new CategoryChip { Id = null, Name = Loc.T("Pos.AllProducts") });
            foreach (var c in svc.Categories.GetAll(true))
                Categories.Add(new CategoryChip { Id = c.Id, Name = c.Name });

            // Sık ürünler varsa ekran onlarla açılır; kategoriler Load'u her
            // çağırdığında seçili kategoriyi de sıfırlıyordu — cashier seçtiği
            // kategoriye tekrar tekrar gelmek zorundaydı.
            if (!_loadedOnce && anyFav) currentCategory = FavoritesId;

            // Önceki seçim artık yoksa (kategori silinmiş) elle yeniden seçmek
            // yerine tüm ürünlere dön; ListBox'ın sessizce null'a düşmesi görünürde
            // bozuk duruyordu.
            if (currentCategory != null && Categories.All(c => c.Id != currentCategory))
                currentCategory = null;

            // Setting the field and raising the event by hand avoids the CategoryId setter, which
            // would filter a second time.
            _loadedOnce = true;
            _categoryId = currentCategory;
            RaisePropertyChanged(nameof(CategoryId));
            ApplyFilter();
            // The held-order count is refreshed from the service on every Load.
            HeldCount = svc.HeldOrders.Count();
            Recalculate();
        }

        private void ApplyFilter()
        {
            // Filtering narrows by category or favorites first, then by the executed search text.
            IEnumerable<ProductTile> q = _all;
            if (_categoryId == FavoritesId)
                q = q.Where(t => t.Product.Favorite);
            else if (_categoryId != null)
                q = q.Where(t => t.Product.CategoryId == _categoryId);
            // Arama yalnız çalıştırıldığında devreye girer — yazarken liste küçülmesin.
            if (_executedSearch.Length > 0)
                q = q.Where(t => Matches(t.Product, _executedSearch));

            // Products is rebuilt starting from the first page, so tiles added by earlier LoadMore
            // calls are dropped.
            _filtered = q.ToList();
            Products.Clear();
            _shown = 0;
            LoadMore();
            RaisePropertyChanged(nameof(IsEmptyGrid));
        }

        public void LoadMore()
        {
            // For example, with 130 filtered tiles: the first call adds 0–59 (_shown 60), the
            // second 60–119 (_shown 120), and the third 120–129, where Math.Min caps _shown at 130
            // and HasMore becomes false.
            foreach (var t in _filtered.Skip(_shown).Take(PageSize))
                Products.Add(t);
            _shown = Math.Min(_filtered.Count, _shown + PageSize);
            RaisePropertyChanged(nameof(HasMore));
        }

        /// <summary>
        /// A product matches if its name, barcode or code contains the text, with case ignored.
        /// </summary>
        private static bool Matches(Product p, string text)
        {
            return p.Name.ContainsIgnoreCase(text)
                || p.Barcode.ContainsIgnoreCase(text)
                || p.Code.ContainsIgnoreCase(text);
        }

        // ---------------------------------------------------------------
        // Barkod / arama girdisi
        // ---------------------------------------------------------------
        // Adet çarpanı: 'adet*metin' (ör. '3*123', '1,5 * ad').
        private static readonly Regex Multiplier = new Regex(@"^(\d{1,4}(?:[.,]\d{1,3})?)\s*\*\s*(.+)$");

        /// <summary>
        /// Added means a hit is ready or was already handled; Filtered means the grid now shows
        /// several matches; Inactive means hit carries a product that is inactive; Empty means the
        /// box held only whitespace.
        /// </summary>
        public enum SearchResult { Added, Filtered, NotFound, Inactive, Empty }

        /// <summary>
        /// Arama kutusu + barkod girdisini çözer. 'adet*' önekiyle miktar
        /// verilebilir (ör. '3*123' → 123 kodlu üründen 3 adet).
        /// </summary>
        public SearchResult Search(out ScanHit hit)
        {
            hit = null;
            decimal qty = 1;
            bool qtyGiven = false;

            // Reads the box text itself, not _executedSearch.
            var text = (SearchText ?? "").Trim();
            if (text.Length == 0) return SearchResult.Empty;

            // For example, "1,5 * ad" gives group 1 "1,5", which becomes "1.5", so qty is 1.5 and
            // the text to resolve is "ad". A prefix that does not parse, or is zero, leaves qty at
            // 1 and the whole text unchanged.
            var mult = Multiplier.Match(text);
            if (mult.Success && Parse.TryDecimal(mult.Groups[1].Value.Replace(',', '.'), out var nq) && nq > 0)
            {
                qty = nq;
                qtyGiven = true;
                text = mult.Groups[2].Value.Trim();
            }

            // Tam barkodla eşleşen ürün yoksa tartı etiketi olarak çözülür.
            var exact = _all.Where(t => t.Product.Barcode == text).Count();
            // Scale-label parsing is tried only when no loaded product has exactly this barcode
            // (case-sensitive). In this branch any typed quantity prefix is ignored.
            if (exact == 0 && ScaleBarcode.TryParse(text, AppHost.Store, out var label))
            {
                // Loaded products are checked first, then the products service.
                var scaled = _all.Select(t => t.Product).FirstOrDefault(p => ScaleBarcode.Matches(p, label))
                             ?? AppHost.Services.Products.FindByScaleLabel(label);
                if (scaled == null) return SearchResult.NotFound;
                // For a weight label, the label value becomes the quantity. Otherwise one item is
                // added and the label value is carried as LabelPrice.
                hit = label.IsWeight
                    ? new ScanHit { Product = scaled, Quantity = label.Value, QuantityGiven = true }
                    : new ScanHit { Product = scaled, Quantity = 1, QuantityGiven = true, LabelPrice = label.Value };
                ClearSearch();
                return SearchResult.Added;
            }

            // Lookup order: barcode or code among loaded products (case-insensitive), then exact
            // name, then the service's FindByScan, then substring matches, and finally the
            // inactive check.
            var product = _all.Select(t => t.Product)
                              .FirstOrDefault(p => string.Equals(p.Barcode, text, StringComparison.OrdinalIgnoreCase)
                                                || string.Equals(p.Code, text, StringComparison.OrdinalIgnoreCase));
            if (product == null)
            {
                product = _all.Select(t => t.Product)
                              .FirstOrDefault(p => string.Equals(p.Name, text, StringComparison.OrdinalIgnoreCase))
                          ?? AppHost.Services.Products.FindByScan(text, false);
            }
            if (product == null)
            {
                var hits = _all.Where(t => Matches(t.Product, text)).ToList();
                // A single substring match is added directly. Several matches are shown in the
                // grid, and the box text is left in place.
                if (hits.Count == 1) product = hits[0].Product;
                else if (hits.Count > 1)
                {
                    // Metin aramasında eşleşenler GÖRSEL olarak süzülür — kasiyer
                    // listeden seçer.
                    _executedSearch = text;
                    ApplyFilter();
                    return SearchResult.Filtered;
                }
            }
            if (product == null)
            {
                // A product found by this second FindByScan call counts as Inactive only when its
                // Active flag is false; otherwise the result is NotFound.
                var inactive = AppHost.Services.Products.FindByScan(text, true);
                if (inactive != null && !inactive.Active)
                {
                    hit = new ScanHit { Product = inactive };
                    return SearchResult.Inactive;
                }
                return SearchResult.NotFound;
            }

            // Quantity and QuantityGiven come from the prefix parsed above, or default to 1 and
            // false.
            hit = new ScanHit { Product = product, Quantity = qty, QuantityGiven = qtyGiven };
            ClearSearch();
            return SearchResult.Added;
        }

        /// <summary>Arama metnini ve görsel süzgeci tamamen sıfırlar.</summary>
        public void ClearSearch()
        {
            // The flag must be read before clearing: once _executedSearch is empty, the SearchText
            // setter no longer refilters.
            bool wasFiltered = _executedSearch.Length > 0;
            _executedSearch = "";
            SearchText = "";
            if (wasFiltered) ApplyFilter();
        }

        /// <summary>
        /// Ürünü sepete koyar; negatif stok yasakken stok yetmezse false döner.
        /// </summary>
        public bool AddProduct(Product product, decimal quantity = 1, decimal? price = null,
                               bool merge = true, bool isLabel = false)
        {
            // The stock check runs only for products found in the loaded catalog; a product
            // missing from _all is added without it.
            var tile = _all.FirstOrDefault(t => t.Product.Id == product.Id);
            if (tile != null && product.TrackInventory && !AppHost.Store.AllowNegativeStock
                && tile.Available < quantity)
            {
                return false;
            }

            var line = Cart.Add(product, quantity, price, merge);
            if (isLabel) line.Unit = null;       // etiketli ürün birim göstermez
            // Deposit lines are rebuilt after every add, so they follow the product lines.
            SyncDeposits();
            return true;
        }

        /// <summary>Kasiyer el ile fiyat girdi — ilk seferki fiyatı saklar
        /// (sonradan üzerine yazan kayıp olmasın) ve logla.</summary>
        public void SetPrice(CartLine line, decimal price)
        {
            // The pre-override price is stored only once (while OriginalPrice is still zero) and
            // never for manual lines.
            if (line.OriginalPrice == 0 && !line.IsManual) line.OriginalPrice = line.UnitPrice;
            var old = line.UnitPrice;
            line.UnitPrice = Money.Round(price);
            VoidLogger.PriceChange(line, old, line.UnitPrice);
        }

        /// <summary>Sepet satırı silme — neyin silindiği log'a yazılır.</summary>
        public void RemoveLine(CartLine line)
        {
            VoidLogger.Line("remove_line", line, line.Quantity);
            Cart.RemoveLine(line);
            SyncDeposits();
        }

        /// <summary>
        /// Cart.SyncDeposits gets a localized line name and the store's deposit tax setting.
        /// </summary>
        public void SyncDeposits()
        {
            Cart.SyncDeposits(Loc.T("Deposit.Name"), AppHost.Store.DepositsTaxable);
        }

        /// <summary>Depozito iadesi satırı ekler.</summary>
        public void AddDepositReturn(decimal depositPerUnit, decimal count)
        {
            Cart.AddDepositReturn(Loc.F("Deposit.ReturnLine", Loc.Money(depositPerUnit)),
                                  depositPerUnit, count, AppHost.Store.DepositsTaxable);
        }

        /// <summary>Miktar düzeltildi; stok aşılıyorsa false.</summary>
        public bool SetQuantity(CartLine line, decimal quantity)
        {
            // A quantity of zero or less removes the line through RemoveLine, which logs the
            // removal, and counts as success.
            if (quantity <= 0)
            {
                RemoveLine(line);
                return true;
            }
            if (!line.IsManual && line.TrackInventory && !AppHost.Store.AllowNegativeStock)
            {
                var tile = _all.FirstOrDefault(t => t.Product.Id == line.ProductId);
                // Only the increase is checked against Available. For example, line at 2,
                // Available 3, new quantity 6: the increase of 4 exceeds 3, so false. Reductions
                // always pass.
                if (tile != null && quantity - line.Quantity > tile.Available) return false;
            }
            // Only reductions are logged, and with the amount removed.
            if (quantity < line.Quantity) VoidLogger.Line("reduce_qty", line, line.Quantity - quantity);
            line.Quantity = quantity;
            SyncDeposits();
            return true;
        }

        public void AddManual(string name, decimal price, string note, Category category, bool taxExempt)
        {
            // Adding to Lines raises OnLinesChanged, which recalculates totals.
            Lines.Add(CartLine.Manual(name, price, note, category, taxExempt));
        }

        public Sale LastSale { get; set; }

        public void SetDiscount(DiscountType type, decimal value)
        {
            // A zero or negative value clears both the type and the value.
            Cart.DiscountType = value <= 0 ? DiscountType.None : type;
            Cart.DiscountValue = value <= 0 ? 0 : value;
            Recalculate();
        }

        /// <summary>Sepeti iptal et — öncesinde satırlar log'a iz bırakır.</summary>
        public void VoidCart()
        {
            // The lines are copied before Clear empties the cart.
            VoidLogger.Lines("clear_cart", Cart.Lines.ToList());
            Clear();
        }

        public void Clear()
        {
            Cart.Clear();
            // Setting Member to null also clears the member id and name on the cart.
            Member = null;
            Recalculate();
        }

        /// <summary>Sepeti askıya alır.</summary>
        public void Hold()
        {
            // An empty cart is never held.
            if (Cart.IsEmpty) return;
            AppHost.Services.HeldOrders.Hold(Cart, AppHost.CurrentUser, Totals?.Total);
            Clear();
            HeldCount = AppHost.Services.HeldOrders.Count();
        }

        /// <summary>Askıdaki siparişi geri alır.</summary>
        public bool Restore(string heldOrderId)
        {
            // If the order cannot be taken, the count is still refreshed, since the list may have
            // changed.
            var restored = AppHost.Services.HeldOrders.Take(heldOrderId);
            if (restored == null)
            {
                HeldCount = AppHost.Services.HeldOrders.Count();
                return false;
            }

            // Mevcut dolu bir sepet varsa üzerine yazılmasın, tekrar askıya alınsın.
            if (!Cart.IsEmpty) AppHost.Services.HeldOrders.Hold(Cart, AppHost.CurrentUser, Totals?.Total);

            // Any non-empty current cart has already been held in the line above, so nothing is
            // lost here.
            ReplaceCart(restored);
            HeldCount = AppHost.Services.HeldOrders.Count();
            return true;
        }

        /// <summary>Sepet nesnesi değiştiği için koleksiyon olaylarına tekrar abone ol.</summary>
        private void ReplaceCart(Cart cart)
        {
            // Detaching from the old cart keeps its events from triggering Recalculate on this
            // view model.
            Cart.Lines.CollectionChanged -= OnLinesChanged;
            foreach (var line in Cart.Lines) line.PropertyChanged -= OnLineChanged;

            Cart = cart;
            Cart.Lines.CollectionChanged += OnLinesChanged;
            // Lines already in the restored cart never raised CollectionChanged, so they are
            // hooked here directly.
            foreach (var line in Cart.Lines) line.PropertyChanged += OnLineChanged;

            SyncDeposits();
            // The backing field is set directly so the Member setter does not write the member
            // data back into the cart; the member is fetched again by id.
            _member = cart.MemberId == null ? null : AppHost.Services.Members.Get(cart.MemberId);
            RaisePropertyChanged(nameof(Member));
            RaisePropertyChanged(nameof(Cart));
            RaisePropertyChanged(nameof(Lines));
            Recalculate();
        }

        /// <summary>
        /// Yeni satış için temiz sepet.
        /// ReplaceCart ile aynı iş: koleksiyon olaylarının eski sepetinden
        /// kopup yenisine bakması HER yerde tek kod olsun.
        /// </summary>
        public void StartNewSale()
        {
            ReplaceCart(new Cart());
            // ReplaceCart has already set the member from the new empty cart; this also raises the
            // Member setter's cart sync.
            Member = null;
        }

        private void OnLinesChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Each added line gets the property handler, and removed lines lose it below.
            if (e.NewItems != null)
                foreach (CartLine l in e.NewItems) l.PropertyChanged += OnLineChanged;
            // Müşteri ekranı için son eklenen (depozito dışı) satır.
            _lastTouched = e.NewItems?.Cast<CartLine>().LastOrDefault(l => !l.IsAutoDeposit) ?? _lastTouched;
            if (e.OldItems != null)
                foreach (CartLine l in e.OldItems) l.PropertyChanged -= OnLineChanged;
            Recalculate();
        }

        // Müşteri ekranında gösterilecek son dokunulan satır.
        private CartLine _lastTouched;

        private void OnLineChanged(object sender, PropertyChangedEventArgs e)
        {
            // Promosyon etiketi Recalculate'in kendi yazımı — döngü kırılsın.
            if (e.PropertyName == nameof(CartLine.PromotionText)) return;
            // Deposit lines that change are not recorded as the last touched line.
            if (sender is CartLine line && !line.IsAutoDeposit) _lastTouched = line;
            Recalculate();      // fiyat/adet değişimi kendiliğinden sonucu yansıtır
        }

        /// <summary>Sepeti, toplamları ve son dokunulan satırı müşteri ekranına gönderir.</summary>
        public void PublishToCustomerDisplay()
        {
            // Sends the last non-deposit line that was added or changed, which may be null.
            CustomerDisplayHub.ShowCart(Cart, Totals, _lastTouched);
        }

        /// <summary>Toplamları ve ürün karolarının sepetteki adedini günceller.</summary>
        public void Recalculate()
        {
            // Runs on every line or collection change, so totals are never stale while the cart is
            // bound.
            Totals = CartCalculator.Calculate(Cart, AppHost.Store, _promotions);

            // Promosyon etiketi satıra döner.
            for (int li = 0; li < Cart.Lines.Count && li < Totals.Lines.Count; li++)
                Cart.Lines[li].PromotionText = Totals.Lines[li].PromotionText;

            // Aynı ürün ayrı satırlarda olabilir (farklı fiyat/iskonto) — toplam.
            var inCart = Cart.Lines.Where(l => l.ProductId != null)
                                   .GroupBy(l => l.ProductId)
                                   .ToDictionary(g => g.Key, g => g.Sum(l => l.Quantity));
            // For example, two lines of the same product with quantities 2 and 1 give that tile
            // InCart 3. Tiles with no lines get 0, and lines without a ProductId are ignored.
            foreach (var tile in _all)
                tile.InCart = inCart.TryGetValue(tile.Product.Id, out var qty) ? qty : 0;

            // Her değişimde müşteri ekranı yenilenir.
            PublishToCustomerDisplay();
        }
    }
}
