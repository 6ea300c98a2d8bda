/*
 * Code-behind for the receipt printer settings panel. It hosts a peripheral editor for the
 * "receiptPrinter" role, shows the template catalog's status and load errors, and renders a sample
 * receipt as a preview. Each edit in the editor redraws the preview. The Save, Test and Drawer
 * buttons, and test requests raised by the editor, all go through Apply, so the settings are saved
 * first and each action runs only if the save succeeds.
 */
using System;
using System.Linq;
using System.Windows;
using MireBex.Core.Models;
using MireBex.Core.Pricing;
using MireBex.Core.Printing;
using MireBex.Core.Services;
using MireBex.Devices;
using MireBex.Infrastructure;
using ReceiptService = MireBex.Infrastructure.ReceiptService;

namespace MireBex.Views.Settings
{
    public partial class PrinterSection
    {
        private readonly PeripheralEditor _editor;
        public PrinterSection()
        {
            InitializeComponent();
            _editor = new PeripheralEditor("receiptPrinter", DeviceManager.Store.Current.Role("receiptPrinter"));
            // OnTest ignores its event args, so passing null here is harmless.
            _editor.TestRequested += (s, e) => OnTest(s, null);
            _editor.Changed += (s, e) => UpdatePreview();
            EditorHost.Content = _editor;
            // _editor is assigned before this point because UpdatePreview returns early while
            // _editor is still null.
            UpdateTemplateStatus();
            UpdatePreview();
        }

        private void UpdateTemplateStatus()
        {
            var catalog = DeviceManager.Templates;
            // Only templates that are not built in are counted. A count of zero shows the built-in
            // message.
            var custom = catalog.All.Count(t => !t.IsBuiltIn);
            TemplateStatus.Text = custom == 0
                ? Loc.T("Printer.TemplatesBuiltIn")
                : Loc.F("Printer.TemplatesCustom", custom);
            TemplateErrors.Text = string.Join("\n", catalog.Errors);
            // The error box is hidden when the catalog reports no load errors.
            TemplateErrors.Visibility = catalog.Errors.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnCustomizeTemplates(object sender, RoutedEventArgs e)
        {
            try
            {
                // The built-in templates are exported before the folder opens, and a log entry is
                // written only when at least one was exported. Any failure, including Explorer
                // failing to start, is shown through Prompt.Error.
                var exported = DeviceManager.Templates.ExportBuiltIn();
                if (exported > 0) Log.Info("Receipt templates exported: " + exported);
                // The path is wrapped in quotes so that a folder path containing spaces reaches
                // Explorer as one argument.
                System.Diagnostics.Process.Start("explorer.exe", "\"" + DeviceManager.TemplateFolder + "\"");
            }
            catch (Exception ex)
            {
                Prompt.Error(ex);
            }
        }

        private void OnReloadTemplates(object sender, RoutedEventArgs e)
        {
            DeviceManager.ReloadTemplates();
            UpdateTemplateStatus();
            UpdatePreview();
            // Reload errors show up through UpdateTemplateStatus, so the success toast appears
            // only when there are none.
            if (DeviceManager.Templates.Errors.Count == 0) Toast.Success(Loc.T("Printer.TemplatesReloaded"));
        }

        /// <summary>Render the sample receipt with the selected printer's column width.</summary>
        private void UpdatePreview()
        {
            // Returns early when the preview control or the editor is not yet available.
            if (PreviewText == null || _editor == null) return;

            var setup = _editor.CurrentSetup();
            // When the editor has no current setup, the column count for 80 is used.
            var columns = setup == null
                ? ReceiptDocument.ColumnsFor(80)
                : ReceiptPrinters.ColumnsOf(setup);
            var store = AppHost.Store;
            // Default tax rates are stored as percentages and summed. For example, a single
            // default rate of 10 gives 0.10.
            var taxRate = store.TaxRates.Where(r => r.IsDefault).Sum(r => r.Rate) / 100m;
            var subtotal = 7.48m;
            // The subtotal matches the two sample lines, 3.98 + 3.50 = 7.48. With a rate of 0.10
            // and tax-inclusive prices, the tax is extracted as 7.48 − 7.48/1.1 = 0.68 and the
            // total stays 7.48. With tax-exclusive prices, the tax is 7.48 × 0.10 = 0.748 before
            // rounding, and it is added on top of the subtotal.
            var tax = store.PricesIncludeTax ? Money.Round(subtotal - subtotal / (1 + taxRate)) : Money.Round(subtotal * taxRate);
            var total = store.PricesIncludeTax ? subtotal : subtotal + tax;
            var sale = new Sale
            {
                OrderNumber = SalesService.FormatOrderNumber(store.OrderNumberFormat, store.OrderNumberDigits, DateTime.Now, 1),
                OperatorName = AppHost.CurrentUser?.Name,
                Subtotal = subtotal,
                TaxAmount = tax,
                TotalAmount = total,
                PaidAmount = 10m,
                ChangeAmount = 10m - total,
                TaxIncluded = store.PricesIncludeTax
            };
            sale.Items.Add(new SaleItem { ProductName = Loc.T("Printer.SampleItem1"), Quantity = 2, UnitPrice = 1.99m, LineTotal = 3.98m, LineNo = 1 });
            sale.Items.Add(new SaleItem { ProductName = Loc.T("Printer.SampleItem2"), Quantity = 1, UnitPrice = 3.50m, LineTotal = 3.50m, LineNo = 2 });
            // A single cash payment covers the whole total, with change taken from the fixed 10
            // paid.
            sale.Payments.Add(new SalePayment { Method = "cash", Amount = sale.TotalAmount });

            ReceiptDocument document;
            try
            {
                var builder = new ReceiptBuilder(AppHost.Store, Loc.T, Loc.Culture, DeviceManager.Templates);
                document = builder.BuildSale(sale, columns, reprint: false);
            }
            catch (Exception ex)
            {
                // If the receipt cannot be built, the exception message replaces the preview.
                PreviewText.Inlines.Clear();
                PreviewText.Inlines.Add(new System.Windows.Documents.Run(ex.Message));
                return;
            }

            PreviewText.Inlines.Clear();
            foreach (var line in document.Lines)
            {
                // Each line is laid out to the document's column width. The Bold flag sets a bold
                // weight, and the Large flag doubles the preview's font size.
                var run = new System.Windows.Documents.Run(document.Layout(line) + "\n");
                if (line.Bold) run.FontWeight = FontWeights.Bold;
                if (line.Large) run.FontSize = PreviewText.FontSize * 2;
                PreviewText.Inlines.Add(run);
            }
        }

        private bool Apply()
        {
            // Returns whether the save succeeded, and the button handlers act only when it did.
            return PeripheralPages.Save(new[] { _editor });
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            if (Apply()) Toast.Success(Loc.T("Common.SavedOk"));
        }

        private void OnTest(object sender, RoutedEventArgs e)
        {
            if (Apply()) PeripheralPages.Test("receiptPrinter");
        }

        private void OnDrawer(object sender, RoutedEventArgs e)
        {
            if (Apply()) ReceiptService.OpenDrawer(false);
        }
    }
}
