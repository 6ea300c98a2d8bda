/*
 * Imports products from a CSV file the user picks and shows a summary of the run. Selecting a file
 * turns on the import button and hides the previous result. The import runs through Prompt.Try and
 * returns early when it fails or returns no result. A template button saves a header row with one
 * sample row.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using MireBex.Core;
using MireBex.Core.Services;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    public partial class ImportDialog
    {
        private string _file;

        public ImportDialog()
        {
            InitializeComponent();
        }

        private void OnSelect(object sender, RoutedEventArgs e)
        {
            var file = FileDialogs.OpenFile(FileDialogs.CsvFilter);
            if (file == null) return;
            _file = file;
            FileText.Text = Path.GetFileName(file);
            ImportButton.IsEnabled = true;
            ResultBox.Visibility = Visibility.Collapsed;
        }

        private void OnTemplate(object sender, RoutedEventArgs e)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",", ProductService.CsvColumns));
            // The sample values are positional and must stay in the same order as
            // ProductService.CsvColumns.
            sb.AppendLine(Csv.Join("Sample Product", "SKU001", "1234567890123", "19.99", "10.00", "100", "Sample Category", "ea", "false", "", "true", "true", "0", "false", "false", "0"));
            FileDialogs.SaveCsv("products_template.csv", sb.ToString());
        }

        private void OnImport(object sender, RoutedEventArgs e)
        {
            if (_file == null) return;
            ProductService.ImportResult result = null;
            if (!Prompt.Try(() =>
            {
                var text = ReadText(_file);
                // The update checkbox is passed to ImportCsv together with the inventory service,
                // the current user and the store's tax rates.
                result = AppHost.Services.Products.ImportCsv(text, UpdateBox.IsChecked == true, AppHost.Services.Inventory, AppHost.CurrentUser, AppHost.Store.TaxRates);
            }) || result == null) return;

            Log.Info($"Import {Path.GetFileName(_file)}: {result.Created} created, {result.Updated} updated, {result.Skipped} skipped, {result.Failed} failed");

            ResultBox.Visibility = Visibility.Visible;
            TotalText.Text = result.Total.ToString();
            CreatedText.Text = result.Created.ToString();
            UpdatedText.Text = result.Updated.ToString();
            // Skipped and failed rows share one field, shown as "skipped / failed".
            FailedText.Text = result.Skipped + " / " + result.Failed;
            // Each error line pairs a row number with its localized error message.
            ErrorsBox.Text = string.Join("\r\n", result.Errors.Select(x => Loc.F("Import.RowError", x.Row, Loc.Error(x.Error))));
            ErrorsBox.Visibility = result.Errors.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private static string ReadText(string file)
        {
            var bytes = File.ReadAllBytes(file);
            // Decoding is strict, so invalid UTF-8 throws instead of being replaced. The same
            // bytes are then read again with Encoding.Default, which lets files saved in a legacy
            // code page still import.
            try { return new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { return Encoding.Default.GetString(bytes); }
        }
    }
}
