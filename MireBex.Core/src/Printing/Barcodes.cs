using System.Collections.Generic;
using System.Linq;
using System.Text;
using MireBex.Core.Pricing;

namespace MireBex.Core.Printing
{
    /// <summary>A barcode as modules (true = bar), the blank modules to keep on each side, and
    /// the text printed under it.</summary>
    public class BarcodePattern
    {
        public bool[] Modules { get; set; }
        public double QuietZone { get; set; }
        public string Text { get; set; }
    }

    public static class Barcodes
    {
        // EAN digit patterns of the left half with odd parity; R is their complement, G R reversed.
        private static readonly string[] L = { "0001101", "0011001", "0010011", "0111101", "0100011", "0110001", "0101111", "0111011", "0110111", "0001011" };
        // Which left-half digits of an EAN-13 use G, chosen by the first digit.
        private static readonly string[] Parity = { "LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL" };
        // Code 128 bar and space widths of the values 0-106 (103-105 start A/B/C, 106 stop).
        private static readonly string[] C128 = (
            "212222 222122 222221 121223 121322 131222 122213 122312 132212 221213 221312 231212 112232 122132 122231 113222 " +
            "123122 123221 223211 221132 221231 213212 223112 312131 311222 321122 321221 312212 322112 322211 212123 212321 " +
            "232121 111323 131123 131321 112313 132113 132311 211313 231113 231311 112133 112331 132131 113123 113321 133121 " +
            "313121 211331 231131 213113 213311 213131 311123 311321 331121 312113 312311 332111 314111 221411 431111 111224 " +
            "111422 121124 121421 141122 141221 112214 112412 122114 122411 142112 142211 241211 221114 413111 241112 134111 " +
            "111242 121142 121241 114212 124112 124211 411212 421112 421211 212141 214121 412121 111143 111341 131141 114113 " +
            "114311 411113 411311 113141 114131 311141 411131 211412 211214 211232 2331112").Split(' ');

        /// <summary>EAN-13, UPC-A (as EAN-13) or EAN-8 when the code is one with a right check
        /// digit, otherwise Code 128; null when the code is blank or has characters Code 128
        /// cannot carry.</summary>
        public static BarcodePattern Encode(string code)
        {
            code = code?.Trim();
            if (string.IsNullOrEmpty(code)) return null;
            bool digits = code.All(c => c >= '0' && c <= '9');
            if (digits && (code.Length == 8 || code.Length == 12 || code.Length == 13)
                && ScaleBarcode.IsValidEan13(code.PadLeft(13, '0')))
                return code.Length == 8 ? Ean8(code) : Ean13(code.PadLeft(13, '0'), code);
            return Code128(code, digits);
        }

        private static string R(int d) => new string(L[d].Select(c => c == '0' ? '1' : '0').ToArray());

        private static BarcodePattern Ean13(string d, string text)
        {
            var m = new StringBuilder("101");
            var parity = Parity[d[0] - '0'];
            for (int i = 1; i <= 6; i++)
                m.Append(parity[i - 1] == 'G' ? new string(R(d[i] - '0').Reverse().ToArray()) : L[d[i] - '0']);
            m.Append("01010");
            for (int i = 7; i <= 12; i++) m.Append(R(d[i] - '0'));
            m.Append("101");
            return Pattern(m.ToString(), 11, text);
        }

        private static BarcodePattern Ean8(string d)
        {
            var m = new StringBuilder("101");
            for (int i = 0; i < 4; i++) m.Append(L[d[i] - '0']);
            m.Append("01010");
            for (int i = 4; i < 8; i++) m.Append(R(d[i] - '0'));
            m.Append("101");
            return Pattern(m.ToString(), 7, d);
        }

        // Code set C (digit pairs) for an even number of digits, else code set B (ASCII 32-126).
        private static BarcodePattern Code128(string code, bool digits)
        {
            var values = new List<int>();
            if (digits && code.Length % 2 == 0)
            {
                values.Add(105);
                for (int i = 0; i < code.Length; i += 2) values.Add(int.Parse(code.Substring(i, 2)));
            }
            else
            {
                if (code.Any(c => c < 32 || c > 126)) return null;
                values.Add(104);
                values.AddRange(code.Select(c => c - 32));
            }
            int sum = values[0];
            for (int i = 1; i < values.Count; i++) sum += values[i] * i;
            values.Add(sum % 103);
            values.Add(106);

            var m = new StringBuilder();
            foreach (var v in values)
                for (int i = 0; i < C128[v].Length; i++)
                    m.Append(i % 2 == 0 ? '1' : '0', C128[v][i] - '0');
            return Pattern(m.ToString(), 10, code);
        }

        private static BarcodePattern Pattern(string modules, double quietZone, string text) =>
            new BarcodePattern { Modules = modules.Select(c => c == '1').ToArray(), QuietZone = quietZone, Text = text };
    }
}
