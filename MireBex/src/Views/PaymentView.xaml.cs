using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using MireBex.Core.Models;
using MireBex.Core.Pricing;
using MireBex.Devices;
using MireBex.Infrastructure;
using MireBex.ViewModels;
using MireBex.Views.Dialogs;

namespace MireBex.Views
{
    /// <summary>
    /// Payment and change screen.  Closing fires <paramref name="onClose"/> with true when a
    /// new sale should be started, false when the user goes back to the cart.
    /// </summary>
    public partial class PaymentView : System.Windows.Controls.UserControl
    {
        private readonly PaymentViewModel _vm;
        private readonly Action<bool> _onClose;
        /// <summary>
        /// One tick per second, so each tick takes one off the countdown.
        /// </summary>
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        /// <summary>
        /// Seconds left before the screen returns to a new sale on its own. Zero means no automatic
        /// return.
        /// </summary>
        private int _countdown;

        public PaymentView(Cart cart, string shiftId, Action<bool> onClose)
        {
            InitializeComponent();
            _vm = new PaymentViewModel(cart, shiftId);
            _onClose = onClose;
            DataContext = _vm;
            // Title shows the member name when the receipt is tied to a member.
            HeaderText.Text = Loc.T("Payment.Title") + (string.IsNullOrEmpty(cart.MemberName) ? "" : " (" + cart.MemberName + ")");

            _timer.Tick += OnTick;
            Loaded += (s, e) => AmountBox.Focus();
            // Stopping on unload keeps a pending tick from calling onClose after the view is gone.
            Unloaded += (s, e) => _timer.Stop();

            // Keep the customer display showing what is due; the change screen replaces it
            // once the sale completes.
            _vm.PropertyChanged += (s, e) =>
            {
                // Once the sale is completed, the change screen on the customer display must not
                // be overwritten by a later Remaining update.
                if (!_vm.IsCompleted && e.PropertyName == "Remaining")
                {
                    ShowDueOnDisplay();
                }
            };
            // Shows the amount due as soon as the screen opens, before any property change
            // arrives.
            ShowDueOnDisplay();
        }

        private void ShowDueOnDisplay()
        {
            if (_vm.IsPayout)
            {
                // The customer gets money back rather than being asked to pay.
                CustomerDisplayHub.ShowChange(_vm.Totals.Total, 0m, _vm.Payout);
                return;
            }
            CustomerDisplayHub.ShowDue(_vm.Remaining);
        }

        /// <summary>The completed sale, for printing from the main window.</summary>
        public MireBex.Core.Models.Sale CompletedSale => _vm.Completed;

        private void OnBack(object sender, RoutedEventArgs e)
        {
            // After completion, only the new-sale path leaves this screen.
            if (_vm.IsCompleted) return;
            // Only asks when payments would be discarded. Terminal charges need an explicit
            // confirmation, plain splits a simple one.
            if (_vm.HasPayments &&
                !Prompt.Confirm(Loc.T(_vm.HasTerminalPayments
                    ? "CardTerminal.DiscardCharged" : "Payment.DiscardSplit"),
                    destructive: _vm.HasTerminalPayments))
            {
                return;
            }
            _onClose(false);
        }

        /// <summary>
        /// Leaves the payment screen, asking first if anything may be lost: split payments
        /// already keyed in or money already charged on a card terminal.  Returns
        /// false when the user stays on the screen.  A sale without payments is left silently — the
        /// cashier only needs to confirm when something will be deleted.
        /// </summary>
        public bool TryLeave(bool canAsk)
        {
            if (_vm.IsCompleted)
            {
                // Leaving a completed sale starts a new one, and this also stops the countdown
                // timer.
                OnNewSale(this, null);  // nothing left to lose
                return true;
            }
            if (_vm.HasPayments)
            {
                // Without a prompt, a screen with payments is never left silently. The error is
                // shown and the screen stays.
                if (!canAsk)
                {
                    Prompt.Error(Loc.T("Payment.LeaveInProgress"));
                    return false;
                }
                if (!Prompt.Confirm(Loc.T(_vm.HasTerminalPayments
                        ? "CardTerminal.DiscardCharged" : "Payment.DiscardSplit"),
                        destructive: _vm.HasTerminalPayments))
                {
                    return false;
                }
            }
            _onClose(false);
            return true;
        }

        private void OnKeypad(object sender, RoutedEventArgs e)
        {
            // Opens prefilled with the current amount and two decimals. A cancelled pad leaves the
            // amount as it was.
            var value = NumberPadDialog.Ask(Loc.T("Payment.EnterAmount"), _vm.Amount, 2);
            if (value.HasValue) _vm.SetAmount(value.Value);
        }

        /// <summary>Opens a menu of the payment currencies; the chosen one is checked.</summary>
        private void OnCurrency(object sender, RoutedEventArgs e)
        {
            var fe = (FrameworkElement)sender;
            // Anchors the menu's right edge to the button's right edge, 4 px below it. For a 120
            // px button and a 200 px menu, x is 120 − 200 = −80.
            var menu = new ContextMenu
            {
                PlacementTarget = fe,
                Placement = PlacementMode.Custom,
                // A context menu sits below its target and hangs to the right; pull it back
                // under the button's edge so it never runs off the screen.
                CustomPopupPlacementCallback = (popup, target, offset) =>
                    new[] { new CustomPopupPlacement(new Point(target.Width - popup.Width, target.Height + 4), PopupPrimaryAxis.Horizontal) }
            };
            foreach (var option in _vm.Currencies)
            {
                var item = new MenuItem { Header = option.Label, IsChecked = option == _vm.CurrencyOption };
                // Focus goes back to the amount box so typing can continue right away.
                item.Click += (s, args) => { _vm.CurrencyOption = option; AmountBox.Focus(); };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        private void OnQuickAmount(object sender, RoutedEventArgs e)
        {
            // Each quick-amount button's DataContext is the decimal amount it shows.
            _vm.SetAmount((decimal)((FrameworkElement)sender).DataContext);
        }

        private void OnAddSplit(object sender, RoutedEventArgs e)
        {
            // Without a terminal, a split is only recorded. With one, it is recorded only after
            // the terminal accepts the charge.
            if (!_vm.UsesTerminal)
            {
                _vm.AddSplit();
                AmountBox.Focus();
                return;
            }

            if (_vm.CanAddSplit)
            {
                // A failed charge records nothing, and focus returns the same way.
                ChargeOnTerminal(_vm.Amount);
            }
            AmountBox.Focus();
        }

        /// <summary>
        /// Runs a charge on the card terminal and records it as a payment.  Returns false when the
        /// charge did not go through and the caller must stop.
        /// </summary>
        private bool ChargeOnTerminal(decimal amount)
        {
            // A declined or cancelled charge adds no payment line.
            if (!CardTerminalDialog.Charge(amount, out var reference)) return false;
            _vm.AddTerminalPayment(amount, reference);
            return true;
        }

        private void OnRemoveSplit(object sender, RoutedEventArgs e)
        {
            // Each payment row's DataContext is its PaymentLine.
            var line = (PaymentLine)((FrameworkElement)sender).DataContext;
            // Money charged on a terminal must really be refunded there or the merchant's own
            // count of takings no longer agrees with the receipt.
            if (CardTerminals.IsTerminalReference(line.Reference) &&
                !Prompt.Confirm(Loc.T("CardTerminal.RemoveCharged"), destructive: true))
            {
                return;
            }
            // Lines without a terminal reference are removed without asking.
            _vm.RemoveSplit(line);
        }

        private void OnComplete(object sender, RoutedEventArgs e)
        {
            // Guards against completing twice, for example a repeated click or Enter.
            if (!_vm.CanComplete || _vm.IsCompleted) return;

            // Nothing to charge on the terminal when the tendered payments cover the total.
            if (_vm.UsesTerminal && _vm.Remaining > 0 && !ChargeOnTerminal(_vm.Amount))
            {
                return;
            }

            // Disabled while completing. The finally block restores it from the view model's
            // state, not simply to true.
            CompleteButton.IsEnabled = false;
            try
            {
                var sale = _vm.Complete();
                // A negative total is a payout. The display shows nothing paid and the whole
                // amount as money returned, so a total of −12.50 shows 12.50.
                if (sale.TotalAmount < 0)
                {
                    CustomerDisplayHub.ShowChange(sale.TotalAmount, 0m, -sale.TotalAmount);
                }
                else
                {
                    CustomerDisplayHub.ShowChange(sale.TotalAmount, sale.PaidAmount, sale.ChangeAmount);
                }
                // Change lines are left out, and each method is named once. Two cash splits and a
                // card give two names.
                MethodsText.Text = string.Join(", ",
                    sale.Payments.Where(p => !p.IsChange).Select(p => Loc.PaymentName(p.Method)).Distinct());

                // The drawer is opened here only when auto-print is off.
                if (ReceiptService.AutoPrint)
                {
                    ReceiptService.PrintSale(sale, false, true, true);
                }
                else if (ReceiptService.OpenDrawerOnCash
                    && sale.Payments.Any(p => p.Method == "cash" || PaymentMethod.IsForeign(p.Method)))
                {
                    // Foreign cash goes in the cash drawer too—it is cash.
                    ReceiptService.OpenDrawer(true);
                }

                bool payout = sale.TotalAmount < 0;
                if (payout)
                {
                    PayoutText.Text = Loc.Money(-sale.TotalAmount);
                    PayoutBox.Visibility = Visibility.Visible;
                }

                // Five seconds only when there is neither change nor a payout. Otherwise the
                // screen waits until the cashier has handed money over.
                _countdown = sale.ChangeAmount > 0 || payout ? 0 : 5;
                UpdateCountdown();
                if (_countdown > 0) _timer.Start();
                NewSaleButton.Focus();
            }
            catch (Exception ex)
            {
                Prompt.Error(ex);
            }
            finally
            {
                CompleteButton.IsEnabled = _vm.CanComplete;
            }
        }

        private void OnTick(object sender, EventArgs e)
        {
            // While the register is locked the customer display keeps the sale, so the
            // countdown waits for a re-login instead of clearing it underneath them.
            if (MainWindow.Current?.IsLocked == true)
            {
                return;
            }
            // The return above comes before the decrement, so a lock pauses the countdown and it
            // resumes where it stopped.
            _countdown--;
            UpdateCountdown();
            // Reaching zero starts a new sale, and OnNewSale stops the timer.
            if (_countdown <= 0) OnNewSale(this, null);
        }

        private void UpdateCountdown()
        {
            NewSaleButton.Content = _countdown > 0
                ? Loc.T("Payment.NewSale") + $" ({_countdown}s)"
                : Loc.T("Payment.NewSale");
            CountdownText.Text = _countdown > 0
                ? Loc.F("Payment.AutoReturn", _countdown)
                : Loc.T("Payment.GiveChange");
            // Once counting is over, a payout shows its hint. A sale with no change clears the
            // text.
            if (_vm.Completed.TotalAmount < 0 && _countdown <= 0)
            {
                CountdownText.Text = Loc.T("Payment.PayoutHint");
            }
            else if (_vm.Completed.ChangeAmount <= 0 && _countdown <= 0)
            {
                CountdownText.Text = "";
            }
        }

        private void OnNewSale(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            // True tells the owner to start a new sale.
            _onClose(true);
        }

        private void OnPrint(object sender, RoutedEventArgs e)
        {
            // Printing is deliberate: stop the countdown so the screen doesn't vanish mid-prompt.
            _timer.Stop();
            UpdateCountdownStopped();
            ReceiptService.PrintSale(_vm.Completed, ReceiptService.AutoPrint, false, false);
        }

        private void UpdateCountdownStopped()
        {
            // Zero marks the countdown as off, so the labels show no seconds.
            _countdown = 0;
            NewSaleButton.Content = Loc.T("Payment.NewSale");
            CountdownText.Text = "";
        }
    }
}
