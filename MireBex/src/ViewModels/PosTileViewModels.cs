using System;
using MireBex.Core.Common;
using MireBex.Core.Models;
using MireBex.Infrastructure;

namespace MireBex.ViewModels
{
    /// <summary>A product tile with its current cart quantity and stock.</summary>
    public class ProductTile : BindableBase
    {
        public ProductTile(Product product) => Product = product;
        public Product Product { get; }

        private decimal _inCart;
        public decimal InCart
        {
            get => _inCart;
            // Any change to the cart quantity refreshes every stock-derived property, so a tile
            // never shows a stale state.
            set { if (SetProperty(ref _inCart, value)) { RaisePropertyChanged(nameof(Available)); RaisePropertyChanged(nameof(IsOutOfStock)); RaisePropertyChanged(nameof(StockState)); RaisePropertyChanged(nameof(StockTip)); } }
        }
        /// <summary>
        /// Never below zero, even when the cart holds more than the recorded stock.
        /// </summary>
        public decimal Available => Math.Max(0, Product.Stock - InCart);
        /// <summary>
        /// When the store allows negative stock, a tracked product is never blocked, even with
        /// nothing available.
        /// </summary>
        public bool IsOutOfStock => Product.TrackInventory && Available <= 0 && !AppHost.Store.AllowNegativeStock;

        /// <summary>The stock state the tile shows.</summary>
        public string StockState => StockStateConverter.StateOf(Product.TrackInventory, Available);

        /// <summary>Tooltip text for the stock, e.g. "In stock: 12".</summary>
        public string StockTip => !Product.TrackInventory ? Loc.T("Pos.NotTracked")
            : Available <= 0 ? Loc.T("Pos.OutOfStock") : Loc.F("Pos.InStock", Loc.Qty(Available));
    }

    /// <summary>One barcode hit: the product and how many/how much the cashier entered.</summary>
    public class ScanHit
    {
        public Core.Models.Product Product { get; set; }
        /// <summary>
        /// Defaults to 1 so a barcode without a quantity still adds one item; QuantityGiven tells
        /// the two cases apart.
        /// </summary>
        public decimal Quantity { get; set; } = 1m;
        /// <summary>False when the barcode carried no quantity.</summary>
        public bool QuantityGiven { get; set; }
        /// <summary>The price carried by the label, or null when there is none.</summary>
        public decimal? LabelPrice { get; set; }
    }

    /// <summary>A quick-category chip: "All" or a category.</summary>
    public class CategoryChip
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
