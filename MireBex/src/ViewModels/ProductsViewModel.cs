/*
 * Lists products for the product-management screen, one page at a time, filtered by free search
 * text and a category. Load counts the matching products to size Paging and then fetches the
 * current page; later page changes from Paging call LoadPage alone, without counting again.
 * Setting Search does not reload on its own, while changing CategoryId reloads right away.
 */
using System.Collections.Generic;
using System.Linq;
using MireBex.Core.Common;
using MireBex.Core.Models;
using MireBex.Core.Services;
using MireBex.Infrastructure;

namespace MireBex.ViewModels
{
    public class ProductsViewModel : BindableBase
    {
        private string _search = "";
        public string Search
        {
            get => _search;
            set => SetProperty(ref _search, value ?? "");
        }

        private string _categoryId = "";
        private string _loadedFilter;
        private bool _gridView = true;
        private List<Product> _products = new List<Product>();

        public Paging Paging { get; } = new Paging();

        public List<KeyValuePair<string, string>> CategoryOptions { get; private set; }
            = new List<KeyValuePair<string, string>>();

        public ProductsViewModel()
        {
            // Page moves reuse the last filter and fetch only the new offset.
            Paging.Changed += LoadPage;
        }

        /// <summary>Filtre seçimi; değişince 1. sayfadan listelenir.</summary>
        public string CategoryId
        {
            get => _categoryId;
            set { if (SetProperty(ref _categoryId, value)) Load(); }
        }

        public bool GridView
        {
            get => _gridView;
            // ListView is the inverse of GridView, so its binding is notified here.
            set { if (SetProperty(ref _gridView, value)) RaisePropertyChanged(nameof(ListView)); }
        }

        public bool ListView
        {
            get => !_gridView;
            set => GridView = !value;
        }

        public List<Product> Products
        {
            get => _products;
            private set => SetProperty(ref _products, value);
        }

        public void LoadCategories()
        {
            var opts = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("", Loc.T("Products.AllCategories")),
            };
            opts.AddRange(AppHost.Services.Categories.GetAll(false)
                .Select(c => new KeyValuePair<string, string>(c.Id, c.Name)));
            CategoryOptions = opts;
            // Seçili kategori artık listede yoksa filtre sıfırlansın —
            // yoksa sorgu sessizce boş liste dönerdi.
            if (opts.All(o => o.Key != _categoryId)) _categoryId = "";
            // _categoryId may have been reset directly above, without going through the setter and
            // reloading, so its binding is notified by hand.
            RaisePropertyChanged(nameof(CategoryOptions));
            RaisePropertyChanged(nameof(CategoryId));
        }

        public void Load()
        {
            var filter = _search + "|" + _categoryId;
            // Paging is reset only when the "search|category" key differs from the last one
            // loaded; reloading with the same filter keeps the current offset.
            if (filter != _loadedFilter) Paging.Reset();
            _loadedFilter = filter;
            Paging.SetTotal(AppHost.Services.Products.Count(Query()));
            LoadPage();
        }

        private ProductQuery Query() => new ProductQuery
        {
            Search = _search,
            CategoryId = _categoryId,
        };

        private void LoadPage()
        {
            var q = Query();
            q.Limit = Paging.PageSize;
            q.Offset = Paging.Offset;
            Products = AppHost.Services.Products.Find(q);
        }
    }
}
