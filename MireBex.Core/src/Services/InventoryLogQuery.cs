/*
 * Holds search text, a product id, optional from and to dates, an offset, and a limit that starts
 * at 500.
 */
using System;

namespace MireBex.Core.Services
{
    public class InventoryLogQuery
    {
        public string Search { get; set; }
        public string ProductId { get; set; }
        /// <summary>
        /// Nullable, so either date bound can be left without a value.
        /// </summary>
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public int Offset { get; set; }
        public int Limit { get; set; } = 500;
    }
}
