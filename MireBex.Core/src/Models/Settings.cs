using System;
using System.Collections.Generic;
using System.Linq;
using MireBex.Core.Pricing;
using MireBex.Core.Services;

namespace MireBex.Core.Models
{
    /// <summary>Store-wide settings, kept as JSON under the settings key "store".</summary>
    public class StoreSettings
    {
        public string StoreName { get; set; }
        public string Street { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string TaxNumber { get; set; }
        public string CurrencyCode { get; set; }
        public string CurrencySymbol { get; set; }

        public string ReceiptHeader { get; set; }
        public string ReceiptFooter { get; set; }
        public bool ReceiptShowTaxDetails { get; set; }

        public bool PricesIncludeTax { get; set; }
        public List<TaxRate> TaxRates { get; set; } = new List<TaxRate>();
        /// <summary>Cash rounding step; 0 turns rounding off.</summary>
        public decimal CashRounding { get; set; }

        public bool AllowNegativeStock { get; set; }
        public bool TrackCashDrawer { get; set; }
        public bool CashierCanChangePrice { get; set; }
        public bool DepositsTaxable { get; set; }
        public decimal LowStockThreshold { get; set; } = 5;
        public decimal PointsPerCurrencyUnit { get; set; }

        public List<string> PaymentMethods { get; set; } = new List<string> { "cash", "card" };
        public List<ForeignCurrency> ForeignCurrencies { get; set; } = new List<ForeignCurrency>();

        public bool ScaleBarcodes { get; set; }
        /// <summary>Two-digit label prefixes, comma-separated.</summary>
        public string ScaleBarcodePrefixes { get; set; }
        public ScaleBarcodeContent ScaleBarcodeContent { get; set; }
        public int ScaleItemDigits { get; set; } = 5;

        public string OrderNumberFormat { get; set; } = SalesService.DefaultOrderNumberFormat;
        public int OrderNumberDigits { get; set; } = 4;

        /// <summary>Street, postal code with city, and state, on one line.</summary>
        public string FullAddress => string.Join(", ", new[] { Street, (PostalCode + " " + City).Trim(), State }
            .Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()));

        public ForeignCurrency FindForeignCurrency(string code)
        {
            return ForeignCurrencies?.FirstOrDefault(c => string.Equals(c.Code?.Trim(), code?.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Fills null lists and gives every tax rate an id.</summary>
        public void NormalizeTaxRates()
        {
            TaxRates = TaxRates ?? new List<TaxRate>();
            PaymentMethods = PaymentMethods ?? new List<string>();
            ForeignCurrencies = ForeignCurrencies ?? new List<ForeignCurrency>();
            foreach (var r in TaxRates.Where(r => string.IsNullOrWhiteSpace(r.Id)))
                r.Id = Ids.New();
        }

        /// <summary>Tax code of the rate at a position: A…Z, then AA, AB, … (the engine's codes).</summary>
        public static string CodeAt(int index)
        {
            var code = "";
            for (int n = index + 1; n > 0; n = (n - 1) / 26)
                code = (char)('A' + (n - 1) % 26) + code;
            return code;
        }
    }

    public class TaxRate
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>Percent.</summary>
        public decimal Rate { get; set; }
        public bool IsDefault { get; set; } = true;
    }

    /// <summary>Foreign cash the till accepts.</summary>
    public class ForeignCurrency
    {
        public string Code { get; set; }
        /// <summary>Base-currency units per one foreign unit.</summary>
        public decimal Rate { get; set; }
        public bool Enabled { get; set; } = true;

        public decimal ToBase(decimal foreign) => Money.Round(foreign * Rate);

        /// <summary>Foreign amount that covers a base amount, rounded up to the cent.</summary>
        public decimal FromBaseUp(decimal baseAmount) => Math.Ceiling(baseAmount / Rate * 100m) / 100m;
    }

    /// <summary>Payment method names; foreign cash is "cash:" plus the currency code.</summary>
    public static class PaymentMethod
    {
        public const string Cash = "cash";
        private const string ForeignPrefix = "cash:";

        public static string Foreign(string currencyCode) => ForeignPrefix + currencyCode.Trim().ToUpperInvariant();

        public static bool IsForeign(string method)
            => method != null && method.Length > ForeignPrefix.Length && method.StartsWith(ForeignPrefix, StringComparison.Ordinal);

        public static string ForeignCode(string method) => IsForeign(method) ? method.Substring(ForeignPrefix.Length) : null;
    }

    /// <summary>Per-register settings (device.json), apart from the database.</summary>
    public class DeviceSettings
    {
        public string TerminalId { get; set; }
        public string TerminalName { get; set; }
        public string Language { get; set; }
        public string Theme { get; set; }
        public string LastUsername { get; set; }
        public bool FullScreen { get; set; }
        /// <summary>0 turns auto-lock off.</summary>
        public int AutoLockMinutes { get; set; }

        public string LabelTemplate { get; set; }
        public string LabelLayout { get; set; }
        public string LabelPrinterName { get; set; }
        public double LabelCustomWidth { get; set; }
        public double LabelCustomHeight { get; set; }
        public bool LabelRotate90 { get; set; }

        // Older versions kept the server connection here; mysql.json holds it now.
        public string MySqlHost { get; set; }
        public int MySqlPort { get; set; }
        public string MySqlDatabase { get; set; }
        public string MySqlUser { get; set; }
        public string MySqlPasswordProtected { get; set; }
        public string MySqlSsl { get; set; }
    }
}
