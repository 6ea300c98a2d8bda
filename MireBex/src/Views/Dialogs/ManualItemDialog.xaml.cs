/*
 * Collects a one-off sale item from the user: its name, price, optional category, note and tax
 * exemption. The results are exposed as properties once OK passes validation. A blank name is
 * taken from the selected category, and the price is rounded with Money.Round and must be above
 * zero. The properties are set only when both checks pass, just before Accept, so callers should
 * read them only after the dialog is accepted.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MireBex.CustomControl;
using MireBex.Core.Models;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    public partial class ManualItemDialog
    {
        public ManualItemDialog()
        {
            InitializeComponent();
            CategoryList.ItemsSource = AppHost.Services.Categories.GetAll(true);
            // A shop with no tax configured has nothing to exempt from.
            ExemptBox.Visibility = AppHost.Store.TaxRates.Count == 0
                ? Visibility.Collapsed : Visibility.Visible;
        }

        public string ItemName { get; private set; }
        public decimal Price { get; private set; }
        public string Note { get; private set; }
        public Category Category { get; private set; }
        public bool TaxExempt { get; private set; }

        /// <summary>
        /// Choosing a category can supply the name, so focus moves straight to the price.
        /// </summary>
        private void OnCategoryChanged(object sender, SelectionChangedEventArgs e) => PriceBox.Focus();

        private void OnOk(object sender, RoutedEventArgs e)
        {
            var category = CategoryList.SelectedItem as Category;
            var name = !string.IsNullOrWhiteSpace(NameBox.Text)
                ? NameBox.Text.Trim()       // typed name wins
                : category?.Name;           // category gives one for free
            if (string.IsNullOrWhiteSpace(name))
            {
                ShowError(Loc.T("Manual.NameRequired"));
                NameBox.Focus();
                return;
            }
            // An empty box counts as 0. Rounding happens before the check, so an amount that
            // rounds to zero is rejected too.
            var price = Core.Pricing.Money.Round(PriceBox.Value ?? 0);
            if (price <= 0)
            {
                ShowError(Loc.T("Manual.InvalidPrice"));
                PriceBox.Focus();
                return;
            }
            ItemName = name;
            Price = price;
            Category = category;
            TaxExempt = ExemptBox.IsChecked == true;
            // A blank note becomes null instead of an empty string.
            Note = string.IsNullOrWhiteSpace(NoteBox.Text) ? null : NoteBox.Text.Trim();
            Accept();
        }

        private void ShowError(string message)
        {
            ErrorText.Text = message;
            ErrorBox.Visibility = Visibility.Visible;
        }
    }
}
