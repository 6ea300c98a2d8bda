/*
 * Code-behind for the product catalogue page. It opens dialogs to create, edit, duplicate, import
 * and print labels, and calls the product service to delete, toggle activity and export CSV. After
 * each change it reloads the list, and where an edit or import could add a category it reloads
 * categories as well. A paging change scrolls the card view back to the top.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MireBex.Core.Models;
using MireBex.Infrastructure;
using MireBex.ViewModels;
using MireBex.Views.Dialogs;

namespace MireBex.Views.Pages
{
    public partial class ProductsPage : PageBase
    {
        private readonly ProductsViewModel _vm = new ProductsViewModel();

        public ProductsPage()
        {
            InitializeComponent();
            DataContext = _vm;
            // Scrolling to the top on a page change makes each new page start at its first card.
            _vm.Paging.Changed += () => CardScroller.ScrollToTop();
        }

        public override void OnNavigatedTo()
        {
            // Categories load before products each time the page is shown.
            _vm.LoadCategories();
            _vm.Load();
        }

        /// <summary>
        /// Casts the sender's DataContext to Product; any other DataContext throws.
        /// </summary>
        private static Product ProductOf(object sender) => (Product)((FrameworkElement)sender).DataContext;

        private void OnSearchKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                _vm.Load();
            }
        }

        /// <summary>
        /// A new product goes through the same edit path as an existing one.
        /// </summary>
        private void OnNew(object sender, RoutedEventArgs e) => Edit(new Product());

        private void OnEdit(object sender, RoutedEventArgs e) => Edit(ProductOf(sender));

        private void OnCardClick(object sender, MouseButtonEventArgs e) => Edit(ProductOf(sender));

        private void OnRowDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The pattern check ignores double clicks when no Product row is selected.
            if (((DataGrid)sender).SelectedItem is Product product)
            {
                Edit(product);
            }
        }

        private void Edit(Product product)
        {
            // ShowModal's result is ignored, so categories and products reload even when the
            // dialog is cancelled.
            new ProductDialog(product).ShowModal();
            _vm.LoadCategories();
            _vm.Load();
        }

        private void OnPrintLabels(object sender, RoutedEventArgs e)
        {
            // Passing null opens the label dialog with no preselected products.
            new LabelPrintDialog(null).ShowModal();
        }

        private void OnPrintLabel(object sender, RoutedEventArgs e)
        {
            new LabelPrintDialog(new[] { ProductOf(sender) }).ShowModal();
        }

        private void OnDuplicate(object sender, RoutedEventArgs e)
        {
            // The clone gets a new Id and has its barcode, code, stock, sale count and creation
            // time reset; the image path is cleared so deleting either product's image cannot
            // remove the other's file.
            var copy = ProductOf(sender).Clone();
            copy.Id = Ids.New();
            copy.Name += Loc.T("Products.CopySuffix");
            copy.Barcode = null;
            copy.Code = null;
            copy.Stock = 0;
            copy.SaleCount = 0;
            copy.ImagePath = null;
            copy.CreatedAt = DateTime.Now;
            Edit(copy);
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            var p = ProductOf(sender);
            if (!Prompt.Confirm(Loc.F("Products.DeleteConfirm", p.Name), Loc.T("Common.Delete"),
                destructive: true))
            {
                return;
            }
            // The image file is deleted and the list reloaded only when Prompt.Try reports that
            // the service delete succeeded.
            if (Prompt.Try(() => AppHost.Services.Products.Delete(p.Id)))
            {
                ProductImages.Delete(p.ImagePath);
                _vm.Load();
            }
        }

        private void OnToggleActive(object sender, RoutedEventArgs e)
        {
            var box = (CheckBox)sender;
            var p = (Product)box.DataContext;
            // The checkbox state becomes the new active flag; the list reloads whether or not the
            // call succeeded.
            Prompt.Try(() => AppHost.Services.Products.SetActive(p.Id, box.IsChecked == true));
            _vm.Load();
        }

        private void OnImport(object sender, RoutedEventArgs e)
        {
            new ImportDialog().ShowModal();
            _vm.LoadCategories();
            _vm.Load();
        }

        private void OnExport(object sender, RoutedEventArgs e)
        {
            // The file name carries the current date as yyyyMMdd; an empty category filter is
            // passed as null, together with the store's tax rates.
            FileDialogs.ExportCsv(
                $"products_{DateTime.Now:yyyyMMdd}.csv",
                AppHost.Services.Products.ExportCsv(
                    string.IsNullOrEmpty(_vm.CategoryId) ? null : _vm.CategoryId,
                    AppHost.Store.TaxRates));
        }
    }
}
