/*
 * Recognises EAN-13 scale labels whose check digit is valid and whose first two digits are a
 * configured prefix. Each such label is split into an item code and a price or weight. TryParse
 * draws on IsValidEan13, ParsePrefixes and the store settings, and Matches decides whether a
 * product fits the parsed result. Sample builds a valid label in the same layout from the same
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MireBex.Core.Models;

namespace MireBex.Core.Pricing
{
    // Decodes the EAN-13 labels printed by in-store scales.
    public static class ScaleBarcode
    {
        /// <summary>True when the code is a 13-digit EAN-13 with a valid check digit.</summary>
        public static bool IsValidEan13(string code)
        {
            if (code == null || code.Length != 13 || !code.All(char.IsDigit))
                return false;

            int sum = 0;
            for (int i = 0; i < 12; i++)
                sum += (code[i] - '0') * (i % 2 == 0 ? 1 : 3);
            // The outer modulo turns a sum ending in 0 into check digit 0 instead of 10.
            int check = (10 - sum % 10) % 10;
            return check == code[12] - '0';
        }

        public static List<string> ParsePrefixes(string text)
        {
            // Entries may be separated by commas, semicolons or spaces, and anything that is not
            // exactly two digits is dropped. For example, "21, 22;2x 021 21" gives ["21","22"].
            return (text ?? "")
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => p.Length == 2 && p.All(char.IsDigit))
                .Distinct()
                .ToList();
        }

        public static bool TryParse(string code, StoreSettings s, out ScaleBarcodeResult result)
        {
            result = null;
            code = (code ?? "").Trim();
            // When the feature is off, the checksum fails, or the prefix is unknown, the method
            // returns false with a null result.
            if (s == null || !s.ScaleBarcodes || !IsValidEan13(code))
                return false;

            var prefixes = ParsePrefixes(s.ScaleBarcodePrefixes);
            if (!prefixes.Contains(code.Substring(0, 2)))
                return false;

            // Any setting other than 4 means five item digits. With four item digits, index 6
            // belongs to neither field, because the value is always read from indexes 7–11.
            int digits = s.ScaleItemDigits == 4 ? 4 : 5;
            string itemCode = code.Substring(2, digits);
            decimal number = decimal.Parse(code.Substring(7, 5));
            bool isWeight = s.ScaleBarcodeContent == ScaleBarcodeContent.Weight;

            result = new ScaleBarcodeResult
            {
                ItemCode = itemCode,
                Value = isWeight ? number / 1000m : number / 100m,
                IsWeight = isWeight,
                BarcodeStem = code.Substring(0, 2 + digits)
            };
            return true;
        }

        /// <summary>Does this product print as the weighed item this label encodes?</summary>
        public static bool Matches(Product p, ScaleBarcodeResult r)
        {
            if (p == null || r == null) return false;

            if (!string.IsNullOrEmpty(p.Barcode))
            {
                // A registered barcode may hold the label stem, with or without the prefix.
                if (p.Barcode == r.BarcodeStem ||
                    p.Barcode == r.BarcodeStem.Substring(2))
                    return true;
            }

            // A registered barcode that does not match falls through to the code comparison. An
            // all-zero code never matches, because the trimmed code must not be empty.
            if (!string.IsNullOrEmpty(p.Code) && p.Code.All(char.IsDigit))
            {
                // Leading zeros are ignored.
                return p.Code.TrimStart('0') == r.ItemCode.TrimStart('0') &&
                       p.Code.TrimStart('0').Length > 0;
            }
            return false;
        }

        public static string Sample(StoreSettings s)
        {
            // A valid sample label.
            string prefix = ParsePrefixes(s.ScaleBarcodePrefixes).FirstOrDefault() ?? "21";
            // The four-digit sample puts "0123" in the item field and 0 at the unused index 6.
            string item = s.ScaleItemDigits == 4 ? "01230" : "00123";
            string body = prefix + item + "00349";
            // For prefix "21" the body is "210012300349". Its weighted sum is 55, so the check
            // digit is 5 and the label is "2100123003495".
            int sum = body.Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
            return body + (((10 - sum % 10) % 10).ToString());
        }
    }
}
