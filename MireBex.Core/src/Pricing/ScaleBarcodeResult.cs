using MireBex.Core.Models;
namespace MireBex.Core.Pricing
{
    /// <summary>Result of parsing a scale barcode — an item code plus its value
    /// (kg total or total price), whichever the scale encoding prints.</summary>
    public class ScaleBarcodeResult
    {
        public string ItemCode { get; set; }
        /// <summary>
        /// The unit depends on IsWeight: kilograms when it is true, a price otherwise.
        /// </summary>
        public decimal Value { get; set; }
        /// <summary>True when Value is a weight, false when it is a price.</summary>
        public bool IsWeight { get; set; }
        /// <summary>
        /// Set only where a parse routine fills it in.
        /// </summary>
        public string BarcodeStem { get; set; }
    }

    /// <summary>What the five value digits of a scale label hold.</summary>
    public enum ScaleBarcodeContent
    {
        Weight,
        Price
    }
}
