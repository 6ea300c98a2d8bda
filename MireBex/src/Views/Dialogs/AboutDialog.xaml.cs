using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;
using MireBex.CustomControl;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    public partial class AboutDialog : DialogWindow
    {
        public AboutDialog()
        {
            InitializeComponent();
            VersionText.Text = Loc.F("About.Version", AppInfo.Version);
            CompanyText.Text = "Sample Software Ltd.";
            LocationText.Text = "Anytown, Example Region";
            EmailLink.NavigateUri = new System.Uri("mailto:support@retailpos.example");
            EmailText.Text = "support@retailpos.example";
            WebsiteLink.NavigateUri = new System.Uri("https://retailpos.example/");
            WebsiteLink.ToolTip = "https://retailpos.example/";
            CopyrightText.Text = AppInfo.Copyright;
            FeatureList.ItemsSource = new[]
            {
                Make("Icon.ScanBarcode", "Checkout"), Make("Icon.Boxes", "Inventory"),
                Make("Icon.Users", "Members"), Make("Icon.Percent", "Promotions"),
                Make("Icon.ChartColumn", "Reports"), Make("Icon.Globe", "Network")
            };
        }

        /// <summary>
        /// The key is a stem: "Checkout" reads About.FeatCheckout for the title and
        /// About.FeatCheckoutHint for the text. FindResource throws if the icon key is not found.
        /// </summary>
        private Feature Make(string icon, string key) => new Feature
        {
            Icon = (System.Windows.Media.Geometry)FindResource(icon),
            Title = Loc.T("About.Feat" + key),
            Text = Loc.T("About.Feat" + key + "Hint")
        };

        private void OnKey(object sender, KeyEventArgs e)
        {
            // Only Escape is consumed. Every other key is left unhandled so the dialog's controls
            // still receive it.
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            Close();
        }

        private void OnLink(object sender, RequestNavigateEventArgs e)
        {
            // Process.Start opens the URI with whatever the system associates with its scheme. Any
            // exception is discarded, so the dialog stays open either way.
            try { Process.Start(e.Uri.AbsoluteUri); } catch { }
            e.Handled = true;
        }

        /// <summary>
        /// Item type bound by FeatureList. Icon holds the resolved geometry rather than a resource
        /// key.
        /// </summary>
        public class Feature
        {
            public System.Windows.Media.Geometry Icon { get; set; }
            public string Title { get; set; }
            public string Text { get; set; }
        }
    }
}
