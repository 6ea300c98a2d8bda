/*
 * Simple data classes: ProductService reads the filter and paging settings from ProductQuery when
 * it builds its queries, and returns stock summary figures in StockStats.
 */
using MireBex.Core.Data;
using MireBex.Core.Models;

namespace MireBex.Core.Services
{
    /// <summary>Search/filter/paging parameters for the product list.</summary>
    public class ProductQuery
    {
        public string Search { get; set; }
        public string CategoryId { get; set; }
        public bool ActiveOnly { get; set; }
        public bool LowStockOnly { get; set; }
        /// <summary>
        /// Used only when LowStockOnly is set; StockStats takes its own threshold instead.
        /// </summary>
        public decimal LowStockThreshold { get; set; }
        public bool OutOfStockOnly { get; set; }
        /// <summary>
        /// A value of zero or less adds no LIMIT, and Offset is then ignored.
        /// </summary>
        public int Limit { get; set; }
        public int Offset { get; set; }
    }

    /// <summary>Aggregate stock health across tracked products.</summary>
    public class StockStats
    {
        public int Tracked { get; set; }
        public int Low { get; set; }
        public int OutOfStock { get; set; }
        public decimal StockValue { get; set; }
    }
}
