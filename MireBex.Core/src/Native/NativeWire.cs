/*
 * Defines the JSON shapes for two exchanges: a cart being priced (CartIn in, CartOut out) and a
 * refund being worked out (RefundIn in, RefundOut out). Each shape is a DataContract class whose
 * members map to snake_case JSON names. Money, rates and quantities are carried as strings,
 * written by Dec.S and read back by Dec.D, so decimal values never pass through a JSON number or
 * the current culture. Counts, flags, day values and positions stay as native ints, longs and
 * bools.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using MireBex.Core.Models;

namespace MireBex.Core.Native
{
    /// <summary>Decimal text helpers: values cross the boundary as invariant decimal text.</summary>
    internal static class Dec
    {
        /// <summary>
        /// Formats the value with the invariant culture, so the separator is always a dot whatever
        /// the machine culture is. Decimal keeps its scale, so 1.50m is written as "1.50", not
        /// "1.5".
        /// </summary>
        public static string S(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static decimal D(string text)
        {
            // Null or empty text reads as zero instead of throwing. That covers a string member
            // that was absent from the JSON and so deserialized as null.
            if (string.IsNullOrEmpty(text)) return 0;
            // NumberStyles.Number accepts a sign, surrounding whitespace, a decimal point and
            // thousands separators, and AllowExponent adds exponent notation. So "1,234.5" reads
            // as 1234.5 and "1.5E2" as 150. Any other text, or a value beyond decimal's range,
            // throws instead of falling back to zero.
            return decimal.Parse(text, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture);
        }
    }

    // --- Wire shapes ------------------------------------------------------

    [DataContract]
    internal class CartLineIn
    {
        [DataMember(Name = "product_id")] public string ProductId;
        [DataMember(Name = "category_id")] public string CategoryId;
        /// <summary>
        /// Prices and quantities are decimal text for Dec.D rather than JSON numbers. A quantity
        /// here can therefore be fractional, unlike the int quantity on PromotionIn.
        /// </summary>
        [DataMember(Name = "unit_price")] public string UnitPrice;
        [DataMember(Name = "quantity")] public string Quantity;
        [DataMember(Name = "original_price")] public string OriginalPrice;
        /// <summary>
        /// A bool member left out of the JSON deserializes as false.
        /// </summary>
        [DataMember(Name = "is_deposit")] public bool IsDeposit;
        [DataMember(Name = "is_manual")] public bool IsManual;
        [DataMember(Name = "sold_by_weight")] public bool SoldByWeight;
        [DataMember(Name = "tax_exempt")] public bool TaxExempt;
        [DataMember(Name = "tax_rate_ids")] public string TaxRateIds;
    }

    [DataContract]
    internal class TaxRateIn
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "rate")] public string Rate;
        [DataMember(Name = "is_default")] public bool IsDefault;
    }

    [DataContract]
    internal class PromotionIn
    {
        [DataMember(Name = "kind")] public string Kind;
        [DataMember(Name = "active")] public bool Active;
        /// <summary>
        /// These are nullable so that a missing or null bound stays null instead of becoming day 0.
        /// </summary>
        [DataMember(Name = "start_day")] public long? StartDay;
        [DataMember(Name = "end_day")] public long? EndDay;
        [DataMember(Name = "applies_to_all")] public bool AppliesToAll;
        [DataMember(Name = "category_ids")] public string CategoryIds;
        [DataMember(Name = "product_ids")] public string ProductIds;
        /// <summary>
        /// This is a whole number sent as a JSON number, not as decimal text.
        /// </summary>
        [DataMember(Name = "quantity")] public int Quantity;
        [DataMember(Name = "value")] public string Value;
        [DataMember(Name = "min_amount")] public string MinAmount;
        [DataMember(Name = "sort_order")] public int SortOrder;
        [DataMember(Name = "created_at")] public long CreatedAt;
    }

    [DataContract]
    internal class CartIn
    {
        /// <summary>
        /// A list left out of the JSON stays null after deserialization, so code that reads one
        /// must check it before iterating.
        /// </summary>
        [DataMember(Name = "lines")] public List<CartLineIn> Lines;
        [DataMember(Name = "discount_type")] public int DiscountType;
        [DataMember(Name = "discount_value")] public string DiscountValue;
        [DataMember(Name = "tax_rates")] public List<TaxRateIn> TaxRates;
        [DataMember(Name = "prices_include_tax")] public bool PricesIncludeTax;
        [DataMember(Name = "promotions")] public List<PromotionIn> Promotions;
        [DataMember(Name = "today")] public long Today;
    }

    [DataContract]
    internal class LineOut
    {
        [DataMember(Name = "gross")] public string Gross;
        [DataMember(Name = "discount")] public string Discount;
        [DataMember(Name = "promotion")] public string Promotion;
        /// <summary>
        /// A null here is written out as JSON null, because no member turns EmitDefaultValue off.
        /// </summary>
        [DataMember(Name = "promotion_index")] public int? PromotionIndex;
        [DataMember(Name = "tax")] public string Tax;
        [DataMember(Name = "tax_codes")] public string TaxCodes;
    }

    [DataContract]
    internal class AppliedOut
    {
        [DataMember(Name = "index")] public int Index;
        [DataMember(Name = "amount")] public string Amount;
    }

    [DataContract]
    internal class TaxLineOut
    {
        [DataMember(Name = "index")] public int Index;
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "base")] public string Base;
        [DataMember(Name = "amount")] public string Amount;
    }

    [DataContract]
    internal class CartOut
    {
        [DataMember(Name = "subtotal")] public string Subtotal;
        [DataMember(Name = "discount")] public string Discount;
        [DataMember(Name = "promotion_discount")] public string PromotionDiscount;
        [DataMember(Name = "order_discount")] public string OrderDiscount;
        [DataMember(Name = "tax")] public string Tax;
        [DataMember(Name = "total")] public string Total;
        [DataMember(Name = "promotions")] public List<AppliedOut> Promotions;
        [DataMember(Name = "tax_lines")] public List<TaxLineOut> TaxLines;
        [DataMember(Name = "lines")] public List<LineOut> Lines;
    }

    [DataContract]
    internal class SaleItemIn
    {
        [DataMember(Name = "quantity")] public string Quantity;
        /// <summary>
        /// This is decimal text like Quantity, so partial amounts survive the trip.
        /// </summary>
        [DataMember(Name = "refunded_quantity")] public string RefundedQuantity;
        [DataMember(Name = "line_total")] public string LineTotal;
        [DataMember(Name = "discount")] public string Discount;
        [DataMember(Name = "tax")] public string Tax;
        [DataMember(Name = "tax_codes")] public string TaxCodes;
    }

    [DataContract]
    internal class TaxLineIn
    {
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "rate")] public string Rate;
        [DataMember(Name = "base")] public string Base;
        [DataMember(Name = "amount")] public string Amount;
    }

    [DataContract]
    internal class RefundRequestIn
    {
        [DataMember(Name = "item")] public int Item;
        [DataMember(Name = "quantity")] public string Quantity;
    }

    [DataContract]
    internal class RefundIn
    {
        [DataMember(Name = "tax_included")] public bool TaxIncluded;
        [DataMember(Name = "items")] public List<SaleItemIn> Items;
        [DataMember(Name = "requests")] public List<RefundRequestIn> Requests;
        /// <summary>
        /// Both tax lists share the TaxLineIn shape, with code, rate, base and amount all held as
        /// strings.
        /// </summary>
        [DataMember(Name = "original_taxes")] public List<TaxLineIn> OriginalTaxes;
        [DataMember(Name = "earlier_taxes")] public List<TaxLineIn> EarlierTaxes;
    }

    [DataContract]
    internal class RefundItemOut
    {
        [DataMember(Name = "line_total")] public string LineTotal;
        [DataMember(Name = "discount")] public string Discount;
        [DataMember(Name = "tax")] public string Tax;
    }

    [DataContract]
    internal class RefundTaxOut
    {
        /// <summary>
        /// This has the same fields as TaxLineIn plus an int index, so each result carries its rate
        /// text next to its base and amount.
        /// </summary>
        [DataMember(Name = "index")] public int Index;
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "rate")] public string Rate;
        [DataMember(Name = "base")] public string Base;
        [DataMember(Name = "amount")] public string Amount;
    }

    [DataContract]
    internal class RefundOut
    {
        [DataMember(Name = "items")] public List<RefundItemOut> Items;
        [DataMember(Name = "fully_refunded")] public bool FullyRefunded;
        [DataMember(Name = "taxes")] public List<RefundTaxOut> Taxes;
    }
}
