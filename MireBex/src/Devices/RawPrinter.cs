using System.Collections.Generic;
using System.Linq;
using System.Printing;

namespace MireBex.Devices
{
    public static class RawPrinter
    {
        /// <summary>The names of the local and connected print queues, sorted.</summary>
        public static List<string> InstalledPrinters()
        {
            using (var server = new LocalPrintServer())
            {
                return server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections })
                    .Select(q => q.FullName).OrderBy(n => n).ToList();
            }
        }
    }
}
