using MireBex.Core.Devices;
using MireBex.Core.Printing;

namespace MireBex.Devices
{
    public static class ReceiptPrinters
    {
        /// <summary>Characters per line: the "columns" setting, else what 80 mm paper holds.</summary>
        public static int ColumnsOf(DeviceSetup setup) => setup.Int("columns", ReceiptDocument.ColumnsFor(80));
    }
}
