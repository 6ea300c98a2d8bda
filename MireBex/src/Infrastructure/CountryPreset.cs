/*
 * Holds a fixed table of per-country starting values as CountryPreset instances in the static All
 * list, and ToString returns Name so a list bound to these presets shows the country name.
 * Properties an entry does not set keep their defaults: CodePage 437, AlcoholAge 18, an empty
 * ReducedRates array, false for PricesIncludeTax and zero for TaxRate and CashRounding. All is
 * readonly only as a reference: the list and every preset's setters stay writable, so a change to
 * an entry is seen by every reader of All.
 */
namespace MireBex.Infrastructure
{
    using System.Collections.Generic;

    /// <summary>
    /// Country preset used by the first-run wizard: currency, tax, cash rounding,
    /// label printer code page and minimum alcohol age the store starts from.
    /// </summary>
    public class CountryPreset
    {
        /// <summary>
        /// Two-letter codes in the table, with "XX" for the catch-all Other entry that closes the
        /// list.
        /// </summary>
        public string Code { get; set; }
        public string Name { get; set; }
        public string Currency { get; set; }
        /// <summary>
        /// Some symbols carry a trailing space ("CHF ", "kr ") and others have none, so the string
        /// is kept exactly as written.
        /// </summary>
        public string Symbol { get; set; }
        public string TaxName { get; set; }
        /// <summary>
        /// Stored as a percentage figure rather than a 0..1 fraction: 20m for GB, 8.1m for CH, 0m
        /// where no rate is preset.
        /// </summary>
        public decimal TaxRate { get; set; }
        /// <summary>
        /// False unless set; in the table only the US, CA and XX entries leave it false.
        /// </summary>
        public bool PricesIncludeTax { get; set; }
        /// <summary>
        /// Zero unless an entry sets a step, such as 0.05m for CA, NL, BE, CH and AU, 0.10m for NZ
        /// and 1m for SE.
        /// </summary>
        public decimal CashRounding { get; set; }

        /// <summary>Printer code page for this country.</summary>
        public int CodePage { get; set; } = 437;   // CP437 until a preset says otherwise

        /// <summary>
        /// Defaults to an empty array rather than null, and each instance gets its own array.
        /// Values use the same percentage scale as TaxRate and keep the order written, e.g. IE
        /// {13.5, 9, 0}.
        /// </summary>
        public decimal[] ReducedRates { get; set; } = new decimal[0];
        /// <summary>
        /// 18 unless overridden; the table sets 21 for US, 19 for CA and 20 for JP.
        /// </summary>
        public int AlcoholAge { get; set; } = 18;

        /// <summary>
        /// Each initializer sets only what differs from the property defaults, so SG, for example,
        /// keeps CodePage 437, no reduced rates and AlcoholAge 18. Most European entries and MX set
        /// CodePage 858, while HK and CN use 936 and JP uses 932. HK has an empty TaxName with a
        /// zero rate.
        /// </summary>
        public static readonly List<CountryPreset> All = new List<CountryPreset>
        {
            new CountryPreset { Code = "US", Name = "United States", Currency = "USD", Symbol = "$",  TaxName = "Sales Tax", TaxRate = 0.00m, AlcoholAge = 21 },
            new CountryPreset { Code = "CA", Name = "Canada", Currency = "CAD", Symbol = "$",  TaxName = "GST", TaxRate = 5m, CashRounding = 0.05m, AlcoholAge = 19 },

            new CountryPreset { Code = "GB", Name = "United Kingdom", Currency = "GBP", Symbol = "£", TaxName = "VAT", TaxRate = 20m, PricesIncludeTax = true,
                CodePage = 858, ReducedRates = new[] { 5m, 0m } },
            new CountryPreset { Code = "IE", Name = "Ireland",  Currency = "EUR", Symbol = "€",  TaxName = "VAT", TaxRate = 23m, PricesIncludeTax = true,
                CodePage = 858, ReducedRates = new[] { 13.5m, 9m, 0m } },
            new CountryPreset { Code = "FR", Name = "France",      Currency = "EUR", Symbol = "€",  TaxName = "TVA", TaxRate = 20m, PricesIncludeTax = true,
                CodePage = 858, ReducedRates = new[] { 10m, 5.5m } },
            new CountryPreset { Code = "DE", Name = "Deutschland", Currency = "EUR", Symbol = "€",  TaxName = "MwSt", TaxRate = 19m, PricesIncludeTax = true,
                CodePage = 858, ReducedRates = new[] { 7m } },
            new CountryPreset { Code = "ES", Name = "España",      Currency = "EUR", Symbol = "€",  TaxName = "IVA", TaxRate = 21m, PricesIncludeTax = true,
                CodePage = 858, ReducedRates = new[] { 10m, 4m } },
            new CountryPreset { Code = "IT", Name = "Italia",      Currency = "EUR", Symbol = "€",  TaxName = "IVA", TaxRate = 22m, PricesIncludeTax = true,
                CodePage = 858, ReducedRates = new[] { 10m, 4m } },
            new CountryPreset { Code = "NL", Name = "Nederland",   Currency = "EUR", Symbol = "€",  TaxName = "BTW", TaxRate = 21m, PricesIncludeTax = true,
                CodePage = 858, ReducedRates = new[] { 9m }, CashRounding = 0.05m },
            new CountryPreset { Code = "BE", Name = "Belgique",    Currency = "EUR", Symbol = "€",  TaxName = "TVA", TaxRate = 21m, PricesIncludeTax = true,
                CodePage = 858, ReducedRates = new[] { 12m, 6m }, CashRounding = 0.05m },
            new CountryPreset { Code = "PT", Name = "Portugal",    Currency = "EUR", Symbol = "€",  TaxName = "IVA", TaxRate = 23m, PricesIncludeTax = true,
                CodePage = 858, ReducedRates = new[] { 13m, 6m } },

            new CountryPreset { Code = "CH", Name = "Schweiz", Currency = "CHF", Symbol = "CHF ", TaxName = "MWST", TaxRate = 8.1m, PricesIncludeTax = true,
                CodePage = 858, ReducedRates = new[] { 2.6m }, CashRounding = 0.05m },
            new CountryPreset { Code = "SE", Name = "Sverige",        Currency = "SEK", Symbol = "kr ", TaxName = "Moms", TaxRate = 25m, PricesIncludeTax = true,
                CodePage = 858, ReducedRates = new[] { 12m, 6m }, CashRounding = 1m },

            new CountryPreset { Code = "AU", Name = "Australia",   Currency = "AUD", Symbol = "$",  TaxName = "GST", TaxRate = 10m, PricesIncludeTax = true, CashRounding = 0.05m },
            new CountryPreset { Code = "NZ", Name = "New Zealand", Currency = "NZD", Symbol = "$",  TaxName = "GST", TaxRate = 15m, PricesIncludeTax = true, CashRounding = 0.10m },
            new CountryPreset { Code = "MX", Name = "México",      Currency = "MXN", Symbol = "$",  TaxName = "IVA", TaxRate = 16m, PricesIncludeTax = true,
                CodePage = 858 },

            new CountryPreset { Code = "SG", Name = "Singapore",   Currency = "SGD", Symbol = "S$", TaxName = "GST", TaxRate = 9m,  PricesIncludeTax = true },
            new CountryPreset { Code = "HK", Name = "Hong Kong",   Currency = "HKD", Symbol = "HK$", TaxName = "",   TaxRate = 0m,  PricesIncludeTax = true,
                CodePage = 936 },   // GBK (Windows-936)
            new CountryPreset { Code = "CN", Name = "中国",         Currency = "CNY", Symbol = "¥",  TaxName = "增值税", TaxRate = 0m,  PricesIncludeTax = true,
                CodePage = 936 },
            new CountryPreset { Code = "JP", Name = "日本",         Currency = "JPY", Symbol = "¥",  TaxName = "消費税", TaxRate = 10m, PricesIncludeTax = true,
                CodePage = 932, ReducedRates = new[] { 8m }, AlcoholAge = 20 },

            new CountryPreset { Code = "XX", Name = "Other", Currency = "USD", Symbol = "$", TaxName = "Tax", TaxRate = 0m },
        };

        /// <summary>Display label: the country name.</summary>
        public override string ToString() => Name;
    }
}
