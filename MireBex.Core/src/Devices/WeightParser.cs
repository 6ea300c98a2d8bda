/*
 * Turns one raw frame from a scale into a WeightReading using the profile's ParseSpec. The
 * constructor compiles the pattern once. Parse then decodes the bytes, matches, cleans the weight
 * text, applies implied decimals and sign, resolves the unit and checks the stability groups. A
 * timeout, no match, an unparseable number or an unknown unit each yield null rather than an
 * exception. The static unit helpers convert to and from kilograms, and RunSamples replays a
 * profile's sample frames through one parser and reports each mismatch as text.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MireBex.Core.Devices
{
    /// <summary>
    /// The generic scale reader: one regex from the profile pulls weight, unit and
    /// stability out of whatever block the machine turns out to emit. Works on the
    /// bytes as latin-1 so non-UTF-8 bytes don't derail the pattern; named groups
    /// "weight" (required), "unit" and "sign" (optional). A ',' decimal separator is
    /// accepted; so is a '-' prefix that some instruments put elsewhere in the block.
    /// </summary>
    public class WeightParser
    {
        /// <summary>
        /// Latin-1 maps each byte to one char, so every byte value survives decoding and the
        /// pattern can match on it.
        /// </summary>
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private readonly Regex _regex;
        private readonly ParseSpec _spec;

        public WeightParser(ParseSpec spec)
        {
            if (spec == null || string.IsNullOrWhiteSpace(spec.Pattern))
                throw new ArgumentException("parse.pattern is required");
            _spec = spec;
            // The 200 ms timeout bounds each match; Parse treats a timed-out match as no reading.
            _regex = new Regex(spec.Pattern, RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
            if (Array.IndexOf(_regex.GetGroupNames(), "weight") < 0)
                throw new ArgumentException("parse.pattern needs a (?<weight>...) group");
        }

        public WeightReading Parse(byte[] frame)
        {
            var text = Latin1.GetString(frame ?? Array.Empty<byte>());
            Match m;
            try { m = _regex.Match(text); }
            catch (RegexMatchTimeoutException) { return null; }
            if (!m.Success) return null;

            // NumberStyles.AllowDecimalPoint below accepts no sign or spaces, so spaces are
            // removed, ',' becomes '.', and one leading '+' or '-' is stripped here; e.g. "-1 2,5"
            // becomes 12.5 with negative set.
            var digits = m.Groups["weight"].Value.Replace(" ", "").Replace(',', '.');
            bool negative = false;
            if (digits.StartsWith("-")) { negative = true; digits = digits.Substring(1); }
            else if (digits.StartsWith("+")) digits = digits.Substring(1);
            var sign = m.Groups["sign"];
            if (sign.Success && sign.Value.Trim() == "-") negative = true;   // sign group outside the number

            if (!decimal.TryParse(digits, NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var value))
                return null;
            // Implied decimals apply only when the text has no point: "12345" with 2 gives 123.45,
            // while "123.45" is left as is.
            if (_spec.ImpliedDecimals > 0 && digits.IndexOf('.') < 0)
                for (int i = 0; i < _spec.ImpliedDecimals; i++) value /= 10m;
            if (negative) value = -value;

            var unit = m.Groups["unit"];
            // A missing or blank unit group falls back to the profile's unit, and a null unit
            // there counts as kg; a unit NormalizeUnit doesn't know drops the whole reading.
            var normalized = NormalizeUnit(unit.Success && unit.Value.Trim().Length > 0
                ? unit.Value : _spec.Unit);
            if (normalized == null) return null;

            return new WeightReading
            {
                Value = value,
                Unit = normalized,
                Kilograms = ToKilograms(value, normalized),
                Stable = IsStable(m),
                Time = DateTime.Now,
            };
        }

        private bool IsStable(Match m)
        {
            // With no conditions every reading is stable. Otherwise each named group must have
            // matched and must equal its value exactly after trimming, so a condition naming a
            // group the pattern lacks never holds.
            if (_spec.StableWhen == null || _spec.StableWhen.Count == 0) return true;
            foreach (var kv in _spec.StableWhen)
            {
                var g = m.Groups[kv.Key];
                if (!g.Success || !string.Equals(g.Value.Trim(), kv.Value, StringComparison.Ordinal))
                    return false;
            }
            return true;
        }

        public static string NormalizeUnit(string unit)
        {
            // Matching trims and ignores case; null and blank both mean kg.
            switch ((unit ?? "kg").Trim().ToLowerInvariant())
            {
                case "kg": case "kgs": case "k": case "": return "kg";
                case "g": case "gr": return "g";
                case "lb": case "lbs": case "#": return "lb";
                case "oz": return "oz";
                default: return null;
            }
        }

        public static decimal ToKilograms(decimal value, string unit)
        {
            switch (NormalizeUnit(unit))
            {
                case "g": return value / 1000m;
                // Exact pound and ounce factors; e.g. 2 lb gives 0.90718474 kg. An unrecognized
                // unit is returned unchanged here, whereas FromKilograms returns null for it.
                case "lb": return value * 0.45359237m;
                case "oz": return value * 0.028349523125m;
                default: return value;
            }
        }

        public static decimal? FromKilograms(decimal kilograms, string unit)
        {
            switch (NormalizeUnit(unit))
            {
                case "kg": return kilograms;
                case "g": return kilograms * 1000m;
                case "lb": return kilograms / 0.45359237m;
                case "oz": return kilograms / 0.028349523125m;
                default: return null;
            }
        }

        /// <summary>Runs the profile's samples - the profile's own regression test.</summary>
        public static List<string> RunSamples(DeviceProfile profile)
        {
            var failures = new List<string>();
            if (profile.Samples == null) return failures;
            WeightParser parser;
            try { parser = new WeightParser(profile.Parse); }
            catch (ArgumentException x) { failures.Add(x.Message); return failures; }
            foreach (var s in profile.Samples)
            {
                WeightReading got;
                // Sample frames are written in command-template syntax and built into bytes first;
                // a FormatException from that is reported against the sample, and the run
                // continues.
                try { got = parser.Parse(CommandTemplate.Build(s.Frame, null, null)); }
                catch (FormatException x) { failures.Add(s.Frame + ": " + x.Message); continue; }
                // An ignored sample passes only when Parse returns null.
                if (s.Ignored)
                {
                    if (got != null) failures.Add(string.Format("{0}: expected to be ignored, got {1}", s.Frame, got));
                    continue;
                }
                if (got == null) { failures.Add(s.Frame + ": no match"); continue; }
                // Decimal equality compares numeric value, so 12.50 matches 12.5. The unit is
                // compared only when the sample names one, and the sample's unit is normalized
                // first.
                if (got.Value != s.Weight || got.Stable != s.Stable ||
                    (s.Unit != null && got.Unit != NormalizeUnit(s.Unit)))
                    failures.Add(string.Format("{0}: expected {1} {2}{3}, got {4}",
                        s.Frame, s.Weight, s.Unit, s.Stable ? "" : " ~", got));
            }
            return failures;
        }
    }
}
