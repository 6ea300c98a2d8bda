/*
 * Lets a cashier choose how much of each sale line that still has quantity left to return. It
 * previews the refund amount through the sales service, can return card money on the current card
 * terminal, and then records the refund sale. The constructor builds one LineRow per such line,
 * links deposit rows to the item just before them, and wires each row's Changed callback so any
 * quantity edit updates linked deposits and reruns Recalculate. OnProcess confirms the amount and
 * calls RefundOnTerminal, and only after that asks the service to record the refund. Result holds
 * the recorded sale once the dialog is accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MireBex.Core.Common;
using MireBex.Core.Models;
using MireBex.Core.Payments;
using MireBex.Core.Services;
using MireBex.CustomControl;
using MireBex.Infrastructure;

namespace MireBex.Views.Dialogs
{
    public partial class RefundDialog : DialogWindow
    {
        /// <summary>
        /// Keys only: the reason box shows the localized text built from each key, and that text is
        /// what gets stored with the refund.
        /// </summary>
        private static readonly string[] Reasons =
        {
            "CustomerReturn", "Defective", "WrongItem", "Damaged", "PriceAdjustment", "Other"
        };

        /// <summary>فاتورة الإرجاع التي سُجّلت.</summary>
        public Sale Result { get; private set; }

        private readonly Sale _sale;
        /// <summary>
        /// Holds only lines with quantity still left to refund, so a line bought as 5 with 2
        /// already refunded gives a row that can go up to 3.
        /// </summary>
        private readonly List<LineRow> _rows;
        /// <summary>
        /// مفتاح الاسترداد، ثابت طوال هذه الواجهة. إعادة محاولة بعد فشل في الشبكة تعيد
        /// إرسال نفس المفتاح فلا يُستردّ المبلغ مرتين عند من يعالج البطاقات.
        /// </summary>
        private readonly string _refundKey = Guid.NewGuid().ToString();

        public RefundDialog(Sale sale)
        {
            InitializeComponent();
            _sale = sale;
            OrderText.Text = sale.OrderNumber;

            _rows = sale.Items
                .Where(i => i.Quantity - i.RefundedQuantity > 0)
                .Select(i => new LineRow { Item = i })
                .ToList();

            //  الوديعة تُسترد مع صنفها: من يعرض علبة لا يعرض وديعتها، وزبون لا يسترد العلبة
            //  لا يسترد الوديعة أيضًا. تظهر مربوطة ومقفلة، ولا تنقص إلا معه.
            LinkDeposits(sale);
            foreach (LineRow row in _rows)
            {
                LineRow captured = row;   //  capture delegate before loop shares the variable
                // Changed fires whenever a row's quantity text changes. Rows whose Parent is this
                // row copy its quantity, clamped to their own Remaining, and then the totals are
                // refreshed.
                captured.Changed = () =>
                {
                    //  المرتبطة تتبع الأم فورًا
                    foreach (LineRow linked in _rows.Where(d => ReferenceEquals(d.Parent, captured)))
                        linked.Quantity = captured.Quantity;
                    Recalculate();
                };
            }
            Lines.ItemsSource = _rows;

            //  Methods: every method of the store plus anything this sale used.
            List<KeyValuePair<string, string>> methods = AppHost.Store.PaymentMethods
                .Union(sale.Payments.Select(p => p.Method))
                .Distinct()
                .Select(m => new KeyValuePair<string, string>(m, Loc.PaymentName(m)))
                .ToList();
            MethodBox.ItemsSource = methods;
            // Defaults to the method of the largest payment on the sale, so 30 by card and 20 in
            // cash selects card. A sale with no payments falls back to cash.
            MethodBox.SelectedValue = sale.Payments.OrderByDescending(p => p.Amount)
                                          .Select(p => p.Method).FirstOrDefault() ?? "cash";

            foreach (string r in Reasons)
                ReasonBox.Items.Add(Loc.T("Refund.Reason." + r));
            ReasonBox.SelectedIndex = 0;

            // The handler is attached after the default selection is set, so the explicit
            // Recalculate below produces the first total.
            MethodBox.SelectionChanged += (s, e) => Recalculate();
            Recalculate();
        }

        /// <summary>
        /// الوديعة سجل في السلة خلف الصنف مباشرة، بنفس كميته.
        /// </summary>
        private void LinkDeposits(Sale sale)
        {
            // Ordering by LineNo makes neighbours in this list the neighbouring lines of the
            // original basket, which is how a deposit is tied to the line just before it.
            List<SaleItem> items = sale.Items.OrderBy(i => i.LineNo).ToList();
            for (int x = 1; x < items.Count; x++)
            {
                SaleItem deposit = items[x];
                SaleItem carrier = items[x - 1];
                if (!deposit.IsDeposit || deposit.Quantity <= 0)
                    continue;                       //  need a real deposit line
                if (carrier.IsDeposit)
                    continue;                       //  a deposit needs a carrier of its own
                // A quantity mismatch means the pair cannot move together, so the deposit stays an
                // independent row.
                if (carrier.Quantity != deposit.Quantity)
                    continue;

                LineRow d = _rows.FirstOrDefault(r => ReferenceEquals(r.Item, deposit));
                LineRow c = _rows.FirstOrDefault(r => ReferenceEquals(r.Item, carrier));
                // Either row is absent when its line is already fully refunded, and then no link
                // is made.
                if (d != null && c != null)
                    d.Parent = c;
            }
        }

        private void Recalculate()
        {
            // The amount comes from the sales service instead of being summed here, so the
            // displayed figure matches what OnProcess confirms for the same lines and method.
            decimal total = AppHost.Services.Sales.PreviewRefundTotal(
                _sale.Id, RequestedLines(), (string)MethodBox.SelectedValue);
            AmountText.Text = Loc.Money(total);
            // Deposit rows are left out of the item count, so a returned item together with its
            // deposit counts once.
            QuantityText.Text = Loc.Qty(_rows.Where(r => !r.Item.IsDeposit).Sum(r => r.Quantity));
            ProcessButton.IsEnabled = _rows.Any(r => r.Quantity > 0);
        }

        /// <summary>
        /// Lines at zero are dropped, and an empty list makes OnProcess return early.
        /// </summary>
        private List<RefundLine> RequestedLines() =>
            _rows.Where(r => r.Quantity > 0)
                 .Select(r => new RefundLine { SaleItemId = r.Item.Id, Quantity = r.Quantity })
                 .ToList();

        //  Get the DataContext of the row the user clicked on
        private static LineRow RowOf(object sender) =>
            (LineRow)((System.Windows.FrameworkElement)sender).DataContext;

        /// <summary>
        /// The Quantity setter clamps to the range 0 through Remaining, so pressing past either end
        /// keeps the value at that end.
        /// </summary>
        private void OnPlus(object sender, System.Windows.RoutedEventArgs e) { RowOf(sender).Quantity += 1; }
        private void OnMinus(object sender, System.Windows.RoutedEventArgs e) { RowOf(sender).Quantity -= 1; }

        /// <summary>
        /// Free rows are filled first, which also pushes their quantity to linked deposits. The
        /// second pass then sets the locked rows to their own remaining quantity.
        /// </summary>
        private void OnSelectAll(object sender, System.Windows.RoutedEventArgs e)
        {
            foreach (LineRow row in _rows.Where(x => x.IsEditable))
                row.Quantity = row.Remaining;
            foreach (LineRow row in _rows.Where(x => !x.IsEditable))
                row.Quantity = row.Remaining;
        }

        private async void OnProcess(object sender, System.Windows.RoutedEventArgs e)
        {
            List<RefundLine> lines = RequestedLines();
            if (lines.Count == 0)
                return;

            string method = (string)MethodBox.SelectedValue;
            decimal amount = AppHost.Services.Sales.PreviewRefundTotal(_sale.Id, lines, method);
            if (!Prompt.Confirm(Loc.F("Refund.Confirm", Loc.Money(amount)), null, true, null))
                return;
            // Cash refunds need an open shift. EnsureShift returning false stops here, after the
            // cashier has already confirmed the amount.
            if (method == "cash" && !Register.EnsureShift())
                return;

            // The stored reason is the localized label, followed by the trimmed note after a colon
            // when one was typed.
            string reason = (string)ReasonBox.SelectedItem;
            if (!string.IsNullOrWhiteSpace(NoteBox.Text))
                reason += ": " + NoteBox.Text.Trim();

            // The button stays disabled during the terminal call so it cannot be clicked again,
            // and finally re-enables it whether the call returns or throws.
            ProcessButton.IsEnabled = false;
            try
            {
                // False means the card refund did not go through and the cashier declined to
                // continue by hand, so no refund sale is recorded.
                if (!await RefundOnTerminal(method, Math.Abs(amount), reason))
                    return;
            }
            finally
            {
                ProcessButton.IsEnabled = true;
            }

            // Prompt.Try wraps the service call, and Result is logged and the dialog accepted only
            // when it reports success.
            if (Prompt.Try(() => Result = AppHost.Services.Sales.Refund(
                _sale.Id, lines, method, reason, AppHost.CurrentUser,
                Register.CurrentShiftId, Register.TerminalId)))
            {
                Log.Info($"Refund {Result.OrderNumber} {Result.TotalAmount}");
                Accept();
            }
        }

        /// <summary>
        /// يعيد المبلغ إلى البطاقة من جهاز البطاقات الحالي، على أكبر دفعة لهذه الطريقة
        /// شُحنت عبر نفس المشغّل. إن لم يمكن ذلك يُسأل الصراف هل يكمل الإرجاع يدويًا.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> RefundOnTerminal(
            string method, decimal amount, string reason)
        {
            // With a method the terminals do not handle, or a zero amount, there is nothing to do
            // on a terminal and the refund proceeds.
            if (!CardTerminals.Handles(method) || amount <= 0)
                return true;

            // Picks the largest payment of this method whose reference parses to the current
            // terminal's driver, skipping other drivers and unparseable references. For example,
            // card payments of 30 and 20 with a refund of 25 use the 30 payment, while a refund of
            // 35 exceeds it and goes to the manual prompt.
            var charged = _sale.Payments
                .Where(p => p.Method == method)
                .Select(p =>
                {
                    string driver, paymentId;
                    if (!CardTerminalReference.TryParse(p.Reference, out driver, out paymentId)
                        || !string.Equals(driver,
                            CardTerminals.Current.Setup.Profile.Driver,
                            StringComparison.OrdinalIgnoreCase))
                        return null;
                    return new { p.Amount, PaymentId = paymentId };
                })
                .Where(p => p != null)
                .OrderByDescending(p => p.Amount)
                .FirstOrDefault();
            // With no matching card payment this terminal has nothing to reverse, so the refund is
            // recorded without a terminal step.
            if (charged == null)
                return true;

            //  لا يُسترد على البطاقة أكثر مما شُحن عليها
            if (charged.Amount < amount)
                return Prompt.Confirm(
                    Loc.F("CardTerminal.RefundManual", Loc.T("CardTerminal.RefundTooLarge")), null, false, null);

            CardRefundResult result;
            try
            {
                result = await CardTerminals.Current.RefundAsync(new CardRefundRequest
                {
                    PaymentId = charged.PaymentId,
                    Amount = amount,
                    IdempotencyKey = _refundKey,
                    Currency = AppHost.Store.CurrencyCode,
                    Reason = reason
                }, CancellationToken.None);
            }
            catch (Exception ex)
            {
                // A thrown error becomes a result holding its message, so it is logged and shown
                // in the manual-refund prompt.
                result = new CardRefundResult { Message = ex.Message };
            }
            Log.Info($"Card terminal refund {amount} of {charged.PaymentId}: " +
                     $"{(result.Success ? "ok" : "failed")} {result.RefundId} {result.Message}");

            if (result.Success)
            {
                Toast.Success(Loc.F("CardTerminal.RefundOk", Loc.Money(amount)));
                return true;
            }
            // The cashier's answer decides whether the refund is still recorded, with the card
            // money handled by hand.
            return Prompt.Confirm(Loc.F("CardTerminal.RefundManual", result.Message), null, false, null);
        }

        public class LineRow : BindableBase
        {
            /// <summary>
            /// Set by the dialog after construction and invoked when the quantity text changes.
            /// </summary>
            public Action Changed;

            private string _quantityText = "0";

            public SaleItem Item { get; set; }

            /// <summary>الصنف الذي تتبعه هذه الوديعة؛ null لسطر مستقل.</summary>
            public LineRow Parent { get; set; }

            /// <summary>
            /// A linked deposit row only follows its parent's quantity.
            /// </summary>
            public bool IsEditable => Parent == null;

            /// <summary>
            /// A line with 5 sold and 2 refunded before gives 3.
            /// </summary>
            public decimal Remaining => Item.Quantity - Item.RefundedQuantity;

            public string DiscountText =>
                Item.DiscountAmount > 0 ? "(-" + Loc.Money(Item.DiscountAmount) + ")" : "";

            public string QuantityText
            {
                get { return _quantityText; }
                set
                {
                    // Changed runs only when SetProperty reports the value as changed.
                    if (SetProperty(ref _quantityText, value, nameof(QuantityText)))
                        Changed?.Invoke();
                }
            }

            public decimal Quantity
            {
                // The text is read back clamped to 0 through Remaining, so text above the limit or
                // below zero still gives a usable quantity. With Remaining 3, text 7 reads as 3.
                get { return Math.Max(0, Math.Min(Remaining, Parse.DecimalOrZero(QuantityText))); }
                // Writes the clamped value back as text, which raises Changed through
                // QuantityText.
                set { QuantityText = Parse.Format(Math.Max(0, Math.Min(Remaining, value)), 3); }
            }
        }
    }
}
