using MireBex.Core.Models;
using MireBex.Infrastructure;

namespace MireBex.ViewModels
{
    /// <summary>One split-payment line — money.</summary>
    public class PaymentLine
    {
        /// <summary>Canonical payment-method key; see <see cref="PaymentMethod"/>.</summary>
        public string Method { get; set; }
        /// <summary>
        /// This is the value in local currency and is what counts toward the total due.
        /// </summary>
        public decimal Amount { get; set; }
        public string Name => Loc.PaymentName(Method);
        public string Reference { get; set; }                 // card auth no / internal ref
        /// <summary>For a foreign-currency line: the tendered amount in its own
        /// currency (the <see cref="Amount"/> is what it's worth here).</summary>
        public decimal ForeignAmount { get; set; }
        public bool IsForeign => PaymentMethod.IsForeign(Method);
        /// <summary>"500 THB ≈ 455 ฿" for a foreign line, else the plain amount.</summary>
        public string Display => IsForeign
            ? Loc.ForeignMoney(PaymentMethod.ForeignCode(Method), ForeignAmount)
                + " ≈ " + Loc.Money(Amount)
            : Loc.Money(Amount);
    }
}
