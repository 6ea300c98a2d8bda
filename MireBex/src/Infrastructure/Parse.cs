using System.Globalization;
using MireBex.Core.Pricing;

namespace MireBex.Infrastructure
{
    /// <summary>Parses what a human types into a field. Uses the operator's culture, and falls
    /// back to the invariant one so "8.5" still works on a French machine.</summary>
    public static class Parse
    {
        /// <summary>
        /// Thousand separators are not allowed, so "1,5" cannot be read as fifteen under English
        /// rules. A French "1 234,50" is refused too.
        /// </summary>
        private const NumberStyles LocalStyle = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite
                                              | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint;

        public static bool TryDecimal(string text, out decimal value)
        {
            // Null and blank input end up as an empty string, which both parses reject.
            text = text?.Trim() ?? "";
            // The operator's culture is tried first, so in French "1,5" is 1.5. Under English
            // "1,5" fails both parses instead of meaning fifteen.
            return decimal.TryParse(text, LocalStyle, Loc.Culture, out value)
                || decimal.TryParse(text, LocalStyle, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryMoney(string text, out decimal value)
        {
            bool ok = TryDecimal(text, out value);
            // Rounding runs even when parsing failed; value is then zero.
            value = Money.Round(value);
            return ok;
        }

        public static decimal DecimalOrZero(string text) => TryDecimal(text, out var value) ? value : 0m;
        public static string Format(decimal value, int decimals = 2) => value.ToString(decimals == 0 ? "0" : "0." + new string('#', decimals), Loc.Culture);
        public static string FormatMoney(decimal value) => value.ToString("0.00", Loc.Culture);
    }
}
