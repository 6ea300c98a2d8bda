/*
 * Converts decimal amounts to and from integer minor units. Currencies in a fixed set have no
 * fractional digits, and every other code, including null, is treated as having two.
 */
using System;
using System.Collections.Generic;

namespace MireBex.Core.Payments
{
    /// Money never becomes a double.
    public static class MinorUnits
    {
        static readonly HashSet<string> ZeroDecimal = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "JPY", "KRW", "VND", "CLP", "ISK", "PYG", "UGX",
            "XAF", "XOF", "XPF", "BIF", "DJF", "GNF", "KMF", "RWF", "VUV"
        };

        public static int Digits(string currency)
        {
            // The lookup ignores case, and a null currency counts as two digits.
            return ZeroDecimal.Contains(currency ?? "") ? 0 : 2;
        }

        public static long From(decimal amount, string currency)
        {
            // Midpoints round away from zero, so 12.345 USD becomes 1234.5 and then 1235, and
            // 100.5 JPY becomes 101.
            return (long)Math.Round(amount * (Digits(currency) == 0 ? 1 : 100),
                MidpointRounding.AwayFromZero);
        }

        public static decimal To(long minor, string currency)
        {
            // Converting back divides by 100 for two-digit currencies, so 1235 gives 12.35.
            return Digits(currency) == 0 ? minor : (decimal)minor / 100;
        }
    }
}
