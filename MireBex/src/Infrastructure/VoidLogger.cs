/*
 * Records audit entries for cart items that go unsold or change price. Each public method works
 * out a quantity, a unit price and an amount, and all of them end in one write that stamps the
 * current operator, the open shift and this till.
 */
using System.Collections.Generic;
using MireBex.Core.Models;
using MireBex.Core.Pricing;

namespace MireBex.Infrastructure
{
    /// <summary>
    /// Audit of what leaves a cart unsold: removed lines, reduced quantities, voided carts,
    /// deleted held orders and price changes.
    /// </summary>
    public static class VoidLogger
    {
        public static void PriceChange(CartLine line, decimal oldPrice, decimal newPrice)
        {
            // The entry keeps the old price and, as its amount, the price drop times the quantity:
            // 5.00 to 4.00 on 3 units records 3.00, and a price rise gives a negative amount.
            Write("price_change", line, line.Quantity, oldPrice, Money.Round((oldPrice - newPrice) * line.Quantity), Register.CurrentShiftId);
        }

        /// <summary>
        /// This overload looks up the open shift on every call; Lines looks it up once for a whole
        /// cart.
        /// </summary>
        public static void Line(string kind, CartLine line, decimal quantity) => Line(kind, line, quantity, Register.CurrentShiftId);

        public static void Lines(string kind, IEnumerable<CartLine> lines)
        {
            // The open shift is looked up once for the whole cart.
            var shiftId = Register.CurrentShiftId;
            foreach (var line in lines) Line(kind, line, line.Quantity, shiftId);
        }

        private static void Line(string kind, CartLine line, decimal quantity, string shiftId)
        {
            // The amount is the line's value at its unit price: 2.5 units at 1.99 gives 4.975
            // before Money.Round.
            Write(kind, line, quantity, line.UnitPrice, Money.Round(line.UnitPrice * quantity), shiftId);
        }

        private static void Write(string kind, CartLine line, decimal quantity, decimal unitPrice, decimal amount, string shiftId)
        {
            AppHost.Services.Voids.Add(new VoidLog
            {
                Kind = kind,
                ProductId = line.ProductId,
                ProductName = line.Name,
                Quantity = quantity,
                UnitPrice = unitPrice,
                Amount = amount,
                OperatorId = AppHost.CurrentUser?.Id,
                OperatorName = AppHost.CurrentUser?.Name,
                ShiftId = shiftId,
                TerminalId = Register.TerminalId,
                TerminalName = Register.TerminalName,
            });
        }
    }
}
