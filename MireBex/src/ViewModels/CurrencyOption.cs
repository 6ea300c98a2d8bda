using MireBex.Core.Models;

namespace MireBex.ViewModels
{
    /// <summary>One currency choice for a foreign-currency tender.</summary>
    public class CurrencyOption
    {
        /// <summary>
        /// This is the currency code shown to the user and used for selection.
        /// </summary>
        public string Code { get; set; }
        public ForeignCurrency Foreign { get; set; }
        public string Label { get; set; }
    }
}
