using MireBex.Core.Devices;

namespace MireBex.Core.Printing
{
    public static class ReceiptPrinters
    {
        /// <summary>Characters per line: the "columns" setting, else what 80 mm paper holds.</summary>
        public static int ColumnsOf(DeviceSetup setup) => setup.Int("columns", ReceiptDocument.ColumnsFor(80));
    }
}
