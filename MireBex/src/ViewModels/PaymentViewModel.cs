using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using MireBex.Core.Common;
using MireBex.Core.Models;
using MireBex.Core.Pricing;
using MireBex.Core.Services;
using MireBex.Infrastructure;

namespace MireBex.ViewModels
{
    /// <summary>The payment screen: totals, one or more payment lines, completion.</summary>
    public class PaymentViewModel : BindableBase
    {
        /// <summary>
        /// Payment lines booked with exactly this id are the ones treated as base-currency cash;
        /// foreign cash is booked under another id.
        /// </summary>
        private const string CashMethod = "cash";

        public PaymentViewModel(Cart cart, string shiftId)
        {
            Cart = cart;
            _shiftId = shiftId;
            Totals = CartCalculator.Calculate(cart, AppHost.Store, AppHost.Services.Promotions.GetRunning(DateTime.Now));

            foreach (var id in AppHost.Store.PaymentMethods.Where(m => !string.IsNullOrWhiteSpace(m)))
                Methods.Add(new PaymentMethodOption { Id = id, Name = Loc.PaymentName(id), IconKey = IconFor(id) });

            // The sale sits in the base currency; foreign rates only apply to cash.
            var settings = AppHost.Store;
            // With no currency code set, the symbol stands in as the base label, so the base
            // option may show a symbol rather than a code.
            var baseCode = string.IsNullOrWhiteSpace(settings.CurrencyCode)
                ? settings.CurrencySymbol : settings.CurrencyCode.Trim().ToUpperInvariant();
            Currencies.Add(new CurrencyOption { Code = baseCode, Label = baseCode });
            // Only enabled currencies with a positive rate and a code are offered, which keeps
            // ToBase and FromBaseUp away from a zero or negative rate.
            foreach (var foreign in settings.ForeignCurrencies.Where(c => c.Enabled && c.Rate > 0 && !string.IsNullOrWhiteSpace(c.Code)))
            {
                Currencies.Add(new CurrencyOption
                {
                    Code = foreign.Code.Trim().ToUpperInvariant(),
                    Label = foreign.Code.Trim().ToUpperInvariant() + "  ·  1 = " + foreign.Rate.ToString("#,0.######", Loc.Culture) + " " + baseCode,
                    Foreign = foreign,
                });
            }
            // The base currency is always first, so Currencies[0] is the reset target when a
            // foreign choice no longer applies.
            _currencyOption = Currencies[0];

            // An empty method list would leave Methods[0] failing below, so cash is added as the
            // fallback.
            if (Methods.Count == 0)
                Methods.Add(new PaymentMethodOption { Id = CashMethod, Name = Loc.PaymentName(CashMethod), IconKey = IconFor(CashMethod) });

            // Totals depend on what was paid so far: cash rounding follows non-cash
            // payments, so the amounts must be re-derived as lines come and go.
            Payments.CollectionChanged += (s, e) => RefreshAmounts(resetAmount: true);
            // Setting Method here raises the change notifications and fills the amount box with
            // the remaining total.
            Method = Methods[0].Id;
            // Refunds are only paid out in cash.
            if (IsPayout) Method = CashMethod;
        }

        // The sale is negative (refund), so the cashier hands money back instead of taking it.
        public bool IsPayout => Totals.Total < 0;

        /// <summary>How much the cashier hands back — including the cash rounding.</summary>
        public decimal Payout =>
            IsPayout ? -(Totals.Total + SalesService.PayoutRoundingFor(Totals.Total, CashStep)) : 0;

        public ObservableCollection<PaymentMethodOption> Methods { get; } = new ObservableCollection<PaymentMethodOption>();
        public Cart Cart { get; }
        public CartTotals Totals { get; }

        public List<CurrencyOption> Currencies { get; } = new List<CurrencyOption>();

        /// <summary>The currency selector only shows when there is a choice, and
        /// never for a sale that is paying out to the customer.</summary>
        public bool HasCurrencies => Currencies.Count > 1 && !IsPayout
            && Methods.Any(m => m.Id == CashMethod); // card machines charge in base currency

        private CurrencyOption _currencyOption;
        /// <summary>Which currency the amount is entered in. Choosing a foreign
        /// currency switches the method to cash.</summary>
        public CurrencyOption CurrencyOption
        {
            get => _currencyOption;
            set
            {
                // A null choice is ignored so the selector never leaves the view without a
                // currency.
                if (value == null || !SetProperty(ref _currencyOption, value)) return;
                if (value.Foreign != null && Method != CashMethod)
                    Method = CashMethod; // foreign notes are cash
                else RaiseMethodChanged();
            }
        }

        private string _method;
        /// <summary>The selected payment method id.</summary>
        public string Method
        {
            get => _method;
            set
            {
                if (!SetProperty(ref _method, value)) return;
                // Leaving cash also drops any foreign currency. The field is set directly so this
                // setter does not run the CurrencyOption setter back into Method.
                if (value != CashMethod && _currencyOption?.Foreign != null)
                {
                    _currencyOption = Currencies[0];
                    RaisePropertyChanged(nameof(CurrencyOption));
                }
                RaiseMethodChanged();
            }
        }

        private void RaiseMethodChanged()
        {
            RaisePropertyChanged(nameof(IsCash));
            RaisePropertyChanged(nameof(IsForeign));
            RaisePropertyChanged(nameof(ShowReference));
            RaisePropertyChanged(nameof(Currency));
            RaisePropertyChanged(nameof(PayMethod));
            RaisePropertyChanged(nameof(AmountLabel));
            RaisePropertyChanged(nameof(UsesTerminal));
            RaisePropertyChanged(nameof(Rounding));
            RefreshAmounts(resetAmount: true);
        }

        public bool IsCash => Method == CashMethod && !IsForeign;

        /// <summary>The foreign currency being paid in, or null in the base currency.</summary>
        public ForeignCurrency Currency
            => Method == CashMethod ? _currencyOption?.Foreign : null;

        /// <summary>What the payment line is booked under.</summary>
        public string PayMethod => IsForeign ? Core.Models.PaymentMethod.Foreign(Currency.Code) : Method;

        public bool IsForeign => Currency != null;
        public bool ShowReference => !IsCash && !IsForeign;
        public string AmountLabel => IsForeign ? Loc.F("Payment.AmountForeign", Currency.Code.ToUpperInvariant()) : Loc.T(IsCash ? "Payment.AmountLabel.True" : "Payment.AmountLabel.False");

        /// <summary>The amount actually paid, in the base currency.</summary>
        public decimal AmountBase => IsForeign ? Currency.ToBase(Amount) : Amount;

        /// <summary>What is still owed, expressed in the foreign currency.</summary>
        public decimal RemainingForeign => IsForeign ? Currency.FromBaseUp(Remaining) : 0;

        public string RateText => IsForeign
            ? Loc.F("Payment.RateLine", Currency.Code.ToUpperInvariant(), Currency.Rate.ToString("0.######", Loc.Culture), Loc.Money(AmountBase))
            : "";
        /// <summary>True when the selected method is handled by a configured card machine.</summary>
        public bool UsesTerminal => !IsPayout && CardTerminals.Handles(Method);

        /// <summary>True once any terminal payment exists.</summary>
        public bool HasTerminalPayments => Payments.Any(p => CardTerminals.IsTerminalReference(p.Reference));
        public ObservableCollection<PaymentLine> Payments { get; } = new ObservableCollection<PaymentLine>();
        public ObservableCollection<decimal> QuickAmounts { get; } = new ObservableCollection<decimal>();

        private string _amountText = "";
        public string AmountText
        {
            get => _amountText;
            set { if (SetProperty(ref _amountText, value)) RefreshAmounts(resetAmount: false); }
        }

        private string _reference = "";
        public string Reference { get => _reference; set => SetProperty(ref _reference, value); }

        public decimal Paid => Payments.Sum(p => p.Amount);

        /// <summary>Cash rounding step from the store settings.</summary>
        private static decimal CashStep => AppHost.Store.CashRounding;

        /// <summary>Cash rounding of the settlement, based on the total and what
        /// non-cash payments have already covered.</summary>
        public decimal Rounding => IsCash
            ? SalesService.CashRoundingFor(Totals.Total, Payments.Where(p => p.Method != CashMethod)
                .Sum(p => p.Amount), hasCash: true, step: CashStep) : 0;

        /// <summary>Still owed, in the base currency.</summary>
        public decimal Remaining => Math.Max(0, Totals.Total + Rounding - Paid);
        public bool HasPayments => Payments.Count > 0;
        /// <summary>The amount as entered, in the selected currency.</summary>
        public decimal Amount => Parse.TryMoney(AmountText, out var a) ? a : 0m;

        /// <summary>Change owed back on a cash amount, in the base currency.</summary>
        public decimal Change => IsCash
            ? Math.Max(0, Amount - Remaining)
            : IsForeign
                ? Math.Max(0, AmountBase - Remaining)
                : 0;
        public bool CanComplete
        {
            get
            {
                // Once earlier lines cover the total, the sale can be completed whatever the box
                // holds.
                if (Remaining == 0) return true;
                // Cash may exceed what remains; the surplus becomes Change.
                if (IsCash) return Amount >= Remaining;
                if (IsForeign) return Amount > 0 && AmountBase >= Remaining;
                // Card and other non-cash amounts must match exactly, since they cannot give
                // change.
                return Amount == Remaining;
            }
        }

        /// <summary>
        /// A split must leave something still owed; an amount that covers the rest is settled
        /// through Complete instead.
        /// </summary>
        public bool CanAddSplit => Amount > 0 && AmountBase < Remaining;

        private Sale _completed;
        /// <summary>Set when the sale is recorded.</summary>
        public Sale Completed { get => _completed; private set { SetProperty(ref _completed, value); RaisePropertyChanged(nameof(IsCompleted)); } }
        public bool IsCompleted => Completed != null;
        private readonly string _shiftId;

        public void SetAmount(decimal value) => AmountText = value.ToString("0.00", Loc.Culture);

        /// <summary>Keeps the amount box and the quick amounts up to date; on a reset the
        /// amount box is refilled with what remains to be paid.</summary>
        private void RefreshAmounts(bool resetAmount)
        {
            if (resetAmount)
            {
                // The field is set directly so the AmountText setter does not call back in here
                // without a reset. In a foreign currency the box is refilled with the remaining
                // amount converted by FromBaseUp.
                _amountText = (IsForeign ? RemainingForeign : Remaining).ToString("0.00", Loc.Culture);
                RaisePropertyChanged(nameof(AmountText));
                BuildQuickAmounts();
            }
            RaisePropertyChanged(nameof(Paid));
            RaisePropertyChanged(nameof(Rounding));
            RaisePropertyChanged(nameof(Remaining));
            RaisePropertyChanged(nameof(HasPayments));
            RaisePropertyChanged(nameof(Amount));
            RaisePropertyChanged(nameof(AmountBase));
            RaisePropertyChanged(nameof(RemainingForeign));
            RaisePropertyChanged(nameof(RateText));
            RaisePropertyChanged(nameof(Change));
            RaisePropertyChanged(nameof(CanComplete));
            RaisePropertyChanged(nameof(CanAddSplit));
        }

        /// <summary>Denominations to tap: the remaining amount plus a few nicer round ones.</summary>
        private void BuildQuickAmounts()
        {
            QuickAmounts.Clear();
            // Quick amounts are in the base currency, so none are offered while a foreign currency
            // is entered.
            if (IsForeign) return;
            var r = Remaining;
            if (r <= 0) return;
            var values = new SortedSet<decimal> { r };
            foreach (decimal step in new decimal[] { 1, 5, 10, 20, 50, 100 })
            {
                // Rounds the remaining amount up to each step, e.g. 23.40 gives 24, 25, 30, 40, 50
                // and 100. The sorted set drops duplicates, and Take(5) keeps the smallest.
                var up = Math.Ceiling(r / step) * step;
                if (up > r) values.Add(up);
            }
            foreach (var v in values.Take(5))
                QuickAmounts.Add(v);
        }

        /// <summary>Add the entered amount as another payment (less than what remains).</summary>
        public void AddSplit()
        {
            if (!CanAddSplit) return;
            // A cash split is rounded to the store's cash step before it is booked. A foreign
            // split is booked at its base value.
            var amount = IsCash ? Money.RoundCash(Amount, CashStep) : AmountBase;
            // Rounding can push the amount to zero or up to what remains, so the split is checked
            // again after rounding.
            if (amount <= 0 || amount >= Remaining) return;
            Payments.Add(new PaymentLine
            {
                Method = PayMethod, Amount = amount, Reference = Reference,
                ForeignAmount = IsForeign ? Amount : 0,
            });
            Reference = "";
        }

        /// <summary>Add a payment already settled on a card machine (possibly one of
        /// several cards covering the total).</summary>
        public void AddTerminalPayment(decimal amount, string reference)
        {
            if (amount <= 0) return;
            // Booked under Method rather than PayMethod. An explicit reference wins over the one
            // typed in the box.
            Payments.Add(new PaymentLine { Method = Method, Amount = amount, Reference = reference ?? Reference });
            Reference = "";
        }

        public void RemoveSplit(PaymentLine line) => Payments.Remove(line);

        /// <summary>Record the sale with all payment lines; returns it for printing.</summary>
        public Sale Complete()
        {
            var entries = Payments.Select(p => new PaymentEntry
            {
                Method = p.Method, Amount = p.Amount, Reference = p.Reference,
                ForeignAmount = p.ForeignAmount,
            }).ToList();

            // The amount box as entered covers the rest (settlement, rounding included).
            if (Remaining > 0 || (IsCash && Paid < Totals.Total))
                entries.Add(new PaymentEntry
                {
                    Method = PayMethod, Amount = AmountBase, Reference = Reference,
                    ForeignAmount = IsForeign ? Amount : 0,
                });

            // Checkout receives the amount as entered, so cash above what remains becomes the
            // change on the recorded sale.
            var sale = AppHost.Services.Sales.Checkout(Cart, entries, AppHost.CurrentUser, _shiftId, Register.TerminalId);
            Log.Info($"Sale {sale.OrderNumber} {sale.TotalAmount}");
            // Setting Completed also raises IsCompleted for the view.
            Completed = sale;
            return sale;
        }

        /// <summary>Icon for a payment method.</summary>
        public static string IconFor(string method)
        {
            switch (method)
            {
                case CashMethod: return "Icon.Banknote";
                case "card": return "Icon.CreditCard";
                case "mobile": return "Icon.Smartphone";
                case "other": return "Icon.Wallet";
                // Any method without its own icon uses this one.
                default: return "Icon.HandCoins";
            }
        }
    }
}
