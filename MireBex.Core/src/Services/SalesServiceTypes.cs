/*
 * Data carriers for sales: payments taken on a sale, filters for searching sales, summed figures
 * per kind, and sale items chosen for a refund. SaleTotals derives its count, net and average from
 * its six stored figures.
 */
using System;
using Dapper;
using MireBex.Core.Data;
using MireBex.Core.Models;
using MireBex.Core.Pricing;

namespace MireBex.Core.Services
{
    public class PaymentEntry
    {
        /// <summary>
        /// Holds a PaymentMethod name, such as "cash" or "cash:" followed by a currency code.
        /// </summary>
        public string Method { get; set; } // PaymentMethod.*
        public decimal Amount { get; set; }
        public string Reference { get; set; }
        // Yabancı para cinsinden tutar; 0 = yabancı para kullanılmadı.
        public decimal ForeignAmount { get; set; }
    }

    public class SaleQuery
    {
        public string Search { get; set; }
        public DateTime? From { get; set; }
        public DateTime? To { get; set; }
        public string Kind { get; set; }
        public string PaymentMethod { get; set; }
        public string MemberId { get; set; }
        public string TerminalId { get; set; }
        public int Offset { get; set; }
        public int Limit { get; set; } = 1000;
    }

    public class SaleTotals
    {
        public int SaleCount { get; set; }
        public decimal SaleAmount { get; set; }
        public int RefundCount { get; set; }
        public decimal RefundAmount { get; set; }
        public int PayoutCount { get; set; }
        public decimal PayoutAmount { get; set; }
        public int Count => SaleCount + RefundCount + PayoutCount;
        /// <summary>
        /// Adds the three amounts as they are stored, so refunds and payouts lower the net only
        /// when they are held as negative values.
        /// </summary>
        public decimal Net => SaleAmount + RefundAmount + PayoutAmount;
        /// <summary>
        /// With zero sales this gives 0 instead of dividing by zero; for example, 4 sales worth 100
        /// give 25.
        /// </summary>
        public decimal AverageTicket => SaleCount == 0 ? 0 : Money.Round(SaleAmount / SaleCount);
    }

    public class RefundLine
    {
        public string SaleItemId { get; set; }
        public decimal Quantity { get; set; }
    }
}
