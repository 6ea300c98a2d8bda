/*
 * A settings page with a column of radio buttons. Each button's Tag picks which section control is
 * created and shown. A new section instance is built on every selection, so no section keeps state
 * between selections. The license button is removed unless the database provider is Sqlite.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MireBex.Core.Data;
using MireBex.CustomControl;
using MireBex.Infrastructure;
using MireBex.Views.Settings;

namespace MireBex.Views.Pages
{
    public partial class SettingsPage : PageBase
    {
        public SettingsPage()
        {
            InitializeComponent();
            // A resource reference, unlike a one-time lookup, makes the label follow later changes
            // to that resource.
            DataNav.SetResourceReference(System.Windows.Controls.ContentControl.ContentProperty, "Settings.Nav.NetworkData");
            // ライセンスはLocalDB（配布）版だけの機能。
            if (AppHost.Services.Db.Provider != DbProvider.Sqlite) Nav.Children.Remove(LicenseNav);
        }

        public override void OnNavigatedTo()
        {
            // Requires at least one RadioButton, or First throws. Setting IsChecked on a button
            // that is already checked raises no Checked event, so in that case the handler is
            // called directly to rebuild the section.
            var first = Nav.Children.OfType<RadioButton>().First();
            if (first.IsChecked == true) OnNav(first, null);
            else first.IsChecked = true;
        }

        private void OnNav(object sender, RoutedEventArgs e)
        {
            // A missing or unknown Tag falls through to StoreSection.
            SectionHost.Content = (string)((RadioButton)sender).Tag switch
            {
                "tax" => (UserControl)new TaxSection(),
                "categories" => new CategoriesSection(),
                "checkout" => new CheckoutSection(),
                "currency" => new CurrencySection(),
                "printer" => new PrinterSection(),
                "cardterminal" => new CardTerminalSection(),
                "devices" => new DevicesSection(),
                "general" => new GeneralSection(),
                "users" => new UsersSection(),
                "data" => new DataSection(),
                "license" => new MireBex.Pro.LicenseSection(),
                _ => new StoreSection()
            };
            // Each new section starts scrolled to the top.
            Scroller.ScrollToTop();
        }
    }
}
