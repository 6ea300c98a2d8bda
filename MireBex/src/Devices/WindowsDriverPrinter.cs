/*
 * Prints receipts through a Windows print queue by building a WPF FlowDocument and sending it
 * through a PrintDialog that is never shown. Width, copies and auto-print come from the device
 * setup, and fonts are sized so a receipt line spans the page. Raw commands and the cash drawer
 * are refused with an exception, and CanSendRaw reports false.
 */
using MireBex.Core.Devices;
using MireBex.Core.Printing;
using System;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Xps;

namespace MireBex.Devices {
    /// <summary>
    /// A printer the operating system drives.
    ///
    /// Any printer connected the Windows way prints here like any other printer.
    /// It cannot open a drawer or take raw commands.
    /// </summary>
    public class WindowsDriverPrinter : SimpleDevice, IReceiptPrinter {
        public WindowsDriverPrinter(DeviceSetup setup) : base(setup, setup.Get("printer")) { }

        public int Columns { get { return ReceiptPrinters.ColumnsOf(Setup); } }
        public TextMeasure Measure { get { return TextMeasure.Unicode; } }
        public bool AutoPrint { get { return Setup.Bool("autoPrint", true); } }
        /// <summary>
        /// A copies value below one is raised to one.
        /// </summary>
        public int Copies { get { return Math.Max(1, Setup.Int("copies", 1)); } }
        public bool OpenDrawerOnCash { get { return Setup.Bool("openDrawerOnCash", true); } }
        public bool CanSendRaw { get { return false; } }

        public void OpenDrawer() {
            // Callers can check CanSendRaw first to avoid this exception.
            throw new InvalidOperationException(Infrastructure.Loc.T("Devices.NeedEscPosPrinter"));
        }
        public void SendRaw(byte[] data) {
            throw new InvalidOperationException(Infrastructure.Loc.T("Devices.NeedEscPosPrinter"));
        }

        public void Print(ReceiptDocument receipt) {
            // The dialog is only used to pick a queue and print, and is never shown. When no queue
            // matches, its default queue is used.
            var dialog = new PrintDialog();
            string chosen = Setup.Get("printer");
            if (chosen != null) {
                using (var server = new LocalPrintServer()) {
                    // Local and connected queues are searched, and the saved printer value may
                    // equal either the full name or the short name.
                    PrintQueue match = server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections }).FirstOrDefault(q => q.FullName == chosen || q.Name == chosen);
                    if (match != null) dialog.PrintQueue = match;
                }
            }
            // Millimetres become WPF units at 96 per inch, so 72 mm gives 72 / 25.4 × 96 ≈ 272.1.
            double pageWidth = ReceiptDocument.PrintableWidthMm(receipt.Width) / 25.4 * 96;
            // The text is sized to the width in characters. If pageWidth is 272 and Width is 48,
            // then 272 / 26.4 ≈ 10.3.
            double fontSize = pageWidth / (receipt.Width * 0.55);
            var document = new FlowDocument {
                PageWidth = pageWidth,
                PagePadding = new Thickness(0),
                ColumnWidth = pageWidth,
                FontFamily = new FontFamily("Consolas, SimSun"),
                FontSize = fontSize
            };
            // Each receipt line becomes one paragraph with no margin. Large lines use double the
            // base size.
            foreach (ReceiptLine line in receipt.Lines) {
                document.Blocks.Add(new Paragraph(new Run(line.Text)) {
                    Margin = new Thickness(0),
                    TextAlignment = line.Align == Align.Right ? TextAlignment.Right : line.Align == Align.Center ? TextAlignment.Center : TextAlignment.Left,
                    FontWeight = line.Bold ? FontWeights.Bold : FontWeights.Normal,
                    FontSize = line.Large ? fontSize * 2 : fontSize
                });
            }
            // The second argument is the job name shown in the print queue.
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "ELLETOR Receipt");
        }
    }
}
