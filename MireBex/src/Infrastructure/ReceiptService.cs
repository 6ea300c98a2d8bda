using System;
using System.Linq;
using MireBex.Core.Devices;
using MireBex.Core.Models;
using MireBex.Core.Printing;
using MireBex.Core.Services;
using MireBex.Devices;

namespace MireBex.Infrastructure
{
    /// <summary>Receipts and the cash drawer, over the configured receipt printer and drawer.</summary>
    public static class ReceiptService
    {
        private static IReceiptPrinter Printer => DeviceManager.ReceiptPrinter;

        public static bool IsConfigured => Printer != null;

        public static bool AutoPrint => Printer?.AutoPrint ?? false;

        /// <summary>The printer's setting; a drawer without a printer opens on cash.</summary>
        public static bool OpenDrawerOnCash => Printer?.OpenDrawerOnCash ?? DeviceManager.Drawer != null;

        /// <summary>A drawer device, or a printer that can kick the drawer wired to it.</summary>
        public static bool CanOpenDrawer => DeviceManager.Drawer != null || (Printer?.CanSendRaw ?? false);

        /// <summary>Opens the drawer. Quiet (automatic paths) only logs failures; otherwise they are shown.</summary>
        public static void OpenDrawer(bool quiet)
        {
            try
            {
                if (DeviceManager.Drawer != null) DeviceManager.Drawer.Open();
                else if (Printer != null && Printer.CanSendRaw) Printer.OpenDrawer();
                else if (!quiet) Toast.Warning(Loc.T("Printer.NotConfigured"));
            }
            catch (Exception ex)
            {
                Log.Error("Open drawer", ex);
                if (!quiet) Prompt.Error(Loc.F("Printer.Failed", ex.Message));
            }
        }

        /// <summary>
        /// Prints the sale (the printer's number of copies), then opens the drawer when asked and
        /// the sale took cash. Silent shows no dialog: a failure is a warning notice.
        /// </summary>
        public static void PrintSale(Sale sale, bool reprint = false, bool openDrawer = false, bool silent = false)
        {
            Print("Print sale " + sale.OrderNumber, silent, printer =>
            {
                var document = Builder(printer).BuildSale(sale, printer.Columns, reprint);
                for (int i = 0; i < printer.Copies; i++) printer.Print(document);
            });
            if (openDrawer && OpenDrawerOnCash
                && sale.Payments.Any(p => p.Method == PaymentMethod.Cash || PaymentMethod.IsForeign(p.Method)))
                OpenDrawer(true);
        }

        public static void PrintShift(ShiftReport report)
        {
            Print("Print shift report", false, printer => printer.Print(Builder(printer).BuildShift(report, printer.Columns)));
        }

        public static void PrintSummary(SalesSummary summary, string title)
        {
            Print("Print summary", false, printer => printer.Print(Builder(printer).BuildSummary(summary, title, printer.Columns)));
        }

        /// <summary>A short page that shows the paper width and the character set.</summary>
        public static void TestPrint()
        {
            Print("Test print", false, printer => printer.Print(new ReceiptDocument(printer.Columns, printer.Measure)
                .Text(AppHost.Store.StoreName, Align.Center, bold: true, large: true)
                .Separator()
                .Text(ReceiptDocument.Ruler(printer.Columns))
                .Pair(Loc.T("Printer.SampleItem1"), Loc.Money(1.99m))
                .Pair(Loc.T("Printer.SampleItem2"), Loc.Money(3.50m), bold: true)
                .Separator()
                .Text(DateTime.Now.ToString("g", Loc.Culture), Align.Right)));
        }

        private static ReceiptBuilder Builder(IReceiptPrinter printer) =>
            new ReceiptBuilder(AppHost.Store, Loc.T, Loc.Culture, DeviceManager.Templates) { Measure = printer.Measure };

        private static void Print(string what, bool silent, Action<IReceiptPrinter> print)
        {
            var printer = Printer;
            if (printer == null)
            {
                if (!silent) Toast.Warning(Loc.T("Printer.NotConfigured"));
                return;
            }
            try { print(printer); }
            catch (Exception ex)
            {
                Log.Error(what, ex);
                if (silent) Toast.Warning(Loc.F("Printer.Failed", ex.Message));
                else Prompt.Error(Loc.F("Printer.Failed", ex.Message));
            }
        }
    }
}
