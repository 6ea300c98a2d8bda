/*
 * Plain data row for a ranked list: position, name, quantity, amount, count, bar width and an
 * extra text, with no logic.
 */
using MireBex.Core.Common;
using MireBex.Infrastructure;

namespace MireBex.ViewModels
{
    public class RankRow
    {
        public int Rank { get; set; }
        public string Name { get; set; }
        public decimal Quantity { get; set; }
        public decimal Amount { get; set; }
        public int Count { get; set; }
        /// <summary>Grafik çubuğunun genişliği.</summary>
        public double BarWidth { get; set; }
        public string ForeignText { get; set; }
    }
}
